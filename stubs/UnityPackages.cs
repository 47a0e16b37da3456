// Stand-in for Unity's packages Collections, Jobs, Burst and Mathematics: native containers over managed
// storage, jobs that run at once when scheduled, and the math types. Only what the package calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Burst
{
    public class BurstCompileAttribute : Attribute { }
}

namespace Unity.Collections
{
    public enum Allocator { Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public class ReadOnlyAttribute : Attribute { }
    public class WriteOnlyAttribute : Attribute { }
    public class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_items;

        /// <summary>
        /// The allocator and options are ignored and the memory always starts zeroed, even with
        /// UninitializedMemory, whose contents Unity leaves undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_items = new T[length];
        }

        internal NativeArray(T[] items) { m_items = items; }

        public T this[int index]
        {
            get { return m_items[index]; }
            set { m_items[index] = value; }
        }

        public int Length { get { return m_items.Length; } }
        public bool IsCreated { get { return m_items != null; } }
        /// <summary>
        /// Only this copy of the struct loses its storage; other copies still reach the array,
        /// whereas Unity frees the memory for every copy.
        /// </summary>
        public void Dispose() { m_items = null; }
    }

    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        List<T> m_items;

        public NativeList(int initialCapacity, Allocator allocator) { m_items = new List<T>(initialCapacity); }

        public T this[int index] { get { return m_items[index]; } }
        public int Length { get { return m_items.Count; } }
        public bool IsCreated { get { return m_items != null; } }
        public void Add(T value) { m_items.Add(value); }
        public void RemoveAt(int index) { m_items.RemoveAt(index); }
        public void Clear() { m_items.Clear(); }
        public bool Contains(T value) { return m_items.Contains(value); }
        /// <summary>
        /// AsArray copies the items here, so writes through the result do not reach the list;
        /// Unity's AsArray shares the list's memory.
        /// </summary>
        public NativeArray<T> AsArray() { return new NativeArray<T>(m_items.ToArray()); }
        public ParallelWriter AsParallelWriter() { return new ParallelWriter { m_items = m_items }; }
        public void Dispose() { m_items = null; }
        public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public struct ParallelWriter
        {
            internal List<T> m_items;

            public void AddNoResize(T value)
            {
                if (m_items.Count == m_items.Capacity)
                {
                    throw new InvalidOperationException("NativeList capacity exceeded");
                }
                m_items.Add(value);
            }
        }
    }

    public struct NativeParallelHashMap<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
    {
        Dictionary<TKey, TValue> m_items;

        public NativeParallelHashMap(int capacity, Allocator allocator) { m_items = new Dictionary<TKey, TValue>(capacity); }

        public TValue this[TKey key] { get { return m_items[key]; } }
        public bool IsCreated { get { return m_items != null; } }
        public void Add(TKey key, TValue value) { m_items.Add(key, value); }
        public bool Remove(TKey key) { return m_items.Remove(key); }
        public void Dispose() { m_items = null; }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobParallelForExtensions
    {
        // a scheduled job runs at once, in order
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; ++i)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }
}

namespace Unity.Mathematics
{
    using UnityEngine;

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;
        public static float3 operator +(float3 a, float3 b) { return new float3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static float3 operator -(float3 a, float3 b) { return new float3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static float3 operator *(float3 a, float b) { return new float3(a.x * b, a.y * b, a.z * b); }
        public static implicit operator float3(Vector3 v) { return new float3(v.x, v.y, v.z); }
        public static implicit operator Vector3(float3 v) { return new Vector3(v.x, v.y, v.z); }
        /// <summary>
        /// Prints in the Vector3 form here, unlike Unity.Mathematics, which prints float3(...).
        /// </summary>
        public override string ToString() { return ((Vector3)this).ToString(); }
    }

    public struct quaternion
    {
        public Quaternion value;
        public quaternion(Quaternion value) { this.value = value; }
        public static implicit operator quaternion(Quaternion q) { return new quaternion(q); }
        public static implicit operator Quaternion(quaternion q) { return q.value; }
    }

    public struct RigidTransform
    {
        public quaternion rot;
        public float3 pos;
        public RigidTransform(quaternion rotation, float3 translation) { rot = rotation; pos = translation; }
    }

    public static class math
    {
        public static float3 forward() { return new float3(0, 0, 1); }
        public static float3 up() { return new float3(0, 1, 0); }
        public static float3 mul(quaternion q, float3 v) { return q.value * (Vector3)v; }
        public static float3 rotate(quaternion q, float3 v) { return mul(q, v); }
        public static float length(float3 v) { return MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z); }
        public static float3 normalize(float3 v) { return v * (1 / length(v)); }
        public static float saturate(float x) { return Math.Clamp(x, 0f, 1f); }
    }
}
