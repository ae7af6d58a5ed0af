/*
 * Implements a lamp target that can be broken and repaired. StateChanged fires only when the
 * broken flag actually flips, and availability requires an active component, an intact lamp and an
 * approach point.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class LampTarget : MonsterLampTarget
    {
        [SerializeField] private Transform approachPoint;
        /// <summary>
        /// Serialized, so a lamp can start the scene already broken.
        /// </summary>
        [SerializeField] private bool isBroken;

        public bool IsBroken => isBroken;
        public override bool IsAvailable => isActiveAndEnabled && !isBroken && approachPoint != null;
        public override Vector3 ApproachPosition => approachPoint.position;
        public event System.Action<LampTarget> StateChanged;

        public override bool TryBreak()
        {
            // An unavailable lamp, including an already broken one, returns false and raises no
            // event.
            if (!IsAvailable) return false;
            isBroken = true;
            StateChanged?.Invoke(this);
            return true;
        }

        public bool TryRepair()
        {
            // Repair does not require the component to be active; it only requires the lamp to be
            // broken.
            if (!isBroken) return false;
            isBroken = false;
            StateChanged?.Invoke(this);
            return true;
        }
    }
}
