/*
 * Hides the monster's body while it stands in a lit zone. If the player's camera can see the body
 * at the moment it vanishes, a disappearance sound and a player breath sound play. `PlayFootstep`
 * plays a step clip and queues the foot. `LateUpdate` turns each queued step into a footprint quad
 * on lit ground. The quads come from a 16-slot ring that `EnsureTrail` builds lazily and
 * `OnDisable` destroys, and they fade out over their lifetime. While
 * `SetJumpscareVisibility(true)` is in effect, the light rule is suspended.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class MonsterLightPresentation : MonoBehaviour
    {
        /// <summary>
        /// Opacity goes through a shared property block, so every print keeps the one shared
        /// material.
        /// </summary>
        static readonly int Opacity = Shader.PropertyToID("_Opacity");
        /// <summary>
        /// A queued step keeps the foot Transform rather than a position, so the print uses where
        /// the foot is at `LateUpdate`.
        /// </summary>
        readonly struct Footstep
        {
            public readonly Transform Foot;
            public readonly bool IsLeft;

            public Footstep(Transform foot, bool isLeft)
            {
                Foot = foot;
                IsLeft = isLeft;
            }
        }

        sealed class Footprint
        {
            public readonly MeshRenderer Renderer;
            /// <summary>
            /// `ExpiresAt` is the `Time.time` at which `FadePrints` turns this print off.
            /// </summary>
            public float ExpiresAt;

            public Footprint(MeshRenderer renderer)
            {
                Renderer = renderer;
            }
        }

        /// <summary>
        /// Without zones, `InLight` is false, so the body is never hidden by light and `PlacePrint`
        /// places nothing.
        /// </summary>
        [SerializeField] PlayerLightZones lightZones;
        /// <summary>
        /// Hits under this root are ignored only by the jumpscare view check in
        /// `CanStartJumpscare`.
        /// </summary>
        [SerializeField] Transform furnitureRoot;
        [SerializeField] GameObject body;
        [SerializeField] AudioSource stepAudio;
        [SerializeField] AudioClip[] stepClips;
        [SerializeField] Material footprintMaterial;
        [SerializeField] LayerMask groundLayers = Physics.DefaultRaycastLayers;
        /// <summary>
        /// Seconds a print stays visible; it fades over the last 55% of that time.
        /// </summary>
        [SerializeField, Min(.25f)] float footprintLifetime = 4f;

        [Header("Disappearance Audio")]
        [SerializeField] Camera playerCamera;
        [SerializeField] AudioSource disappearanceAudioSource;
        [SerializeField] AudioClip disappearanceSound;
        [SerializeField] AudioSource playerBreathAudioSource;
        [SerializeField] AudioClip playerBreathSound;

        /// <summary>
        /// Ring buffer: `nextPrint` is the slot to reuse, so the 17th step overwrites the oldest
        /// print.
        /// </summary>
        readonly Footprint[] prints = new Footprint[16];
        readonly List<Footstep> pendingSteps = new List<Footstep>(4);
        GameObject trail;
        Mesh quad;
        MaterialPropertyBlock properties;
        Renderer[] bodyRenderers;
        int nextPrint;
        int lastClip = -1;
        /// <summary>
        /// Mirrors the last `SetHidden` value, so `RefreshVisibility` plays the disappearance audio
        /// only on the transition into light.
        /// </summary>
        bool hidden;
        bool jumpscareVisible;

        /// <summary>
        /// Same .25 offset above the pivot as `PlayerLightZones` uses.
        /// </summary>
        Vector3 ZonePosition => transform.position + Vector3.up * .25f;
        bool InLight => lightZones != null && lightZones.IsLitAt(ZonePosition);

        void OnEnable()
        {
            // Passing true includes inactive children, so renderers activated later are still
            // forced off.
            bodyRenderers = body != null ? body.GetComponentsInChildren<Renderer>(true) : null;
            // Entering play already in light hides the body silently, with no disappearance audio.
            SetHidden(InLight);
        }

        void LateUpdate()
        {
            // Prints placed this frame are faded in the same pass; their remaining time equals the
            // lifetime, so their opacity clamps to 1.
            RefreshVisibility();
            foreach (var pending in pendingSteps)
                PlacePrint(pending.Foot.position, transform.forward, pending.IsLeft);
            pendingSteps.Clear();
            FadePrints();
        }

        public void PlayFootstep(Transform foot, bool isLeft)
        {
            if (!isActiveAndEnabled)
                return;
            // A null foot still plays a sound but leaves no print.
            if (foot != null)
                pendingSteps.Add(new Footstep(foot, isLeft));
            if (stepAudio == null || stepClips == null || stepClips.Length == 0)
                return;
            // Example with 4 clips and lastClip 2: Range(0,3) yields 0–2, and an index of 2 is
            // bumped to 3, so the result is 0, 1 or 3.
            bool canAvoidRepeat = stepClips.Length > 1 && lastClip >= 0;
            int index = Random.Range(0, stepClips.Length - (canAvoidRepeat ? 1 : 0));
            if (canAvoidRepeat && index >= lastClip)
                ++index;
            lastClip = index;
            stepAudio.pitch = Random.Range(.48f, .54f);
            // Falls back to full volume when no audio settings exist.
            float volume = GameAudioSettings.Current?.MonsterFootstepsVolume ?? 1f;
            stepAudio.PlayOneShot(stepClips[index], volume);
        }

        void RefreshVisibility()
        {
            // A visible lamp jumpscare must not be interrupted by the monster rule.
            if (jumpscareVisible)
                return;

            if (!InLight)
            {
                // Leaving the light reveals the body again.
                if (hidden)
                    SetHidden(false);
                return;
            }
            // Already hidden: returning here keeps the audio to one play per entry into light.
            if (hidden)
                return;

            if (disappearanceSound != null || playerBreathSound != null)
            {
                // Audio plays only if the body is on screen and unobstructed just before it is
                // hidden.
                if (PlayerCanSeeMonster())
                {
                    var settings = GameAudioSettings.Current;
                    if (disappearanceAudioSource != null && disappearanceSound != null)
                        disappearanceAudioSource.PlayOneShot(disappearanceSound, settings?.MonsterDisappearanceVolume ?? 1f);
                    if (playerBreathAudioSource != null && playerBreathSound != null)
                        playerBreathAudioSource.PlayOneShot(playerBreathSound, settings?.PlayerBreathVolume ?? 1f);
                }
            }

            // The body hides whether or not any audio played.
            SetHidden(true);
        }

        /// <summary>
        /// Clearing the flag applies the light rule at once, so a jumpscare that ends in light
        /// hides the body without the disappearance audio.
        /// </summary>
        internal void SetJumpscareVisibility(bool visible)
        {
            jumpscareVisible = visible;
            SetHidden(!visible && InLight);
        }

        /// <summary>
        /// A jumpscare needs the monster out of light and an unblocked line from eye to target,
        /// ignoring furniture.
        /// </summary>
        internal bool CanStartJumpscare(Vector3 eye, Vector3 target)
        {
            return !InLight && HasClearView(eye, target, true);
        }

        /// <summary>
        /// `forceRenderingOff` only stops drawing; it leaves renderers and GameObjects enabled.
        /// `hidden` is set even without renderers so the light transitions still work.
        /// </summary>
        void SetHidden(bool value)
        {
            hidden = value;
            if (bodyRenderers == null)
                return;
            foreach (var renderer in bodyRenderers)
                renderer.forceRenderingOff = value;
        }

        /// <summary>
        /// Each renderer is tested at three points: its bounds centre and 60% of the half-height
        /// above and below it.
        /// </summary>
        bool PlayerCanSeeMonster()
        {
            if (playerCamera == null || !playerCamera.isActiveAndEnabled || bodyRenderers == null)
                return false;
            foreach (var renderer in bodyRenderers)
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                // Skips renderers on layers the camera does not draw.
                if ((playerCamera.cullingMask & (1 << renderer.gameObject.layer)) == 0)
                    continue;
                var bounds = renderer.bounds;
                // Nearly flat bounds, under .01 tall, are not counted as visible body parts.
                if (bounds.size.y < .01f)
                    continue;
                Vector3 upper = Vector3.up * (bounds.extents.y * .6f);
                if (CanSeePoint(bounds.center) || CanSeePoint(bounds.center + upper) || CanSeePoint(bounds.center - upper))
                    return true;
            }
            return false;
        }

        bool CanSeePoint(Vector3 position)
        {
            var viewport = playerCamera.WorldToViewportPoint(position);
            // The point must lie between the near and far clip planes and inside the 0–1 viewport
            // square.
            if (viewport.z <= playerCamera.nearClipPlane || viewport.z >= playerCamera.farClipPlane ||
                viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
                return false;
            return HasClearView(playerCamera.transform.position, position);
        }

        /// <summary>
        /// Any hit that is not part of the monster or the light-zones object blocks the view. Hit
        /// order does not matter because one blocker is enough.
        /// </summary>
        bool HasClearView(Vector3 eye, Vector3 position, bool ignoreFurniture = false)
        {
            var delta = position - eye;
            var hits = Physics.RaycastAll(eye, delta.normalized, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (ignoreFurniture && furnitureRoot != null && hit.transform.IsChildOf(furnitureRoot))
                    continue;
                if (!hit.transform.IsChildOf(transform) &&
                    (lightZones == null || !hit.transform.IsChildOf(lightZones.transform)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Prints appear only on ground that is both lit and fairly flat.
        /// </summary>
        void PlacePrint(Vector3 foot, Vector3 forward, bool left)
        {
            if (footprintMaterial == null || lightZones == null)
                return;
            // The ray starts .42 above the foot and reaches .95, so it finds ground from .42 above
            // to .53 below the foot.
            if (!Physics.Raycast(foot + Vector3.up * .42f, Vector3.down, out var hit, .95f, groundLayers, QueryTriggerInteraction.Ignore))
                return;
            // A normal with y below .55 means a slope steeper than about 57 degrees, which gets no
            // print. Light is tested .02 above the hit point.
            if (hit.normal.y < .55f || !lightZones.IsLitAt(hit.point + Vector3.up * .02f))
                return;
            EnsureTrail();
            var print = prints[nextPrint];
            nextPrint = (nextPrint + 1) % prints.Length;
            // Forward is flattened onto the surface so the print's up axis follows the walking
            // direction on slopes; the quad's front face looks along its -z, so +z points into
            // the ground.
            var tangentForward = Vector3.ProjectOnPlane(forward, hit.normal).normalized;
            var printTransform = print.Renderer.transform;
            printTransform.SetPositionAndRotation(
                hit.point + hit.normal * .009f,
                Quaternion.LookRotation(-hit.normal, tangentForward));
            // A negative x scale mirrors the quad for the right foot; each print is .24 wide and
            // .33 long.
            printTransform.localScale = new Vector3(left ? .24f : -.24f, .33f, 1f);
            print.ExpiresAt = Time.time + footprintLifetime;
            print.Renderer.enabled = true;
        }

        /// <summary>
        /// With lifetime 4, the fade span is 2.2, so at 3 s left the opacity clamps to 1 and at 1.1
        /// s left it is .5.
        /// </summary>
        void FadePrints()
        {
            if (trail == null)
                return;
            float fade = footprintLifetime * .55f;
            foreach (var print in prints)
            {
                if (!print.Renderer.enabled)
                    continue;
                float remaining = print.ExpiresAt - Time.time;
                if (remaining <= 0f)
                    print.Renderer.enabled = false;
                else
                {
                    properties.SetFloat(Opacity, Mathf.Clamp01(remaining / fade));
                    print.Renderer.SetPropertyBlock(properties);
                }
            }
        }

        /// <summary>
        /// Builds the pool once, on the first print. The trail root sits unparented in the
        /// monster's scene, so prints stay where they were placed as the monster moves. All 16
        /// quads share one mesh.
        /// </summary>
        void EnsureTrail()
        {
            if (trail != null)
                return;
            trail = new GameObject("Monster Footprints");
            SceneManager.MoveGameObjectToScene(trail, gameObject.scene);
            properties = new MaterialPropertyBlock();
            quad = new Mesh
            {
                name = "Footprint Quad",
                vertices = new[]
                {
                    new Vector3(-.5f, -.5f, 0f),
                    new Vector3(.5f, -.5f, 0f),
                    new Vector3(.5f, .5f, 0f),
                    new Vector3(-.5f, .5f, 0f)
                },
                uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up },
                triangles = new[] { 0, 2, 1, 0, 3, 2 }
            };
            for (int index = 0; index < prints.Length; ++index)
            {
                var printObject = new GameObject($"Footprint {index + 1}");
                printObject.transform.SetParent(trail.transform, false);
                printObject.AddComponent<MeshFilter>().sharedMesh = quad;
                var renderer = printObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = footprintMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.enabled = false;
                prints[index] = new Footprint(renderer);
            }
        }

        /// <summary>
        /// Once `trail` is null, `FadePrints` skips the old `prints` entries until `EnsureTrail`
        /// rebuilds them. `OnEnable` recomputes the hidden state.
        /// </summary>
        void OnDisable()
        {
            SetHidden(false);
            if (trail != null)
                Destroy(trail);
            if (quad != null)
                Destroy(quad);
            trail = null;
            quad = null;
            nextPrint = 0;
            pendingSteps.Clear();
        }
    }
}
