/*
 * Tests whether a path segment passes through a gate lying in the waypoint's local z = 0 plane.
 * The gate is width wide and reaches 0.55 above and below the origin; on success, fraction reports
 * how far along the segment the crossing lies.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class MonsterCorridorWaypoint : MonoBehaviour
    {
        [SerializeField, Min(0.1f)] private float width = 2f;

        public bool Crosses(Vector3 start, Vector3 end, out float fraction)
        {
            start = transform.InverseTransformPoint(start);
            end = transform.InverseTransformPoint(end);
            fraction = 0f;
            // Endpoints on the same side do not cross, and a point exactly at z = 0 counts as the
            // non-negative side. This also keeps the division below from being zero.
            if (start.z < 0f == end.z < 0f) return false;

            // Example: start.z = -1 and end.z = 3 give a fraction of 1/4 = 0.25.
            fraction = -start.z / (end.z - start.z);
            Vector3 hit = Vector3.Lerp(start, end, fraction);
            return Mathf.Abs(hit.x) <= width * 0.5f && Mathf.Abs(hit.y) <= 0.55f;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(transform.position, 0.09f);
            Vector3 edge = transform.right * (width * 0.5f);
            Gizmos.DrawLine(transform.position - edge, transform.position + edge);
        }
    }
}
