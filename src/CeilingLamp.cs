using SyteVex.Monster;
using UnityEngine;

/// <summary>
/// A ceiling fixture the monster breaks through the LampTarget beside it.
/// Fixing it takes two stages: the broken bulb comes out, then a bulb from a
/// held box goes in. The LampTarget alone decides whether it is broken.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(LampTarget))]
public sealed class CeilingLamp : MonoBehaviour
{
    [SerializeField] private Light lightSource;
    [SerializeField] private AudioClip humSound;
    [SerializeField] private AudioClip bulbTurningSound;
    [SerializeField] private AudioClip bulbRemovedSound;
    // The Min of 0.1 keeps LampInteraction's progress, elapsed / seconds, away from a zero division.
    [SerializeField, Min(0.1f), Tooltip("Seconds the button is held to unscrew the broken bulb.")]
    private float removeBulbSeconds = 1.5f;
    [SerializeField, Min(0.1f), Tooltip("Seconds the button is held to screw in a bulb from the box.")]
    private float fitBulbSeconds = 2.5f;

    private LampTarget target;
    private AudioSource humSource;
    private AudioSource turningSource;
    private AudioSource effectsSource;
    private MeshOutline outline;
    private bool knownBroken;
    private bool hasBrokenBulb;

    public bool IsBroken => Target.IsBroken;

    /// <summary>A disabled or inactive fixture never counts as working, so its zone is dark.</summary>
    public bool IsWorking => isActiveAndEnabled && !IsBroken;

    /// <summary>True from a break until the shattered bulb has been unscrewed.</summary>
    public bool HasBrokenBulb => hasBrokenBulb;

    public float SecondsForCurrentStage => hasBrokenBulb ? removeBulbSeconds : fitBulbSeconds;

    // Read lazily, so callers that ask before Awake, such as a lamp that starts inactive, still get
    // the authored state.
    private LampTarget Target => target != null ? target : (target = GetComponent<LampTarget>());

    private void Awake()
    {
        // Three sources, because the hum, the turning loop and the one-shots start and stop
        // independently; stopping a source would also cut a one-shot playing on it.
        humSource = CreateSource(true);
        turningSource = CreateSource(true);
        effectsSource = CreateSource(false);
    }

    private void OnEnable()
    {
        Target.StateChanged += OnStateChanged;
        // Changes made while disabled were not heard, so the state is read again. A lamp authored
        // broken starts dark with its broken bulb in place and no break sound.
        Refresh(false);
    }

    private void OnDisable()
    {
        if (target != null)
        {
            target.StateChanged -= OnStateChanged;
        }

        StopTurningSound();
        ApplyOutput(false);
    }

    public bool TryRemoveBrokenBulb()
    {
        if (!isActiveAndEnabled || !hasBrokenBulb)
        {
            return false;
        }

        hasBrokenBulb = false;
        PlayOnce(bulbRemovedSound, GameAudioSettings.Current?.BulbRemovedVolume ?? 1f);
        return true;
    }

    public bool TryRepair(BulbBox box)
    {
        // The socket must be empty first, and a bulb leaves the box only when the lamp can take it.
        if (!isActiveAndEnabled || hasBrokenBulb || !IsBroken || box == null || !box.TryTakeBulb())
        {
            return false;
        }

        // LampTarget raises StateChanged, which lights the lamp and starts the hum.
        return Target.TryRepair();
    }

    public void StartTurningSound()
    {
        PlayLoop(turningSource, bulbTurningSound, GameAudioSettings.Current?.BulbTurningVolume ?? 1f);
    }

    public void StopTurningSound()
    {
        if (turningSource != null)
        {
            turningSource.Stop();
        }
    }

    public void SetOutline(Material outlineMaterial, Material mask)
    {
        if (outline == null)
        {
            // Copies are made on first use, with the mask LampInteraction always passes; hiding an
            // outline never made needs none.
            if (outlineMaterial == null)
            {
                return;
            }

            outline = new MeshOutline(GetComponentsInChildren<MeshFilter>(), mask);
        }

        outline.SetMaterial(outlineMaterial);
    }

    private void OnStateChanged(LampTarget changed) => Refresh(true);

    private void Refresh(bool audible)
    {
        bool broken = Target.IsBroken;
        if (broken != knownBroken)
        {
            knownBroken = broken;
            // Every break leaves a shattered bulb in the socket; a repair by any route clears it.
            hasBrokenBulb = broken;
            GameAudioSettings settings = GameAudioSettings.Current;
            if (broken && audible && settings != null)
            {
                PlayOnce(settings.LampBreakSound, settings.LampBreakVolume);
            }
        }

        // Passed in, as isActiveAndEnabled may not be settled yet during OnEnable.
        ApplyOutput(!broken);
    }

    private void ApplyOutput(bool working)
    {
        if (lightSource != null)
        {
            lightSource.enabled = working;
        }

        if (humSource == null)
        {
            return;
        }

        if (!working || humSound == null)
        {
            humSource.Stop();
        }
        else if (!humSource.isPlaying)
        {
            PlayLoop(humSource, humSound, GameAudioSettings.Current?.LampHumVolume ?? 1f);
        }
    }

    private AudioSource CreateSource(bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        // Fully 3D, so the hum and the fitting are heard from the fixture itself.
        source.spatialBlend = 1f;
        return source;
    }

    private void PlayOnce(AudioClip clip, float volume)
    {
        if (effectsSource != null && clip != null)
        {
            effectsSource.outputAudioMixerGroup = GameAudioSettings.Current?.AudioOutput;
            effectsSource.PlayOneShot(clip, volume);
        }
    }

    private static void PlayLoop(AudioSource source, AudioClip clip, float volume)
    {
        if (source != null && clip != null)
        {
            source.outputAudioMixerGroup = GameAudioSettings.Current?.AudioOutput;
            source.clip = clip;
            source.volume = volume;
            source.Play();
        }
    }
}
