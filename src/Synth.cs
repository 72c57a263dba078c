using System;
using UnityEngine;

namespace XenoBreach;

/// <summary>
/// Every sound the add-on makes, computed into clips when it starts: no asset bundle, the same as
/// the sprites in Effects. Mono, 44.1 kHz. Screens play through one 2D source on the runner;
/// sounds in the world get a 3D source of their own.
/// </summary>
internal static class Synth
{
    private const int Rate = 44100;
    public static AudioClip Granted, Key, Alarm, Denied, Exec, ScanOn, Glitch, Zap, PowerDown, Siren, Blip, Purged, PianoRun;
    /// <summary>A rising major scale from C5, one note per arrow popped.</summary>
    public static AudioClip[] Piano;
    /// <summary>Captures from small to big: each longer, lower and dirtier than the last.</summary>
    public static AudioClip[] Corrupt;
    private static AudioSource _ui;
    // A fixed seed, so the noise in each sound is the same every run.
    private static readonly System.Random _rng = new System.Random(1337);

    // Waveforms take their phase in cycles.
    private static float Sine(double ph) => (float)Math.Sin(ph * 2 * Math.PI);
    private static float Square(double ph) => ph - Math.Floor(ph) < 0.5 ? 1f : -1f;
    private static float Saw(double ph) => (float)(2 * (ph - Math.Floor(ph)) - 1);
    private static float Tri(double ph) => (float)(4 * Math.Abs(ph - Math.Floor(ph) - 0.5) - 1);
    private static float Noise() => (float)(_rng.NextDouble() * 2 - 1);
    private static float Decay(double t, double rate) => t < 0 ? 0f : (float)Math.Exp(-t * rate);
    private static float Crush(float v, int levels) => (float)Math.Round(v * levels) / levels;
    /// <summary>Semitones above A4, so 3 is C5.</summary>
    private static double Note(int semis) => 440 * Math.Pow(2, semis / 12.0);

    private static readonly int[] Scale = { 3, 5, 7, 8, 10, 12, 14, 15, 17, 19, 20, 22 };
    /// <summary>C major, C5 to C6.</summary>
    private static readonly int[] Chord = { 3, 7, 10, 15 };

    /// <summary>A struck note: a few harmonics, the upper ones dying first. Silent before t = 0.</summary>
    private static float PianoTone(double hz, double t)
    {
        if (t < 0) return 0f;
        float v = Sine(hz * t) + 0.5f * Sine(2 * hz * t) * Decay(t, 3) + 0.25f * Sine(3 * hz * t) * Decay(t, 6);
        return v * Decay(t, 4) * (float)Math.Min(1, t * 400) * 0.4f;
    }

