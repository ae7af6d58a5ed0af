/*
 * Moves the placeholder monster straight at a point with no pathfinding. Walking moves in full 3D
 * at `speed`. Chasing moves on the monster's own height plane at `chaseSpeed` and stops
 * `chaseStoppingDistance` short of the target. Neither kind of movement keeps state between calls,
 * so `Stop` has nothing to undo.
 */
using UnityEngine;

namespace SyteVex.Monster.Demo
{
    /// <summary>
    /// Deliberately small direct mover for the placeholder monster.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DirectMonsterMovement : MonsterMovement
    {
        [SerializeField, Min(.01f)] float speed = 3.5f;
        [SerializeField, Min(.01f)] float chaseSpeed = 4.8f;
        [SerializeField, Min(0f)] float chaseStoppingDistance = .85f;

        public override MoveResult MoveTowards(Vector3 destination, float deltaTime)
        {
            transform.position = Vector3.MoveTowards(transform.position, destination, speed * deltaTime);
            // Counts as arrived within .01 units, since the squared distance threshold is .0001.
            return (transform.position - destination).sqrMagnitude <= .0001f ? MoveResult.Arrived : MoveResult.Moving;
        }

        public override MoveResult ChaseTowards(Vector3 destination, float deltaTime)
        {
            var position = transform.position;
            // Flattening the target to the monster's height keeps the chase horizontal and the
            // distance planar.
            destination.y = position.y;
            float distance = Vector3.Distance(position, destination) - chaseStoppingDistance;
            // Example: the target is 2 units away and the stopping distance is .85, so 1.15 units
            // remain to travel.
            if (distance <= .01f)
                return MoveResult.Arrived;

            // Capping the step at the remaining distance keeps the move from overshooting the
            // stopping ring.
            float step = Mathf.Min(chaseSpeed * deltaTime, distance);
            transform.position = Vector3.MoveTowards(position, destination, step);
            return distance - step <= .01f ? MoveResult.Arrived : MoveResult.Moving;
        }

        public override void Stop()
        {
        }
    }
}
