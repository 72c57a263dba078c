// Stand-in for Unity: audio clips keep their samples, audio sources record what they play; no sound device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Clips keep their samples in memory and sources add each played clip's name to a static list,
    /// with no sound output; this enum lacks Unity's Custom rolloff mode.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (n < 0) return false;
            Array.Copy(data, 0, _data, start, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (n < 0) return false;
            Array.Copy(_data, start, data, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public static List<string> Played = new();
        private float _until = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => Time.time < _until;

        public void Play()
        {
            if (clip == null) return;
            Played.Add(clip.name);
            _until = loop ? float.PositiveInfinity : Time.time + clip.length;
        }

        /// <summary>
        /// volumeScale is ignored here, unlike Unity, which scales the shot's volume by it.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null) return;
            Played.Add(c.name);
            _until = Math.Max(_until, Time.time + c.length);
        }

        public void Stop() => _until = float.NegativeInfinity;
    }
}
