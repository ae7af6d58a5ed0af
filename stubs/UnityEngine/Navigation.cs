// Stand-in for Unity's navigation, written for this project because the Unity engine cannot run
// here. The walkable surface is the upward face of every solid scenery box; paths are straight.

namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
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
    // Every surface is in the built-in Walkable area (area 0).
    const int WalkableArea = 1;
    const float EndProjection = 0.5f;

    internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        float infinity = float.PositiveInfinity, nearest = infinity;
        hit = new NavMeshHit { position = new Vector3(infinity, infinity, infinity) };
        if ((areaMask & WalkableArea) == 0) return false;
        foreach (var collider in Engine.Live<BoxCollider>())
        {
            // Moving bodies and agents are not baked scenery.
            if (!collider.enabled || collider.isTrigger || collider.GetComponent<Rigidbody>() != null
                || collider.GetComponentInParent<NavMeshAgent>() != null)
                continue;
            var box = collider.Solid;
            int up = 0;
            for (int index = 1; index < 3; index++)
                if (Mathf.Abs(box.Axis(index).y) > Mathf.Abs(box.Axis(up).y)) up = index;
            Vector3 point = box.center + box.Axis(up) * (Mathf.Sign(box.Axis(up).y) * box.Half(up));
            for (int index = 0; index < 3; index++)
                if (index != up)
                    point += box.Axis(index) * Mathf.Clamp(Vector3.Dot(source - box.center, box.Axis(index)), -box.Half(index), box.Half(index));
            float distance = Vector3.Distance(point, source);
            if (distance <= maxDistance && distance < nearest)
            {
                nearest = distance;
                hit = new NavMeshHit { position = point };
            }
        }
        return nearest < infinity;
    }

    // Both ends must lie on the surface.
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
    const float OnMeshTolerance = 0.3f, AngularSpeed = 120f;
    readonly NavMeshPath path = new();
    Vector3 simulated, lastWritten;
    bool placed, onMesh, hasPath, followTransform = true;

    public int agentTypeID { get; set; }
    public int areaMask { get; set; } = NavMesh.AllAreas;
    public float speed { get; set; } = 3.5f;
    public float stoppingDistance { get; set; }
    public bool autoBraking { get; set; } = true;
    public float baseOffset { get; set; }
    public bool isStopped { get; set; }
    public bool updateRotation { get; set; } = true;
    public Vector3 velocity { get; private set; }
    public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;
    public bool pathPending => false;
    // A path runs straight between two points of the surface, so an agent walking it stays on the
    // mesh even where the line leaves the tops of the colliders, as between floors.
    public bool isOnNavMesh
    {
        get
        {
            Sync();
            return onMesh;
        }
    }
    public Vector3 steeringTarget => hasPath ? Destination : nextPosition;
    public float remainingDistance => hasPath ? Vector3.Distance(nextPosition, Destination) : 0f;
    Vector3 Destination => path.corners[path.corners.Length - 1];
    Vector3 FootOfTransform => transform.position - Vector3.up * baseOffset;

    // Turned back on, it moves the transform to the simulated position next frame.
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
        // A point off the surface is ignored.
        set => Snap(value, OnMeshTolerance + Mathf.Abs(baseOffset));
    }

    bool Snap(Vector3 point, float tolerance)
    {
        if (!NavMesh.Sample(point, out NavMeshHit hit, tolerance, areaMask)) return false;
        simulated = hit.position;
        placed = onMesh = true;
        return true;
    }

    void Place()
    {
        simulated = FootOfTransform;
        onMesh = Snap(simulated, OnMeshTolerance);
        lastWritten = transform.position;
        placed = true;
    }

    void Follow()
    {
        transform.position = simulated + Vector3.up * baseOffset;
        lastWritten = transform.position;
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
        if (!Snap(newPosition, OnMeshTolerance)) return false;
        ResetPath();
        if (updatePosition) Follow();
        return true;
    }

    internal override void EngineAfterUpdate(float deltaTime)
    {
        Sync();
        velocity = Vector3.zero;
        if (hasPath && !isStopped && deltaTime > 0f)
        {
            // No acceleration is modelled.
            Vector3 toGoal = Destination - simulated;
            float travel = Mathf.Min(speed * deltaTime, toGoal.magnitude - stoppingDistance);
            if (travel > 0f)
            {
                Vector3 movement = toGoal.normalized * travel;
                simulated += movement;
                velocity = movement / deltaTime;
            }
        }
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), AngularSpeed * deltaTime);
        if (updatePosition) Follow();
    }
}
