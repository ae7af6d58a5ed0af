/*
 * Decides whether a world point lies inside a lamp's lit volume, which is either an upright
 * cylinder or a box in the zone's local space. ContainsLight also requires the lamp to be working,
 * while ContainsPosition tests only the shape. The editor gizmo draws the volume and colours it by
 * whether the zone's own origin is lit.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class LampLightZone : MonoBehaviour
    {
        [SerializeField] private Light source;
        [SerializeField] private CeilingLamp fixture;
        /// <summary>
        /// The cylinder is measured in local units around the local Y axis, from just below the
        /// origin up to height.
        /// </summary>
        [SerializeField, Min(0.1f)] private float radius = 2.65f;
        [SerializeField, Min(0.1f)] private float height = 3f;
        [SerializeField] private bool useBox;
        /// <summary>
        /// The box is in local space; by default it is centred one unit above the origin.
        /// </summary>
        [SerializeField] private Bounds box = new Bounds(Vector3.up, new Vector3(3f, 2f, 3f));

        public bool ContainsLight(Vector3 worldPosition)
        {
            return HasWorkingLamp() && ContainsPosition(worldPosition);
        }

        public CeilingLamp Fixture => fixture;

        public bool ContainsPosition(Vector3 worldPosition)
        {
            // A disabled zone contains nothing, whatever the lamp's state.
            if (!isActiveAndEnabled) return false;
            // Working in local space makes the volume follow the transform's position, rotation
            // and scale.
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            if (useBox) return box.Contains(local);
            // The -0.15 floor lets points slightly below the origin count. Example: with radius
            // 2.65, local (2, 1, 1.5) gives 4 + 2.25 = 6.25, which is within 7.0225, so the point
            // is inside.
            return local.y >= -0.15f && local.y <= height
                && local.x * local.x + local.z * local.z <= radius * radius;
        }

        private bool HasWorkingLamp()
        {
            // A fixture, when assigned, decides alone; otherwise an active Light counts as
            // working, and with neither the zone is dark.
            return fixture != null ? fixture.IsWorking : source != null && source.isActiveAndEnabled;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = ContainsLight(transform.position) ? Color.yellow : Color.gray;
            // The matrix is saved and restored so other gizmos are not drawn in this zone's local
            // space.
            Matrix4x4 previous = Gizmos.matrix;
            Gizmos.matrix = transform.localToWorldMatrix;
            if (useBox) Gizmos.DrawWireCube(box.center, box.size);
            else
            {
                DrawRing(0f);
                DrawRing(height);
                Gizmos.DrawLine(Vector3.right * radius, Vector3.right * radius + Vector3.up * height);
                Gizmos.DrawLine(Vector3.left * radius, Vector3.left * radius + Vector3.up * height);
            }
            Gizmos.matrix = previous;
        }

        private void DrawRing(float y)
        {
            const int steps = 32;
            Vector3 previous = new Vector3(radius, y, 0f);
            for (int index = 1; index <= steps; index++)
            {
                // Step 32 reaches an angle of 2π, which closes the ring back at the starting
                // point.
                float angle = index * Mathf.PI * 2f / steps;
                Vector3 next = new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
