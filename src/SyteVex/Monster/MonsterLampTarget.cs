/*
 * Abstract contract for anything the monster can walk to and break.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    public abstract class MonsterLampTarget : MonoBehaviour
    {
        public abstract bool IsAvailable { get; }
        public abstract Vector3 ApproachPosition { get; }

        public abstract bool TryBreak();
    }
}
