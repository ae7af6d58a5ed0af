/*
 * Lets a first-person player pick up and swap bulb boxes, hold the primary mouse button to work on
 * broken lamps, toggle doors, and drop the held box with G. Each unpaused LateUpdate first poses
 * the hold point, then casts a ray from the screen centre to drive outlines, the reticle and
 * repair progress, and then places pulsing HUD markers over nearby workable lamps that are not
 * being aimed at. Awake builds three outline materials from one shader and an overlay camera that
 * draws only the Held Items layer; OnDestroy removes them again. The jumpscare methods hide the
 * hints and reticle, and DropJumpscareBox sets the confiscated box, or a spare, down beside the
 * player.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using SyteVex.Monster;

[RequireComponent(typeof(FirstPersonController), typeof(CharacterController))]
public sealed class LampInteraction : MonoBehaviour
{
    /// <summary>
    /// Property IDs are resolved once, so the SetFloat and SetColor calls made each frame avoid
    /// string lookups. The stencil IDs are only set in Awake, to configure the silhouette mask and
    /// the lamp outline.
    /// </summary>
    static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
    static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
    static readonly int OutlineCullId = Shader.PropertyToID("_OutlineCull");
    static readonly int OutlineColorMaskId = Shader.PropertyToID("_OutlineColorMask");
    static readonly int OutlineStencilRefId = Shader.PropertyToID("_OutlineStencilRef");
    static readonly int OutlineStencilWriteMaskId = Shader.PropertyToID("_OutlineStencilWriteMask");
    static readonly int OutlineStencilCompareId = Shader.PropertyToID("_OutlineStencilCompare");
    static readonly int OutlineStencilPassId = Shader.PropertyToID("_OutlineStencilPass");
    [SerializeField] Camera viewCamera;
    [SerializeField] Transform boxHoldPoint;
    [SerializeField] BulbBox recoveryBoxPrefab;
    /// <summary>
    /// Range of the aim ray for boxes, lamps and doors. The hint code instead uses the far clip
    /// plane to exclude a lamp that is aimed at from farther away.
    /// </summary>
    [SerializeField, Min(0.1f)] float interactionDistance = 3.2f;
    [SerializeField, Min(0f)]
    [Tooltip("Multiplies the forward speed of the throw, including movement momentum. The upward arc is fixed.")]
    float throwStrength = 0.75f;
    [SerializeField]
    [Tooltip("Box tilt in degrees relative to the camera. Negative angles tip the opening toward the player.")]
    float heldBoxTilt = -34f;
    [SerializeField, Min(0.1f)]
    [Tooltip("Distance in front of the camera, in meters.")]
    float heldBoxDistance = 0.92f;
    [SerializeField]
    [Tooltip("Vertical offset from the camera, in meters. Negative values move the box down.")]
    float heldBoxHeight = -0.29f;
    [SerializeField, ColorUsage(showAlpha: false)] Color lampOutlineColor = new(1f, 0.86f, 0.1f);
    [SerializeField, Min(0f)]
    [Tooltip("Lamp outline width in pixels.")]
    float lampOutlineWidth = 2f;
    [SerializeField, Min(0f)] float boxOutlineWidth = 0.014f;
    [SerializeField] InteractionReticle reticle;
    [SerializeField] RepairProgress repairProgress;
    [SerializeField] Shader lampOutlineShader;
    [Header("Broken Lamp Hint")]
    [SerializeField, Min(0f)]
    [Tooltip("Height of the lightning icon in HUD units. Zero hides it.")]
    float brokenLampHintSize = 27.6f;
    [SerializeField] Color brokenLampHintColor = new(1f, 0.83f, 0.12f, 0.15f);
    [SerializeField, Range(0f, 0.5f)] float brokenLampHintPulseAmount = 0.3f;
    [SerializeField, Min(0.1f)] float brokenLampHintPulseSeconds = 1.25f;
    /// <summary>
    /// Reused buffer for RaycastNonAlloc. When all 8 slots fill, FindAimCollider repeats the cast
    /// with RaycastAll so no nearer hit is lost.
    /// </summary>
    readonly RaycastHit[] aimHits = new RaycastHit[8];
    readonly HashSet<CeilingLamp> nearbyBrokenLamps = new();
    /// <summary>
    /// Markers are created on demand for each lamp and kept for reuse. They are only disabled when
    /// not needed and are destroyed in OnDestroy.
    /// </summary>
    readonly Dictionary<CeilingLamp, BrokenLampMarker> lampMarkers = new();
    PlayerLightZones lightZones;
    RectTransform hintCanvas;
    FirstPersonController player;
    CharacterController playerCollider;
    BulbBox heldBox;
    Camera heldItemCamera;
    /// <summary>
    /// The stack and the view camera's original mask are kept so OnDestroy can take the overlay
    /// camera out and restore what the view camera draws.
    /// </summary>
    List<Camera> cameraStack;
    int originalCameraMask;
    CeilingLamp outlinedLamp;
    BulbBox outlinedBox;
    Material outlineMaterial;
    Material boxOutlineMaterial;
    Material outlineSilhouetteMask;
    /// <summary>
    /// Non-null only while a repair is running; repairElapsed counts seconds toward the lamp's
    /// current stage.
    /// </summary>
    CeilingLamp repairTarget;
    float repairElapsed;
    float bobPhase;
    float bobAmount;
    Vector3 turnSway;
    float holdSideOffset;
    Quaternion previousViewRotation;
    /// <summary>
    /// The reticle's Filled value captured in Awake, restored whenever nothing is targeted.
    /// </summary>
    bool restingReticleFilled;
    bool reticleWasEnabled;
    bool jumpscareActive;
    /// <summary>
    /// Stays -1 if ConfigureHeldItemCamera bails out; it is handed to PickUp either way.
    /// </summary>
    int heldItemLayer = -1;
    /// <summary>
    /// Angles alternate left and right, moving away from straight ahead. Every distance is tried
    /// for one angle before the next angle, so the first spot tested is 3.25 m straight ahead.
    /// </summary>
    static readonly float[] RecoveryAngles = { 0f, -22.5f, 22.5f, -45f, 45f, -67.5f, 67.5f, -90f, 90f, -135f, 135f, 180f };
    static readonly float[] RecoveryDistances = { 3.25f, 2.8f, 2.4f, 1.9f, 1.35f, 0.9f };

    void Awake()
    {
        player = GetComponent<FirstPersonController>();
        lightZones = GetComponent<PlayerLightZones>();
        // With no canvas on the reticle, hintCanvas stays null and UpdateLampHints clears every
        // hint instead.
        if (reticle.canvas != null) hintCanvas = reticle.canvas.rootCanvas.transform as RectTransform;
        playerCollider = GetComponent<CharacterController>();
        // The authored x offset is captured here because UpdateBoxMotion overwrites the hold
        // point's local position every frame.
        holdSideOffset = boxHoldPoint.localPosition.x;
        previousViewRotation = viewCamera.transform.rotation;
        restingReticleFilled = reticle.Filled;
        // The silhouette mask draws one render queue earlier, with colour writes off, and writes
        // stencil 1. The lamp outline then passes only where the stencil is not 1, so it shows
        // only outside the lamp's own silhouette. Without a shader no outlines are drawn, since
        // SetOutline returns early.
        if (lampOutlineShader != null)
        {
            outlineMaterial = new Material(lampOutlineShader);
            // Copied before the stencil values are set on outlineMaterial, so the box outline does
            // not inherit the NotEqual stencil test.
            boxOutlineMaterial = new Material(outlineMaterial);
            boxOutlineMaterial.EnableKeyword("BOX_SILHOUETTE");
            boxOutlineMaterial.SetFloat(OutlineCullId, (float)CullMode.Back);
            outlineSilhouetteMask = new Material(outlineMaterial)
            {
                renderQueue = outlineMaterial.renderQueue - 1
            };
            outlineSilhouetteMask.EnableKeyword("SILHOUETTE_MASK");
            outlineSilhouetteMask.SetFloat(OutlineCullId, (float)CullMode.Back);
            outlineSilhouetteMask.SetFloat(OutlineColorMaskId, 0f);
            outlineSilhouetteMask.SetFloat(OutlineStencilRefId, 1f);
            outlineSilhouetteMask.SetFloat(OutlineStencilWriteMaskId, 1f);
            outlineSilhouetteMask.SetFloat(OutlineStencilPassId, (float)StencilOp.Replace);
            outlineMaterial.SetFloat(OutlineStencilRefId, 1f);
            outlineMaterial.SetFloat(OutlineStencilCompareId, (float)CompareFunction.NotEqual);
            outlineMaterial.SetFloat(OutlineCullId, (float)CullMode.Back);
            outlineMaterial.EnableKeyword("OBJECT_SILHOUETTE");
        }
        ConfigureHeldItemCamera();
    }

    /// <summary>
    /// Needs both the Held Items layer and a stackable URP base camera. Otherwise it logs an error
    /// and leaves heldItemCamera null, heldItemLayer at -1 and the view mask untouched.
    /// </summary>
    void ConfigureHeldItemCamera()
    {
        int layerId = LayerMask.NameToLayer("Held Items");
        cameraStack = viewCamera.GetUniversalAdditionalCameraData().cameraStack;
        if (layerId < 0 || cameraStack == null)
        {
            Debug.LogError("Held items need the Held Items layer and a URP base camera with stacking.", this);
            return;
        }

        // The object stays inactive while its camera is configured and is switched on only at the
        // end.
        var cameraObject = new GameObject("Held Item Camera");
        cameraObject.SetActive(false);
        cameraObject.transform.SetParent(viewCamera.transform, false);
        heldItemCamera = cameraObject.AddComponent<Camera>();
        // CopyFrom matches projection and clip planes to the view camera, then the culling mask is
        // narrowed to the single held layer.
        heldItemCamera.CopyFrom(viewCamera);
        heldItemCamera.cullingMask = 1 << layerId;
        heldItemCamera.useOcclusionCulling = false;
        heldItemCamera.enabled = false;
        var cameraData = heldItemCamera.GetUniversalAdditionalCameraData();
        cameraData.renderType = CameraRenderType.Overlay;
        cameraData.renderPostProcessing = false;
        cameraData.requiresColorOption = CameraOverrideOption.Off;
        cameraData.requiresDepthOption = CameraOverrideOption.Off;
        // The overlay joins the base camera's stack, and the layer bit is cleared from the view
        // camera. For example, with layer 8 the mask is 256, so held boxes render only in the
        // overlay and draw over the world.
        cameraStack.Add(heldItemCamera);
        originalCameraMask = viewCamera.cullingMask;
        viewCamera.cullingMask &= ~heldItemCamera.cullingMask;
        heldItemLayer = layerId;
        cameraObject.SetActive(true);
    }

    void LateUpdate()
    {
        // While paused nothing runs, including box motion, so the held box freezes in place.
        if (player.IsPaused) return;
        UpdateBoxMotion();
        var mouse = Mouse.current;
        bool gameplayInput = player.HasGameplayInput;
        var ray = viewCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
        // Without gameplay input or a mouse nothing is aimed at. UpdateInteraction then clears
        // outlines and any running repair.
        var targetCollider = gameplayInput && mouse != null ? FindAimCollider(ray, interactionDistance) : null;
        var aimedLamp = targetCollider != null ? targetCollider.GetComponentInParent<CeilingLamp>() : null;
        bool dropRequested = gameplayInput && Keyboard.current?.gKey.wasPressedThisFrame == true;
        UpdateInteraction(targetCollider, aimedLamp, mouse?.leftButton.wasPressedThisFrame ?? false,
            mouse?.leftButton.isPressed ?? false, dropRequested);
        UpdateLampHints(ray, targetCollider, aimedLamp, gameplayInput && mouse != null);
        // The overlay renders only while a box is held and no cinematic lock is on. Unity's object
        // truth test also treats a destroyed box as none.
        if (heldItemCamera) heldItemCamera.enabled = heldBox && !player.IsCinematicLocked;
    }

    void UpdateInteraction(Collider targetCollider, CeilingLamp aimedLamp, bool primaryPressed,
        bool primaryHeld, bool wantsToDrop)
    {
        // Dropping takes priority over everything else this frame, including a repair in progress.
        if (heldBox && wantsToDrop)
        {
            DropBox();
            StopRepair(false);
            SetOutline(null, null);
            reticle.Filled = restingReticleFilled;
            return;
        }

        var targetBox = targetCollider != null ? targetCollider.GetComponentInParent<BulbBox>() : null;
        CottageDoor targetDoor = targetCollider != null
            ? targetCollider.GetComponentInParent<CottageDoor>()
            : null;
        if (targetDoor != null && !targetDoor.isActiveAndEnabled) targetDoor = null;
        // A box already held by someone or something cannot be picked up, and inactive boxes and
        // doors are ignored.
        if (targetBox != null && (!targetBox.isActiveAndEnabled || targetBox.IsHeld)) targetBox = null;

        var targetLamp = CanWorkOnLamp(aimedLamp) ? aimedLamp : null;
        SetOutline(targetLamp, targetBox);
        reticle.Filled = restingReticleFilled || targetBox != null || targetLamp != null || targetDoor != null;

        // A repair continues only while the same lamp stays targeted and the button is held.
        // Looking away or releasing cancels it with elapsed time reset, so progress does not
        // resume.
        if (repairTarget != null)
        {
            if (targetLamp != repairTarget || !primaryHeld)
            {
                StopRepair(false);
            }
            else
            {
                repairElapsed += Time.deltaTime;
                // For example, a 2 s stage at 60 fps completes after about 120 frames. A broken
                // bulb is removed first, and only then is a repair with the held box attempted.
                // Because repairTarget is cleared afterwards, the next stage needs a fresh press.
                float progress = repairElapsed / repairTarget.SecondsForCurrentStage;
                repairProgress.ShowProgress(progress);
                if (progress >= 1f)
                {
                    bool done = repairTarget.HasBrokenBulb
                        ? repairTarget.TryRemoveBrokenBulb()
                        : repairTarget.TryRepair(heldBox);
                    StopRepair(done);
                    // If the lamp no longer qualifies, for instance because the box ran out of
                    // bulbs, the outline and reticle are reset at once rather than on the next
                    // frame.
                    if (done && !CanWorkOnLamp(aimedLamp))
                    {
                        SetOutline(null, null);
                        reticle.Filled = restingReticleFilled;
                    }
                }
                // While a repair is running, clicks never pick up boxes or toggle doors.
                return;
            }
        }

        if (!primaryPressed) return;

        // Boxes win over lamps, and lamps win over doors. When swapping, the new box is attached
        // first and the previous one is then dropped with the usual throw.
        if (targetBox != null)
        {
            SetOutline(null, null);
            var droppedBox = heldBox;
            heldBox = targetBox;
            heldBox.PickUp(boxHoldPoint, heldItemLayer);
            if (droppedBox != null) droppedBox.Drop(playerCollider, throwStrength);
            reticle.Filled = restingReticleFilled;
            return;
        }

        if (targetLamp != null)
        {
            // Only the target is set here; elapsed time starts accumulating on the following
            // frames.
            repairTarget = targetLamp;
            repairTarget.StartTurningSound();
            repairProgress.ShowProgress(0f);
            return;
        }

        if (targetDoor != null) targetDoor.Toggle();
    }

    /// <summary>
    /// Passing null clears an outline, and a zero width disables that kind. Materials are
    /// reassigned only when the target changes, so calling this every frame with the same objects
    /// just refreshes colour and width.
    /// </summary>
    void SetOutline(CeilingLamp lamp, BulbBox box)
    {
        if (outlineMaterial == null) return;
        if (lampOutlineWidth <= 0f) lamp = null;
        if (boxOutlineWidth <= 0f) box = null;
        if (lamp != null)
        {
            outlineMaterial.SetColor(OutlineColorId, lampOutlineColor);
            outlineMaterial.SetFloat(OutlineWidthId, lampOutlineWidth);
        }
        if (box != null)
        {
            // The box outline reuses the lamp colour; only its width differs.
            boxOutlineMaterial.SetColor(OutlineColorId, lampOutlineColor);
            boxOutlineMaterial.SetFloat(OutlineWidthId, boxOutlineWidth);
        }
        if (outlinedLamp != lamp)
        {
            if (outlinedLamp != null) outlinedLamp.SetOutline(null, null);
            outlinedLamp = lamp;
            if (outlinedLamp != null) outlinedLamp.SetOutline(outlineMaterial, outlineSilhouetteMask);
        }

        if (outlinedBox != box)
        {
            if (outlinedBox != null) outlinedBox.SetOutline(null);
            outlinedBox = box;
            if (outlinedBox != null) outlinedBox.SetOutline(boxOutlineMaterial);
        }
    }

    /// <summary>
    /// A broken lamp is workable if it still has a broken bulb to remove, which needs no box, or if
    /// the player holds a box that has bulbs.
    /// </summary>
    bool CanWorkOnLamp(CeilingLamp lamp)
    {
        return lamp != null && lamp.isActiveAndEnabled && lamp.IsBroken &&
            (lamp.HasBrokenBulb || (heldBox != null && heldBox.HasBulbs));
    }

    /// <summary>
    /// Hints are frozen during a jumpscare. Lamps come from the player's light zones and are
    /// filtered by CanWorkOnLamp.
    /// </summary>
    void UpdateLampHints(Ray aimRay, Collider targetCollider, CeilingLamp aimedLamp, bool canAim)
    {
        if (jumpscareActive) return;
        if (lightZones != null && hintCanvas != null && brokenLampHintSize > 0f)
            lightZones.FindBrokenLamps(nearbyBrokenLamps);
        else
            nearbyBrokenLamps.Clear();
        nearbyBrokenLamps.RemoveWhere(lamp => !CanWorkOnLamp(lamp));
        // When nothing in interaction range was hit, a second cast out to the far clip plane finds
        // a lamp aimed at from farther away, so that lamp gets no marker either.
        if (nearbyBrokenLamps.Count > 0 && canAim && targetCollider == null)
        {
            var lampCollider = FindAimCollider(aimRay, viewCamera.farClipPlane);
            if (lampCollider != null)
                aimedLamp = lampCollider.GetComponentInParent<CeilingLamp>();
        }
        // The lamp being aimed at needs no hint; when aimedLamp is null, removing it from the
        // HashSet has no effect.
        nearbyBrokenLamps.Remove(aimedLamp);

        // Markers for lamps that dropped out are disabled but kept in the dictionary for reuse.
        foreach (var pair in lampMarkers)
        {
            if (pair.Value != null && !nearbyBrokenLamps.Contains(pair.Key))
                pair.Value.enabled = false;
        }

        // Scale eases between 1 and 1 + amount along a cosine. With 1.25 s and 0.3 it is 1.0 at t
        // = 0 and 1.3 at 0.625 s. Unscaled time keeps the pulse running regardless of timeScale.
        float pulseTime = Time.unscaledTime / Mathf.Max(0.1f, brokenLampHintPulseSeconds);
        float pulseScale = 1f + brokenLampHintPulseAmount *
            (0.5f - 0.5f * Mathf.Cos(pulseTime * 2f * Mathf.PI));
        foreach (var lamp in nearbyBrokenLamps)
        {
            lampMarkers.TryGetValue(lamp, out var marker);
            if (!TryGetHintPosition(lamp, out var position))
            {
                if (marker != null) marker.enabled = false;
                continue;
            }

            if (marker == null)
            {
                // Placed as the first sibling, so the marker draws behind other HUD elements, and
                // raycastTarget is off so it never blocks UI clicks.
                var hintObject = new GameObject("Broken Lamp Hint", typeof(RectTransform));
                hintObject.layer = hintCanvas.gameObject.layer;
                hintObject.transform.SetParent(hintCanvas, false);
                hintObject.transform.SetAsFirstSibling();
                marker = hintObject.AddComponent<BrokenLampMarker>();
                marker.raycastTarget = false;
                lampMarkers[lamp] = marker;
            }

            marker.color = brokenLampHintColor;
            // Width is 0.68 of the height: a size of 27.6 gives 18.768 by 27.6.
            marker.rectTransform.sizeDelta = new Vector2(brokenLampHintSize * 0.68f, brokenLampHintSize);
            marker.rectTransform.localPosition = position;
            marker.rectTransform.localScale = new Vector3(pulseScale, pulseScale, 1f);
            marker.enabled = true;
        }
    }

    /// <summary>
    /// Aims 0.1 m below the centre of the lamp's BoxCollider, so lamps without one get no hint. The
    /// point must be in front of the near plane and inside the pixel rect. The first hit on a ray
    /// from the camera to the point must be the lamp itself or nothing.
    /// </summary>
    bool TryGetHintPosition(CeilingLamp lamp, out Vector2 position)
    {
        position = default;
        if (!lamp.TryGetComponent(out BoxCollider lampCollider)) return false;

        var hintPoint = lamp.transform.TransformPoint(lampCollider.center) + Vector3.down * 0.1f;
        var screen = viewCamera.WorldToScreenPoint(hintPoint);
        if (screen.z <= viewCamera.nearClipPlane || !viewCamera.pixelRect.Contains(screen)) return false;

        var ray = viewCamera.ScreenPointToRay(screen);
        var occluder = FindAimCollider(ray, Vector3.Distance(ray.origin, hintPoint));
        if (occluder != null && occluder.GetComponentInParent<CeilingLamp>() != lamp) return false;

        return RectTransformUtility.ScreenPointToLocalPointInRectangle(hintCanvas, screen, null, out position);
    }

    /// <summary>
    /// Returns the nearest non-trigger hit on the default layers, skipping colliders parented under
    /// the player. The loop looks for the minimum distance rather than trusting the order of the
    /// hits.
    /// </summary>
    Collider FindAimCollider(Ray ray, float distanceLimit)
    {
        int count = Physics.RaycastNonAlloc(ray, aimHits, distanceLimit, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        var hits = aimHits;
        if (count == aimHits.Length)
        {
            hits = Physics.RaycastAll(ray, distanceLimit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        Collider result = null;
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            var hit = hits[i];
            if (hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
            result = hit.collider;
            nearest = hit.distance;
        }
        return result;
    }

    void HideLampHints()
    {
        foreach (var marker in lampMarkers.Values)
            if (marker != null) marker.enabled = false;
    }

    /// <summary>
    /// Resets visuals and cancels the repair with Clear rather than Fade. A held box stays held.
    /// </summary>
    void OnDisable()
    {
        HideLampHints();
        SetOutline(null, null);
        if (reticle != null) reticle.Filled = restingReticleFilled;
        if (repairTarget != null) repairTarget.StopTurningSound();
        repairTarget = null;
        repairElapsed = 0f;
        if (repairProgress != null) repairProgress.Clear();
    }

    /// <summary>
    /// The three materials are created together, so a non-null outlineMaterial means all three
    /// exist.
    /// </summary>
    void OnDestroy()
    {
        foreach (var marker in lampMarkers.Values)
            if (marker != null) Destroy(marker.gameObject);
        if (outlineMaterial != null)
        {
            Destroy(outlineMaterial);
            Destroy(boxOutlineMaterial);
            Destroy(outlineSilhouetteMask);
        }
        if (heldItemCamera != null)
        {
            cameraStack.Remove(heldItemCamera);
            if (viewCamera != null) viewCamera.cullingMask = originalCameraMask;
            Destroy(heldItemCamera.gameObject);
        }
    }

    /// <summary>
    /// Safe to call with no repair running. Fade receives whether the stage completed.
    /// </summary>
    void StopRepair(bool completed)
    {
        if (repairTarget == null) return;
        repairTarget.StopTurningSound();
        repairTarget = null; repairElapsed = 0f; repairProgress.Fade(completed);
    }

    /// <summary>
    /// The reticle's enabled state is saved for RestoreReticle. The box stays in heldBox until
    /// DropJumpscareBox takes it.
    /// </summary>
    internal void BeginJumpscare()
    {
        jumpscareActive = true;
        HideLampHints();
        reticleWasEnabled = reticle.enabled;
        reticle.enabled = false;
        StopRepair(false);
        SetOutline(null, null);
        if (heldItemCamera != null) heldItemCamera.enabled = false;
    }

    internal void RestoreReticle() => reticle.enabled = reticleWasEnabled;
    internal void EndJumpscare() => jumpscareActive = false;

    // The confiscated box is placed beside the player; an empty one is
    // replaced by the spare prefab when there is one.
    internal BulbBox DropJumpscareBox()
    {
        // The held box is reused only if it still has bulbs or there is no prefab. Otherwise the
        // empty box is destroyed and a prefab is spawned, and null is returned when neither
        // exists.
        var confiscated = heldBox;
        heldBox = null;
        bool hadWorldBox = confiscated != null &&
            (confiscated.HasBulbs || recoveryBoxPrefab == null);
        var source = hadWorldBox ? confiscated : recoveryBoxPrefab;
        if (source == null) return null;
        if (!hadWorldBox && confiscated != null) Destroy(confiscated.gameObject);
        var collider = source.GetComponent<BoxCollider>();
        // A world box uses lossyScale, while the uninstantiated prefab uses its root localScale.
        // Abs handles negative scale: a size of 0.4 at scale -2 gives a half extent of 0.4.
        var sourceScale = hadWorldBox ? source.transform.lossyScale : source.transform.localScale;
        var localCenter = Vector3.Scale(collider.center, sourceScale);
        var size = Vector3.Scale(collider.size, sourceScale);
        var halfSize = new Vector3(Mathf.Abs(size.x) * 0.5f, Mathf.Abs(size.y) * 0.5f,
            Mathf.Abs(size.z) * 0.5f);
        var rotation = transform.rotation;
        // Syncs transforms so the physics queries below see positions changed earlier this frame.
        Physics.SyncTransforms();
        var center = FindRecoveryBoxCenter(halfSize, rotation);
        // Subtracting the rotated collider offset puts the collider's centre, not the pivot, at
        // the chosen point.
        var position = center - rotation * localCenter;
        if (hadWorldBox)
        {
            confiscated.DropAt(playerCollider, position, rotation);
            return confiscated;
        }

        var box = Instantiate(recoveryBoxPrefab, position, rotation);
        Physics.IgnoreCollision(box.GetComponent<BoxCollider>(), playerCollider);
        return box;
    }

    /// <summary>
    /// Each sample casts 2.5 m down from chest height and needs a walkable floor (normal.y at least
    /// 0.7). The box must fit there and be reachable in a straight line from the chest. The first
    /// such spot becomes the fallback, but a spot wins at once if it lies below the eye, within the
    /// view cone and in clear sight. With no spot at all, the box goes at the player's feet.
    /// </summary>
    Vector3 FindRecoveryBoxCenter(Vector3 halfSize, Quaternion rotation)
    {
        var bounds = playerCollider.bounds;
        var body = bounds.center; body.y = bounds.min.y;
        var chest = body + Vector3.up * 0.65f;
        var eye = viewCamera.transform.position;
        // This is the tangent of half the FOV. At a 60° FOV it is about 0.577, times 0.88 about
        // 0.508, so a spot 2 m away horizontally qualifies if it lies at most about 1.02 m below
        // the eye.
        float verticalHalfFov = Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3? unblockedFallback = null;

        foreach (float angle in RecoveryAngles)
        {
            var direction = Quaternion.Euler(0f, angle, 0f) * transform.forward;
            foreach (float distance in RecoveryDistances)
            {
                if (!Physics.Raycast(chest + direction * distance, Vector3.down, out var floorHit,
                    2.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || floorHit.normal.y < 0.7f)
                {
                    continue;
                }
                var candidate = floorHit.point + Vector3.up * (halfSize.y + 0.03f);
                var chestDelta = candidate - chest;
                if (FindAimCollider(new Ray(chest, chestDelta.normalized), chestDelta.magnitude) != null) continue;
                if (Physics.CheckBox(candidate, halfSize, rotation, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore)) continue;
                unblockedFallback ??= candidate;
                var delta = candidate - eye;
                float horizontal = new Vector2(delta.x, delta.z).magnitude;
                if (delta.y >= 0f || -delta.y > horizontal * verticalHalfFov * 0.88f) continue;
                if (FindAimCollider(new Ray(eye, delta.normalized), delta.magnitude) == null)
                    return candidate;
            }
        }
        return unblockedFallback ?? body + Vector3.up * (halfSize.y + 0.03f);
    }

    /// <summary>
    /// The box is always cleared from the hand, and the box that was dropped is returned.
    /// </summary>
    BulbBox DropBox()
    {
        var box = heldBox;
        if (box != null) box.Drop(playerCollider, throwStrength);
        heldBox = null;
        return box;
    }

    // The held box follows the player with a small sway and step bob.
    void UpdateBoxMotion()
    {
        var currentRotation = viewCamera.transform.rotation;
        // The per-frame view rotation is taken relative to the last frame. It is updated even with
        // no box, so picking one up causes no sway jump.
        var viewDelta = (Quaternion.Inverse(previousViewRotation) * currentRotation).eulerAngles;
        previousViewRotation = currentRotation;
        var restingPosition = new Vector3(holdSideOffset, heldBoxHeight, heldBoxDistance);
        var restingRotation = Quaternion.Euler(heldBoxTilt, 0f, 0f);
        if (heldBox == null)
        {
            bobAmount = 0f;
            turnSway = Vector3.zero;
            boxHoldPoint.SetLocalPositionAndRotation(restingPosition, restingRotation);
            return;
        }

        float deltaTime = Time.deltaTime;
        // Frame-rate independent smoothing: at 60 fps the blend is about 0.208.
        float blend = 1f - Mathf.Exp(-14f * deltaTime);
        var horizontalVelocity = player.Velocity; horizontalVelocity.y = 0f;
        float walkingSpeed = player.IsGrounded ? horizontalVelocity.magnitude : 0f;
        // Bob grows with ground speed up to 0.5 at 4 m/s; for example, 2 m/s gives 0.25. In the
        // air the target is 0.
        bobAmount = Mathf.Lerp(bobAmount, Mathf.Clamp01(walkingSpeed / 4f) * 0.5f, blend);
        bobPhase += walkingSpeed * deltaTime * 1.4f;
        // DeltaAngle turns the 0–360 Euler values into signed degrees. At 100°/s of yaw the sway
        // target is -0.15, and the ±0.33 clamp is reached at 220°/s.
        float yawRate = Mathf.DeltaAngle(0f, viewDelta.y) / Mathf.Max(0.001f, deltaTime);
        float pitchRate = Mathf.DeltaAngle(0f, viewDelta.x) / Mathf.Max(0.001f, deltaTime);
        var targetSway = new Vector3(
            Mathf.Clamp(-yawRate * 0.0015f, -0.33f, 0.33f),
            Mathf.Clamp(pitchRate * 0.0015f, -0.33f, 0.33f), 0f);
        turnSway = Vector3.Lerp(turnSway, targetSway, blend);
        var bob = new Vector3(
            Mathf.Sin(bobPhase) * 0.022f,
            Mathf.Sin(2f * bobPhase) * 0.018f, 0f) * bobAmount;
        // Sway moves the box by at most 0.33 × 0.28 ≈ 0.092 m on each axis.
        boxHoldPoint.localPosition = restingPosition + bob + turnSway * 0.28f;
        boxHoldPoint.localRotation = restingRotation * Quaternion.Euler(
            -turnSway.y * 28f, turnSway.x * 25f,
            turnSway.x * 15f + Mathf.Sin(bobPhase) * 2f * bobAmount);
        heldBox.UpdateLidMotion(Mathf.Sin(2f * bobPhase) * bobAmount * 2f,
            turnSway.x, turnSway.y, deltaTime);
    }
}
