// Stand-in for Unity's navigation (NavMesh queries and NavMeshAgent), written for this project
// because the Unity engine cannot run here. The walkable surface is the upward face of every
// enabled solid BoxCollider of static scenery; paths are straight lines between projected ends.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // Every surface belongs to the built-in Walkable area (area 0).
        const int WalkableArea = 1;
        const float EndProjection = 0.5f;

        // The nearest point on the upward face of the scenery boxes within maxDistance.
        internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float infinity = float.PositiveInfinity;
            hit = new NavMeshHit { position = new Vector3(infinity, infinity, infinity), distance = infinity };
            if ((areaMask & WalkableArea) == 0) return false;
            foreach (var collider in Engine.Live<BoxCollider>())
            {
                // Moving bodies and agents are not part of the baked scenery.
                if (!collider.enabled || collider.isTrigger || collider.GetComponent<Rigidbody>() != null
                    || collider.GetComponentInParent<NavMeshAgent>() != null)
                    continue;
                var box = collider.Solid;
                int up = 0;
                for (int index = 1; index < 3; index++)
                    if (Mathf.Abs(box.Axis(index).y) > Mathf.Abs(box.Axis(up).y)) up = index;
                Vector3 point = box.center + box.Axis(up) * (Mathf.Sign(box.Axis(up).y) * box.Half(up));
                for (int index = 0; index < 3; index++)
                {
                    float along = Vector3.Dot(source - box.center, box.Axis(index));
                    if (index != up) point += box.Axis(index) * Mathf.Clamp(along, -box.Half(index), box.Half(index));
                }
                float distance = Vector3.Distance(point, source);
                if (distance <= maxDistance && distance < hit.distance)
                    hit = new NavMeshHit { position = point, distance = distance, hit = true };
            }
            return hit.hit;
        }

        // Straight paths: both ends must lie on the surface.
        internal static bool Path(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            bool found = Sample(source, out NavMeshHit start, EndProjection, areaMask);
            found &= Sample(target, out NavMeshHit end, EndProjection, areaMask);
            path.corners = found ? new[] { start.position, end.position } : new Vector3[0];
            path.status = found ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return found;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            Sample(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            Path(sourcePosition, targetPosition, filter.areaMask, path);
    }

    public class NavMeshAgent : Behaviour
    {
        const float OnMeshTolerance = 0.3f;
        readonly NavMeshPath path = new NavMeshPath();
        Vector3 simulated, lastWritten;
        bool placed, followTransform = true;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float baseOffset { get; set; }
        public bool isStopped { get; set; }
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public bool hasPath { get; private set; }
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;
        // Paths are computed at once.
        public bool pathPending => false;
        public bool isOnNavMesh => NavMesh.Sample(nextPosition, out _, OnMeshTolerance, areaMask);
        public Vector3 steeringTarget => hasPath ? Destination : nextPosition;
        public float remainingDistance => hasPath ? Vector3.Distance(nextPosition, Destination) : 0f;
        Vector3 Destination => path.corners[path.corners.Length - 1];
        Vector3 FootOfTransform => transform.position - Vector3.up * baseOffset;

        // Turning it back on moves the transform to the simulated position on the next frame.
        public bool updatePosition
        {
            get => followTransform;
            set
            {
                if (value && !followTransform) lastWritten = transform.position;
                followTransform = value;
            }
        }

        public Vector3 nextPosition
        {
            get { Sync(); return simulated; }
            // The simulated position stays on the surface; a point off it is ignored.
            set
            {
                if (NavMesh.Sample(value, out NavMeshHit hit, OnMeshTolerance + Mathf.Abs(baseOffset), areaMask))
                {
                    simulated = hit.position;
                    placed = true;
                }
            }
        }

        void Place()
        {
            simulated = FootOfTransform;
            if (NavMesh.Sample(simulated, out NavMeshHit hit, OnMeshTolerance, areaMask)) simulated = hit.position;
            lastWritten = transform.position;
            placed = true;
        }

        void OnEnable() => Place();

        // A transform moved by a script carries the agent along, as a warp would.
        void Sync()
        {
            if (!placed) Place();
            else if (updatePosition && (transform.position - lastWritten).sqrMagnitude > 1e-8f)
            {
                nextPosition = FootOfTransform;
                lastWritten = transform.position;
            }
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.Path(nextPosition, targetPosition, areaMask, path);

        public bool SetDestination(Vector3 target)
        {
            hasPath = NavMesh.Path(nextPosition, target, areaMask, path);
            pathStatus = path.status;
            return hasPath;
        }

        public void ResetPath()
        {
            path.corners = new Vector3[0];
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.Sample(newPosition, out NavMeshHit hit, OnMeshTolerance, areaMask)) return false;
            simulated = hit.position;
            placed = true;
            ResetPath();
            if (updatePosition)
            {
                transform.position = simulated + Vector3.up * baseOffset;
                lastWritten = transform.position;
            }
            return true;
        }

        internal override void EngineAfterUpdate(float deltaTime)
        {
            Sync();
            velocity = Vector3.zero;
            if (hasPath && !isStopped && deltaTime > 0f)
            {
                // Speed changes at once (acceleration is not modelled); the agent stops at stoppingDistance.
                Vector3 toGoal = Destination - simulated;
                float travel = Mathf.Min(speed * deltaTime, toGoal.magnitude - stoppingDistance);
                if (travel > 0f)
                {
                    Vector3 movement = toGoal.normalized * travel;
                    simulated += movement;
                    velocity = movement / deltaTime;
                }
            }
            if (updateRotation && new Vector3(velocity.x, 0f, velocity.z).sqrMagnitude > 1e-6f)
            {
                var facing = Quaternion.LookRotation(new Vector3(velocity.x, 0f, velocity.z));
                transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, angularSpeed * deltaTime);
            }
            if (updatePosition)
            {
                transform.position = simulated + Vector3.up * baseOffset;
                lastWritten = transform.position;
            }
        }
    }
}
