/*
 * Feeds the monster's movement into Animator parameters each frame and turns footstep animation
 * events into footstep effects. DefaultExecutionOrder(10) runs its Update after components left at
 * the default order. The step handler filters duplicate and mismatched events so each real step
 * plays once.
 */
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animator))]
    [DefaultExecutionOrder(10)]
    public sealed class MonsterAnimation : MonoBehaviour
    {
        private static readonly int IsMoving = Animator.StringToHash("IsMoving");
        private static readonly int DoorBend = Animator.StringToHash("DoorBend");
        private static readonly int WalkRate = Animator.StringToHash("WalkRate");

        [SerializeField] private NavMeshMonsterMovement movement;
        [SerializeField] private MonsterLightPresentation presentation;
        [SerializeField] private AnimationClip bentWalk;
        [SerializeField] private Transform leftFoot, rightFoot;
        private readonly float[] lastStepAt = { float.NegativeInfinity, float.NegativeInfinity };
        private Animator animator;
        private bool moving;

        private void Awake() => animator = GetComponent<Animator>();

        private void Update()
        {
            float speed = movement.TravelSpeed;
            // Speeds at or below 0.08 count as standing, which also mutes footsteps.
            moving = speed > 0.08f;
            animator.SetBool(IsMoving, moving);
            animator.SetFloat(DoorBend, movement.CrouchAmount);
            // Example: a speed of 0.5 with a WalkSpeed of 2 gives 0.25. A speed of 0.1 would give
            // 0.05, which is floored to 0.15.
            animator.SetFloat(WalkRate, Mathf.Max(0.15f, speed / movement.WalkSpeed));
        }

        /// <summary>Called exactly once on each authored footstep key.</summary>
        public void OnMonsterStep(AnimationEvent step)
        {
            // Ignores events while standing, events not fired by the Animator, and foot indices
            // other than 0 and 1.
            if (!moving || !step.isFiredByAnimator || step.intParameter < 0 || step.intParameter > 1) return;
            bool bentLocomotion = movement.CrouchAmount >= 0.5f;
            // Steps from the bentWalk clip count only when the crouch is at least 0.5, and steps
            // from other clips only below that. This drops events from the clip being blended out.
            if ((step.animatorClipInfo.clip == bentWalk) != bentLocomotion) return;
            int foot = step.intParameter;
            // Debounces each foot separately over 0.1 s.
            if (Time.time - lastStepAt[foot] < 0.1f) return;
            lastStepAt[foot] = Time.time;
            presentation.PlayFootstep(foot == 0 ? leftFoot : rightFoot, foot == 0);
        }
    }
}
