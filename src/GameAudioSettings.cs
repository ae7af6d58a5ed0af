/*
 * Holds the game's per-sound volume sliders and turns each into a final gain by multiplying it
 * with the master volume. It publishes itself through the static Current while enabled, so other
 * components can look settings up without a reference. It also drives one looping rain sound. On
 * enable it collects the window renderers that use the rain glass material. Each LateUpdate it
 * sets a target volume from a height-based floor blend plus a boost near the closest window, then
 * eases the source toward that target.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Central, inspector-tunable gain structure for the whole horror game. Audio
/// components read their numbers from here, so changing a value in the
/// inspector takes effect without hunting through individual components.
/// Volumes are clamped to the 0-1 range by the inspector, so the mix can never
/// exceed Unity's volume range.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-100)]
public sealed class GameAudioSettings : MonoBehaviour
{
    /// <summary>
    /// Besides being exposed through AudioOutput, this mixer group is assigned once to the rain
    /// AudioSource when LateUpdate creates it.
    /// </summary>
    [SerializeField] private AudioMixerGroup audioOutput;
    /// <summary>
    /// Every volume getter below multiplies by this value, so setting it to 0 silences every
    /// returned gain.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float masterVolume = 1f;

    [Header("Footsteps")]
    [SerializeField, Range(0f, 1f)] private float cleanFootstepsVolume = 0.30f;
    [SerializeField, Range(0f, 1f)] private float creakyFootstepsVolume = 0.30f;

    [Header("Jump")]
    [SerializeField] private AudioClip jumpSound;
    [SerializeField] private AudioClip landingSound;
    [SerializeField, Range(0f, 1f)] private float jumpVolume = 0.30f;
    [SerializeField, Range(0f, 1f)] private float landingVolume = 0.30f;

    [Header("Bulb Box")]
    [SerializeField] private AudioClip boxPickupSound;
    [SerializeField] private AudioClip boxImpactSound;
    [SerializeField, Range(0f, 1f)] private float boxPickupVolume = 0.5f;
    [SerializeField, Range(0f, 1f)] private float boxImpactVolume = 0.55f;

    [Header("Doors")]
    [SerializeField, Range(0f, 1f)] private float doorOpenVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float doorCloseVolume = 1f;

    [Header("Lamps")]
    [SerializeField, Range(0f, 1f)] private float lampHumVolume = 0.3675f;
    [SerializeField, Range(0f, 1f)] private float bulbTurningVolume = 0.5f;
    [SerializeField, Range(0f, 1f)] private float bulbRemovedVolume = 0.9f;
    [SerializeField] private AudioClip lampBreakSound;
    [SerializeField, Range(0f, 1f)] private float lampBreakVolume = 0.8f;

    [Header("Monster")]
    [SerializeField, Range(0f, 1f)] private float monsterFootstepsVolume = 0.9f;
    [SerializeField, Range(0f, 1f)] private float monsterDisappearanceVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float playerBreathVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float chaseScreamVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float chaseMusicVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float jumpscareVolume = 1f;

    [Header("Rain")]
    [SerializeField] private AudioClip rainClip;
    [SerializeField, Range(0f, 1f)] private float rainFirstFloorVolume = 0.018f;
    [SerializeField, Range(0f, 1f)] private float rainUpperFloorVolume = 0.035f;
    [SerializeField, Range(0f, 1f)] private float rainWindowBoost = 0.025f;
    [SerializeField, Min(0.1f)] private float rainWindowRange = 2.25f;
    /// <summary>
    /// Zero or less makes the rain snap straight to its target volume instead of easing toward it.
    /// </summary>
    [SerializeField, Min(0f)] private float rainFadeSeconds = 0.6f;
    [SerializeField, Tooltip("World height of the player's feet where the stair transition starts.")]
    private float rainFloorFadeStart = 1.65f;
    [SerializeField, Tooltip("World height of the player's feet where the upper floor volume is reached.")]
    private float rainFloorFadeEnd = 3.15f;
    [SerializeField] private Transform rainListener;
    [SerializeField] private GameObject rainWindowRoot;
    [SerializeField] private Material rainWindowGlass;

    /// <summary>
    /// Created lazily on the first LateUpdate that has a rain clip, and kept afterwards.
    /// </summary>
    private AudioSource rainSource;
    /// <summary>
    /// Rebuilt on every OnEnable; LateUpdate still skips entries that were destroyed, disabled or
    /// deactivated since then.
    /// </summary>
    private readonly List<Renderer> rainWindows = new List<Renderer>();

    /// <summary>Most recently enabled settings object.</summary>
    public static GameAudioSettings Current { get; private set; }

    public AudioMixerGroup AudioOutput => audioOutput;

    /// <summary>Master gain, always within 0.0-1.0.</summary>
    public float MasterVolume
    {
        get => masterVolume;
        // The inspector Range does not apply to code assignments, so the setter clamps too.
        set => masterVolume = Mathf.Clamp01(value);
    }

    /// <summary>
    /// With a master of 0.5 and a creaky slider of 0.30, a creaky step returns 0.15.
    /// </summary>
    public float FootstepsVolume(bool creaky)
    {
        return masterVolume * (creaky ? creakyFootstepsVolume : cleanFootstepsVolume);
    }

    public AudioClip JumpSound => jumpSound;

    public float JumpVolume => masterVolume * jumpVolume;

    public AudioClip LandingSound => landingSound;

    public float LandingVolume => masterVolume * landingVolume;

    public AudioClip BoxPickupSound => boxPickupSound;

    public float BoxPickupVolume => masterVolume * boxPickupVolume;

    public AudioClip BoxImpactSound => boxImpactSound;

    public float BoxImpactVolume => masterVolume * boxImpactVolume;

    public float DoorVolume(bool opening)
    {
        return masterVolume * (opening ? doorOpenVolume : doorCloseVolume);
    }

    public float LampHumVolume => masterVolume * lampHumVolume;

    public float BulbTurningVolume => masterVolume * bulbTurningVolume;

    public float BulbRemovedVolume => masterVolume * bulbRemovedVolume;

    public AudioClip LampBreakSound => lampBreakSound;

    public float LampBreakVolume => masterVolume * lampBreakVolume;

    public float MonsterFootstepsVolume => masterVolume * monsterFootstepsVolume;

    public float MonsterDisappearanceVolume => masterVolume * monsterDisappearanceVolume;

    public float PlayerBreathVolume => masterVolume * playerBreathVolume;

    /// <summary>Both chase cues default to full volume.</summary>
    public float ChaseVolume(bool scream) => masterVolume * (scream ? chaseScreamVolume : chaseMusicVolume);

    public float JumpscareVolume => masterVolume * jumpscareVolume;

    private void OnEnable()
    {
        Current = this;
        // Clearing first stops a disable/enable cycle from adding the same renderer twice.
        rainWindows.Clear();
        if (rainWindowRoot != null && rainWindowGlass != null)
        {
            // Passing true includes inactive children, so windows that become active later are
            // already known.
            Renderer[] renderers = rainWindowRoot.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer item in renderers)
            {
                foreach (Material material in item.sharedMaterials)
                {
                    // Compares against the shared material asset by reference, and break adds a
                    // renderer only once, even if it uses the glass in several slots.
                    if (material == rainWindowGlass)
                    {
                        rainWindows.Add(item);
                        break;
                    }
                }
            }
        }
    }

    private void OnDisable()
    {
        // Clears Current only if no other instance has replaced it since this one was enabled.
        if (Current == this)
        {
            Current = null;
        }

        if (rainSource != null)
        {
            rainSource.Stop();
        }
    }

    private void LateUpdate()
    {
        // Freezes the rain volume while the global listener is paused.
        if (AudioListener.pause)
        {
            return;
        }

        if (rainClip == null)
        {
            if (rainSource != null && rainSource.isPlaying)
            {
                rainSource.Stop();
            }
            return;
        }

        if (rainSource == null)
        {
            rainSource = gameObject.AddComponent<AudioSource>();
            rainSource.outputAudioMixerGroup = audioOutput;
            rainSource.playOnAwake = false;
            rainSource.loop = true;
            rainSource.spatialBlend = 0f;
            // Starting at zero lets the rain fade in through the easing at the end of this method.
            rainSource.volume = 0f;
        }

        // Stop and swap the clip so the Play call below restarts the loop with the new clip.
        if (rainSource.clip != rainClip)
        {
            rainSource.Stop();
            rainSource.clip = rainClip;
        }

        if (!rainSource.isPlaying)
        {
            rainSource.Play();
        }

        // The height is this object's own position. For example, at y = 2.4 with the default fade
        // heights, InverseLerp gives 0.5 and SmoothStep keeps 0.5, so levelVolume = Lerp(0.018,
        // 0.035, 0.5) = 0.0265.
        float upperBlend = Mathf.SmoothStep(
            0f,
            1f,
            Mathf.InverseLerp(rainFloorFadeStart, rainFloorFadeEnd, transform.position.y));
        float levelVolume = Mathf.Lerp(rainFirstFloorVolume, rainUpperFloorVolume, upperBlend);
        Vector3 ear = rainListener != null
            ? rainListener.position
            : transform.position;
        float maxDistance = Mathf.Max(0.1f, rainWindowRange);
        // Starting at the range squared means that, with no window inside the range, windowBlend
        // below comes out as 0 and adds no boost.
        float nearestSqr = maxDistance * maxDistance;
        foreach (Renderer window in rainWindows)
        {
            if (window != null && window.enabled && window.gameObject.activeInHierarchy)
            {
                // Bounds.SqrDistance returns 0 when the ear is inside the bounds, which gives the
                // full window boost.
                nearestSqr = Mathf.Min(nearestSqr, window.bounds.SqrDistance(ear));
            }
        }

        float windowBlend = 1f - Mathf.Sqrt(nearestSqr) / maxDistance;
        // Near a window at the upper-floor level: 0.035 + 0.025 = 0.06, scaled by master; Clamp01
        // caps the sum at 1.
        float target = Mathf.Clamp01(masterVolume * (
            levelVolume
            + rainWindowBoost * Mathf.SmoothStep(0f, 1f, windowBlend)));
        // Exponential easing on unscaled time, so it keeps working at timeScale 0. With 0.6 s and
        // a 60 fps frame, blend ≈ 1 − e^(−0.0278) ≈ 0.027 of the remaining gap.
        float blend = rainFadeSeconds <= 0f
            ? 1f
            : 1f - Mathf.Exp(-Time.unscaledDeltaTime / rainFadeSeconds);
        rainSource.volume = Mathf.Lerp(rainSource.volume, target, blend);
    }
}
