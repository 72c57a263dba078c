using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Locale;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace XenoBreach;

/// <summary>
/// Vending machines tracked as breach targets, rescanned periodically, plus the daily cap on
/// money skimmed from people.
/// </summary>
internal static class Loot
{
    public static readonly Color Green = new (0.35f, 1f, 0.5f);
    static float _nextFind, _nextOwn;
    static readonly List<Target> _targets = new ();
    static List<(VenueArea area, Vector3 pos)> _ownAreas = new ();   // all the player's venues, with positions

    public static IReadOnlyList<Target> Targets => _targets;
    static int Today { get { try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; } } }

    private static int Now()
    {
        // Minutes since day zero, for example day 2 at 13:05 gives 2*1440 + 13*60 + 5 = 3665. Any
        // failure reading the clock gives 0.
        try { return TimeOfDayManager.GameplayGameDay * 1440 + TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute; }
        catch { return 0; }
    }

    public static int PeopleCap => Math.Max(0, Plugin.PeopleDailyCap.Value);   // per day, not per visit
    public static int PeopleDay = -1;                 // the in-game day PeopleTake belongs to
    public static int PeopleTake;

    /// <summary>
    /// Reading this resets the takings when the in-game day has changed. With a cap of 500 and 320
    /// taken, 180 is left. Once takings pass the cap it reads 0, never negative.
    /// </summary>
    public static int PeopleLeft { get { if (PeopleDay != Today) { PeopleDay = Today; PeopleTake = 0; } return Math.Max(0, PeopleCap - PeopleTake); } }

    static readonly Dictionary<string, int> _usedDay = new (); // id -> game-day it was last cleared out on

    public static bool Available(Target t) => t.IsPerson
        ? Shop.PeopleUnlocked && t.Npc != null && People.Fresh(t) && PeopleLeft > 0
        : t.IsLoot && Shop.VendingUnlocked && Fresh(t) && !Owned(t.LootPoint);

    /// <summary>
    /// A machine cleared on day 3 is fresh again on day 4. Ids never used are always fresh.
    /// </summary>
    public static bool Fresh(Target t) => !_usedDay.TryGetValue(t.Id, out var day) || day != Today;   // a new day rearms everything
    public static void NewWorld() => _usedDay.Clear();

    // A vending machine standing in one of the player's own venues.
    public static bool Mine(Target t) => !t.IsPerson && Owned(t.LootPoint);

    // Whether a point lies in one of the player's own venues; the venue list is refreshed every 5 seconds.
    static bool Owned(Vector3 p)
    {
        // Uses unscaled time so the 5-second cache still expires while the game is paused or
        // slowed.
        if (Time.unscaledTime >= _nextOwn)
        {
            _nextOwn = Time.unscaledTime + 5f;
            _ownAreas.Clear();
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<VenueArea>()))
                {
                    var a = o.TryCast<VenueArea>();
                    bool owned = false; try { owned = a != null && a.Venue != null && a.Venue.PlayerOwned; } catch { }
                    if (owned) _ownAreas.Add((a, a.transform.position));
                }
            }
            catch { }
        }
        foreach (var (area, pos) in _ownAreas)
        {
            // A live area uses its own distance test and skips the radius fallback. The 6-unit
            // radius (36 = 6²) around the stored position applies only when the area is gone or
            // throws.
            try { if (area != null) { if (area.GetDistanceToSqr(p) < 1f) return true; continue; } } catch { }
            if ((pos - p).sqrMagnitude < 36f) return true;
        }
        return false;
    }

    public static void Use(Target t) { if (t.IsPerson) People.Use(t); else _usedDay[t.Id] = Today; }

    /// <summary>
    /// A person's roll is clamped to at least 1 and at most what is left: with 40 left, a roll of
    /// 90 pays 40. With nothing left it would still pay 1, which is why Available rejects people
    /// once PeopleLeft reaches 0.
    /// </summary>
    public static int Roll(Target t) => t.IsPerson ? Mathf.Max(1, Mathf.Min(People.Roll(t), PeopleLeft)) : Rarity.Vend(t);

    // Camera footage sold: counted as stolen and added to the wash as dirty money.
    public static void Footage(Target t, int dollars)
    {
        Stats.Stole(dollars);
        Wash.Add(dollars, "camera footage");
        Plugin.L.LogInfo($"[breach] {t.Label} ({Rarity.NameOf(t)}) footage sold: +${dollars} dirty");
        Scan.Toast($"<color=#FFB43C>+${dollars} DIRTY</color>  ·  {t.Label} OFFLINE  ·  {Rarity.NameOf(t)} FOOTAGE SOLD", 4f);
        Bridge.Notify("CELL", "FOOTAGE SOLD", $"${dollars} for the feed off a {Rarity.NameOf(t).ToLowerInvariant()} camera. It's dirty: wash it through your venues.", Green);
    }

    public static void Give(Target t, int dollars)
    {
        Stats.Stole(dollars);
        if (t.IsPerson) People.Fritz(t, dollars);
        string tape = t.IsPerson ? "SKIMMED " + t.Who : "VENDING MACHINE CRACKED";
        string what = t.IsPerson ? ($"{t.Who}'s phone wallet") : "a vending machine";
        // The read runs the day rollover first, so a take from an earlier day is cleared instead
        // of being added onto.
        if (t.IsPerson) { _ = PeopleLeft; PeopleTake += dollars; }   // visible numbers drop only when money comes off the mark
        Wash.Add(dollars, t.IsPerson ? t.Who : "vending");
        Plugin.L.LogInfo($"[loot] {t.Label}: +${dollars} dirty");
        Synth.Play(Synth.Granted, 0.7f);
        Scan.Toast($"<color=#FFB43C>+${dollars} DIRTY</color>  ·  {tape}  ·  WASH IT THROUGH YOUR VENUES", 4.5f);
        Bridge.Notify("CELL", "DIRTY MONEY", $"${dollars} from {what}. It's in your stash: your venues wash it as they sell (cleaners keep 15%).", Green);
    }

    // One target per machine, keyed by its rounded position.
    static void Add(Transform root, Kind k)
    {
        if (root == null) return;
        // Both machine components can sit on the same machine at parent and child levels. Skipping
        // roots nested with a tracked one keeps one target per machine.
        if (_targets.Any(t => t.Loot != null && (t.Loot == root || root.IsChildOf(t.Loot) || t.Loot.IsChildOf(root)))) return;
        // Marker point: center of the machine's renderer bounds, skipping oversized renderers.
        var p = root.position + Vector3.up * 0.6f;
        try
        {
            var rs = root.GetComponentsInChildren<Renderer>(false);
            if (rs.Length > 0)
            {
                var b = rs[0].bounds;
                // The first renderer always counts. Later ones with a bounds diagonal of 5 units
                // or more are left out so a large attached mesh does not drag the marker off the
                // machine.
                for (int i = 1; i < rs.Length; i++) if (rs[i].bounds.size.magnitude < 5f) b.Encapsulate(rs[i].bounds);
                p = b.center;   // geometric mesh center
            }
        }
        catch { }
        // Whole-unit rounding keeps the id stable across rescans, so the used-day marks survive. A
        // root at (12.2, 0.2, -3.6) gives "vend12_0_-4". Machines within about a unit of each
        // other can share an id.
        var at = root.position; var id = $"vend{Mathf.RoundToInt(at.x)}_{Mathf.RoundToInt(at.y)}_{Mathf.RoundToInt(at.z)}";
        _targets.Add(new Target
        {
            Loot = root, LootPoint = p, Kind = k, Id = id,
            Label = "VEND-" + (Math.Abs(id.GetHashCode()) % 900 + 100),
        });
    }

    static void Find()
    {
        // Destroyed Unity objects compare equal to null.
        _targets.RemoveAll(t => t.Loot == null);   // destroyed machines
        int before = _targets.Count;

        // Game vending machines, found by either component.
        try
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<VendingMachine>()))
            {
                var v = o.TryCast<VendingMachine>();
                if (v != null) Add(v.transform, Kind.Vending);
            }
        }
        catch { }
        try
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<VendingMachineView>()))
            {
                var v = o.TryCast<VendingMachineView>();
                if (v != null) Add(v.transform, Kind.Vending);
            }
        }
        catch { }

        if (_targets.Count != before)
            Plugin.L.LogInfo($"[loot] tracking {_targets.Count} vending machines");
    }

    // Rescans every 5 seconds while the scan is held, every 15 otherwise.
    public static void Tick()
    {
        if (!Shop.VendingUnlocked) return;
        if (Time.unscaledTime >= _nextFind) { _nextFind = Time.unscaledTime + (Scan.Holding ? 5f : 15f); Find(); }
    }

    /// <summary>
    /// Zeroed timers make the next Tick and ownership check rescan at once. Used-day marks are
    /// kept; only NewWorld clears them.
    /// </summary>
    public static void Reset() { _targets.Clear(); _nextFind = 0; _ownAreas.Clear(); _nextOwn = 0; }
}
