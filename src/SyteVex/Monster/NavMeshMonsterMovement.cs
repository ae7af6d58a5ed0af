/*
 * Moves the monster along `MonsterRoute` stops with a `NavMeshAgent`, aiming the agent at one stop
 * at a time. A call to `MoveTowards` or `ChaseTowards` rebuilds the route when needed, advances
 * stops and opens doors just ahead. `Update` separately eases `CrouchAmount` toward a bend based
 * on how close the steering line is to entering a doorway. `Stop` clears the destination, so the
 * next move rebuilds the route.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace SyteVex.Monster
{
    [DefaultExecutionOrder(-10)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class NavMeshMonsterMovement : MonsterMovement
    {
        /// <summary>
        /// The door-opening probe reaches as far as .45 seconds of travel at the current speed.
        /// </summary>
        const float DoorOpeningLeadTime = .45f;
        /// <summary>
        /// The crouch lookahead covers .6 seconds of travel, but never less than .8 units.
        /// </summary>
        const float DoorBendLeadTime = .6f;
        public float CrouchAmount { get; private set; }
        [SerializeField, Min(.1f)] float walkSpeed = .9f;
        [SerializeField, Min(.1f)] float chaseSpeed = 2.55f;
        /// <summary>
        /// `CrouchAmount` changes by at most 1 per .45 seconds, so a full bend takes .45 s.
        /// </summary>
        const float DoorBendTransitionTime = .45f;
        /// <summary>
        /// Remaining distance at which an intermediate stop counts as reached.
        /// </summary>
        const float WaypointTolerance = .07f;

        /// <summary>
        /// A chase goal may lie up to 1.8 from the NavMesh; a walk goal may lie up to 1.35.
        /// </summary>
        const float PlayerProjectionRadius = 1.8f;
        const float LampProjectionRadius = 1.35f;

        NavMeshAgent agent;
        MonsterDoorway[] doorways;
        MonsterRoute planner;
        readonly List<Vector3> route = new List<Vector3>();
        /// <summary>
        /// Index into `route` of the stop the agent is currently heading for.
        /// </summary>
        int routeIndex;
        bool lastChasing;
        Vector3 lastDestination;
        float nextRepathAt;
        bool hasDestination;

        /// <summary>Walking-pace speed.</summary>
        public float WalkSpeed => walkSpeed;

        /// <summary>
        /// The planar speed the monster is actually travelling at right now.
        /// Off the navmesh or when stopped it reports zero.
        /// </summary>
        public float TravelSpeed
        {
            get
            {
                if (agent == null || !agent.isOnNavMesh || agent.isStopped)
                    return 0f;
                return Vector3.ProjectOnPlane(agent.velocity, Vector3.up).magnitude;
            }
        }

        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            // Doors and corridor waypoints are collected once, here.
            doorways = FindObjectsByType<MonsterDoorway>();
            planner = new MonsterRoute(agent, doorways, FindObjectsByType<MonsterCorridorWaypoint>());
        }

        void OnDisable() => Stop();

        /// <summary>
        /// Walking uses corridor stops and a .18 stopping distance.
        /// </summary>
        public override MoveResult MoveTowards(Vector3 destination, float deltaTime) =>
            Move(destination, false, .18f);

        /// <summary>
        /// Chasing skips corridor stops and stops .55 short.
        /// </summary>
        public override MoveResult ChaseTowards(Vector3 destination, float deltaTime) =>
            Move(destination, true, .55f);

        void Update()
        {
            Vector3 doorProbe = DoorProbePosition;
            // When idle, steering is zero, so the distance is zero too.
            Vector3 steering = hasDestination && agent.isOnNavMesh && !agent.isStopped
                ? agent.steeringTarget - transform.position
                : Vector3.zero;
            // Example: chasing at 2.55 gives a lead of max(.8, 1.53) = 1.53; walking at .9 gives
            // max(.8, .54) = .8.
            float lead = Mathf.Max(.8f, agent.speed * DoorBendLeadTime);
            float distance = Mathf.Min(steering.magnitude, lead);
            Vector3 direction = steering.normalized;
            float target = 0f;
            foreach (var door in doorways)
            {
                if (door == null || !door.isActiveAndEnabled)
                    continue;
                if (door.TryGetEntryDistance(doorProbe, direction, distance, out var entry))
                    target = Mathf.Max(target, Mathf.SmoothStep(1f, 0f, entry / lead));
            }
            CrouchAmount = Mathf.MoveTowards(CrouchAmount, target, Time.deltaTime / DoorBendTransitionTime);
        }

        /// <summary>
        /// The probe sits .45 above the ground, correcting for the agent's base offset.
        /// </summary>
        Vector3 DoorProbePosition => transform.position + Vector3.up * (.45f - agent.baseOffset);

        public override void Stop()
        {
            hasDestination = false;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
            }
        }

        MoveResult Move(Vector3 destination, bool chasing, float stoppingDistance)
        {
            if (!agent.isOnNavMesh)
                return MoveResult.Unreachable;

            agent.speed = chasing ? chaseSpeed : walkSpeed;
            // The destination only counts as moved once it shifts more than .2 units.
            bool destinationMoved = (destination - lastDestination).sqrMagnitude > .2f * .2f;
            // Rebuilds when there is no route, when switching between walk and chase, or when the
            // destination has moved and .15 s have passed. A target that keeps moving therefore
            // triggers at most about 6.7 rebuilds per second.
            if (!hasDestination || lastChasing != chasing || (destinationMoved && Time.time >= nextRepathAt))
            {
                routeIndex = 0;
                float projectionRadius = chasing ? PlayerProjectionRadius : LampProjectionRadius;
                if (!planner.Build(agent.nextPosition, destination, !chasing, projectionRadius, route) ||
                    !SetRouteDestination(stoppingDistance))
                {
                    Stop();
                    return MoveResult.Unreachable;
                }
                hasDestination = true;
                lastChasing = chasing;
                lastDestination = destination;
                nextRepathAt = Time.time + .15f;
            }

            // While the agent is still computing its path, the move reports Moving.
            if (agent.pathPending)
                return MoveResult.Moving;
            if (agent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                Stop();
                return MoveResult.Unreachable;
            }

            agent.isStopped = false;
            bool hasWaypoint = routeIndex < route.Count - 1;
            // Reaching an intermediate stop advances to the next one.
            if (hasWaypoint && agent.remainingDistance <= WaypointTolerance)
            {
                ++routeIndex;
                if (!SetRouteDestination(stoppingDistance))
                {
                    Stop();
                    return MoveResult.Unreachable;
                }
                return MoveResult.Moving;
            }

            var steering = agent.steeringTarget - transform.position;
            // Doors are opened along the steering line, no further ahead than the next corner.
            float openingDistance = Mathf.Min(steering.magnitude, agent.speed * DoorOpeningLeadTime);
            var openingDirection = steering.normalized;
            var doorProbe = DoorProbePosition;
            foreach (var door in doorways)
            {
                if (door != null && door.isActiveAndEnabled)
                    door.OpenAlong(doorProbe, openingDirection, openingDistance);
            }

            // Arrival is possible only on the final stop, within its stopping distance plus .05.
            return !hasWaypoint && agent.remainingDistance <= stoppingDistance + .05f
                ? MoveResult.Arrived
                : MoveResult.Moving;
        }

        /// <summary>
        /// Intermediate stops get zero stopping distance and no auto-braking, so the agent passes
        /// through them without slowing; the final stop brakes to the given distance.
        /// </summary>
        bool SetRouteDestination(float stoppingDistance)
        {
            bool intermediate = routeIndex < route.Count - 1;
            agent.stoppingDistance = intermediate ? 0f : stoppingDistance;
            agent.autoBraking = !intermediate;
            return agent.SetDestination(route[routeIndex]);
        }
    }
}
