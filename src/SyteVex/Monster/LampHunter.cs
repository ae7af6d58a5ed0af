/*
 * Drives a monster that walks to lamps and breaks them one at a time, and that chases the player
 * whenever the player stands outside the light. Each Update first yields to a running jumpscare,
 * then checks the player's light state: outside it, a close-range jumpscare is tried, otherwise
 * the monster pursues the player with chase audio. Inside the light, the monster cycles
 * SelectTarget, then Approach, then WindUp, then a strike. ResetTarget is the shared exit back to
 * SelectTarget: it stops movement and any chase music, clears the target and schedules the next
 * selection. Per-lamp cooldowns in retryAfter keep unreachable lamps out of selection for a while.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class LampHunter : MonoBehaviour
    {
        /// <summary>
        /// WindUp is never tested by name: any frame that gets past the SelectTarget and Approach
        /// checks is a WindUp frame.
        /// </summary>
        private enum Phase
        {
            SelectTarget,
            Approach,
            WindUp,
            PursuePlayer
        }

        [SerializeField] private MonsterMovement movement;
        [SerializeField] private MonsterLampTarget[] lamps;
        [SerializeField] private PlayerLightZones player;
        /// <summary>
        /// Wait after enabling before the first lamp is chosen.
        /// </summary>
        [SerializeField, Min(0f)] private float startDelaySeconds;
        [SerializeField, Min(0f)] private float windUpSeconds = 0.5f;
        /// <summary>
        /// Minimum spacing between successful breaks, applied through nextBreakAt when the strike
        /// time is set.
        /// </summary>
        [SerializeField, Min(0f)] private float breakIntervalSeconds;
        /// <summary>
        /// Delay before the next selection, both after a strike attempt and when no lamp qualifies.
        /// </summary>
        [SerializeField, Min(0.05f)] private float retrySeconds = 0.25f;
        /// <summary>
        /// How long a lamp stays out of selection after movement reports it unreachable.
        /// </summary>
        [SerializeField, Min(0.05f)] private float unreachableRetrySeconds = 2f;
        [Header("Chase Audio"), SerializeField] private AudioSource chaseMusicSource;
        [SerializeField] private AudioClip chaseScream;
        [SerializeField] private AudioClip chaseMusic;
        [SerializeField] private MonsterJumpscare jumpscare;

        private Phase phase;
        private float nextSelectionAt;
        /// <summary>
        /// Earliest time a strike may fire. It starts at the enable time, so the first break waits
        /// only for the wind-up.
        /// </summary>
        private float nextBreakAt;
        private float strikeAt;
        private readonly List<MonsterLampTarget> candidates = new List<MonsterLampTarget>();
        /// <summary>
        /// Lamp to the time before which it may not be chosen. Entries are overwritten, never
        /// removed one by one, and the whole map is cleared on disable.
        /// </summary>
        private readonly Dictionary<MonsterLampTarget, float> retryAfter = new Dictionary<MonsterLampTarget, float>();
        /// <summary>
        /// True while the one-shot scream plays before the looping music. It also selects the
        /// volume curve in UpdateChaseVolume.
        /// </summary>
        private bool playingChaseScream;
        /// <summary>
        /// Kept out of the next pick whenever any other lamp qualifies.
        /// </summary>
        private MonsterLampTarget lastBrokenLamp;

        public MonsterLampTarget CurrentTarget { get; private set; }
        public bool IsPursuingPlayer => phase == Phase.PursuePlayer;

        private void OnEnable()
        {
            nextBreakAt = Time.time;
            nextSelectionAt = Time.time + startDelaySeconds;
        }

        private void OnDisable()
        {
            if (jumpscare != null)
            {
                // Cancel also clears the jumpscare's recovery window, so a re-enabled hunter does
                // not stay held.
                jumpscare.Cancel();
            }

            ResetTarget(0f);
            retryAfter.Clear();
        }

        private void Update()
        {
            // During the scare and its recovery window the hunter freezes in whatever phase it was
            // in.
            if (jumpscare != null && jumpscare.IsHoldingMonster)
            {
                return;
            }

            if (movement == null || !movement.isActiveAndEnabled)
            {
                // Without usable movement, a chase is abandoned so its music stops; lamp phases
                // just pause.
                if (IsPursuingPlayer) ResetTarget(0f);
                return;
            }

            // The existing zone is the sight sensor: once the monster crosses
            // the lit radius, normal lamp behavior stops and the chase begins.
            if (player != null && player.isActiveAndEnabled && !player.IsInLight)
            {
                // On success the jumpscare takes over the monster, and resetting here stops the
                // chase music and movement.
                if (jumpscare != null && jumpscare.TryBegin(lamps))
                {
                    ResetTarget(0f);
                    return;
                }

                if (!IsPursuingPlayer)
                {
                    movement.Stop();
                    CurrentTarget = null;
                    phase = Phase.PursuePlayer;
                    // The scream plays only when there is a clip and an active source to play it.
                    // Otherwise looped music starts straight away.
                    playingChaseScream = chaseScream != null && chaseMusicSource != null && chaseMusicSource.isActiveAndEnabled;
                    PlayChaseAudio(playingChaseScream ? chaseScream : chaseMusic, !playingChaseScream);
                }
                else if (playingChaseScream && !AudioListener.pause && (chaseMusicSource == null || !chaseMusicSource.isPlaying))
                {
                    playingChaseScream = false;
                    PlayChaseAudio(chaseMusic, true);
                }
                else
                {
                    // Volume is refreshed every chase frame, so changes to the audio settings take
                    // effect during a chase.
                    UpdateChaseVolume();
                }

                movement.ChaseTowards(player.transform.position, Time.deltaTime);
                return;
            }

            if (IsPursuingPlayer)
            {
                // The player is back in the light: the chase ends with no delay, so lamp selection
                // resumes on the next frame.
                ResetTarget(0f);
            }

            if (phase == Phase.SelectTarget)
            {
                if (Time.time >= nextSelectionAt) SelectTarget();
                return;
            }
            // A target that was destroyed or became unavailable, for example broken by something
            // else, is dropped at once.
            if (CurrentTarget == null || !CurrentTarget.IsAvailable)
            {
                ResetTarget(0f);
                return;
            }

            if (phase == Phase.Approach)
            {
                switch (movement.MoveTowards(CurrentTarget.ApproachPosition, Time.deltaTime))
                {
                    // Any other MoveResult keeps the monster approaching next frame.
                    case MoveResult.Arrived:
                        movement.Stop();
                        // Example: the monster arrives at t=10 with a 0.5 s wind-up and
                        // nextBreakAt=12, so strikeAt becomes 12.
                        strikeAt = Mathf.Max(Time.time + windUpSeconds, nextBreakAt);
                        phase = Phase.WindUp;
                        break;
                    case MoveResult.Unreachable:
                        // The cooldown is keyed by lamp, so other lamps stay selectable at once.
                        retryAfter[CurrentTarget] = Time.time + unreachableRetrySeconds;
                        ResetTarget(0f);
                        break;
                }
                return;
            }

            // Only WindUp reaches this point, because the other phases returned above.
            if (Time.time < strikeAt) return;

            // Clear the target before firing so OnBroken events can start the
            // configured delay without triggering another break during WindUp.
            MonsterLampTarget target = CurrentTarget;
            // The retry delay applies whether or not the break succeeds.
            ResetTarget(retrySeconds);
            if (target.TryBreak())
            {
                // Only a successful break pushes back the next strike and marks the lamp to avoid.
                nextBreakAt = Time.time + breakIntervalSeconds;
                lastBrokenLamp = target;
            }
        }

        /// <summary>
        /// Picks a random qualifying lamp and enters Approach. When none qualifies, it stays in
        /// SelectTarget and retries after retrySeconds.
        /// </summary>
        private void SelectTarget()
        {
            candidates.Clear();
            if (lamps != null)
            {
                foreach (MonsterLampTarget lamp in lamps)
                {
                    // A lamp listed twice in the array is added only once, so it gets no extra
                    // weight in the random pick.
                    if (lamp != null && lamp.IsAvailable && !candidates.Contains(lamp)
                        && (!retryAfter.TryGetValue(lamp, out float until) || Time.time >= until))
                    {
                        candidates.Add(lamp);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                nextSelectionAt = Time.time + retrySeconds;
                return;
            }

            if (candidates.Count > 1)
            {
                // Remove does nothing if lastBrokenLamp is not among the candidates. With a single
                // candidate, even the last broken lamp can be picked again.
                candidates.Remove(lastBrokenLamp);
            }

            // The integer Random.Range excludes its maximum, so each remaining candidate is
            // equally likely.
            CurrentTarget = candidates[Random.Range(0, candidates.Count)];
            phase = Phase.Approach;
        }

        private void ResetTarget(float delay)
        {
            // Music is stopped only when leaving a chase, so lamp-phase resets leave the audio
            // source alone.
            if (IsPursuingPlayer && chaseMusicSource != null) chaseMusicSource.Stop();
            playingChaseScream = false;
            if (movement != null) movement.Stop();
            CurrentTarget = null;
            phase = Phase.SelectTarget;
            nextSelectionAt = Time.time + delay;
        }

        private void PlayChaseAudio(AudioClip clip, bool loop)
        {
            // With no active source or no clip, the call does nothing and the chase runs silently.
            if (chaseMusicSource == null || !chaseMusicSource.isActiveAndEnabled || clip == null) return;
            chaseMusicSource.clip = clip;
            chaseMusicSource.loop = loop;
            // Volume is set before Play, so the clip starts at the right level.
            UpdateChaseVolume();
            chaseMusicSource.Play();
        }

        private void UpdateChaseVolume()
        {
            var settings = GameAudioSettings.Current;
            // With no settings object, the source keeps its current volume.
            if (chaseMusicSource != null && settings != null)
                chaseMusicSource.volume = settings.ChaseVolume(playingChaseScream);
        }
    }
}
