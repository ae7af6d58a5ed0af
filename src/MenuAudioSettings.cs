using UnityEngine;

/// <summary>
/// Holds the personal loudness multipliers for menu audio.
/// </summary>
[DisallowMultipleComponent]
public sealed class MenuAudioSettings : MonoBehaviour
{
    [SerializeField, Range(0f, 1f)] private float masterVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float musicVolume = 0.45f;
    [SerializeField, Range(0f, 1f)] private float startVolume = 0.85f;

    /// <summary>
    /// The master volume scales both channels; master 1 and music 0.45 give 0.45.
    /// </summary>
    public float MusicVolume => masterVolume * musicVolume;
    public float StartVolume => masterVolume * startVolume;
}
