using Unity.Collections;

namespace Brivatia
{
	/// <summary>
	/// Two NativeArrays of the same length: the active one is read while the back one is written
	/// </summary>
	public class NativeArrayDoubleBuffer<T> where T : struct
	{
		NativeArray<T> m_bufferA;
		NativeArray<T> m_bufferB;
		bool m_swapped;

		public NativeArray<T> activeBuffer => m_swapped ? m_bufferB : m_bufferA;
		public NativeArray<T> backBuffer => m_swapped ? m_bufferA : m_bufferB;

		public NativeArrayDoubleBuffer(int length, Allocator allocator, NativeArrayOptions options)
		{
			m_bufferA = new NativeArray<T>(length, allocator, options);
			m_bufferB = new NativeArray<T>(length, allocator, options);
		}

		public void SwapBuffers()
		{
			m_swapped = !m_swapped;
		}

		public void Dispose()
		{
			m_bufferA.Dispose();
			m_bufferB.Dispose();
		}
	}
}