    /// <summary>
    /// Samples f(t) for the clip's length, in order, so f may carry a running phase. A 3 ms fade at
    /// each end keeps a one-shot from clicking; a loop is left whole.
    /// </summary>
    private static AudioClip Make(string name, float seconds, Func<double, float> f, bool fade = true)
    {
        int n = Math.Max(1, (int)(seconds * Rate));
        var data = new float[n];
        int edge = fade ? Math.Min(n / 2, Rate * 3 / 1000) : 0;
        for (int i = 0; i < n; i++)
        {
            float v = Math.Clamp(f(i / (double)Rate), -1f, 1f);
            if (i < edge) v *= i / (float)edge;
            if (n - 1 - i < edge) v *= (n - 1 - i) / (float)edge;
            data[i] = v;
        }
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>A tone whose pitch moves from a to b over the clip, on a running phase.</summary>
    private static AudioClip Sweep(string name, float seconds, double a, double b, Func<double, double, float> voice)
    {
        double ph = 0;
        return Make(name, seconds, t =>
        {
            ph += a * Math.Pow(b / a, t / seconds) / Rate;
            return voice(ph, t);
        });
    }

    private static void Build()
    {
        Key = Make("Key", 0.04f, t => (0.5f * Square(t * 1800) + 0.3f * Sine(t * 3600)) * Decay(t, 90) * 0.6f);
        Blip = Sweep("Blip", 0.03f, 1800, 3200, (ph, t) => Sine(ph) * Decay(t, 60) * 0.5f);
        Exec = Make("Exec", 0.2f, t => 0.35f * (t < 0.08 ? Square(t * 880) * Decay(t, 20) : Square(t * 1320) * Decay(t - 0.09, 14)));
        Granted = Make("Granted", 0.6f, t =>
        {
            float v = 0;
            for (int k = 0; k < 4; k++)
            {
                double s = t - k * 0.1;
                if (s >= 0) v += Tri(s * Note(Chord[k])) * Decay(s, 7);
            }
            return v * 0.35f;
        });
        Denied = Make("Denied", 0.4f, t =>
            t < 0.15 ? 0.4f * (Square(t * 196) + Square(t * 198.5)) * 0.5f
          : t < 0.2 ? 0f
          : 0.4f * (Square(t * 147) + Square(t * 149)) * 0.5f * (float)(1 - (t - 0.2) / 0.2));
        Alarm = Make("Alarm", 0.8f, t =>
        {
            double beat = t / 0.1;
            float gate = beat - Math.Floor(beat) < 0.85 ? 1f : 0f;
            return Square(t * ((int)beat % 2 == 0 ? 960 : 720)) * gate * 0.3f;
        });
        ScanOn = Sweep("ScanOn", 0.45f, 300, 1800, (ph, t) => Sine(ph) * (0.7f + 0.3f * Sine(t * 30)) * (float)Math.Sqrt(1 - t / 0.45) * 0.45f);
        double gEnd = 0, gHz = 0, gPh = 0; bool gOn = false;
        Glitch = Make("Glitch", 0.3f, t =>
        {
            if (t >= gEnd) { gEnd = t + 0.008 + _rng.NextDouble() * 0.03; gHz = 100 + _rng.NextDouble() * 2900; gOn = _rng.NextDouble() > 0.25; }
            gPh += gHz / Rate;
            return gOn ? Crush(0.3f * Square(gPh) + 0.15f * Noise(), 4) : 0f;
        });
        Zap = Sweep("Zap", 0.25f, 2500, 150, (ph, t) => (0.5f * Saw(ph) + 0.4f * Noise()) * Decay(t, 12));
        PowerDown = Sweep("PowerDown", 0.8f, 600, 30, (ph, t) => (0.6f * Sine(ph) + 0.25f * Square(ph)) * (float)(1 - t / 0.8));
        // One wail up and down in 2 s around 900 Hz: 1800 whole cycles, so the end meets the start.
        double sPh = 0;
        Siren = Make("Siren", 2f, t =>
        {
            sPh += (900 + 350 * Math.Sin(2 * Math.PI * t / 2)) / Rate;
            return (float)(Math.Tanh(2.5 * Math.Sin(2 * Math.PI * sPh)) / Math.Tanh(2.5)) * 0.5f;
        }, fade: false);
        Purged = Sweep("Purged", 0.6f, 220, 55, (ph, t) => (float)Math.Tanh(2 * (0.6f * Square(ph) + 0.4f * Noise())) * Decay(t, 4) * 0.6f);
        PianoRun = Make("PianoRun", 0.95f, t =>
        {
            float v = 0;
            for (int k = 0; k < Scale.Length; k++) v += PianoTone(Note(Scale[k]), t - k * 0.045);
            return v * 0.35f + PianoTone(Note(27), t - 0.54) * 0.7f;
        });
        Piano = new AudioClip[Scale.Length];
        for (int k = 0; k < Piano.Length; k++)
        {
            double hz = Note(Scale[k]);
            Piano[k] = Make("Piano" + k, 0.35f, t => PianoTone(hz, t));
        }
        Corrupt = new AudioClip[4];
        for (int k = 0; k < Corrupt.Length; k++)
        {
            int level = k;
            float noise = 0.2f + 0.15f * level;
            Corrupt[k] = Sweep("Corrupt" + k, 0.12f + 0.1f * k, 260 - 50 * k, 90 - 15 * k,
                (ph, t) => Crush((0.5f * Square(ph) + noise * Noise()) * (0.4f + 0.1f * level) * Decay(t, 8 - level), 16 - 4 * level));
        }
    }

    public static void Init(GameObject host)
    {
        Build();
        _ui = host.AddComponent<AudioSource>();
        _ui.playOnAwake = false;
        _ui.spatialBlend = 0f;
    }

    public static void Play(AudioClip clip, float volume)
    {
        if (_ui == null || clip == null) return;
        _ui.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// A sound in the world, heard up to range metres away. A one-shot cleans itself up once its
    /// clip ends; a loop is kept until whoever holds the source destroys it.
    /// </summary>
    public static AudioSource At(AudioClip clip, Vector3 pos, float volume, float range, bool loop = false, Transform parent = null)
    {
        if (clip == null) return null;
        var go = new GameObject("XB_Sound_" + clip.name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.clip = clip;
        s.loop = loop;
        s.volume = volume;
        s.spatialBlend = 1f;
        s.maxDistance = range;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.Play();
        if (!loop) UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        return s;
    }
}
