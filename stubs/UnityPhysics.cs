// Stand-in for Unity's physics: axis-aligned box colliders and batched raycasts that find the nearest hit.
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public class Collider : Behaviour
    {
        // distance along the ray to where it enters the collider, or null when it misses within maxDistance
        internal virtual float? Raycast(Vector3 from, Vector3 direction, float maxDistance) { return null; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1, 1, 1);

        /// <summary>
        /// The box is axis-aligned and centred on the transform's position; Unity's BoxCollider
        /// also applies rotation, scale and its center offset.
        /// </summary>
        internal override float? Raycast(Vector3 from, Vector3 direction, float maxDistance)
        {
            var low = transform.position - size * 0.5f;
            float[] origin = { from.x, from.y, from.z }, step = { direction.x, direction.y, direction.z };
            float[] min = { low.x, low.y, low.z }, extent = { size.x, size.y, size.z };
            float near = 0, far = maxDistance;
            for (int axis = 0; axis < 3; ++axis)
            {
                float t1 = (min[axis] - origin[axis]) / step[axis], t2 = (min[axis] + extent[axis] - origin[axis]) / step[axis];
                near = System.Math.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, System.Math.Max(t1, t2));
            }
            return near > 0 && near <= far ? near : (float?)null;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
    }

    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        /// <summary>
        /// maxHits is ignored and each command gets one result, where Unity gives each command
        /// maxHits result slots.
        /// </summary>
        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        // casts each command against the enabled colliders of active objects in its layer mask; runs at once
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            var colliders = GameObject.s_sceneObjects.SelectMany(go => go.components.OfType<Collider>()).Where(collider => collider.m_live).ToList();
            for (int i = 0; i < commands.Length; ++i)
            {
                var command = commands[i];
                var hit = new RaycastHit();
                foreach (var collider in colliders.Where(collider => (command.layerMask & (1 << collider.gameObject.layer)) != 0))
                {
                    var distance = collider.Raycast(command.from, command.direction, command.distance);
                    if (distance.HasValue && (hit.collider == null || distance < hit.distance))
                    {
                        hit = new RaycastHit { distance = distance.Value, collider = collider };
                    }
                }
                results[i] = hit;
            }
            return default;
        }
    }
}
