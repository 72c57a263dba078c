/*
 * Keeps a shared list of the scene's security cameras and drones, breaches them on request and
 * holds breached ones dead until the curfew ends. Tick watches the curfew flag and, on a schedule,
 * rescans the scene into _targets, drones first and then cameras. Breach records the target's Id
 * in _hacked, stops the device, cuts the awareness value and queues a Fritz animation. LateTick
 * advances the meter easing and every Fritz, keeps the final pivot tilt in _droop when an
 * animation ends, then switches every hacked device off again. NightOver clears the per-night
 * state when the curfew flag falls, while Reset also forgets the targets and the scan schedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace XenoBreach;

// Finds every Nivalis security camera and patrol drone, renames them to
// CAM-## / DRONE-##, and lets the scan pointer hack them.
//
// A breach marks the device hacked, cuts the awareness meter and plays a
// short fritz on it. From then on LateTick keeps it switched off every
// frame until the curfew ends.
internal static class Security
{
    /// <summary>
    /// Every target found so far. A drone that carries a camera gets two entries: one for the drone
    /// and one for its camera.
    /// </summary>
    private static readonly List<Target> _targets = new();
    /// <summary>
    /// Ids of breached targets. Lookups go by Id string, not by Target object.
    /// </summary>
    private static readonly HashSet<string> _hacked = new();
    /// <summary>
    /// Pivot rotation per Id, stored when a Fritz ends and written back every LateTick so the
    /// camera stays tilted.
    /// </summary>
    private static readonly Dictionary<string, Quaternion> _droop = new();
    /// <summary>
    /// Animations still running. A target listed here counts as fritzing and is skipped by
    /// LateTick's switch-off pass.
    /// </summary>
    private static readonly List<Fritz> _fritz = new();
    /// <summary>
    /// Drones disabled by Breach, kept so NightOver can turn them back on.
    /// </summary>
    private static readonly HashSet<SecurityDrone> _stoppedDrones = new();
    /// <summary>
    /// Unscaled time of the next scene scan. With _finds, it sets how often Find runs.
    /// </summary>
    private static float _nextFind;
    private static int _finds;
    private static bool _curfew;
    public static bool Curfew => _curfew;
    public static IReadOnlyList<Target> Targets => _targets;

    public static bool IsHacked(Target t) => _hacked.Contains(t.Id);
    // The breach animation is still playing on this target.
    public static bool IsFritzing(Target t) => _fritz.Any(f => f.Victim.Id == t.Id);

    // Still a live source of information worth scanning.
    public static bool Live(Target t)
    {
        // Touching a destroyed native object can throw, and that counts as not live.
        try
        {
            if (t.IsLoot) return false; // a locked case, not a camera
            if (IsHacked(t) || IsFritzing(t)) return false; // already breached
            // For camera entries only the camera's flags matter, even when it sits on a drone.
            if (t.Cam != null)
                return t.Cam.isActiveAndEnabled && t.Cam.active;
            // A drone with no view object counts as able to see.
            return t.Drone != null && t.Drone.isActiveAndEnabled && t.Drone.active
                && (t.Drone.view == null || t.Drone.view.activeInHierarchy);
        }
        catch { return false; }
    }

    public static void Tick()
    {
        // If the lookup throws, this stays false and counts as no curfew for this tick.
        var curfew = false;
        try
        {
            curfew = SingletonLocator.Get<CurfewManager>() != null && CurfewManager.IsCurfewInEffect;
        }
        catch { }
        // End of night: everything the night set up resets here.
        if (_curfew && !curfew) NightOver();
        _curfew = curfew;
        // Unscaled time keeps the scan rhythm independent of pause and time scale.
        if (Time.unscaledTime < _nextFind)
        {
            return;
        }
        _finds++;
        // The first three scans run 2.5 s apart. After that the gap is 3 s while Scan.Holding and
        // 10 s otherwise. For example, the fourth call sees _finds 4 and, without holding, waits
        // 10 s.
        _nextFind = Time.unscaledTime + (_finds < 4 ? 2.5f : Scan.Holding ? 3f : 10f);
        Find();
    }

    private static void Find()
    {
        _targets.RemoveAll(t => t.Root == null); // things get destroyed between nights
        // Drones go first so that a new drone gets its own Kind.Drone entry before its camera is
        // added as Parented. The reverse order would put the drone's pointer into the known set
        // and skip it.
        FindDrones();
        try
        {
            var all = Object.FindObjectsOfType(Il2CppType.Of<SecurityCamera>());
            var known = _targets.Count(t => t.Cam != null);
            // Only the count is compared, so the per-object pass runs only when the number of
            // cameras differs from the number tracked.
            if (all.Length == known) return;
            // Native pointers identify cameras that are already tracked.
            var parented = new HashSet<nint>(_targets.Where(t => t.Cam != null).Select(t => t.Cam.Pointer));
            var newCams = 0;
            var newInDrones = 0;
            foreach (var obj in all)
            {
                var cam = obj.TryCast<SecurityCamera>();
                if (cam == null || parented.Contains(cam.Pointer)) continue;
                SecurityDrone parent = null;
                try { parent = cam.GetComponentInParent<SecurityDrone>(); }
                catch { }
                string id = null;
                try { id = cam.GUID; }
                catch { }
                // If the GUID is missing or unreadable, the instance ID makes the key instead.
                if (string.IsNullOrEmpty(id)) id = "obj" + cam.GetInstanceID();
                // Absolute hash mod 90 plus 10 gives a label number from 10 to 99. A hash of -1234
                // gives 1234 % 90 = 64, so the label is 74. Two devices can share a number.
                var num = Math.Abs(id.GetHashCode()) % 90 + 10;
                _targets.Add(new Target
                {
                    Cam = cam, Drone = parent,
                    Kind = parent != null ? Kind.Parented : Kind.Free,
                    Id = id,
                    Label = (parent != null ? "DRONE-" : "CAM-") + num,
                });
                if (parent != null) newInDrones++; else newCams++;
            }
            if (newCams + newInDrones > 0)
                Plugin.L.LogInfo($"[breach] tracking {_targets.Count} security devices (+{newCams} cameras, +{newInDrones} drones)");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Camera search failed: {e.Message}"); }
    }

    // Drones themselves, parented or not.
    private static void FindDrones()
    {
        try
        {
            var all = Object.FindObjectsOfType(Il2CppType.Of<SecurityDrone>());
            // Drones reached through a parented camera are in this set too, so they are not added
            // a second time.
            var known = new HashSet<nint>(_targets.Where(t => t.Drone != null).Select(t => t.Drone.Pointer));
            var added = 0;
            foreach (var obj in all)
            {
                var d = obj.TryCast<SecurityDrone>();
                if (d == null || known.Contains(d.Pointer)) continue;
                // The "drone" prefix keeps these ids apart from camera GUIDs and "obj" ids.
                var id = "drone" + d.GetInstanceID();
                var num = Math.Abs(id.GetHashCode()) % 90 + 10;
                _targets.Add(new Target
                {
                    Drone = d, Kind = Kind.Drone, Id = id,
                    Label = "DRONE-" + num,
                });
                added++;
            }
            if (added > 0)
                Plugin.L.LogInfo($"[breach] +{added} drones (tracking {_targets.Count})");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Drone search failed: {e.Message}"); }
    }

    // End of the night: drones we stopped are switched back on and every
    // breach is forgotten.
    private static void NightOver()
    {
        // Each re-enable is guarded on its own, so one destroyed drone does not stop the rest.
        foreach (var d in _stoppedDrones)
            try { if (d != null) d.enabled = true; }
            catch { /* gone between nights */ }
        _stoppedDrones.Clear();
        // With the set empty, LateTick stops switching devices off. The cameras'
        // disabledForThisCurfew flag set in Breach is not touched here.
        _hacked.Clear();
        _droop.Clear();
        // Cleanup only removes sparks and flash lights. It does not put the devices into their
        // dead pose.
        foreach (var f in _fritz) f.Cleanup();
        _fritz.Clear();
        Plugin.L.LogInfo("[breach] curfew over: security grid reset");
    }

    /// <summary>
    /// Full wipe. The next Tick scans at once and uses the short intervals again. Unlike NightOver,
    /// stopped drones are not re-enabled here.
    /// </summary>
    public static void Reset()
    {
        foreach (var f in _fritz) f.Cleanup();
        _fritz.Clear();
        _targets.Clear();
        _hacked.Clear();
        _droop.Clear();
        _stoppedDrones.Clear();
        _curfew = false;
        _nextFind = 0;
        _finds = 0;
    }

    public static void Breach(Target t) => Breach(t, true);

    // A complete breach: the target drops off the grid and stays off for the
    // rest of the night. `chain` reaches a second device when Short Circuit
    // is owned: the nearest other live device in reach goes down too. Its
    // own chain is off, which bounds the recursion.
    public static void Breach(Target t, bool chain)
    {
        // A repeat call returns before stats, chaining and animation, so nothing is counted twice.
        if (IsHacked(t)) return; // idempotent
        Stats.Cam();

        if (chain && Shop.Has("cam5"))
        {
            Target best = null;
            // Strict less-than, so a device exactly 15 m away is out of reach. Live already
            // excludes loot and devices that are hacked or fritzing.
            var bestDist = 15f; // short-circuit reach, metres
            foreach (var other in _targets)
            {
                if (other == t || !Live(other)) continue;
                var dist = Vector3.Distance(other.Point, t.Point);
                if (dist < bestDist) { bestDist = dist; best = other; }
            }
            if (best != null)
            {
                // This runs before t itself goes into _hacked, so the chained device's log line
                // comes first. Its chain is off, so it searches no further.
                Breach(best, false);
                Plugin.L.LogInfo($"[breach] short circuit took out {best.Label} too");
            }
        }

        // From here IsHacked is true, and LateTick keeps the device off once its Fritz ends.
        _hacked.Add(t.Id);
        try
        {
            if (t.Cam != null) t.Cam.disabledForThisCurfew = true;
        }
        catch { }
        Mute(t);

        // Stopped, not destroyed.
        if (t.Drone != null)
        {
            try
            {
                t.Drone.enabled = false;
                // Recorded so that NightOver can switch it back on.
                _stoppedDrones.Add(t.Drone);
            }
            catch { }
            try { if (t.Drone.audioSource != null) t.Drone.audioSource.Stop(); }
            catch { }
        }
        // The Fritz is built after the drone is disabled, so it reads the drone's current position
        // as its starting pose.
        _fritz.Add(new Fritz(t));
        CutAwareness();
        Plugin.L.LogInfo($"[breach] {t.Label} breached");
    }

    public static void Caught(Target t)
    {
        try
        {
            if (SingletonLocator.Get<CurfewManager>() == null) return;
            Plugin.L.LogInfo($"[breach] {t?.Label} hack failed: player caught");
            Investigation.Report(t, (t != null && t.IsDrone ? "A security drone" : "A security camera") + " traced your breach.");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Catch: {e.Message}"); }
    }

    private static void CutAwareness()
    {
        try
        {
            var curfew = SingletonLocator.Get<CurfewManager>();
            if (curfew == null) return;
            // The raw value can be on a 0–1 or 0–100 scale. MeterMax works out which.
            var before = curfew._awarness;
            var max = MeterMax(before);
            // The cut is a fraction of a full meter, not of the current value. With before 30, max
            // 100 and cut 0.25, after is 5 and the panel animates from 0.30 to 0.05.
            var cut = Shop.Has("cam3") ? 0.4f : Mathf.Clamp01(Plugin.AwarenessCut.Value);
            // Never below zero, so a small value with a large cut ends at empty.
            var after = Mathf.Max(0f, before - max * cut);
            curfew._awarness = after;
            Meter.Animate(before / max, after / max);
            Plugin.L.LogInfo($"[breach] awareness {before:0.###} -> {after:0.###} (meter max {max:0.##})");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Awareness: {e.Message}"); }
    }

    // The raw awareness value that a full meter stands for, read from the
    // percentage the panel shows; a guess of 1 or 100 when it can't be read.
    private static float MeterMax(float awareness)
    {
        try
        {
            // The panel's text is the only source of the meter scale. With awareness 0.9 and "45%"
            // shown, max is 0.9 / 0.45 = 2.
            var panel = Object.FindObjectOfType(Il2CppType.Of<SecurityAwarenessPanel>())?.TryCast<SecurityAwarenessPanel>();
            var text = panel?.awarenessPercentage?.text;
            // Near-zero awareness can't show the scale, so the guess below is used instead.
            if (!string.IsNullOrEmpty(text) && awareness > 0.0001f)
            {
                var digits = new string(text.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
                // Readings of 0.5 or less are rejected so that a tiny shown value can't blow up
                // the division.
                if (float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var shown) && shown > 0.5f)
                    return awareness / (shown / 100f);
            }
        }
        catch { }
        // Above 1.5 the meter is taken to be on a 0–100 scale, and otherwise on 0–1.
        return awareness > 1.5f ? 100f : 1f;
    }

    /// <summary>
    /// Clears the camera's current sighting of the player. Drone-only targets have nothing to clear
    /// here.
    /// </summary>
    private static void Mute(Target t)
    {
        try
        {
            if (t.Cam != null)
            {
                t.Cam.isPlayerVisible = false;
                t.Cam.playerVisibilityTime = 0f;
            }
        }
        catch { }
    }

    public static void LateTick()
    {
        Meter.Tick();
        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        for (var i = _fritz.Count - 1; i >= 0; i--)
        {
            var f = _fritz[i];
            bool running;
            try { running = f.Step(); }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"Fritz: {e.Message}");
                // A step that throws ends the animation, and the device is finished like any
                // other.
                running = false;
            }
            if (running) continue;
            // Stored before Finish so LateTick can keep the pivot tilted from the next frame on.
            try { _droop[f.Victim.Id] = f.DeadRotation; }
            catch { }
            f.Finish();
            _fritz.RemoveAt(i);
        }
        if (_hacked.Count == 0) return;

        // Hacked devices get switched back on by the game; keep them off.
        foreach (var t in _targets)
        {
            // Skipped while fritzing so that the animation can still move the pivots and lights.
            if (t.Root == null || !_hacked.Contains(t.Id) || IsFritzing(t)) continue;
            if (t.Cam == null)
            {
                // Drone-only entry: switching the drone off is the only thing to enforce.
                try { if (t.Drone.enabled) t.Drone.enabled = false; }
                catch { }
                continue;
            }
            try
            {
                Mute(t);
                if (t.Cam.active) t.Cam.SetActive(false);
                // A camera on a drone: the drone it stopped stays stopped too.
                if (t.Drone != null && t.Drone.enabled) t.Drone.enabled = false;
                if (t.Cam.spotlight != null && t.Cam.spotlight.enabled) t.Cam.spotlight.enabled = false;
                // Rewritten every frame because the pivot would otherwise move away from the
                // tilted pose.
                if (_droop.TryGetValue(t.Id, out var rot) && t.Cam.pivotX != null)
                    t.Cam.pivotX.localRotation = rot;
            }
            catch { }
        }
    }

    // Eases the awareness panel from the old reading to the new one.
    internal static class Meter
    {
        /// <summary>
        /// Ease length in seconds. Tick keeps writing until 1 s, so the last frames clamp to the
        /// end value.
        /// </summary>
        private const float Len = 0.9f;
        private static SecurityAwarenessPanel _p;
        private static float _from;
        private static float _to;
        /// <summary>
        /// Starting far in the past means Tick does nothing until the first Animate.
        /// </summary>
        private static float _t0 = -10f;

        /// <summary>
        /// Cached after the first successful lookup.
        /// </summary>
        private static SecurityAwarenessPanel Panel()
        {
            if (_p != null) return _p;
            try
            {
                _p = Object.FindObjectOfType(Il2CppType.Of<SecurityAwarenessPanel>())?.TryCast<SecurityAwarenessPanel>();
            }
            catch { }
            return _p;
        }

        public static void Animate(float from, float to)
        {
            // Inputs are meter fractions and are clamped, so values outside 0–1 show as full or
            // empty.
            _from = Mathf.Clamp01(from);
            _to = Mathf.Clamp01(to);
            _t0 = Time.unscaledTime;
            Panel();
        }

        private static void Set(SecurityAwarenessPanel p, float v)
        {
            try { if (p.baseFill != null) p.baseFill.fillAmount = v; }
            catch { }
            try { if (p.highlightFill != null) p.highlightFill.fillAmount = v; }
            catch { }
            try
            {
                TMP_Text label = p.awarenessPercentage;
                if (label != null)
                {
                    var text = label.text ?? "";
                    var pct = Mathf.RoundToInt(v * 100f).ToString();
                    // Replaces the first number in the label and keeps the text around it. With v
                    // 0.05, "Awareness 30%" becomes "Awareness 5%". Without any number, the label
                    // becomes "5%".
                    var m = Regex.Match(text, @"\d+([.,]\d+)?");
                    label.text = m.Success
                        ? text.Substring(0, m.Index) + pct + text.Substring(m.Index + m.Length)
                        : pct + "%";
                }
            }
            catch { }
        }

        public static void Tick()
        {
            var elapsed = Time.unscaledTime - _t0;
            if (elapsed > 1f) return;
            var p = Panel();
            if (p == null) return;
            var k = Mathf.Clamp01(elapsed / Len);
            // Cubic ease-out. At half the length, k 0.5 becomes 1 - 0.125 = 0.875.
            k = 1f - Mathf.Pow(1f - k, 3f);
            Set(p, Mathf.Lerp(_from, _to, k));
        }
    }

    // The breakdown a device plays right after its breach: flickering light,
    // twitching pivots, a sagging drone and bursts of sparks, then it settles dead.
    private class Fritz
    {
        /// <summary>
        /// Length in seconds of scaled game time (Time.time), unlike the meter, which uses unscaled
        /// time.
        /// </summary>
        private const float Len = 1.9f;
        private static readonly Color[] Glitch =
        {
            Color.white,
            new Color(1f, 0.15f, 0.1f),
            new Color(0.2f, 1f, 0.5f),
            new Color(0.2f, 0.8f, 1f),
            new Color(1f, 0.1f, 0.9f),
        };
        private static Material _sparkMat;

        public readonly Target Victim;
        private readonly float _t0;
        private readonly Light _spot;
        private readonly float _baseIntensity;
        private readonly Quaternion _baseX;
        private readonly Quaternion _baseY;
        private readonly Transform _px;
        private readonly Transform _py;
        private readonly Vector3 _droneStart;
        private readonly Quaternion _droneRot;
        private readonly List<(Transform Spark, Vector3 Velocity, float Born)> _sparks = new();
        private Light _flash;
        private int _bursts;

        /// <summary>
        /// The 22° pitch matches Step's 22·p² term at p = 1. Identity is used only when there is no
        /// pivot, and LateTick then never applies it.
        /// </summary>
        public Quaternion DeadRotation =>
            _px != null ? _baseX * Quaternion.Euler(22f, 0f, 0f) : Quaternion.identity;

        public Fritz(Target t)
        {
            Victim = t;
            _t0 = Time.time;
            try
            {
                // Cameras use their spotlight and drones use their first child light. The base is
                // at least 0.5 so the flicker shows even on a dim light.
                _spot = t.Cam != null ? t.Cam.spotlight : t.Drone.GetComponentInChildren<Light>();
                if (_spot != null) _baseIntensity = Mathf.Max(0.5f, _spot.intensity);
            }
            catch { }
            try
            {
                if (t.Cam != null)
                {
                    _px = t.Cam.pivotX;
                    _py = t.Cam.pivotY;
                }
            }
            catch { }
            if (_px != null) _baseX = _px.localRotation;
            if (_py != null) _baseY = _py.localRotation;
            if (t.Drone != null)
            {
                _droneStart = t.Drone.transform.position;
                _droneRot = t.Drone.transform.rotation;
            }
            Synth.At(Synth.Zap, t.Point, 1f, 30f, false, null);
            try
            {
                // A point light at the device that starts dark. Step flickers it and Cleanup
                // destroys it.
                var go = new GameObject("XB_Flash");
                go.transform.position = t.Point;
                _flash = go.AddComponent<Light>();
                _flash.type = LightType.Point;
                _flash.range = 5f;
                _flash.intensity = 0f;
                _flash.color = new Color(0.5f, 0.85f, 1f);
            }
            catch { }
        }

        // False once the animation is over or the device is gone.
        public bool Step()
        {
            var elapsed = Time.time - _t0;
            if (Victim.Root == null) return false;
            if (elapsed >= Len) return false;
            var p = elapsed / Len;
            // Shake rises from 0.4 to 1.15 over the first three quarters, then falls from 1.2 to
            // 0. At p 0.5 it is 0.9, and at p 0.875 it is 0.6.
            var shake = p < 0.75f ? 0.4f + p : 1.2f * (1f - (p - 0.75f) / 0.25f);
            Mute(Victim);
            if (_spot != null)
            {
                // The light's chance of being on falls from 70% at the start to 30% at the end.
                _spot.enabled = Random.value > 0.3f + p * 0.4f;
                _spot.color = Glitch[Random.Range(0, Glitch.Length)];
                _spot.intensity = _baseIntensity * Random.Range(0.2f, 2.4f);
            }
            if (_px != null)
                _px.localRotation = _baseX * Quaternion.Euler(Random.Range(-9f, 9f) * shake + 22f * p * p, 0f, 0f);
            if (_py != null)
                _py.localRotation = _baseY * Quaternion.Euler(0f, Random.Range(-12f, 12f) * shake, 0f);
            if (Victim.Drone != null)
            {
                var tr = Victim.Drone.transform;
                // The drone sinks 0.9·p² m, reaching the same 0.9 m drop that Finish sets.
                tr.position = _droneStart + Vector3.down * (0.9f * p * p) + Random.insideUnitSphere * 0.05f * shake;
                tr.rotation = _droneRot * Quaternion.Euler(Random.Range(-8f, 8f) * shake + 14f * p, 0f, Random.Range(-10f, 10f) * shake);
            }
            if (_flash != null)
                _flash.intensity = Random.value > 0.6f ? Random.Range(1.5f, 6f) : 0f;
            // && binds tighter than ||, so this fires three bursts at 0.02, 0.55 and 1.15 s, of
            // 13, 16 and 19 sparks.
            if (_bursts == 0 && elapsed > 0.02f || _bursts == 1 && elapsed > 0.55f || _bursts == 2 && elapsed > 1.15f)
            {
                _bursts++;
                Sparks(10 + _bursts * 3);
            }
            StepSparks();
            return true;
        }

        private void Sparks(int n)
        {
            try
            {
                if (_sparkMat == null)
                {
                    // One material is shared by every spark and kept from being unloaded between
                    // bursts. Without any of these shaders, no sparks appear.
                    var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                    if (shader == null) return;
                    _sparkMat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                }
                var origin = Victim.Point;
                for (var i = 0; i < n; i++)
                {
                    var spark = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    spark.name = "XB_Spark";
                    var col = spark.GetComponent<Collider>();
                    // Removes the collider so sparks pass through the scene.
                    if (col != null) Object.Destroy(col);
                    var mr = spark.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = _sparkMat;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    // A property block sets each spark's colour without changing the shared
                    // material.
                    var block = new MaterialPropertyBlock();
                    block.SetColor("_Color", Random.value > 0.5f ? new Color(1f, 0.85f, 0.4f) : new Color(0.6f, 0.9f, 1f));
                    mr.SetPropertyBlock(block);
                    spark.transform.position = origin;
                    spark.transform.localScale = Vector3.one * Random.Range(0.02f, 0.045f);
                    var velocity = Random.insideUnitSphere * 2.6f;
                    // Vertical speed is always upward, at least 0.6, so sparks spray up before
                    // gravity pulls them down.
                    velocity.y = Mathf.Abs(velocity.y) * 0.8f + 0.6f;
                    _sparks.Add((spark.transform, velocity, Time.time));
                }
            }
            catch (Exception e) { Plugin.L.LogWarning($"Sparks: {e.Message}"); }
        }

        private void StepSparks()
        {
            var dt = Time.deltaTime;
            for (var i = _sparks.Count - 1; i >= 0; i--)
            {
                // The tuple is a copy, so the new velocity only takes effect because it is written
                // back below.
                var (spark, velocity, born) = _sparks[i];
                var age = Time.time - born;
                // Sparks live 0.9 s and shrink from 0.04 to 0.005 over that time.
                if (spark == null || age > 0.9f)
                {
                    if (spark != null) Object.Destroy(spark.gameObject);
                    _sparks.RemoveAt(i);
                    continue;
                }
                velocity += Physics.gravity * dt;
                spark.position += velocity * dt;
                spark.localScale = Vector3.one * Mathf.Lerp(0.04f, 0.005f, age / 0.9f);
                _sparks[i] = (spark, velocity, born);
            }
        }

        /// <summary>
        /// Snaps the device into the pose that Step's terms reach at p = 1, so an animation cut
        /// short still ends in the dead pose. The power-down sound plays only if the device still
        /// exists.
        /// </summary>
        public void Finish()
        {
            Cleanup();
            try { if (_spot != null) _spot.enabled = false; }
            catch { }
            try { if (Victim.Cam != null) Victim.Cam.SetActive(false); }
            catch { }
            if (_px != null) _px.localRotation = DeadRotation;
            if (_py != null) _py.localRotation = _baseY;
            if (Victim.Drone != null)
            {
                try
                {
                    Victim.Drone.transform.position = _droneStart + Vector3.down * 0.9f;
                    Victim.Drone.transform.rotation = _droneRot * Quaternion.Euler(14f, 0f, 6f);
                }
                catch { }
            }
            if (Victim.Root != null)
                Synth.At(Synth.PowerDown, Victim.Point, 0.8f, 25f, false, null);
        }

        /// <summary>
        /// Removes only what this Fritz spawned. A second call finds nothing, since the list is
        /// cleared and the flash reference is null.
        /// </summary>
        public void Cleanup()
        {
            foreach (var s in _sparks)
            {
                try { if (s.Spark != null) Object.Destroy(s.Spark.gameObject); }
                catch { }
            }
            _sparks.Clear();
            try { if (_flash != null) Object.Destroy(_flash.gameObject); }
            catch { }
            _flash = null;
        }
    }
}
