/*
 * Runs a close-range jumpscare as a coroutine. It freezes the NavMeshAgent's pose, locks the
 * player's view and plays a scream while the camera turns and zooms onto the monster's face, then
 * fades to black. In the dark it moves the monster to a random reachable lamp away from the
 * player, then returns control and fades back in. IsHoldingMonster stays true during the sequence
 * and for RecoveryDuration after the teleport, and LampHunter pauses while it holds. Cancel
 * unwinds whatever part of the sequence has run; it is called on disable and by LampHunter.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace SyteVex.Monster
{
    /// <summary>
    /// Owns the lamp-breaker jumpscare and its temporary player lock.
    /// LampHunter retains lamp selection and broken-state persistence.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NavMeshAgent), typeof(MonsterLightPresentation))]
    public sealed class MonsterJumpscare : MonoBehaviour
    {
        [SerializeField] private FirstPersonController player;
        [SerializeField] private Transform neck;
        [SerializeField] private AudioClip scream;
        [SerializeField] private AudioClip recoveryBreath;

        /// <summary>
        /// Maximum distance between the monster and the player for a scare to start.
        /// </summary>
        private const float TriggerDistance = 1.65f;
        /// <summary>
        /// Turn rate for the camera, multiplied by deltaTime for each frame's step.
        /// </summary>
        private const float CameraTurnSpeed = 720f;
        private const float FadeDuration = 0.2f;
        /// <summary>
        /// Time the screen stays fully black after the teleport.
        /// </summary>
        private const float BlackoutDuration = 0.5f;
        /// <summary>
        /// Hold on the monster after the teleport, counted from before the blackout wait.
        /// </summary>
        private const float RecoveryDuration = 7.5f;
        /// <summary>
        /// Teleport spots closer than this to the player are skipped.
        /// </summary>
        private const float MinimumTeleportDistance = 4f;
        private const float ZoomDuration = 0.22f;
        /// <summary>
        /// Floor for the close-up field of view.
        /// </summary>
        private const float MinimumCloseupFieldOfView = 25f;
        /// <summary>
        /// Radius used to frame the face so it fills the view.
        /// </summary>
        private const float HeadRadius = 0.29f;

        private Transform head;
        private NavMeshAgent agent;
        private MonsterLightPresentation presentation;
        private LampInteraction lampInteraction;
        private NightClock nightClock;
        private AudioSource screamSource;
        private CanvasGroup blackout;
        /// <summary>
        /// Non-null exactly while the Play coroutine is running.
        /// </summary>
        private Coroutine sequence;
        /// <summary>
        /// Captured when the scare starts and restored at the blackout or on Cancel.
        /// </summary>
        private float normalFieldOfView;
        private float zoomElapsed;
        private float resumeMonsterAt;
        /// <summary>
        /// Set while the agent's update flags are overridden. The saved flags below are restored
        /// once, in RestoreAgentPose.
        /// </summary>
        private bool agentPoseLocked;
        private bool followAgentPosition;
        private bool followAgentRotation;

        public bool IsHoldingMonster => sequence != null || Time.time < resumeMonsterAt;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            presentation = GetComponent<MonsterLightPresentation>();
            if (player != null)
            {
                lampInteraction = player.GetComponent<LampInteraction>();
                nightClock = player.GetComponent<NightClock>();
            }
            // The head is optional; FacePosition falls back to the neck when it is missing.
            if (neck != null) head = neck.Find("head");
        }

        public bool TryBegin(MonsterLampTarget[] teleportTargets)
        {
            // Any failed check returns false with no side effects, and the caller keeps chasing.
            // The squared-distance test avoids a square root.
            if (!isActiveAndEnabled || IsHoldingMonster || player == null || !player.isActiveAndEnabled
                || player.IsPaused || player.IsCinematicLocked || scream == null || !agent.isOnNavMesh
                || (transform.position - player.transform.position).sqrMagnitude > TriggerDistance * TriggerDistance
                || !presentation.CanStartJumpscare(player.ViewPosition, NeckPosition))
                return false;

            // The agent's flags are saved before they are disabled, so the monster can be posed by
            // hand and restored later.
            followAgentPosition = agent.updatePosition;
            followAgentRotation = agent.updateRotation;
            agentPoseLocked = true;
            agent.updatePosition = false;
            agent.updateRotation = false;
            agent.ResetPath();
            agent.isStopped = true;
            Vector3 toPlayer = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
            // Turns only around the vertical axis, and skips the turn when the monster stands
            // almost on the player.
            if (toPlayer.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toPlayer);
            presentation.SetJumpscareVisibility(true);
            player.SetCinematicLocked(true);
            if (nightClock != null) nightClock.OnJumpscare();
            if (lampInteraction != null) lampInteraction.BeginJumpscare();
            // Captured before the close-up changes the field of view.
            normalFieldOfView = player.ViewCamera.fieldOfView;
            zoomElapsed = 0f;
            sequence = StartCoroutine(Play(teleportTargets));
            return true;
        }

        /// <summary>
        /// Without a neck, the neck position falls back to 1.8 units above the root.
        /// </summary>
        private Vector3 NeckPosition => neck != null ? neck.position : transform.position + Vector3.up * 1.8f;
        /// <summary>
        /// Without a head, the face falls back to 0.22 above the neck.
        /// </summary>
        private Vector3 FacePosition => head != null ? head.position + Vector3.up * 0.08f : NeckPosition + Vector3.up * 0.22f;

        private System.Collections.IEnumerator Play(MonsterLampTarget[] teleportTargets)
        {
            // The scream source is added once and reused. Its spatial blend of 0 makes it
            // non-positional.
            if (screamSource == null)
            {
                screamSource = gameObject.AddComponent<AudioSource>();
                screamSource.playOnAwake = false;
                screamSource.spatialBlend = 0f;
            }
            var settings = GameAudioSettings.Current;
            // With no settings, the mixer output is cleared and the volume falls back to 1.
            screamSource.outputAudioMixerGroup = settings?.AudioOutput;
            screamSource.volume = settings?.JumpscareVolume ?? 1f;
            screamSource.clip = scream;
            screamSource.Play();
            // The SFX clock stops during pause; keep the framing moving too.
            do { UpdateCloseup(); yield return null; } while (screamSource.isPlaying || AudioListener.pause);

            ShowBlackout();
            // The fade to black keeps tracking the face and uses scaled time.
            yield return Fade(0f, 1f, true);
            // The normal view is restored while the screen is black, so the snap back is not seen.
            player.ViewCamera.fieldOfView = normalFieldOfView;
            Teleport(teleportTargets);
            // Runs after Teleport, so the agent syncs to the new position rather than the old one.
            RestoreAgentPose();
            Vector3 settleTarget = player.transform.forward;
            // When a box was dropped, the view settles toward it on a flat heading; otherwise it
            // looks straight ahead.
            BulbBox dropped = lampInteraction != null ? lampInteraction.DropJumpscareBox() : null;
            if (dropped != null)
            {
                Vector3 toBox = Vector3.ProjectOnPlane(
                    dropped.transform.TransformPoint(dropped.GetComponent<BoxCollider>().center) - player.ViewPosition,
                    Vector3.up);
                if (toBox.sqrMagnitude > 0.01f) settleTarget = toBox;
            }
            player.TurnCinematicView(player.ViewPosition + settleTarget, 360f);
            // Recovery time is counted from here, so part of it passes during the blackout.
            resumeMonsterAt = Time.time + RecoveryDuration;
            presentation.SetJumpscareVisibility(false);
            yield return new WaitForSeconds(BlackoutDuration);
            player.SetCinematicLocked(false);
            if (lampInteraction != null) lampInteraction.RestoreReticle();
            player.PlayScaredBreath(recoveryBreath, 0.5f);
            // The fade back in uses unscaled time.
            yield return Fade(1f, 0f, false);
            blackout.gameObject.SetActive(false);
            if (lampInteraction != null) lampInteraction.EndJumpscare();
            // Cleared last, so IsHoldingMonster stays true through the whole sequence.
            sequence = null;
        }

        /// <summary>
        /// Each frame this turns the view toward the face and eases the field of view to frame it.
        /// </summary>
        private void UpdateCloseup()
        {
            Camera camera = player.ViewCamera;
            Vector3 face = FacePosition;
            player.TurnCinematicView(face, CameraTurnSpeed * Time.deltaTime);
            zoomElapsed += Time.deltaTime;
            float distance = Vector3.Distance(camera.transform.position, face);
            // Expand the half-angle that just spans the head horizontally.
            float horizontal = Mathf.Asin(Mathf.Clamp(HeadRadius / distance, 0f, 0.85f));
            // Converts the horizontal half-angle to a full vertical angle. Dividing by min(1,
            // aspect) leaves wide screens unchanged and widens the angle for narrow ones. Example:
            // at a distance of 0.58, the ratio 0.5 gives 30 degrees, so a 16:9 view needs 60
            // degrees.
            float vertical = 2f * Mathf.Atan(Mathf.Tan(horizontal) / Mathf.Min(1f, camera.aspect)) * Mathf.Rad2Deg;
            float target = Mathf.Max(MinimumCloseupFieldOfView, vertical);
            // SmoothStep clamps its input, so the zoom eases in over 0.22 s and then holds at the
            // target.
            camera.fieldOfView = Mathf.Lerp(normalFieldOfView, target, Mathf.SmoothStep(0f, 1f, zoomElapsed / ZoomDuration));
        }

        private void Teleport(MonsterLampTarget[] targets)
        {
            // Null targets leave the monster where it is.
            if (targets == null) return;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            var path = new NavMeshPath();
            // The current agent position is the result if no lamp qualifies.
            Vector3 best = agent.nextPosition;
            int candidates = 0;
            foreach (MonsterLampTarget target in targets)
            {
                // Lamp approach points more than 1.35 from the NavMesh are skipped.
                if (target == null || !NavMesh.SamplePosition(target.ApproachPosition, out NavMeshHit hit, 1.35f, filter)) continue;
                if ((hit.position - player.transform.position).sqrMagnitude < MinimumTeleportDistance * MinimumTeleportDistance) continue;
                // Keeps only spots the agent can fully reach from its current position.
                if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                // Reservoir sampling keeps each distant lamp equally likely
                // without allocating a candidate list during the scare.
                if (Random.Range(0, ++candidates) == 0) best = hit.position;
            }
            // The transform is moved only after Warp succeeds, because updatePosition is off
            // during the scare.
            if (candidates > 0 && agent.Warp(best))
            {
                transform.position = best;
                agent.isStopped = true;
            }
        }

        private void RestoreAgentPose()
        {
            // Guarded so the saved flags are applied only once per scare, whether the sequence
            // finishes or is cancelled.
            if (!agentPoseLocked) return;
            agentPoseLocked = false;
            // NavMeshAgent.Warp intentionally resets GameObject and computed
            // velocities to the NavMesh position. Re-apply the monster's forward
            // pose before giving control back to LampHunter.
            if (agent.isOnNavMesh) agent.nextPosition = transform.position;
            agent.updatePosition = followAgentPosition;
            agent.updateRotation = followAgentRotation;
        }

        private void ShowBlackout()
        {
            if (blackout == null)
            {
                // No official Sprites/Default dependency: every planar primitive
                // uses the installed UI/Default shader, including this overlay.
                GameObject overlay = new GameObject("Jumpscare Blackout", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(Image));
                // The overlay is parented to the player, so OnDestroy must remove it explicitly.
                overlay.transform.SetParent(player.transform, false);
                Canvas canvas = overlay.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The highest sorting order draws the overlay above any canvas with a lower order.
                // Raycasts are disabled so it never blocks input.
                canvas.sortingOrder = short.MaxValue;
                Image image = overlay.GetComponent<Image>();
                image.color = Color.black;
                image.raycastTarget = false;
                blackout = overlay.GetComponent<CanvasGroup>();
                blackout.blocksRaycasts = false;
            }
            // Alpha is reset on every scare because the overlay is reused.
            blackout.alpha = 0f;
            blackout.gameObject.SetActive(true);
        }

        private System.Collections.IEnumerator Fade(float from, float to, bool trackNeck)
        {
            float elapsed = 0f;
            while (elapsed < FadeDuration)
            {
                if (trackNeck) UpdateCloseup();
                blackout.alpha = Mathf.Lerp(from, to, elapsed / FadeDuration);
                yield return null;
                // Time is added after the yield, so the first frame draws the from value. A fade
                // that tracks the neck uses scaled time; the other uses unscaled time.
                elapsed += trackNeck ? Time.deltaTime : Time.unscaledDeltaTime;
            }
            // Snaps to the final alpha, since the loop exits before reaching it.
            blackout.alpha = to;
        }

        internal void Cancel()
        {
            // The recovery window is always cleared, even when no sequence is running.
            resumeMonsterAt = 0f;
            if (sequence == null) return;
            StopCoroutine(sequence);
            sequence = null;
            if (screamSource != null) screamSource.Stop();
            if (blackout != null) blackout.gameObject.SetActive(false);
            if (lampInteraction != null)
            {
                lampInteraction.RestoreReticle();
                lampInteraction.EndJumpscare();
            }
            if (player != null)
            {
                // Restores the field of view captured at the start of the scare.
                player.ViewCamera.fieldOfView = normalFieldOfView;
                if (player.IsCinematicLocked) player.SetCinematicLocked(false);
            }
            if (presentation != null) presentation.SetJumpscareVisibility(false);
            // Returns agent control only if the pose is still locked.
            RestoreAgentPose();
        }

        private void OnDisable() => Cancel();
        private void OnDestroy()
        {
            if (blackout != null) Destroy(blackout.gameObject);
        }
    }
}
