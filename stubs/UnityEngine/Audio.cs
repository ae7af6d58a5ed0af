// Stand-in for Unity's audio (sources, clips, listener pause, mixer groups), written for this
// project because the engine cannot run here. Sources keep real play time; each sound that starts
// is printed to the engine output instead of being heard.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }

        // Channels and streaming do not change how long a clip plays.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new(name, frequency > 0 ? (float)lengthSamples / frequency : 0f);
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        // Play state is not copied by Instantiate: a copy starts silent.
        [NonSerialized] private readonly List<float> oneShotsLeft = new();
        [NonSerialized] private float position;

        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        [field: NonSerialized] public bool isPlaying { get; private set; }
        public float volume { get; set => field = Mathf.Clamp01(value); } = 1f;
        public float spatialBlend { get; set => field = Mathf.Clamp01(value); }

        public void Play()
        {
            if (!isActiveAndEnabled || clip == null)
            {
                return;
            }
            // Playing again restarts the clip from the beginning.
            position = 0f;
            isPlaying = true;
            Announce(clip, volume);
        }

        public void Stop()
        {
            isPlaying = false;
            position = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!isActiveAndEnabled || clip == null)
            {
                return;
            }
            oneShotsLeft.Add(clip.length);
            Announce(clip, volume * volumeScale);
        }

        private static void Announce(AudioClip sound, float level) =>
            Engine.Output.WriteLine("sound " + sound.name + " at " + level.ToString("0.###", CultureInfo.InvariantCulture));

        private void OnEnable()
        {
            if (playOnAwake && clip != null)
            {
                Play();
            }
        }

        // A disabled source falls silent, one-shots included.
        private void OnDisable()
        {
            Stop();
            oneShotsLeft.Clear();
        }

        internal override void EngineEndOfFrame(float deltaTime)
        {
            if (AudioListener.pause)
            {
                return;
            }
            float step = deltaTime * Mathf.Abs(pitch);
            for (int index = oneShotsLeft.Count - 1; index >= 0; index--)
            {
                oneShotsLeft[index] -= step;
                if (oneShotsLeft[index] <= 0f)
                {
                    oneShotsLeft.RemoveAt(index);
                }
            }
            if (!isPlaying)
            {
                return;
            }
            float length = clip != null ? clip.length : 0f;
            position += step;
            if (position < length)
            {
                return;
            }
            if (loop && length > 0f)
            {
                position %= length;
            }
            else
            {
                Stop();
            }
        }
    }
}
