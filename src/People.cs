/*
 * Finds every pedestrian Agent in the scene, turns each into a Target with a name, group, age and
 * take range, and plays a hit effect when a mark is skimmed. Tick rescans on a timer and skips
 * agents already tracked by native pointer. It passes each new agent to Describe, which reads the
 * person's data one guarded property at a time and derives its numbers from a string hash, so a
 * mark gets the same values on every scan. Fresh and Use keep a per-day record keyed by target Id.
 * Fritz queues a HitEffect, which FxTick animates and then destroys, one step per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using HarmonyLib;
using Nivalis.GhostSystem.Ai;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XenoBreach;

/// The second hacking target: people. Students, the wealthy — anyone
/// Nivalis has spawned as a pedestrian is a mark you can skim.
internal static class People
{
    /// <summary>
    /// Tracked marks; entries whose Npc has become null are dropped at the start of each search.
    /// </summary>
    static readonly List<Target> _targets = new();
    /// <summary>
    /// Maps a target Id to the game day it was last skimmed; only NewWorld clears it, so it
    /// survives Reset.
    /// </summary>
    static readonly Dictionary<string, int> _hitDay = new();
    /// <summary>
    /// Unscaled time before which Tick skips the agent search.
    /// </summary>
    static float _nextFind;
    /// <summary>
    /// Counts Describe log lines, so only the first six marks are logged.
    /// </summary>
    static int _logged;
    /// <summary>
    /// One material shared by every spark cube, created on first use and flagged so unloading
    /// unused assets leaves it alone.
    /// </summary>
    static Material _sparkMat;
    public static IReadOnlyList<Target> Targets => _targets;

    /// <summary>
    /// Falls back to day 0 if reading the game day throws, so Fresh and Use still work, though
    /// every mark then shares that day.
    /// </summary>
    static int Today { get { try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; } } }

    /// <summary>
    /// True when the mark has no record or was last hit on another day, so a mark hit yesterday is
    /// fresh again.
    /// </summary>
    public static bool Fresh(Target t) => !_hitDay.TryGetValue(t.Id, out var d) || d != Today;
    public static void Use(Target t) => _hitDay[t.Id] = Today;

    /// <summary>
    /// Hash that depends only on the characters, so the same id gives the same age, label and
    /// wallet on every scan. Example: "a" gives 23 * 31 + 97 = 810.
    /// </summary>
    static int Stable(string s)
    {
        int h = 23;
        foreach (char c in s) h = h * 31 + c;
        return Math.Abs(h);
    }

    /// <summary>
    /// Keyword groups are checked in order and the first match wins; a null or unmatched group uses
    /// 22-54. The hash picks within the range: a student with hash 810 gets 18 + 810 % 9 = 18.
    /// </summary>
    static int AgeFor(string id, string group)
    {
        string g = (group ?? "").ToLowerInvariant();
        int lo = 22, hi = 54;
        if (g.Contains("student") || g.Contains("young") || g.Contains("teen") || g.Contains("punk")) { lo = 18; hi = 26; }
        else if (g.Contains("senior") || g.Contains("retire") || g.Contains("elder") || g.Contains("old")) { lo = 61; hi = 84; }
        else if (g.Contains("famil") || g.Contains("parent")) { lo = 29; hi = 48; }
        else if (g.Contains("rich") || g.Contains("elite") || g.Contains("corp") || g.Contains("business")) { lo = 30; hi = 62; }
        return lo + (Stable(id) % (hi - lo + 1));
    }

    /// Who the mark is and what they carry, in dollars (the game stores cents).
    static void Describe(Target t, Agent a)
    {
        // Each property is read in its own try, so one failing read leaves the others and their
        // defaults intact.
        Person p = null;
        try { p = a.Person; } catch { }
        string name = null, group = null, guid = null;
        int cents = 0, spendLo = 0, spendHi = 0;
        try { name = p?.DisplayedName; } catch { }
        // The plain Name is tried only when DisplayedName is blank.
        if (string.IsNullOrWhiteSpace(name)) { try { name = p?.Name; } catch { } }
        try { guid = p?.Guid; } catch { }
        try { group = p?.DemographicGroup?.Name; } catch { }
        try { cents = p != null ? p.Money : 0; } catch { }
        try
        {
            // When p is null this throws, is caught, and the spending range stays 0-0.
            var rg = p.DemographicGroup.dailySpendingMoneyRange;
            spendLo = rg.x; spendHi = rg.y;
        }
        catch { }
        // Blank names and names containing LocObj are shown as UNKNOWN.
        if (string.IsNullOrWhiteSpace(name) || name.Contains("LocObj")) name = "UNKNOWN";
        t.Who = name.ToUpperInvariant();
        t.Group = string.IsNullOrWhiteSpace(group) ? "CIVILIAN" : group.ToUpperInvariant();
        // Age is keyed on the Guid when there is one, otherwise on the target Id.
        t.Age = AgeFor(guid ?? t.Id, group);

        // A person's wallet is what they own, or a few days of their spending if they own
        // next to nothing, so you always take something worth having.
        float dollars = cents > 0 ? cents / 100f : 0f;
        // Falls back to five days of spending at the range midpoint, treated as cents and divided
        // by 100 only when the top is over 2000. Example: 40-80 gives 60 * 5 = 300 dollars;
        // 1000-3000 gives 20 * 5 = 100.
        if (dollars < 5f && spendHi > 0)
            dollars = ((spendLo + spendHi) * 0.5f / (spendHi > 2000 ? 100f : 1f)) * 5f;
        // Last resort when both sources give under $5: 150 to 399 dollars from the id hash.
        if (dollars < 5f) dollars = 150f + Stable(t.Id) % 250;
        // Per-mark multiplier from 0.85 to 1.14, taken from a separate hash of the id.
        float wobble = 0.85f + (Stable(t.Id + "w") % 30) / 100f;
        t.Wallet = Mathf.RoundToInt(dollars * wobble);
        // The minimum is 25% of the wallet clamped to 50-300. The maximum is 90% plus 60, clamped
        // to at least 30 above the minimum and at most 500. Example: 300 dollars at wobble 1.0
        // gives 75 to 330.
        t.MinTake = Mathf.Clamp(Mathf.RoundToInt(dollars * 0.25f * wobble), 50, 300);
        t.MaxTake = Mathf.Clamp(Mathf.RoundToInt((dollars * 0.9f + 60f) * wobble), t.MinTake + 30, 500);
        if (_logged < 6)
        {
            _logged++;
            Plugin.L.LogInfo($"[people] {t.Who} ({t.Group}, {t.Age}): money {cents}, spend {spendLo}-{spendHi} -> take ${t.MinTake}-{t.MaxTake}");
        }
    }

    public static void Tick()
    {
        // With people hacking locked, the list is emptied and no search runs.
        if (!Shop.PeopleUnlocked)
        { if (_targets.Count > 0) _targets.Clear(); return; }
        // Normally searches every four seconds; holding the scanner lets a search start 2.5
        // seconds early, so held scans repeat every 1.5 seconds.
        if (Time.unscaledTime < _nextFind && !(Scan.Holding && Time.unscaledTime > _nextFind - 2.5f)) return;
        _nextFind = Time.unscaledTime + 4f;
        // Unity's null check also treats destroyed agents as null, so their marks are dropped
        // here.
        _targets.RemoveAll(t => t.Npc == null);
        try
        {
            // Existing marks are matched by native pointer, so a rescan never adds the same agent
            // twice.
            var ours = new HashSet<nint>(_targets.Select(t => t.Npc.Pointer));
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Agent>()))
            {
                var a = o.TryCast<Agent>();
                if (a == null || ours.Contains(a.Pointer)) continue;
                string guid = null;
                try { guid = a.Person?.Guid; } catch { }
                // Agents with no Guid get an id from their instance id, which holds only for that
                // object.
                if (string.IsNullOrEmpty(guid)) guid = "npc" + a.GetInstanceID();
                // The label number runs from 1000 to 9999.
                var t = new Target { Npc = a, Kind = Kind.Person, Id = "p:" + guid, Label = "ID-" + (Stable(guid) % 9000 + 1000) };
                Describe(t, a);
                _targets.Add(t);
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("People search: " + e.Message);
        }
    }

    public static int LowBound(Target t) => Rarity.LowCash(t);
    public static int HighBound(Target t) => Rarity.HighCash(t);
    public static int Roll(Target t) => Rarity.Carrying(t);

    /// The target looks back: a colour glitch, sparks off them, and the amount skimmed
    /// popping up floating over them before it moves to your balance.
    public static void Fritz(Target t, int amount)
    {
        // No effect when the mark's agent is gone.
        if (t?.Npc == null) return;
        var fx = new HitEffect { Mark = t, StartTime = Time.time, Amount = amount };
        // Only active skinned meshes flicker, and renderers named XB_, like the spark cubes, are
        // left out; if this fails the effect runs without a body flicker.
        try { fx.Rends = t.Npc.GetComponentsInChildren<Renderer>(false).Where(r => r != null && !r.name.StartsWith("XB_") && r.TryCast<SkinnedMeshRenderer>() != null).ToArray(); }
        catch { fx.Rends = new Renderer[0]; }

        Vector3 hip = Hip(t);
        Synth.At(Synth.Glitch, hip, 1.0f, 20f);
        Synth.At(Synth.Zap, hip, 0.45f, 18f);
        // Fourteen sparks burst at once; FxTick can add a smaller second burst.
        Sparks(fx, hip, 14);

        try
        {
            // The popup and 26 bits are UI under the scan root, anchored bottom-left so FxTick can
            // place them in screen pixels divided by Scan.Scale. Each bit starts transparent with
            // a random delay up to 0.7 seconds.
            fx.Pop = UiKit.Text(Scan.Root, $"-${amount}", 34f, Effects.GreenColor, TextAlignmentOptions.Center);
            var rt = fx.Pop.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.zero; rt.sizeDelta = new Vector2(300, 50);
            for (int i = 0; i < 26; i++)
            {
                var bit = UiKit.Img(Scan.Root, "Bit", new Color(0.28f, 1f, 0.45f, 0f));
                var brt = bit.rectTransform; brt.anchorMin = brt.anchorMax = Vector2.zero; brt.sizeDelta = Vector2.one * UnityEngine.Random.Range(4f, 9f);
                fx.Bits.Add((bit, UnityEngine.Random.Range(0f, 0.7f)));
            }
        }
        catch { }
        // Queued even when the UI part failed, so sparks, flicker and cleanup still run.
        _fx.Add(fx);
    }

    static Vector3 Hip(Target t)
    {
        // pocket area, roughly where the phone is
        try { var tr = t.Npc.transform; return tr.position + Vector3.up * 1.0f + tr.right * 0.22f; }
        catch { return t.Point; }
    }

    static void Sparks(HitEffect fx, Vector3 at, int n)
    {
        try
        {
            if (_sparkMat == null)
            {
                // Shaders are tried in order, and no sparks are made if none is found.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (sh == null) return;
                _sparkMat = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            for (int i = 0; i < n; i++)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = "XB_Spark";
                var c = g.GetComponent<Collider>();
                // The collider is removed so sparks do not collide with anything.
                if (c != null) UnityEngine.Object.Destroy(c);
                var mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _sparkMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // A property block tints each spark green or pale blue without changing the shared
                // material.
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor("_Color", UnityEngine.Random.value > 0.5f ? new Color(0.5f, 1f, 0.6f) : new Color(0.7f, 0.95f, 1f));
                mr.SetPropertyBlock(mpb);
                g.transform.position = at;
                g.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.015f, 0.035f);
                // Random speed up to 2, with the vertical part forced upward to at least 0.5, so
                // sparks pop up before gravity pulls them down.
                var vel = UnityEngine.Random.insideUnitSphere * 2f; vel.y = Mathf.Abs(vel.y) * 0.6f + 0.5f;
                fx.Sparks.Add((g.transform, vel, Time.time));
            }
        }
        catch { }
    }

    /// <summary>
    /// Active hit effects, added by Fritz and removed by FxTick when they end.
    /// </summary>
    static readonly List<HitEffect> _fx = new();

    public static void FxTick()
    {
        if (_fx.Count == 0) return;
        var cam = Camera.main;
        // Walks backwards so finished effects can be removed in place.
        for (int k = _fx.Count - 1; k >= 0; k--)
        {
            var fx = _fx[k];
            float age = Time.time - fx.StartTime;
            // An effect lasts 2.4 seconds, or ends early when the mark's agent is gone.
            bool alive = fx.Mark.Npc != null && age < 2.4f;

            // Sparks fly off and fall.
            for (int i = fx.Sparks.Count - 1; i >= 0; i--)
            {
                var (tr, vel, born) = fx.Sparks[i];
                float a = Time.time - born;
                // A spark ends after 0.8 seconds or with its effect, and is destroyed at once.
                if (tr == null || a > 0.8f || !alive)
                {
                    if (tr != null) UnityEngine.Object.Destroy(tr.gameObject);
                    fx.Sparks.RemoveAt(i);
                    continue;
                }
                vel += Physics.gravity * Time.deltaTime;
                tr.position += vel * Time.deltaTime;
                tr.localScale = Vector3.one * Mathf.Lerp(0.03f, 0.004f, a / 0.8f);
                // The tuple is written back because the list holds value copies.
                fx.Sparks[i] = (tr, vel, born);
            }
            // Adds a burst of eight in a short window around half a second if most first-burst
            // sparks have died.
            if (alive && age > 0.45f && age < 0.5f && fx.Sparks.Count < 4) Sparks(fx, Hip(fx.Mark), 8);

            // Glitch flicker on their body.
            if (alive && age < 1.4f && fx.Rends != null && fx.Rends.Length > 0)
            {
                // The colour steps through Glitch 22 times a second, and about a quarter of frames
                // drop near transparent. Example: at age 0.5, index 11 % 5 = 1, white.
                var c = Glitch[(int)(age * 22f) % Glitch.Length];
                float a = UnityEngine.Random.value > 0.25f ? 1f : 0.15f;
                try { Outline.Show(fx.Mark, fx.Rends, new Color(c.r, c.g, c.b, a), UnityEngine.Random.value > 0.5f); }
                catch { }
            }
            else Outline.Hide(fx.Mark);

            // The popup floats up out of them, and money flies from the mark to your balance.
            if (cam != null && fx.Mark.Npc != null)
            {
                // The popup rises 0.35 units a second from 2.1 above the agent.
                var above = cam.WorldToScreenPoint(fx.Mark.Npc.transform.position + Vector3.up * (2.1f + age * 0.35f));
                var hipS = cam.WorldToScreenPoint(Hip(fx.Mark));
                // Bits fly to a fixed screen point, centred and 38% up from the bottom.
                var bal = new Vector2(Screen.width * 0.5f, Screen.height * 0.38f);
                if (fx.Pop != null)
                {
                    // Hidden while the point is behind the camera.
                    fx.Pop.gameObject.SetActive(above.z > 0 && alive);
                    fx.Pop.rectTransform.anchoredPosition = new Vector2(above.x, above.y) / Scan.Scale;
                    // Opaque until 1.4 seconds, then fades out by 2.4; the text starts at size 44
                    // and is down to 34 after a third of a second.
                    fx.Pop.color = new Color(0.28f, 1f, 0.45f, Mathf.Clamp01(2.4f - age));
                    fx.Pop.fontSize = 34 + 10 * Mathf.Clamp01(1 - age * 3);
                }
                foreach (var (bit, off) in fx.Bits)
                {
                    if (bit == null) continue;
                    // Each bit flies for 0.75 seconds after 0.2 seconds plus its own delay. It
                    // follows a quadratic curve from the hip to the balance point through a
                    // control point raised 60 to 180 pixels, and its alpha rises and falls along a
                    // sine.
                    float t = Mathf.Clamp01((age - 0.2f - off) / 0.75f);
                    bool show = hipS.z > 0 && t > 0 && t < 1 && alive;
                    bit.gameObject.SetActive(show);
                    if (!show) continue;
                    var p0 = new Vector2(hipS.x, hipS.y); var p2 = new Vector2(bal.x, bal.y);
                    var mid = (p0 + p2) * 0.5f + new Vector2(0, 120f + 60 * Mathf.Sin(off * 20));
                    var pos = Vector2.Lerp(Vector2.Lerp(p0, mid, t), Vector2.Lerp(mid, p2, t), t);
                    bit.rectTransform.anchoredPosition = pos / Scan.Scale;
                    bit.color = new Color(0.28f, 1f, 0.45f, Mathf.Sin(t * Mathf.PI));
                }
            }

            // On expiry the outline is hidden and the popup, bits and any remaining sparks are
            // destroyed.
            if (!alive)
            {
                Outline.Hide(fx.Mark);
                try { if (fx.Pop != null) UnityEngine.Object.Destroy(fx.Pop.gameObject); } catch { }
                foreach (var (bit, _) in fx.Bits) try { if (bit != null) UnityEngine.Object.Destroy(bit.gameObject); } catch { }
                foreach (var s in fx.Sparks) try { if (s.Spark != null) UnityEngine.Object.Destroy(s.Spark.gameObject); } catch { }
                _fx.RemoveAt(k);
            }
        }
    }

    static readonly Color[] Glitch = {
        Effects.GreenColor, Color.white, new Color(1f, 0.25f, 0.8f),
        new Color(0.2f, 0.85f, 1f), new Color(1f, 0.85f, 0.2f) };

    /// <summary>
    /// Per-hit state; FxTick owns and destroys its popup, bits and sparks.
    /// </summary>
    class HitEffect
    {
        public Target Mark;
        public float StartTime;
        public int Amount;
        public Renderer[] Rends;
        public TextMeshProUGUI Pop;
        public List<(Transform Spark, Vector3 Velocity, float Born)> Sparks = new();
        public List<(Image, float)> Bits = new();
    }

    /// <summary>
    /// Forces an immediate search on the next Tick but keeps the per-day hit record.
    /// </summary>
    public static void Reset() { _targets.Clear(); _nextFind = 0f; }
    /// <summary>
    /// Forgets every mark's last hit day.
    /// </summary>
    public static void NewWorld() { _hitDay.Clear(); }
}
