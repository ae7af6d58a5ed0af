using UnityEngine;

/// <summary>
/// A door whose own pivot is the hinge. The player toggles it and the monster
/// opens it on its way through a doorway; the collider is a child, so it
/// swings with the door.
/// </summary>
[DisallowMultipleComponent]
public sealed class CottageDoor : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Degrees about the door's local Y axis when fully open. Negative values swing it the other way.")]
    private float openAngle = 100f;
    [SerializeField, Min(0.05f)]
    [Tooltip("Seconds for a full swing between closed and open.")]
    private float swingSeconds = 0.7f;
    [SerializeField] private AudioClip openSound;
    [SerializeField] private AudioClip closeSound;

    private AudioSource audioSource;
    private Quaternion closedRotation;
    // True while open or opening; openness runs from 0 (closed) to 1 (fully open) after it.
    private bool open;
    private float openness;

    private void Awake()
    {
        // The authored pose is the closed one.
        closedRotation = transform.localRotation;
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f;
    }

    public void Open()
    {
        // The monster asks every frame it nears a doorway, so an open or opening door is left alone.
        if (!open)
        {
            Toggle();
        }
    }

    public void Toggle()
    {
        open = !open;
        AudioClip clip = open ? openSound : closeSound;
        if (clip != null)
        {
            GameAudioSettings settings = GameAudioSettings.Current;
            audioSource.outputAudioMixerGroup = settings?.AudioOutput;
            audioSource.PlayOneShot(clip, settings?.DoorVolume(open) ?? 1f);
        }
    }

    private void Update()
    {
        float target = open ? 1f : 0f;
        if (openness == target)
        {
            return;
        }

        // A door toggled mid-swing turns back from where it is, so it never jumps.
        openness = Mathf.MoveTowards(openness, target, Time.deltaTime / swingSeconds);
        float angle = openAngle * Mathf.SmoothStep(0f, 1f, openness);
        transform.localRotation = closedRotation * Quaternion.Euler(0f, angle, 0f);
    }
}
