/*
 * Treats the object's box trigger as a doorway portal in local space. TryGetCrossing finds where a
 * segment crosses the box's middle plane within its X and Y extent. TryGetEntryDistance checks
 * whether a ray enters the box within a world distance, and OpenAlong uses that check to open the
 * linked door. Awake must have cached the collider before any query runs.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider))]
    public sealed class MonsterDoorway : MonoBehaviour
    {
        [SerializeField] private CottageDoor door;

        private BoxCollider trigger;
        /// <summary>
        /// The collider's center and size are in this object's local space, so they are compared
        /// against locally transformed points.
        /// </summary>
        private Bounds Volume => new Bounds(trigger.center, trigger.size);

        /// <summary>
        /// The centre of the box's bottom face, raised 0.08 local units and returned in world
        /// space.
        /// </summary>
        public Vector3 Threshold => transform.TransformPoint(
            trigger.center + Vector3.down * (trigger.size.y * 0.5f - 0.08f));

        private void Awake() => trigger = GetComponent<BoxCollider>();

        /// <summary>
        /// Returns the portal-plane crossing between two sampled path points.
        /// </summary>
        public bool TryGetCrossing(Vector3 start, Vector3 end, out float fraction)
        {
            Vector3 local = transform.InverseTransformPoint(start) - trigger.center;
            Vector3 next = transform.InverseTransformPoint(end) - trigger.center;
            fraction = 0f;
            // A disabled trigger reports no crossing.
            if (!trigger.enabled || local.z < 0f == next.z < 0f) return false;

            fraction = -local.z / (next.z - local.z);
            Vector3 hit = Vector3.Lerp(local, next, fraction);
            return Mathf.Abs(hit.x) <= trigger.size.x * 0.5f
                && Mathf.Abs(hit.y) <= trigger.size.y * 0.5f;
        }

        public bool TryGetEntryDistance(Vector3 position, Vector3 direction, float distance, out float entry)
        {
            entry = 0f;
            if (!trigger.enabled) return false;

            Vector3 origin = transform.InverseTransformPoint(position);
            Bounds volume = Volume;
            // A start point inside the box counts as an entry at distance 0.
            if (volume.Contains(origin)) return true;

            Vector3 localDirection = transform.InverseTransformVector(direction);
            float scale = localDirection.magnitude;
            // A zero distance or a zero-length direction cannot enter the box.
            if (distance <= 0f || scale <= Mathf.Epsilon) return false;

            // Keep localDistance and worldDistance in the same units even when
            // the authored doorway parent is non-uniformly scaled.
            if (!volume.IntersectRay(new Ray(origin, localDirection / scale), out float localEntry)) return false;
            // Example: a one-unit world direction under a parent scaled by 0.5 has a local length
            // of 2, so a local entry of 4 becomes 2 in world units.
            entry = localEntry / scale;
            return entry <= distance;
        }

        public void OpenAlong(Vector3 position, Vector3 direction, float distance)
        {
            // The door opens only if it is active and the path is already inside, or enters,
            // within distance.
            if (door != null && door.isActiveAndEnabled && TryGetEntryDistance(position, direction, distance, out _)) door.Open();
        }
    }
}
