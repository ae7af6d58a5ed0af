/*
 * Plans a NavMesh route as an ordered list of stops. The goal is projected onto the NavMesh and a
 * full path is required. When asked, active corridor waypoints that the raw path crosses become
 * stops in order along the path. Each leg between stops then gains the thresholds of the active
 * doors it crosses. If a leg fails, the route falls back to doors only. One `NavMeshPath` and one
 * crossings list are reused by every call, so one instance plans one route at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace SyteVex.Monster
{
    /// <summary>
    /// Points along a considered route. Crossed doorways and corridor waypoints
    /// become intermediate stops on the way to the goal.
    /// </summary>
    internal sealed class MonsterRoute
    {
        /// <summary>
        /// Copies the agent's type and area mask once, at construction.
        /// </summary>
        readonly NavMeshQueryFilter filter;
        readonly MonsterDoorway[] doors;
        readonly MonsterCorridorWaypoint[] corridors;
        /// <summary>
        /// Every `Calculate` overwrites this path; callers read `path.corners` right after the
        /// call.
        /// </summary>
        readonly NavMeshPath path = new NavMeshPath();
        readonly List<Vector3> corridorStops = new List<Vector3>();
        readonly List<Crossing> crossings = new List<Crossing>();
        /// <summary>
        /// Reset per leg, so a door crossed by several segments of one leg adds a single stop.
        /// </summary>
        readonly HashSet<MonsterDoorway> usedDoors = new HashSet<MonsterDoorway>();

        public MonsterRoute(NavMeshAgent agent, MonsterDoorway[] doors, MonsterCorridorWaypoint[] corridors)
        {
            filter = new NavMeshQueryFilter
            {
                agentTypeID = agent.agentTypeID,
                areaMask = agent.areaMask
            };
            this.doors = doors;
            this.corridors = corridors;
        }

        /// <summary>
        /// On success, `route` ends with the projected goal. On failure, it is empty and false is
        /// returned.
        /// </summary>
        public bool Build(Vector3 start, Vector3 goal, bool useCorridors,
                          float projectionRadius, List<Vector3> route)
        {
            route.Clear();
            if (!Project(goal, projectionRadius, out goal) || !Calculate(start, goal))
                return false;

            // A corridor walk-through is valid only if the NavMesh can pass its stops
            // in order. Otherwise the route falls back to the door-only route.
            var routeStart = start;
            corridorStops.Clear();
            if (useCorridors && path.corners.Length > 1)
                AddCorridorStops(path.corners, goal);
            corridorStops.Add(goal);

            foreach (var stop in corridorStops)
            {
                // A leg that fails is skipped while `start` stays put, so the next stop is tried
                // from the last stop reached.
                if (!Calculate(start, stop))
                    continue;
                AddDoorStops(path.corners, route);
                route.Add(stop);
                start = stop;
            }
            // The goal is always the last candidate stop, so this check fails only when the final
            // leg could not be calculated.
            if (route.Count > 0 && route[route.Count - 1] == goal)
                return true;

            route.Clear();
            if (!Calculate(routeStart, goal))
                return false;
            AddDoorStops(path.corners, route);
            route.Add(goal);
            return true;
        }

        /// <summary>
        /// Crossings are sorted by fraction along each corner segment and projected within .3. A
        /// stop is dropped if it lies within .35 of the previous stop (at first the path start) or
        /// within .4 of the goal.
        /// </summary>
        void AddCorridorStops(Vector3[] corners, Vector3 goal)
        {
            var previous = corners[0];
            for (int index = 1; index < corners.Length; ++index)
            {
                crossings.Clear();
                foreach (var corridor in corridors)
                {
                    if (corridor == null || !corridor.isActiveAndEnabled)
                        continue;
                    if (corridor.Crosses(corners[index - 1], corners[index], out var fraction))
                        crossings.Add(new Crossing(fraction, corridor.transform.position));
                }
                crossings.Sort(Crossing.Compare);

                foreach (var crossing in crossings)
                {
                    if (!Project(crossing.Point, .3f, out var stop))
                        continue;
                    if ((stop - previous).sqrMagnitude < .35f * .35f ||
                        (stop - goal).sqrMagnitude < .4f * .4f)
                        continue;
                    corridorStops.Add(stop);
                    previous = stop;
                }
            }
        }

        /// <summary>
        /// Door thresholds are projected within .25 and dropped if they lie within .06 of the leg's
        /// start or end, which the route already covers.
        /// </summary>
        void AddDoorStops(Vector3[] corners, List<Vector3> route)
        {
            usedDoors.Clear();
            for (int index = 1; index < corners.Length; ++index)
            {
                crossings.Clear();
                foreach (var door in doors)
                {
                    if (door == null || !door.isActiveAndEnabled)
                        continue;
                    if (!door.TryGetCrossing(corners[index - 1], corners[index], out var fraction))
                        continue;
                    if (!usedDoors.Add(door))
                        continue;
                    crossings.Add(new Crossing(fraction, door.Threshold));
                }
                crossings.Sort(Crossing.Compare);

                foreach (var crossing in crossings)
                {
                    if (!Project(crossing.Point, .25f, out var stop))
                        continue;
                    if ((stop - corners[0]).sqrMagnitude <= .06f * .06f)
                        continue;
                    if ((stop - corners[corners.Length - 1]).sqrMagnitude <= .06f * .06f)
                        continue;
                    route.Add(stop);
                }
            }
        }

        /// <summary>
        /// A partial path counts as a failure.
        /// </summary>
        bool Calculate(Vector3 start, Vector3 end) =>
            NavMesh.CalculatePath(start, end, filter, path) && path.status == NavMeshPathStatus.PathComplete;

        bool Project(Vector3 point, float radius, out Vector3 projected)
        {
            bool found = NavMesh.SamplePosition(point, out var hit, radius, filter);
            // `projected` is set even when sampling fails; callers ignore it then.
            projected = hit.position;
            return found;
        }

        readonly struct Crossing
        {
            public readonly float Fraction;
            public readonly Vector3 Point;

            public Crossing(float fraction, Vector3 point)
            {
                Fraction = fraction;
                Point = point;
            }

            /// <summary>
            /// Orders crossings by their fraction along one segment, from start to end.
            /// </summary>
            public static int Compare(Crossing first, Crossing second) => first.Fraction.CompareTo(second.Fraction);
        }
    }
}
