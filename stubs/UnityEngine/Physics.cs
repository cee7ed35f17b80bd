// Stand-in for the game engine's physics (UnityEngine): casts against box colliders. A BoxCollider
// on an active object whose layer is in the mask is solid; a cast that starts inside a box does not
// hit that box, and a sphere cast is a ray against the box grown by the radius.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// The trigger setting is ignored in every cast here, unlike Unity, where it decides
        /// whether trigger colliders can be hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask);

        /// <summary>
        /// The grown box has square corners where Unity's swept sphere is rounded, so near a box
        /// corner this cast can hit sooner and report a shorter distance than Unity would.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, radius, out hitInfo, maxDistance, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, end - start, 0f, out _, (end - start).magnitude, layerMask);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Solids(layerMask))
            {
                float squared = 0f;
                for (int axis = 0; axis < 3; axis++)
                {
                    float p = position[axis];
                    float outside = p < box.min[axis] ? box.min[axis] - p : p > box.max[axis] ? p - box.max[axis] : 0f;
                    squared += outside * outside;
                }
                if (squared <= radius * radius) return true;
            }
            return false;
        }

        private static IEnumerable<Bounds> Solids(int layerMask)
        {
            foreach (var gameObject in PlayerLoop.objects)
            {
                if (!gameObject.activeInHierarchy || (layerMask & (1 << gameObject.layer)) == 0) continue;
                foreach (var component in gameObject.components)
                {
                    if (component is BoxCollider box) yield return box.bounds;
                }
            }
        }

        private static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            direction = direction.normalized;
            float best = float.MaxValue;
            foreach (var box in Solids(layerMask))
            {
                // Slab test against the box grown by the radius.
                float enter = float.MinValue;
                float exit = float.MaxValue;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float o = origin[axis];
                    float d = direction[axis];
                    float low = box.min[axis] - radius;
                    float high = box.max[axis] + radius;
                    if (Math.Abs(d) < 1e-8f)
                    {
                        if (o < low || o > high) exit = float.MinValue;
                        continue;
                    }
                    float t1 = (low - o) / d;
                    float t2 = (high - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter <= exit && enter >= 0f && enter <= maxDistance && enter < best) best = enter;
            }
            if (best == float.MaxValue) return false;
            hit = new RaycastHit { point = origin + direction * best, distance = best };
            return true;
        }
    }
}
