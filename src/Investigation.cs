/*
 * Runs police raids on the player's own venues. When Report is called, the player picks a venue,
 * which becomes a pending case. The next wake-up makes it active: the venue is set to the game's
 * crime state and kept closed, any new revenue is taken back from the player's cash, and its doors
 * are locked behind tape and flashing beacons. Tick detects sleep, either from the SleepManager
 * lock or from a clock jump of 180 minutes or more; sleeping ends active cases and waking starts
 * pending ones, while Frame animates the beacons. All state is static, Export and Import carry
 * cases and original restore times through the save record, and two files in the config folder
 * record venues forced closed and whether doors were ever locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace XenoBreach;

internal static class Investigation
{
    /// <summary>
    /// Venue is the key used everywhere (the venue object's name) and Name is the display text;
    /// Start is the Now() minute count at activation, or -1 when unknown.
    /// </summary>
    internal class Case { public string Venue, Name; public bool Active; public int Start = -1; }

    private static readonly List<Case> _cases = new();
    public static bool Active => _cases.Any(c => c.Active);
    public static string ActiveNames => string.Join(", ", _cases.Where(c => c.Active).Select(c => c.Name));
    public static string PendingNames => string.Join(", ", _cases.Where(c => !c.Active).Select(c => c.Name));
    /// <summary>
    /// The venue area's restoreTime from before the raid, per venue key, so RestoreVenue and Import
    /// can put it back.
    /// </summary>
    private static readonly Dictionary<string, int> _origRestore = new();
    /// <summary>
    /// Keys already switched to crime, so Apply records the original and calls SetCrime once per
    /// key rather than every tick.
    /// </summary>
    private static readonly HashSet<string> _crimeSet = new();
    /// <summary>
    /// Per key, the day and the DayIncome last seen, used as the baseline for spotting revenue that
    /// arrives during a raid.
    /// </summary>
    private static readonly Dictionary<string, (int day, float revenue)> _seenIncome = new();
    /// <summary>
    /// Areas whose crime scene is already built, keyed by native pointer, so AddScene runs once per
    /// area until StopVisuals or SceneLost clears it.
    /// </summary>
    private static readonly Dictionary<IntPtr, VenueArea> _areasOn = new();
    /// <summary>
    /// One entry per taped doorway; all entries of one scene share the same root, so destroying
    /// that root removes every beacon and siren at once.
    /// </summary>
    private static readonly List<(Light red, Light blue, AudioSource snd, GameObject root)> _sirens = new();
    /// <summary>
    /// Cached scene VenueAreas, rebuilt by AreaFor at most once every 4 seconds of unscaled time
    /// (_nextAreas).
    /// </summary>
    private static List<VenueArea> _areas = new();
    private static float _nextAreas;
    /// <summary>
    /// _sleptAt is the Now() value when the sleep lock came on; _slept and _woke stop the
    /// clock-jump path from repeating a sleep or wake already handled in the same tick.
    /// </summary>
    private static int _sleptAt = -1;
    private static bool _loggedOpen;
    private static bool _sleeping;
    private static int _lastNow = -1;
    private static bool _slept;
    private static bool _woke;
    /// <summary>
    /// Lowest-priority source of original restore times in Import, which merges it and then clears
    /// it.
    /// </summary>
    public static readonly Dictionary<string, int> LegacyOrig = new();

    // ---- forced only while the investigation is in your way ----
    private static HashSet<string> _forced;
    private static string ForcedPath => Path.Combine(Paths.ConfigPath, "com.zenrobex.xenobreach.forced.txt");
    /// <summary>
    /// Loaded lazily on first use from the trimmed, non-blank lines of the file; if reading fails
    /// the set just starts empty.
    /// </summary>
    private static HashSet<string> Forced
    {
        get
        {
            if (_forced != null) return _forced;
            _forced = new();
            try { if (File.Exists(ForcedPath)) foreach (var q in File.ReadAllLines(ForcedPath)) if (q.Trim().Length > 0) _forced.Add(q.Trim()); } catch { }
            return _forced;
        }
    }
    /// <summary>
    /// Writes the whole set each time; write errors are swallowed, so the file can lag behind
    /// memory.
    /// </summary>
    private static void SaveForced() { try { File.WriteAllLines(ForcedPath, Forced); } catch { } }

    // ---- keep what was forced open after the raid ----
    private static void ReopenFreed(HashSet<string> raided)
    {
        // Tick calls this with the active case keys. A venue that Apply forced closed and that no
        // longer has an active case is opened again and dropped from the file, even if it is
        // already open.
        if (Forced.Count == 0) return;
        foreach (var (v, ar, key) in MyVenues())
        {
            if (!Forced.Contains(key) || raided.Contains(key)) continue;
            try
            {
                if (ar.IsOpen != null && !ar.IsOpen.Value) ar.IsOpen.Value = true;
                Forced.Remove(key); SaveForced();
                Plugin.L.LogInfo($"[investigation] {key}: reopened after the raid");
                Scan.Toast($"<color=#59FF80>{SafeName(v).ToUpperInvariant()} IS OPEN AGAIN</color>  ·  RAID OVER", 4f);
            }
            catch (Exception ex) { Plugin.L.LogWarning($"Reopen: {ex.Message}"); }
        }
    }

    // ---- clock ----
    private static int Now()
    {
        // Minutes since day zero, e.g. day 3 at 14:05 gives 3*1440 + 14*60 + 5 = 5165; returns 0
        // if the clock can't be read.
        try { return TimeOfDayManager.GameplayGameDay * 1440 + TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute; }
        catch { return 0; }
    }

    // ---- save ----
    public static void Export(Saves.Rec r)
    {
        // Cases are comma-separated and fields colon-separated, e.g. "Bar:1:The Bar:5165"; commas
        // and colons are removed from venue and name so the split in Import stays aligned.
        r.Cases = string.Join(",", _cases.Select(c => $"{c.Venue.Replace(",", "").Replace(":", "")}:{(c.Active ? 1 : 0)}:{c.Name.Replace(",", "").Replace(":", "")}:{c.Start}"));
        // Merged over whatever r.Orig already holds rather than replacing it.
        foreach (var kv in _origRestore) r.Orig[kv.Key] = kv.Value;
        r.KeyDue = AccessKey.Due;
        r.Dirty = Wash.Dirty;
        r.PeopleDay = Loot.PeopleDay;
        r.PeopleTake = Loot.PeopleTake;
    }
    public static void Import(Saves.Rec r)
    {
        // Priority for resetting leftover crime states is LegacyOrig, then the restore times
        // currently in memory, then the save's own values, each overwriting the one before.
        var memory = new Dictionary<string, int>(LegacyOrig);
        foreach (var kv in _origRestore) memory[kv.Key] = kv.Value;
        foreach (var kv in r.Orig) memory[kv.Key] = kv.Value;
        // Tears down lights, sirens and locked doors from the previous state before the
        // collections they came from are cleared.
        StopVisuals();
        _crimeSet.Clear(); _seenIncome.Clear(); _loggedOpen = false;
        _cleaned.Clear();
        _cases.Clear(); _origRestore.Clear(); _lastNow = -1;
        AccessKey.Due = Mathf.Max(0, r.KeyDue);
        Wash.Reset();
        Wash.Dirty = Mathf.Max(0, r.Dirty);
        Loot.PeopleDay = r.PeopleDay;
        Loot.PeopleTake = Mathf.Max(0, r.PeopleTake);
        foreach (var part in (r.Cases ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Split(':');
            // Needs at least venue and flag; the name falls back to the venue key and Start to -1,
            // so "Bar:0" gives a pending case named Bar.
            if (p.Length >= 2) _cases.Add(new Case { Venue = p[0], Active = p[1] == "1", Name = p.Length > 2 ? p[2] : p[0], Start = p.Length > 3 && int.TryParse(p[3], out var s) ? s : -1 });
        }
        // Only restore times of venues that still have a case are kept. Because _crimeSet was just
        // cleared, Apply will mark the venue again, but its ContainsKey check keeps this loaded
        // value.
        foreach (var kv in r.Orig) if (_cases.Any(c => c.Venue == kv.Key)) _origRestore[kv.Key] = kv.Value;

        // Venues of active cases are left in crime state for Apply; every other owned venue stuck
        // in crime is reset.
        ClearGameCrime(memory, _cases.Where(c => c.Active).Select(c => c.Venue).ToHashSet());
        if (_cases.Count > 0)
            Plugin.L.LogInfo($"[investigation] this save: active [{ActiveNames}] pending [{PendingNames}]");
        else
            Bridge.VenueBanner(null);
        LegacyOrig.Clear();
        _sleeping = false;
    }

    /// <summary>
    /// For owned venues outside keep that are in crime state, sets restoreTime to the remembered
    /// value, or 0 when none is known, and logs whether crime state actually cleared.
    /// </summary>
    private static void ClearGameCrime(Dictionary<string, int> origs, HashSet<string> keep)
    {
        foreach (var (_, ar, key) in MyVenues())
        {
            if (keep.Contains(key)) continue;
            var isCrime = false;
            try { isCrime = ar.IsCrime; } catch { }
            if (!isCrime) continue;
            var orig = origs.TryGetValue(key, out var o) ? o : 0;
            try { ar.restoreTime = orig; } catch { }
            var nowCrime = true;
            try { nowCrime = ar.IsCrime; } catch { }
            Plugin.L.LogInfo($"[investigation] {key} was left in crime state: restoreTime -> {orig}, crime now {nowCrime}");
        }
    }

    // ---- leftover doors ----
    private static readonly HashSet<IntPtr> _cleaned = new();
    private static float _nextClean;
    private static int _cleanPasses;
    private static string FlagPath => Path.Combine(Paths.ConfigPath, "com.zenrobex.xenobreach.locked.flag");
    private static bool EverLocked => File.Exists(FlagPath);
    // Areas everywhere still shut after the raid: their crime and doors
    // unlock from here, so nothing stays sealed for the rest of the day
    private static void UnlockLeftovers()
    {
        // Does nothing until some door has ever been locked (flag file). After that it runs at
        // most three passes, 5 seconds apart; SceneLost resets the pass count for a new scene.
        if (!EverLocked || _cleanPasses >= 3 || Time.unscaledTime < _nextClean) return;
        _nextClean = Time.unscaledTime + 5f;
        _cleanPasses++;
        // Passing null only refreshes the cache when it is stale, and returns null.
        AreaFor(null); // refreshes the list
        var mine = Active ? _cases.Where(c => c.Active).Select(c => c.Venue).ToHashSet() : new HashSet<string>();
        foreach (var area in _areas)
        {
            try
            {
                // _cleaned is keyed by native pointer so each area is unlocked once; Import clears
                // it, SceneLost does not.
                if (area == null || _cleaned.Contains(area.Pointer)) continue;
                var v = area.Venue;
                // Unowned venues and venues under an active raid are left untouched.
                if (v == null || !v.PlayerOwned || mine.Contains(v.name)) continue;
                _cleaned.Add(area.Pointer);
                var doors = area.doors;
                if (doors != null) for (var i = 0; i < doors.Length; i++)
                    { try { doors[i]?.UnlockDoor(); } catch { } }
                try { area.Crime(false); } catch { }
            }
            catch { }
        }
    }

    // ---- caught ----
    private static int _maskedDay = -1;
    /// <summary>
    /// A caught hack burns the key and seizes washed cash, then offers the player one venue to
    /// flag. The chosen venue becomes a pending case that only starts at the next wake-up.
    /// </summary>
    public static void Report(Target t, string why = null)
    {
        // Ghost Signal masks the first failed hack of a day without raising a case
        int day = 0; try { day = TimeOfDayManager.GameplayGameDay; } catch { }
        // One mask per game day: _maskedDay remembers the day the mask was spent, and it is not
        // written to the save.
        if (Shop.Has("scan3") && _maskedDay != day)
        {
            _maskedDay = day;
            Plugin.L.LogInfo("[investigation] Ghost Signal masked a failed hack");
            Scan.Toast("<color=#59FF80>GHOST SIGNAL</color>  ·  TRACE MASKED  ·  ONE FREE SLIP TODAY", 5f);
            return;
        }
        // The burned key leaks your cells, so they're seized too
        AccessKey.Burn(_cases.Count);
        Wash.Seize();
        Bridge.Notify("CELL", "ACCESS KEY BURNED",
            $"They traced your key. A new one costs ${AccessKey.Due:N0}: hold scan and press hack to buy it.", Scan.Red);
        // Venues with any case, pending or active, are excluded, so a venue can't be flagged
        // twice.
        var options = MyVenues().Where(x => !_cases.Any(c => c.Venue == x.key)).Select(x => (x.key, name: SafeName(x.venue))).ToList();
        Plugin.L.LogInfo($"[investigation] caught ({why ?? t?.Label}): {options.Count} venue(s) to choose from");
        // With nothing left to pick, the key is still burned and the cash seized; only the case is
        // skipped.
        if (options.Count == 0)
        {
            Scan.Toast(MyVenues().Any() ? "<color=#FF4740>CAUGHT</color>  ·  EVERY VENUE YOU OWN IS ALREADY FLAGGED"
                                     : "<color=#FF4740>CAUGHT</color>  ·  NOTHING OF YOURS TO RAID... THIS TIME", 5f);
            return;
        }
        // The callback runs when the player chooses; no case exists until then.
        VenuePicker.Open(options, why, (key, name) =>
        {
            _cases.Add(new Case { Venue = key, Name = name, Active = false });
            Plugin.L.LogInfo($"[investigation] {name} will be raided from your next wake-up");
            Scan.Toast($"<color=#FF4740>{name.ToUpperInvariant()}</color> WILL BE RAIDED TOMORROW  ·  NO REVENUE ALL DAY  ·  NEW KEY ${AccessKey.Due:N0}", 6f);
            Bridge.Notify("VEN", "NIVALIS PD", $"{name} is getting raided tomorrow. Closed and no revenue from when you wake up until you sleep.", Scan.Red);
        });
    }

    /// <summary>
    /// Uses the localized name, falling back to the object name when it is blank or the call
    /// throws.
    /// </summary>
    private static string SafeName(Venue v)
    {
        try { var n = v.GetName(); if (!string.IsNullOrWhiteSpace(n)) return n; } catch { }
        return v.name;
    }
    /// <summary>
    /// Lazy iterator that queries VenueManager again on every enumeration. It yields only
    /// player-owned venues with runtime data, and uses the venue object's name as the key shared by
    /// cases, save data and the forced file.
    /// </summary>
    private static IEnumerable<(Venue venue, VenueAreaGhost ar, string key)> MyVenues()
    {
        var vm = SingletonLocator.Get<VenueManager>();
        if (vm == null) yield break;
        var all = vm._venues; if (all == null) yield break;
        for (var i = 0; i < all.Length; i++)
        {
            var v = all[i]; if (v == null) continue;
            var owned = false; try { owned = v.PlayerOwned; } catch { }
            if (!owned) continue;
            VenueAreaGhost ar = null;
            try { ar = vm.GetRuntimeData(v); } catch { }
            if (ar != null) yield return (v, ar, v.name);
        }
    }

    /// <summary>
    /// Matches a venue to its area by native pointer against the cached list, so a newly spawned
    /// area can take up to 4 seconds to be found.
    /// </summary>
    private static VenueArea AreaFor(Venue v)
    {
        if (Time.unscaledTime >= _nextAreas)
        {
            _nextAreas = Time.unscaledTime + 4f;
            _areas.Clear();
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<VenueArea>()))
                {
                    var va = o.TryCast<VenueArea>();
                    if (va != null) _areas.Add(va);
                }
            }
            catch { }
        }
        if (v == null) return null;
        foreach (var va in _areas) try { if (va != null && va.Venue != null && va.Venue.Pointer == v.Pointer) return va; } catch { }
        return null;
    }

    // ---- enforce ----
    private static void Apply()
    {
        // Runs every Tick while a case is active, so each step is written to be repeatable: done
        // once per key, or re-applied only when the game has undone it.
        int day = 0; try { day = TimeOfDayManager.GameplayGameDay; } catch { }
        // Drops entries whose Unity object has been destroyed, which Unity reports as equal to
        // null.
        var gone = _areasOn.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList();
        foreach (var d in gone) _areasOn.Remove(d);

        var active = _cases.Where(c => c.Active).Select(c => c.Venue).ToHashSet();
        foreach (var (venue, ar, key) in MyVenues())
        {
            if (!active.Contains(key)) continue;

            // The game's investigation (crime scene + restore time)
            if (!_crimeSet.Contains(key))
            {
                _crimeSet.Add(key);
                int orig = -1; bool wasCrime = false;
                try { orig = ar.restoreTime; wasCrime = ar.IsCrime; } catch { }
                // -1 is stored if the read failed. The original is recorded only when none is
                // stored, so a value loaded from the save survives.
                if (!_origRestore.ContainsKey(key)) _origRestore[key] = orig;
                try { if (!ar.IsCrime) ar.SetCrime(); }
                catch (Exception ex) { Plugin.L.LogWarning($"SetCrime {key}: {ex.Message}"); }
                bool after = false; try { after = ar.IsCrime; } catch { }
                Plugin.L.LogInfo($"[investigation] {key}: crime {wasCrime}->{after}");
            }

            // close it for the raid
            try
            {
                // Checked every tick, so a venue reopened during the raid is shut again; Forced
                // remembers it for ReopenFreed.
                if (ar.IsOpen != null && ar.IsOpen.Value)
                {
                    ar.IsOpen.Value = false;
                    if (Forced.Add(key)) SaveForced();
                    // Logs only the first forced close after each wake-up or load.
                    if (!_loggedOpen) { _loggedOpen = true; Plugin.L.LogInfo($"[investigation] forced {key} closed"); }
                }
            }
            catch { }

            // anything that adds to the revenue in the meantime gets taken back
            if (Plugin.SeizeRevenue.Value)
            {
                try
                {
                    // The first reading of a day sets the baseline, and a later rise of more than
                    // 0.5 is taken back. E.g. baseline 1000, reading 1250: Freeze takes 250 and
                    // the baseline becomes 1250.
                    float rev = ar.DayIncome(day);
                    if (!_seenIncome.TryGetValue(key, out var seen) || seen.day != day)
                        _seenIncome[key] = (day, rev);
                    else if (rev > seen.revenue + 0.5f)
                    {
                        int frozen = Mathf.RoundToInt(rev - seen.revenue);
                        _seenIncome[key] = (day, rev);
                        Freeze(frozen, key);
                    }
                }
                catch { }
            }

            // Builds the visible scene once per area; the area may not be found yet, in which case
            // a later tick retries.
            var area = AreaFor(venue);
            if (area != null && !_areasOn.ContainsKey(area.Pointer))
            {
                _areasOn[area.Pointer] = area;
                var sirenSounds = false;
                try { area.Crime(true); } catch (Exception ex) { Plugin.L.LogWarning($"Crime scene {key}: {ex.Message}"); }
                // If the game's own closed scene has any audio source, AddScene skips its extra
                // siren sound.
                try { if (area.closedScene != null) { area.closedScene.SetActive(true); sirenSounds = area.closedScene.GetComponentsInChildren<AudioSource>(true).Length > 0; } }
                catch { }
                Plugin.L.LogInfo($"[investigation] crime scene at {key} (game sirens: {sirenSounds})");
                if (Plugin.ExtraSirens.Value) AddScene(area, !sirenSounds);
            }
        }
    }

    /// <summary>
    /// Amount is treated as cents, as the notification divides by 100. It is capped at the current
    /// balance, e.g. 500 owed with 300 held takes 300.
    /// </summary>
    private static void Freeze(int cents, string key)
    {
        try
        {
            var inv = SingletonLocator.Get<PlayerManager>()?.LocalPlayer?.Inventory; if (inv == null || cents <= 0) return;
            // seized cash never goes negative
            int take = Mathf.Min(cents, inv.Money);
            if (take <= 0) return;
            int before = inv.Money;
            try { inv.ChangeMoneyWithoutReceipt(-take); } catch { }
            // Falls back to TakeMoney only when the first call left the balance unchanged, so the
            // money is not taken twice.
            if (inv.Money == before) { try { inv.TakeMoney(take); } catch { } }
            Plugin.L.LogInfo($"[investigation] froze {take} from {key} ({before} -> {inv.Money})");
            Bridge.Notify("VEN", "FUNDS FROZEN", $"${take / 100f:N0} from {key} was seized by the investigation.", Scan.Red);
        }
        catch { }
    }

    // ---- crime scene: red/blue lights + sirens ----
    private static Material _tapeMat, _baseMat;

    // Yellow hazard tape drawn with color bands and a repeating stripe
    private static Material TapeMat()
    {
        // Built once and shared by every tape strip. It copies _baseMat, which Strip sets from its
        // cube before calling this, so the order of those two lines matters.
        if (_tapeMat != null) return _tapeMat;
        var tex = new Texture2D(64, 16, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color[64 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
            {
                // Dark diagonal stripes 8 px wide repeat every 32 px (x + 2y shifts them by 2 px
                // per row), only on rows 3 to 12; rows 0-1 and 14-15 are dark edge bands.
                bool stripe = ((x + y * 2) / 8) % 4 == 0 && (y > 2 && y < 13);
                bool band = y <= 1 || y >= 14;
                px[y * 64 + x] = band || stripe ? new Color(0.05f, 0.05f, 0.04f) : new Color(1f, 0.82f, 0.08f);
            }
        tex.SetPixels(px); tex.Apply();
        // Kept alive across unused-asset unloads because only the material references it.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var m = new Material(_baseMat);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.mainTexture = tex;
        m.color = Color.white;
        _tapeMat = m;
        // the emission map carries its own colors, which only glow with emission enabled
        try
        {
            _tapeMat.EnableKeyword("_EMISSION");
            _tapeMat.SetColor("_EmissionColor", new Color(0.35f, 0.28f, 0.03f));
            _tapeMat.SetTexture("_EmissionMap", tex);
        }
        catch { }
        return _tapeMat;
    }

    /// <summary>
    /// Makes one thin cube len long, 0.09 high and 0.006 thick, facing across along and slanted by
    /// tilt degrees about its facing axis, with text on both faces.
    /// </summary>
    private static void Strip(Transform parent, Vector3 center, Vector3 along, float len, float tilt)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = "PoliceTape";
        // Without the collider the tape blocks no one.
        var col = g.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
        var rend = g.GetComponent<MeshRenderer>();
        if (_baseMat == null) _baseMat = rend.sharedMaterial;
        rend.sharedMaterial = TapeMat();
        rend.shadowCastingMode = ShadowCastingMode.Off;
        g.transform.SetParent(parent, true);
        g.transform.position = center;
        g.transform.rotation = Quaternion.LookRotation(Vector3.Cross(along, Vector3.up), Vector3.up) * Quaternion.Euler(0f, 0f, tilt);
        g.transform.localScale = new Vector3(len, 0.09f, 0.006f);
        // Accessing .material gives this strip its own instance, so the stripe repeats once per
        // 0.6 units of its own length.
        try { rend.material.mainTextureScale = new Vector2(len / 0.6f, 1f); } catch { }

        // one line of type per side, repeated along the segment
        if (UiKit.Font != null)
        {
            foreach (var side in new[] { 0f, 180f })
            {
                var tm = new GameObject("TapeText").AddComponent<TextMeshPro>();
                tm.transform.SetParent(g.transform, false);
                // The parent's 0.006 depth scale turns ±0.6 into about 0.004 units, just in front
                // of each face.
                tm.transform.localPosition = new Vector3(0f, 0f, side == 0 ? -0.6f : 0.6f);
                tm.transform.localRotation = Quaternion.Euler(0f, side, 0f);
                // Cancels the cube's uneven scale so one text unit is 0.01 world units; the
                // sizeDelta below then spans len by 0.09, the face of the strip.
                tm.transform.localScale = new Vector3(1f / len, 1f / 0.09f, 1f) * 0.01f;
                tm.font = UiKit.Font;
                tm.color = new Color(0.05f, 0.05f, 0.04f);
                tm.alignment = TextAlignmentOptions.Center;
                tm.enableAutoSizing = true;
                tm.fontSizeMin = 1f; tm.fontSizeMax = 200f;
                tm.fontStyle = FontStyles.Bold;
                tm.enableWordWrapping = false;
                tm.rectTransform.sizeDelta = new Vector2(len * 100f, 9f);
                // One phrase per 1.1 units, at least one; e.g. len 3.6 gives 3.
                int reps = Mathf.Max(1, Mathf.RoundToInt(len / 1.1f));
                tm.text = string.Join("      ", Enumerable.Repeat("POLICE LINE  DO NOT CROSS", reps));
            }
        }
    }
    /// <summary>
    /// Builds a scene under one new root: two tape strips and a red and a blue beacon per door,
    /// with at most one siren sound at the first door. Each door is closed and locked.
    /// </summary>
    private static void AddScene(VenueArea area, bool siren)
    {
        try
        {
            var root = new GameObject("XB_Police");
            // Beacons start dark; Frame sets their intensity.
            Light Beacon(Color c, Vector3 pos)
            {
                var b = new GameObject("XB_Beacon"); b.transform.SetParent(root.transform, true); b.transform.position = pos;
                var l = b.AddComponent<Light>(); l.type = LightType.Point; l.range = 12f; l.intensity = 0f; l.color = c; return l;
            }
            root.transform.position = area.transform.position;

            // one entrance per door
            var entries = new List<(Vector3 center, Vector3 along, float len, float floorY)>();
            try
            {
                var doors = area.doors;
                if (doors != null) for (int i = 0; i < doors.Length; i++)
                {
                    var d = doors[i]; if (d == null) continue;
                    // Locked doors go into _locked for StopVisuals; the flag file is written once
                    // so UnlockLeftovers can later release doors left locked.
                    try { d.CloseDoors(); d.LockDoor(); _locked.Add(d); if (!EverLocked) File.WriteAllText(FlagPath, "1"); } catch { }
                    Bounds b;
                    // Falls back to a 1.6 x 2.2 x 0.4 box around the door when there is no trigger
                    // collider.
                    try { b = d.triggerCollider != null ? d.triggerCollider.bounds : new Bounds(d.transform.position, new Vector3(1.6f, 2.2f, 0.4f)); }
                    catch { b = new Bounds(d.transform.position, new Vector3(1.6f, 2.2f, 0.4f)); }
                    // face the building: project the door's side onto the horizontal plane,
                    // falling back to the door's own facing if it is edge-on
                    var fwd = b.center - area.transform.position;
                    fwd.y = 0;
                    if (fwd.sqrMagnitude < 0.01f) fwd = d.transform.forward;
                    fwd.y = 0;
                    if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                    fwd.Normalize();
                    // tape runs horizontally, along the wall
                    var wall = Vector3.Cross(Vector3.up, fwd);
                    var along = wall.normalized;
                    // Horizontal width of the bounds along the wall, clamped to 1.2-4.5 plus 0.6;
                    // e.g. size x 2 with the wall along x gives 2.6.
                    var len = Mathf.Clamp(Mathf.Abs(b.size.x * along.x) + Mathf.Abs(b.size.z * along.z), 1.2f, 4.5f) + 0.6f;
                    // fwd points from the area's center toward the door, so the tape sits 0.45
                    // outside it, at floor level.
                    entries.Add((b.center + fwd * 0.45f, along, len, b.min.y));
                }
            }
            catch { }
            // With no usable door, one 3-unit entry at the area's center still gets a scene.
            if (entries.Count == 0) entries.Add((area.transform.position, Vector3.right, 3f, area.transform.position.y));

            bool first = true;
            foreach (var (center, along, len, floorY) in entries)
            {
                // measured up from the floor under the door
                var c = new Vector3(center.x, floorY, center.z);
                try
                {
                    // Two strips, 1.15 and 0.8 above the floor, slanted in opposite directions.
                    Strip(root.transform, c + Vector3.up * 1.15f, along, len, 2.5f);
                    Strip(root.transform, c + Vector3.up * 0.8f, along, len, -2f);
                }
                catch (Exception ex) { Plugin.L.LogWarning($"Tape: {ex.Message}"); }

                // This works out to fwd, so beacons sit 0.8 further out than the tape, 2.6 up, at
                // ±40% of its length.
                var perp = Vector3.Cross(along, Vector3.up).normalized;
                var red = Beacon(new Color(1f, 0.1f, 0.1f), c + Vector3.up * 2.6f + along * (len * 0.4f) + perp * 0.8f);
                var blue = Beacon(new Color(0.15f, 0.35f, 1f), c + Vector3.up * 2.6f - along * (len * 0.4f) + perp * 0.8f);

                AudioSource snd = null;
                // Only when the game's closed scene had no audio, and only at the first door.
                if (siren && first)
                    snd = Synth.At(Synth.Siren, c + Vector3.up * 2f, Mathf.Clamp01(Plugin.SirenVolume.Value), 60f, true, root.transform);
                _sirens.Add((red, blue, snd, root));
                first = false;
            }

            Plugin.L.LogInfo($"[investigation] taped {entries.Count} door(s)");
        }
        catch (Exception ex) { Plugin.L.LogWarning($"Crime scene: {ex.Message}"); }
    }

    private static readonly List<OnTriggerOpenDoor> _locked = new();

    /// <summary>
    /// Removes the visible raid (scene crime, beacons, sirens, door locks) but leaves restore times
    /// and _crimeSet to RestoreVenue.
    /// </summary>
    private static void StopVisuals()
    {
        foreach (var kv in _areasOn) try { if (kv.Value != null) kv.Value.Crime(false); } catch { }
        _areasOn.Clear();
        foreach (var s in _sirens) try { if (s.root != null) UnityEngine.Object.Destroy(s.root); } catch { }
        _sirens.Clear();
        foreach (var d in _locked) try { if (d != null) d.UnlockDoor(); } catch { }
        _locked.Clear();
    }
    /// <summary>
    /// Puts back the recorded restoreTime (possibly -1 if it couldn't be read), or sets 0 on a
    /// venue still in crime with no record. Removing the key lets a later raid record it afresh.
    /// </summary>
    private static void RestoreVenue(string key)
    {
        foreach (var (_, ar, venueKey) in MyVenues())
        {
            if (venueKey != key) continue;
            if (_origRestore.TryGetValue(key, out var orig)) { try { ar.restoreTime = orig; } catch { } }
            else try { if (ar.IsCrime) ar.restoreTime = 0; } catch { }
        }
        _origRestore.Remove(key);
        _crimeSet.Remove(key);
    }
    /// <summary>
    /// Ends every active case; pending cases stay for the next wake-up. The loop walks a copy, so
    /// removing from _cases is allowed.
    /// </summary>
    private static void OnSleep()
    {
        var active = _cases.Where(c => c.Active).ToList();
        if (active.Count == 0) return;
        StopVisuals();
        foreach (var c in active) { RestoreVenue(c.Venue); _cases.Remove(c); }
        Bridge.VenueBanner(null);
        Plugin.L.LogInfo($"[investigation] raid over: {string.Join(", ", active.Select(c => c.Name))}");
        Bridge.Notify("VEN", "INVESTIGATION CLOSED", $"Nivalis PD released {string.Join(", ", active.Select(c => c.Name))}. Open for business tomorrow.", Scan.Cyan);
    }
    /// <summary>
    /// Every pending case becomes active with Start set to now, and Apply runs at once rather than
    /// waiting for the next Tick.
    /// </summary>
    private static void OnWake()
    {
        var pending = _cases.Where(c => !c.Active).ToList();
        if (pending.Count == 0) return;
        foreach (var c in pending) { c.Active = true; c.Start = Now(); }
        _loggedOpen = false;
        Plugin.L.LogInfo($"[investigation] raid started: {string.Join(", ", pending.Select(c => c.Name))}");
        Scan.Toast($"<color=#FF4740>RAID IN PROGRESS</color>  ·  {string.Join(", ", pending.Select(c => c.Name.ToUpperInvariant()))} IS SHUT TODAY", 7f);
        Bridge.Notify("VEN", "RAID IN PROGRESS", $"Nivalis PD has {string.Join(", ", pending.Select(c => c.Name))} taped off. No revenue until you sleep.", Scan.Red);
        Apply();
    }
    // ---- status shown when you press scan on a raided venue ----
    private static string Span(int minutes)
    {
        minutes = Math.Max(0, minutes);
        return minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60:00}m";
    }
    public static string StatusFor(string venueKey)
    {
        var c = _cases.FirstOrDefault(x => x.Venue == venueKey);
        // null means the venue has no case.
        if (c == null) return null;
        if (!c.Active) return "RAID TOMORROW  ·  STARTS WHEN YOU WAKE UP\n<size=85%>Closed and no revenue all day</size>";

        int elapsed = c.Start >= 0 ? Now() - c.Start : 0;
        // Minutes to the next midnight; e.g. Now 5165 gives 1440 - 845 = 595, shown as "9h 55m".
        int midnight = 1440 - (Now() % 1440);
        return $"UNDER INVESTIGATION  ·  {Span(elapsed)} IN\n<size=85%>No revenue  ·  ends when you sleep  ·  midnight in {Span(midnight)}</size>";
    }

    /// <summary>
    /// True while the SleepManager holds the player lock; false if it can't be read.
    /// </summary>
    private static bool Sleeping { get { try { var sm = SingletonLocator.Get<SleepManager>(); return sm != null && sm.PlayerLock; } catch { return false; } } }

    /// <summary>
    /// Periodic driver: handles sleep and wake transitions, reopens freed venues, ticks Wash, then
    /// either updates the pending banner and unlocks leftovers, or shows the active banner and runs
    /// Apply.
    /// </summary>
    public static void Tick()
    {
        bool haveLocal = false; try { haveLocal = SingletonLocator.Get<PlayerManager>()?.LocalPlayer != null; } catch { }
        // Nothing runs without a local player, including the clock tracking.
        if (!haveLocal) return;

        bool sleepLock = Sleeping;
        int now = Now();
        if (sleepLock != _sleeping) Plugin.L.LogInfo($"[investigation] sleep lock {(sleepLock ? "on" : "off")} at {now / 1440}:{(now % 1440) / 60:00}:{now % 60:00}");
        // On the lock's rising edge, active raids end; _slept stops the clock-jump check below
        // from ending them twice.
        if (sleepLock && !_sleeping) { _sleptAt = now; OnSleep(); _slept = true; }
        // The sleep lock doesn't always lift, but every sleep jumps the clock
        // by several hours. So waking up is also the clock jumping all at once
        // with no lock in it.
        if (!sleepLock && _sleeping && now - _sleptAt >= 120) { OnWake(); _woke = true; }
        _sleeping = sleepLock;
        // A jump of 180 or more minutes between ticks with no lock counts as a whole night, e.g.
        // 23:00 to 07:00 the next day is 480. It is skipped while a save load is pending.
        if (_lastNow >= 0 && Saves.PendingLoad == null && now - _lastNow >= 180 && !sleepLock)
        {
            Plugin.L.LogInfo($"[investigation] clock jumped {now - _lastNow} min: treating it as a night's sleep");
            if (!_slept) OnSleep();
            if (!_woke) OnWake();
        }
        // The guards are cleared whenever the lock is off, so they only stop repeats within the
        // same tick.
        if (!sleepLock) { _slept = false; _woke = false; }
        // -1 while a load is pending, so the time gap caused by loading is not taken for a sleep.
        _lastNow = Saves.PendingLoad == null ? now : -1;
        try { ReopenFreed(_cases.Where(c => c.Active).Select(c => c.Venue).ToHashSet()); } catch { }
        try { Wash.Tick(MyVenues(), _cases.Where(c => c.Active).Select(c => c.Venue).ToHashSet(), SafeName); }
        catch (Exception ex) { Plugin.L.LogWarning($"Wash: {ex.Message}"); }

        if (!Active)
        {
            Bridge.VenueBanner(_cases.Count > 0 ? $"RAID TOMORROW: {PendingNames}\n<size=80%>Closed and no revenue from when you wake up until you sleep</size>" : null);
            UnlockLeftovers();
            return;
        }

        // The banner timer follows the first active case's Start.
        var first = _cases.First(c => c.Active);
        Bridge.VenueBanner($"UNDER INVESTIGATION: {ActiveNames}\n<size=80%>{Span(first.Start >= 0 ? Now() - first.Start : 0)} in  ·  closed, no revenue until you go to sleep</size>");
        try { Apply(); } catch (Exception ex) { Plugin.L.LogWarning($"Investigation: {ex.Message}"); }
    }

    /// <summary>
    /// Red and blue swap every 0.25 s and strobe between full and 0.2 strength 16 times a second,
    /// giving intensity 4 or 0.8. The loop runs backward so destroyed scenes can be removed in
    /// place.
    /// </summary>
    public static void Frame()
    {
        if (_sirens.Count == 0) return;
        float t = Time.time;
        bool a = Mathf.Repeat(t, 0.5f) < 0.25f;
        float pulse = Mathf.Repeat(t * 2f * 4f, 1f) < 0.5f ? 1f : 0.2f;
        for (int i = _sirens.Count - 1; i >= 0; i--)
        {
            var s = _sirens[i];
            if (s.root == null) { _sirens.RemoveAt(i); continue; }
            if (s.red != null) s.red.intensity = a ? 4f * pulse : 0f;
            if (s.blue != null) s.blue.intensity = a ? 0f : 4f * pulse;
        }
    }

    /// <summary>
    /// Forgets scene objects without calling into them, while cases, restore times and _crimeSet
    /// are kept. _lastNow = -1 keeps a scene change from being taken for a sleep, and resetting the
    /// pass count lets UnlockLeftovers run again.
    /// </summary>
    public static void SceneLost() { _lastNow = -1; _cleanPasses = 0; _areasOn.Clear(); _sirens.Clear(); _locked.Clear(); _areas.Clear(); _nextAreas = 0f; }
}
