// Stand-in for Unity's physics (UnityEngine): sphere colliders and the two ray casts the addon makes,
// over the colliders on active game objects, by layer mask, distance and trigger setting.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // Unity hits triggers unless asked not to (Physics.queriesHitTriggers is on by default).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        /// <summary>Fills the buffer, in no particular order, and returns how many were hit.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            // Only sphere colliders count here, and disabled colliders are not skipped. Unity's
            // ray casts test every collider type and skip disabled ones.
            foreach (SphereCollider sphere in Object.FindObjectsOfType<SphereCollider>())
            {
                if ((layerMask & (1 << sphere.gameObject.layer)) == 0 || (sphere.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Vector3 toCentre = sphere.transform.position + sphere.center - origin;
                float along = Vector3.Dot(toCentre, dir);
                float r2 = sphere.radius * sphere.radius, miss2 = toCentre.sqrMagnitude - along * along;
                if (toCentre.sqrMagnitude <= r2 || miss2 > r2) continue; // a ray from inside a collider doesn't hit it
                float distance = along - Mathf.Sqrt(r2 - miss2);
                if (distance >= 0f && distance <= maxDistance) hits.Add(new RaycastHit { collider = sphere, distance = distance });
            }
            return hits;
        }
    }
}
