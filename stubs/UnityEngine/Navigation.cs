// Stand-in for Unity's navigation, written for this project because the Unity engine cannot run
// here. The baked scenery is every solid box collider on a static game object; its walkable
// surface is a grid of points on the boxes' tops, and paths are the shortest ways over it.
using System.Collections.Generic;
using System.Linq;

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
    // The bake settings of Unity's built-in Humanoid agent type, the only one here: radius 0.5 m,
    // height 2 m, steps up to 0.75 m.
    const float AgentRadius = 0.5f, AgentHeight = 2f, StepHeight = 0.75f;
    // Points 0.1 m apart, so the narrowest way here, a 1.2 m doorway less the radius on both
    // sides, still holds points.
    const float Spacing = 0.1f;

    // The surface baked from one set of static colliders: each point stands for the square cell
    // around it, and is linked to the points of the eight cells around that it can step to.
    sealed class Surface
    {
        public List<Collider> baked;
        public readonly List<Vector3> points = new();
        public readonly List<List<int>> links = new();
        public readonly Dictionary<(int, int), List<int>> cells = new();
    }

    static Surface surface;

    static int Cell(float coordinate) => Mathf.RoundToInt(coordinate / Spacing);
    static (int, int) CellOf(Vector3 point) => (Cell(point.x), Cell(point.z));

    // Baked again whenever the static colliders change, as when a scene loads.
    static Surface Baked()
    {
        var solids = Engine.Live<BoxCollider>().Where(collider => collider.enabled && !collider.isTrigger
            && collider.gameObject.isStatic).ToList<Collider>();
        if (surface != null && surface.baked.SequenceEqual(solids))
            return surface;
        surface = new Surface { baked = solids };
        // Solids count by their bounds, which fit the level's upright boxes.
        var extents = solids.ConvertAll(collider => collider.bounds);
        foreach (var bounds in extents)
            for (int column = Cell(bounds.min.x); column <= Cell(bounds.max.x); column++)
                for (int row = Cell(bounds.min.z); row <= Cell(bounds.max.z); row++)
                {
                    var point = new Vector3(column * Spacing, bounds.max.y, row * Spacing);
                    if (point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z
                        || Blocked(point, extents) || At(surface, (column, row), point.y, 0.01f) >= 0)
                        continue;
                    if (!surface.cells.TryGetValue((column, row), out var cell))
                        surface.cells[(column, row)] = cell = new List<int>();
                    cell.Add(surface.points.Count);
                    surface.points.Add(point);
                }
        foreach (var point in surface.points)
        {
            var links = new List<int>();
            var (column, row) = CellOf(point);
            for (int across = -1; across <= 1; across++)
                for (int along = -1; along <= 1; along++)
                {
                    int next = across == 0 && along == 0 ? -1 : At(surface, (column + across, row + along), point.y, StepHeight);
                    if (next >= 0) links.Add(next);
                }
            surface.links.Add(links);
        }
        return surface;
    }

    // Another solid within the agent's height above the point covers it; one that rises more than
    // a step above it also keeps the agent's radius away.
    static bool Blocked(Vector3 point, List<Bounds> solids)
    {
        const float Clear = 0.01f;
        Vector3 lowest = point + Vector3.up * Clear, highest = point + Vector3.up * AgentHeight;
        Vector3 foot = point + new Vector3(-AgentRadius, StepHeight, -AgentRadius), head = point + new Vector3(AgentRadius, AgentHeight, AgentRadius);
        foreach (var solid in solids)
        {
            Vector3 low = solid.min, high = solid.max;
            if (!Apart(low, highest) && !Apart(lowest, high) || !Apart(low, head) && !Apart(foot, high))
                return true;
        }
        return false;
    }

    static bool Apart(Vector3 low, Vector3 high) => low.x >= high.x || low.y >= high.y || low.z >= high.z;

    // The point of a cell nearest the height, if within the reach.
    static int At(Surface mesh, (int, int) cell, float height, float reach)
    {
        int found = -1;
        if (mesh.cells.TryGetValue(cell, out var points))
            foreach (int index in points)
            {
                float distance = Mathf.Abs(mesh.points[index].y - height);
                if (distance <= reach && (found < 0 || distance < Mathf.Abs(mesh.points[found].y - height)))
                    found = index;
            }
        return found;
    }

    // The nearest place of the surface: the nearest point of the nearest cell.
    static int Nearest(Surface mesh, Vector3 source, float maxDistance, int areaMask, out NavMeshHit hit)
    {
        float infinity = float.PositiveInfinity, nearest = infinity, half = Spacing * 0.5f;
        hit = new NavMeshHit { position = new Vector3(infinity, infinity, infinity) };
        int found = -1;
        if ((areaMask & WalkableArea) == 0)
            return found;
        for (int column = Cell(source.x - maxDistance); column <= Cell(source.x + maxDistance); column++)
            for (int row = Cell(source.z - maxDistance); row <= Cell(source.z + maxDistance); row++)
            {
                if (!mesh.cells.TryGetValue((column, row), out var points))
                    continue;
                foreach (int index in points)
                {
                    Vector3 point = mesh.points[index];
                    point = new Vector3(Mathf.Clamp(source.x, point.x - half, point.x + half), point.y,
                        Mathf.Clamp(source.z, point.z - half, point.z + half));
                    float distance = Vector3.Distance(point, source);
                    if (distance <= maxDistance && distance < nearest)
                    {
                        nearest = distance;
                        found = index;
                        hit = new NavMeshHit { position = point };
                    }
                }
            }
        return found;
    }

    internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask) =>
        Nearest(Baked(), source, maxDistance, areaMask, out hit) >= 0;

    // The same place moved onto the surface's height nearest the level it stood at.
    internal static Vector3 Ground(Vector3 point, float level)
    {
        var mesh = Baked();
        int index = At(mesh, CellOf(point), level, StepHeight);
        return new Vector3(point.x, index >= 0 ? mesh.points[index].y : level, point.z);
    }

    // A* over the linked points, with the straight distance left as the estimate.
    static List<int> Search(Surface mesh, int from, int to)
    {
        var cost = new float[mesh.points.Count];
        var previous = new int[cost.Length];
        var done = new bool[cost.Length];
        System.Array.Fill(cost, float.PositiveInfinity);
        cost[from] = 0f;
        var open = new PriorityQueue<int, float>();
        open.Enqueue(from, 0f);
        while (open.TryDequeue(out int point, out _))
        {
            if (point == to)
            {
                var way = new List<int> { to };
                while (way[0] != from)
                    way.Insert(0, previous[way[0]]);
                return way;
            }
            if (done[point])
                continue;
            done[point] = true;
            foreach (int next in mesh.links[point])
            {
                float through = cost[point] + Vector3.Distance(mesh.points[point], mesh.points[next]);
                if (through >= cost[next])
                    continue;
                cost[next] = through;
                previous[next] = point;
                open.Enqueue(next, through + Vector3.Distance(mesh.points[next], mesh.points[to]));
            }
        }
        return null;
    }

    // Whether the straight line between two places stays on the surface, stepping from cell to
    // linked cell: samples a quarter cell apart.
    static bool Straight(Surface mesh, Vector3 start, int from, Vector3 end, int to)
    {
        int point = from, samples = Mathf.CeilToInt(Vector3.Distance(start, end) / (Spacing * 0.25f));
        for (int sample = 1; sample <= samples && point >= 0; sample++)
        {
            var cell = CellOf(Vector3.Lerp(start, end, sample / (float)samples));
            if (cell == CellOf(mesh.points[point]))
                continue;
            int link = mesh.links[point].FindIndex(next => CellOf(mesh.points[next]) == cell);
            point = link >= 0 ? mesh.links[point][link] : -1;
        }
        return point == to;
    }

    // Both ends must lie on the surface and be joined over it; the corners are the ends and the
    // points where the way turns.
    internal static bool Path(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
    {
        var mesh = Baked();
        int from = Nearest(mesh, source, EndProjection, areaMask, out NavMeshHit start);
        int to = Nearest(mesh, target, EndProjection, areaMask, out NavMeshHit end);
        var way = from >= 0 && to >= 0 ? Search(mesh, from, to) : null;
        path.status = way != null ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        path.corners = new Vector3[0];
        if (way == null)
            return false;
        if (way.Count == 1)
            way.Add(to);
        var places = way.ConvertAll(point => mesh.points[point]);
        places[0] = start.position;
        places[places.Count - 1] = end.position;
        var corners = new List<Vector3> { places[0] };
        for (int anchor = 0, index = 2; index < places.Count; index++)
        {
            if (Straight(mesh, places[anchor], way[anchor], places[index], way[index]))
                continue;
            anchor = index - 1;
            corners.Add(places[anchor]);
        }
        corners.Add(places[places.Count - 1]);
        path.corners = corners.ToArray();
        return true;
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
    // The path's corner that the agent walks to.
    int corner;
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
    public bool isOnNavMesh
    {
        get
        {
            Sync();
            return onMesh;
        }
    }
    public Vector3 steeringTarget => hasPath ? path.corners[corner] : nextPosition;
    Vector3 FootOfTransform => transform.position - Vector3.up * baseOffset;

    // Along the path: to the next corner, then from corner to corner.
    public float remainingDistance
    {
        get
        {
            if (!hasPath)
                return 0f;
            float distance = Vector3.Distance(nextPosition, path.corners[corner]);
            for (int index = corner + 1; index < path.corners.Length; index++)
                distance += Vector3.Distance(path.corners[index - 1], path.corners[index]);
            return distance;
        }
    }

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
        // The first corner is where the agent stands.
        corner = hasPath ? 1 : 0;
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
            // No acceleration is modelled: the agent walks its speed corner by corner, on the
            // surface's height, until the stopping distance is left.
            Vector3 start = simulated;
            for (float travel = Mathf.Min(speed * deltaTime, remainingDistance - stoppingDistance); travel > 0f; corner++)
            {
                Vector3 toCorner = path.corners[corner] - simulated;
                float step = Mathf.Min(travel, toCorner.magnitude);
                simulated = NavMesh.Ground(simulated + toCorner.normalized * step, simulated.y);
                travel -= step;
                if (step < toCorner.magnitude || corner == path.corners.Length - 1)
                    break;
            }
            velocity = (simulated - start) / deltaTime;
        }
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), AngularSpeed * deltaTime);
        if (updatePosition) Follow();
    }
}
