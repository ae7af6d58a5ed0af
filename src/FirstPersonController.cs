using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Small, self-contained player movement built on Unity's modern Input System.
/// It deliberately avoids legacy Input Manager calls.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public sealed class FirstPersonController : MonoBehaviour
{
    /// <summary>
    /// Vertical acceleration in units per second squared, applied by hand because
    /// CharacterController has no gravity of its own.
    /// </summary>
    private const float Gravity = 20f;
    /// <summary>
    /// Small downward speed kept while grounded so the capsule stays pressed to the floor and
    /// isGrounded stays true on slopes and steps.
    /// </summary>
    private const float GroundingSpeed = 2f;
    private const float PitchLimit = 85f;
    /// <summary>
    /// Seconds off the ground that still count as stair contact; shorter gaps neither play a
    /// landing nor reset footstep travel.
    /// </summary>
    private const float StairContactGrace = 0.25f;

    [SerializeField, Min(0f)] private float walkSpeed = 2.4444444f;
    [SerializeField, Min(0f)] private float sprintSpeed = 4.0444446f;
    [SerializeField, Min(0f)] private float crouchSpeed = 1.2222223f;
    [SerializeField, Min(0.1f)] private float crouchHeight = 1.15f;
    [SerializeField, Min(0f)] private float jumpHeight = 0.85f;
    [SerializeField, Min(0f)] private float mouseSensitivity = 0.12f;
    [SerializeField] private Camera viewCamera;
    [SerializeField] private InputActionAsset inputActions;
    [SerializeField, Range(0f, 1f), Tooltip("Chance of a creaky step after a clean step.")]
    private float creakyFootstepChance = 0.25f;
    [SerializeField, Min(0.05f), Tooltip("Seconds between steps at normal walking speed.")]
    private float footstepInterval = 0.6f;

    [Header("Movement Audio")]
    [SerializeField] private AudioSource movementAudioSource;
    [SerializeField] private AudioClip[] footstepClips;
    [SerializeField] private AudioClip[] creakyFootstepClips;

    private CharacterController controller;
    private InputActionMap playerActions;
    private InputAction move;
    private InputAction look;
    private InputAction sprint;
    private InputAction jump;
    private InputAction crouch;

    private Transform view;
    private Vector3 standingViewPosition;
    private Vector3 standingCenter;
    private float standingHeight;
    private float pitch;
    private float verticalSpeed;
    private bool crouched;
    private bool landingAfterJump;
    private float timeSinceGrounded = float.PositiveInfinity;
    private float distanceSinceFootstep;
    private int previousFootstep = -1;
    private bool previousFootstepWasCreaky;
    private int resumeFrame = -1;

    /// <summary>True while the cursor is captured and the play-window has focus.</summary>
    public bool HasGameplayInput { get; private set; }

    /// <summary>True while gameplay systems have paused player input.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>
    /// True while a scripted cinematic owns the player's input.
    /// </summary>
    public bool IsCinematicLocked { get; private set; }

    /// <summary>
    /// World-space eye position used by gameplay systems when evaluating the
    /// player's current field of view.
    /// </summary>
    public Vector3 ViewPosition => view.position;

    internal Camera ViewCamera => viewCamera;

    /// <summary>Current view sensitivity multiplier.</summary>
    public float MouseSensitivity
    {
        get => mouseSensitivity;
        set => mouseSensitivity = Mathf.Max(0f, value);
    }

    /// <summary>True when the controller is grounded this frame.</summary>
    public bool IsGrounded => controller.isGrounded;

    /// <summary>Current linear velocity reported by CharacterController.</summary>
    public Vector3 Velocity => controller.velocity;

    private void Awake()
    {
        controller = GetComponent<CharacterController>();

        if (viewCamera == null || inputActions == null)
        {
            Debug.LogError("Assign a view camera and input actions to the first-person controller.", this);
            enabled = false;
            return;
        }

        view = viewCamera.transform;
        standingViewPosition = view.localPosition;
        standingCenter = controller.center;
        standingHeight = controller.height;
        // A capsule cannot be shorter than its diameter or taller than standing, so the crouch
        // height is forced into that range once here.
        crouchHeight = Mathf.Clamp(crouchHeight, 2f * controller.radius, standingHeight);
        // DeltaAngle maps the 0-360 Euler value into -180..180, so a camera tilted up by 10
        // degrees starts at pitch -10 rather than 350.
        pitch = Mathf.DeltaAngle(0f, view.localEulerAngles.x);

        // The action map is cloned so enabling, disabling and masking it here leaves the shared
        // asset and any other users of it untouched.
        playerActions = inputActions.FindActionMap("Player", throwIfNotFound: true).Clone();
        // Only keyboard and mouse bindings stay active; other control schemes in the map are
        // ignored.
        playerActions.bindingMask = InputBinding.MaskByGroup("Keyboard&Mouse");
        move = playerActions.FindAction("Move", throwIfNotFound: true);
        look = playerActions.FindAction("Look", throwIfNotFound: true);
        sprint = playerActions.FindAction("Sprint", throwIfNotFound: true);
        jump = playerActions.FindAction("Jump", throwIfNotFound: true);
        crouch = playerActions.FindAction("Crouch", throwIfNotFound: true);
    }

    private void OnEnable()
    {
        playerActions.Enable();
        SetCursorCaptured(true);
    }

    private void OnDisable()
    {
        // Clearing airborne and step state means re-enabling never plays a stale landing or an
        // early footstep.
        HasGameplayInput = false;
        landingAfterJump = false;
        timeSinceGrounded = float.PositiveInfinity;
        distanceSinceFootstep = 0f;

        // Authored scenes may disable the component before Awake has cloned the
        // action map. Guard against that small but valid lifecycle window.
        if (playerActions == null)
        {
            return;
        }

        playerActions.Disable();
        SetCursorCaptured(false);
    }

    private void OnDestroy()
    {
        // Null when Awake stopped early on missing references, so the clone may never have
        // existed.
        playerActions?.Dispose();
    }

    /// <summary>
    /// Halts view and movement while another player-interface system owns input.
    /// </summary>
    public void SetPaused(bool paused)
    {
        IsPaused = paused;
        // Input is reported as unavailable until the next Update re-checks cursor and focus.
        HasGameplayInput = false;
        if (!paused)
        {
            // Update skips this exact frame so the click or key that closed the pause does not
            // also act as a jump or look.
            resumeFrame = Time.frameCount;
        }

        // The cursor is only captured again if the controller is actually running.
        SetCursorCaptured(!paused && isActiveAndEnabled);
    }

    /// <summary>
    /// Suspends player control during scripted cinematics while leaving the
    /// component itself enabled for forced turning and release.
    /// </summary>
    public void SetCinematicLocked(bool locked)
    {
        IsCinematicLocked = locked;
        HasGameplayInput = false;
        // Dropping vertical speed and the jump flag keeps a lock taken mid-jump from playing a
        // landing or keeping old momentum after release.
        verticalSpeed = 0f;
        landingAfterJump = false;
        distanceSinceFootstep = 0f;
        if (!locked)
        {
            resumeFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// Rotates the view only; body and CharacterController stay immobile.
    /// </summary>
    public void TurnCinematicView(Vector3 target, float maxDegrees)
    {
        Vector3 toTarget = target - view.position;
        // Ignored outside a cinematic lock and for targets practically on top of the eye, where
        // LookRotation has no usable direction.
        if (!IsCinematicLocked || toTarget.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Vector3 direction = Quaternion.RotateTowards(
            view.rotation,
            Quaternion.LookRotation(toTarget),
            maxDegrees) * Vector3.forward;
        // Yaw goes on the body and pitch on the camera, matching how mouse look splits them.
        float horizontalLength = new Vector2(direction.x, direction.z).magnitude;
        // Looking straight up or down leaves no horizontal heading, so the body yaw is kept as it
        // was.
        if (horizontalLength > 0.001f)
        {
            transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0f);
        }

        pitch = Mathf.Clamp(Mathf.Atan2(-direction.y, horizontalLength) * Mathf.Rad2Deg, -PitchLimit, PitchLimit);
        view.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>
    /// Plays a breath from the first-person controller without
    /// interrupting movement, footsteps or creak randomisation.
    /// </summary>
    public void PlayScaredBreath(AudioClip clip, float volumeScale)
    {
        if (clip != null && movementAudioSource != null)
        {
            // Full volume is used when no settings object is active.
            float volume = GameAudioSettings.Current?.PlayerBreathVolume ?? 1f;
            movementAudioSource.PlayOneShot(clip, volume * volumeScale);
        }
    }

    private void Update()
    {
        // The resume frame is skipped entirely so input read in the same frame as unpausing or
        // release is discarded.
        if (IsPaused || IsCinematicLocked || Time.frameCount == resumeFrame)
        {
            return;
        }

        bool cursorCaptured = Cursor.lockState == CursorLockMode.Locked;
        HasGameplayInput = cursorCaptured && Application.isFocused;
        // Clicking into the window recaptures the cursor; look and move start on the next frame.
        if (!cursorCaptured && Mouse.current?.leftButton.wasPressedThisFrame == true)
        {
            SetCursorCaptured(true);
        }

        Vector2 movementInput = Vector2.zero;
        bool jumpPressed = false;
        bool sprintPressed = false;

        if (HasGameplayInput)
        {
            // Scale the look action by the tunable mouseSensitivity multiplier.
            Vector2 rawLook = look.ReadValue<Vector2>() * mouseSensitivity;
            transform.Rotate(0f, rawLook.x, 0f);
            pitch = Mathf.Clamp(pitch - rawLook.y, -PitchLimit, PitchLimit);
            view.localRotation = Quaternion.Euler(pitch, 0f, 0f);

            // Clamping keeps diagonal keyboard input from moving faster than a single direction.
            movementInput = Vector2.ClampMagnitude(move.ReadValue<Vector2>(), 1f);
            jumpPressed = jump.WasPressedThisFrame();
            sprintPressed = sprint.IsPressed();
        }

        // Sampled before Move, so jump and grounding decisions use the result of the previous
        // frame's move.
        bool wasGrounded = controller.isGrounded;
        UpdateStance(HasGameplayInput && crouch.IsPressed());

        bool tookOff = wasGrounded && jumpPressed && jumpHeight > 0f;
        if (wasGrounded)
        {
            if (tookOff)
            {
                // Apex height h satisfies v^2 / (2 * 20) = h.
                verticalSpeed = Mathf.Sqrt(2f * Gravity * jumpHeight);
                GameAudioSettings gameAudio = GameAudioSettings.Current;
                if (movementAudioSource != null && gameAudio != null && gameAudio.JumpSound != null)
                {
                    movementAudioSource.PlayOneShot(gameAudio.JumpSound, gameAudio.JumpVolume);
                }
            }
            else if (verticalSpeed < 0f)
            {
                // Falling speed is reset on ground so it does not keep growing while standing.
                verticalSpeed = -GroundingSpeed;
            }
        }

        float deltaTime = Time.deltaTime;
        verticalSpeed -= Gravity * deltaTime;

        float speed = walkSpeed;
        if (crouched)
        {
            speed = crouchSpeed;
        }
        else if (sprintPressed)
        {
            speed = sprintSpeed;
        }

        Vector3 velocity = (transform.right * movementInput.x + transform.forward * movementInput.y) * speed;
        velocity.y = verticalSpeed;

        CollisionFlags flags = controller.Move(velocity * deltaTime);
        // Hitting a ceiling ends the rise at once instead of sticking under it until gravity wins.
        if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0f)
        {
            verticalSpeed = 0f;
        }

        // Below contact from this move, not isGrounded from the last one, decides landing and
        // steps.
        UpdateMovementAudio((flags & CollisionFlags.Below) != 0, tookOff, movementInput, deltaTime);
    }

    /// <summary>
    /// Uses the horizontal velocity travelled by the CharacterController to
    /// pace footsteps: faster movement means more steps per second. Longer
    /// airborne periods clear the distance accumulator so a jump cannot bank
    /// footstep travel, and the player's eye level is never touched.
    /// </summary>
    private void UpdateMovementAudio(bool grounded, bool tookOff, Vector2 movement, float deltaTime)
    {
        // A jump marks the next ground contact as a landing no matter how short the air time is.
        if (tookOff)
        {
            landingAfterJump = true;
            timeSinceGrounded = float.PositiveInfinity;
            distanceSinceFootstep = 0f;
            return;
        }

        // Landing plays after a jump, or after a fall that lasted at least the stair grace;
        // infinity marks the state right after a jump or disable, not a real fall.
        if (grounded && verticalSpeed < 0f
            && (landingAfterJump
                || (!float.IsPositiveInfinity(timeSinceGrounded)
                    && timeSinceGrounded >= StairContactGrace)))
        {
            landingAfterJump = false;
            distanceSinceFootstep = 0f;
            GameAudioSettings gameAudio = GameAudioSettings.Current;
            if (movementAudioSource != null && gameAudio != null && gameAudio.LandingSound != null)
            {
                movementAudioSource.PlayOneShot(gameAudio.LandingSound, gameAudio.LandingVolume);
            }
        }

        timeSinceGrounded = grounded ? 0f : timeSinceGrounded + deltaTime;
        if (timeSinceGrounded > StairContactGrace)
        {
            // Preserve landing on a stair tread, but clear footsteps after a
            // longer airborne period so a jump cannot bank step travel.
            distanceSinceFootstep = 0f;
            return;
        }

        Vector3 horizontalVelocity = controller.velocity;
        horizontalVelocity.y = 0f;
        float speed = horizontalVelocity.magnitude;
        // No footsteps when sliding without input or barely moving against a wall.
        if (movement.sqrMagnitude < 0.01f || speed < 0.1f)
        {
            return;
        }

        distanceSinceFootstep += speed * deltaTime;
        // Step spacing in distance, about 2.44 * 0.6 = 1.47 units with the defaults, so sprinting
        // steps more often and crouching less often.
        float walkDistance = Mathf.Max(0.1f, walkSpeed) * Mathf.Max(0.05f, footstepInterval);
        if (!grounded || distanceSinceFootstep < walkDistance)
        {
            return;
        }

        // Keeping the remainder holds an even step rhythm instead of drifting each step.
        distanceSinceFootstep %= walkDistance;
        PlayFootstep();
    }

    private void PlayFootstep()
    {
        bool hasClean = footstepClips != null && footstepClips.Length > 0;
        bool hasCreaky = creakyFootstepClips != null && creakyFootstepClips.Length > 0;
        if (!hasClean && !hasCreaky)
        {
            return;
        }

        // Deliberately uncommon, and never twice in a row.
        bool useCreaky = hasCreaky && (!hasClean || (!previousFootstepWasCreaky && Random.value < creakyFootstepChance));

        AudioClip[] pool = useCreaky ? creakyFootstepClips : footstepClips;
        int count = pool.Length;
        // Repeat avoidance only applies within the same pool and when the previous index fits it.
        bool canChangeIndex = count > 1 && previousFootstepWasCreaky == useCreaky
            && previousFootstep >= 0 && previousFootstep < count;
        // Drawing from count - 1 and shifting indices at or above the previous one picks uniformly
        // among all other clips.
        int choice = Random.Range(0, canChangeIndex ? count - 1 : count);
        if (canChangeIndex && choice >= previousFootstep)
        {
            choice++;
        }

        previousFootstep = choice;
        previousFootstepWasCreaky = useCreaky;
        if (movementAudioSource != null && pool[choice] != null)
        {
            float volume = GameAudioSettings.Current?.FootstepsVolume(useCreaky) ?? 1f;
            movementAudioSource.PlayOneShot(pool[choice], volume);
        }
    }

    private void UpdateStance(bool wantsToCrouch)
    {
        if (crouched == wantsToCrouch)
        {
            return;
        }

        float heightDelta = standingHeight - crouchHeight;
        // Crouching down is always allowed; standing up first checks for headroom.
        if (!wantsToCrouch && heightDelta > 0f)
        {
            // Mirror CharacterController's internal top-sphere calculations before
            // expanding out of a crouch. A sphere cast catches low ceilings and
            // openings too small for a standing capsule.
            Vector3 topSphereCenter = controller.center + Vector3.up * (controller.height * 0.5f - controller.radius);
            if (Physics.SphereCast(
                transform.TransformPoint(topSphereCenter),
                controller.radius,
                transform.up,
                out _,
                heightDelta,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
            {
                // Something blocks the standing capsule, so the player stays crouched and the
                // check repeats next frame.
                return;
            }
        }

        crouched = wantsToCrouch;
        // Height drops by delta while the center drops by half, so the feet stay where they were
        // and the camera drops by the full delta.
        float delta = crouched ? heightDelta : 0f;
        controller.height = standingHeight - delta;
        controller.center = standingCenter - Vector3.up * (delta * 0.5f);
        view.localPosition = standingViewPosition - Vector3.up * delta;
    }

    private static void SetCursorCaptured(bool captured)
    {
        Cursor.lockState = captured ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !captured;
    }
}
