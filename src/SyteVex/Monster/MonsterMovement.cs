using UnityEngine;

namespace SyteVex.Monster
{
    public enum MoveResult
    {
        Moving,
        Arrived,
        Unreachable
    }

    /// <summary>Seam for the monster's navmesh and pathfinding movement.</summary>
    public abstract class MonsterMovement : MonoBehaviour
    {
        /// <summary>
        /// Called every frame with the current destination; the result reports progress or failure.
        /// </summary>
        public abstract MoveResult MoveTowards(Vector3 destination, float deltaTime);
        public abstract void Stop();

        /// <summary>Direct pursuit seam. Defaults to the searching movement.</summary>
        public virtual MoveResult ChaseTowards(Vector3 destination, float deltaTime) => MoveTowards(destination, deltaTime);
    }
}
