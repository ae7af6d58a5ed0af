using UnityEngine;

/// <summary>
/// A box of spare bulbs that the player carries, throws and fits lamps from.
/// Each repair hides one bulb model; the box is empty once none is left.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(BoxCollider), typeof(Rigidbody))]
public sealed class BulbBox : MonoBehaviour
{
    // LampInteraction caps its turn sway at 0.33, so that much sway swings the lid fully.
    private const float FullSway = 0.33f;
    // Hits closer together than this count as one, so a box rattling to rest knocks only once.
    private const float ImpactInterval = 0.12f;

    [SerializeField] private GameObject[] bulbs = new GameObject[0];
    [SerializeField] private Transform lid;
    [SerializeField, Tooltip("Degrees the lid opens about its local X axis at full step lift; positive raises its +Z edge.")]
    private float lidLiftAngle = 10f;
    [SerializeField, Tooltip("Extra degrees the lid opens at full turn sway.")]
    private float lidSwayAngle = 6f;
    // Per second: 12 closes about 18% of the gap each frame at 60 fps.
    [SerializeField, Min(0.1f)] private float lidResponse = 12f;
    [SerializeField, Min(0f), Tooltip("Forward throw speed at strength 1, in m/s.")]
    private float throwSpeed = 4f;
    [SerializeField, Min(0f), Tooltip("Upward speed of every throw in m/s; strength does not scale it.")]
    private float throwLift = 1.5f;
    [SerializeField, Min(0f), Tooltip("Hits slower than this, in m/s, are silent.")]
    private float impactSoundSpeed = 1f;
    [SerializeField, Min(0.1f), Tooltip("Hit speed in m/s that plays the impact at full volume.")]
    private float loudImpactSpeed = 5f;

    private BoxCollider boxCollider;
    private Rigidbody body;
    private AudioSource audioSource;
    private MeshOutline outline;
    private Transform[] layeredParts;
    private int[] originalLayers;
    private Quaternion lidRest;
    private float lidAngle;
    private float nextImpactTime;

    public bool IsHeld { get; private set; }

    public bool HasBulbs => System.Array.Exists(bulbs, bulb => bulb != null && bulb.activeSelf);

    private void Awake()
    {
        boxCollider = GetComponent<BoxCollider>();
        body = GetComponent<Rigidbody>();
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f;
        if (lid != null)
        {
            lidRest = lid.localRotation;
        }
    }

    public void PickUp(Transform holdPoint, int layer)
    {
        if (IsHeld)
        {
            return;
        }

        IsHeld = true;
        // Cleared while still dynamic, since a kinematic body takes no velocity.
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
        // Off while held, so the box never blocks the player's capsule or what it is carried through.
        boxCollider.enabled = false;
        transform.SetParent(holdPoint, false);
        transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

        // Layer -1 means there is no held-item camera, so the box keeps its own layers.
        if (layer >= 0)
        {
            layeredParts = GetComponentsInChildren<Transform>(true);
            originalLayers = new int[layeredParts.Length];
            for (int index = 0; index < layeredParts.Length; index++)
            {
                originalLayers[index] = layeredParts[index].gameObject.layer;
                layeredParts[index].gameObject.layer = layer;
            }
        }

        GameAudioSettings settings = GameAudioSettings.Current;
        if (settings != null)
        {
            PlayOnce(settings.BoxPickupSound, settings.BoxPickupVolume);
        }
    }

    public void Drop(CharacterController thrower, float strength)
    {
        if (!IsHeld)
        {
            return;
        }

        Release(thrower);
        Vector3 momentum = Vector3.zero;
        Vector3 forward = Vector3.zero;
        if (thrower != null)
        {
            momentum = thrower.velocity;
            momentum.y = 0f;
            forward = Vector3.ProjectOnPlane(thrower.transform.forward, Vector3.up).normalized;
        }

        // Strength scales the momentum and the forward throw but not the lift, so 0 just pops it up.
        body.linearVelocity = (momentum + forward * throwSpeed) * strength + Vector3.up * throwLift;
    }

    public void DropAt(CharacterController player, Vector3 position, Quaternion rotation)
    {
        Release(player);
        transform.SetPositionAndRotation(position, rotation);
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    internal bool TryTakeBulb()
    {
        // Bulbs go from the end of the list, so the authored order decides which disappears first.
        for (int index = bulbs.Length - 1; index >= 0; index--)
        {
            if (bulbs[index] != null && bulbs[index].activeSelf)
            {
                bulbs[index].SetActive(false);
                return true;
            }
        }

        return false;
    }

    public void SetOutline(Material material)
    {
        if (outline == null)
        {
            // The cube copy is made on first use only; hiding an outline never made needs none.
            if (material == null)
            {
                return;
            }

            outline = MeshOutline.ForBox(boxCollider);
        }

        outline.SetMaterial(material);
    }

    public void UpdateLidMotion(float lift, float swayX, float swayY, float deltaTime)
    {
        // The lid rests shut on the box, so only upward lift opens it, while sway of either sign
        // rattles it open.
        float sway = Mathf.Clamp01((Mathf.Abs(swayX) + Mathf.Abs(swayY)) / FullSway);
        MoveLid(lidLiftAngle * Mathf.Clamp01(lift) + lidSwayAngle * sway, deltaTime);
    }

    private void Update()
    {
        if (IsHeld || lid == null || lidAngle == 0f)
        {
            return;
        }

        // Once dropped the lid falls shut; the last hundredth of a degree snaps so it settles.
        MoveLid(0f, Time.deltaTime);
        if (Mathf.Abs(lidAngle) < 0.01f)
        {
            lidAngle = 0f;
            lid.localRotation = lidRest;
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        GameAudioSettings settings = GameAudioSettings.Current;
        float speed = collision.relativeVelocity.magnitude;
        if (IsHeld || settings == null || speed < impactSoundSpeed || Time.time < nextImpactTime)
        {
            return;
        }

        nextImpactTime = Time.time + ImpactInterval;
        // Loudness follows the hit speed: with the defaults a 2.5 m/s hit plays at half volume.
        PlayOnce(settings.BoxImpactSound, settings.BoxImpactVolume * Mathf.Clamp01(speed / loudImpactSpeed));
    }

    private void Release(CharacterController player)
    {
        if (IsHeld)
        {
            IsHeld = false;
            transform.SetParent(null, true);
            if (layeredParts != null)
            {
                for (int index = 0; index < layeredParts.Length; index++)
                {
                    if (layeredParts[index] != null)
                    {
                        layeredParts[index].gameObject.layer = originalLayers[index];
                    }
                }

                layeredParts = null;
                originalLayers = null;
            }
        }

        boxCollider.enabled = true;
        body.isKinematic = false;
        // The box starts at or against the player's capsule, so the two are kept from colliding
        // and the box is not shoved away.
        if (player != null)
        {
            Physics.IgnoreCollision(boxCollider, player);
        }
    }

    private void MoveLid(float targetAngle, float deltaTime)
    {
        if (lid == null)
        {
            return;
        }

        // Frame-rate independent easing toward the target angle.
        lidAngle = Mathf.Lerp(lidAngle, targetAngle, 1f - Mathf.Exp(-lidResponse * deltaTime));
        // A negative X turn raises the +Z edge about a hinge at the lid's pivot.
        lid.localRotation = lidRest * Quaternion.Euler(-lidAngle, 0f, 0f);
    }

    private void PlayOnce(AudioClip clip, float volume)
    {
        if (clip != null)
        {
            audioSource.outputAudioMixerGroup = GameAudioSettings.Current?.AudioOutput;
            audioSource.PlayOneShot(clip, volume);
        }
    }
}
