using System;
using System.Collections.Generic;
using UnityEngine;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using BepInEx.Logging;

namespace XenoBreach
{
    /// <summary>
    /// The second half of the crime. Money a hack earns is dirty and goes into a stash. Each venue that is
    /// open and not under investigation washes part of the stash every tick and pays it out, minus a cut.
    /// A sweep seizes a share of whatever is still dirty.
    ///
    /// Payment goes through ChangeMoneyWithoutReceipt, because a receipt on every tick would chew the log up
    /// for no gain.
    /// </summary>
    internal static class Wash
    {
        /// <summary>
        /// Also the default seize share, and reported as the rate in Info.
        /// </summary>
        public const float Rate = 0.25f;
        /// <summary>
        /// Add takes dollars and multiplies by 100, so an int holds up to about 21 million dollars.
        /// </summary>
        public static int Dirty;             // marked cents not yet laundered

        // Cut shaved off washed money: 15% until the cap2 upgrade drops it to 8%.
        public static float CutRate => Shop.Has("cap2") ? 0.08f : 0.15f;
        // Share of the stash a sweep seizes: 25% until the cap1 upgrade drops it to 10%.
        public static float SeizePct => Shop.Has("cap1") ? 0.10f : Rate;

        private static readonly Dictionary<string, (int, float)> _seen = new Dictionary<string, (int, float)>();
        private static readonly Dictionary<string, int> _washedToday = new Dictionary<string, int>();
        /// <summary>
        /// -1 makes the first Tick treat the day as new.
        /// </summary>
        private static int _day = -1;
        public static readonly List<string> Log = new List<string>();

        private static int Today { get { try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; } } }

        /// <summary>
        /// Rounds to whole dollars with the current culture's grouping, so 12340 cents shows as
        /// "$123".
        /// </summary>
        private static string D(int cents) => $"${cents / 100f:N0}";

        private static void Note(string s)
        {
            // Newest first, stamped with the game day and clock, keeping the last 14 rows.
            string t = "";
            try { t = $"D{TimeOfDayManager.GameplayGameDay} {TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}  "; } catch { }
            Log.Insert(0, t + s);
            if (Log.Count > 14) Log.RemoveAt(Log.Count - 1);
        }

        /// <summary>What one open venue gets today, and what is left for another.</summary>
        public static string VenueLine(string key, bool raided)
        {
            if (raided) return "WASHING NOTHING  ·  UNDER INVESTIGATION";
            int washed = WashedToday(key);
            // Null means nothing to show: the venue has washed nothing and the stash is empty.
            if (washed <= 0 && Dirty <= 0) return null;
            if (washed <= 0) return "WASHES WHILE OPEN";
            // The clean figure uses today's CutRate, so buying cap2 midday restates money that was
            // already paid at 15%.
            return $"WASHED {D(washed)} TODAY  ·  {D(Mathf.RoundToInt(washed * (1f - CutRate)))} CLEAN";
        }

        public static void Add(int dollars, string from)
        {
            if (dollars <= 0) return;
            Dirty += dollars * 100;
            Note("+" + D(dollars * 100) + " dirty from " + from);
            Plugin.L.LogInfo($"[wash] +${dollars} dirty ({from}), stash {D(Dirty)}");
        }

        // Held back between notifications, so a venue ticking every frame does not write a toast each time.
        private static int _pendingClean, _pendingDirty;

        public static void Tick(IEnumerable<(Venue Venue, VenueAreaGhost Hum, string Key)> venues, HashSet<string> raided, Func<Venue, string> nameOf)
        {
            int today = Today;
            // The daily reset only happens here. WashedToday and Info also check the day, so they
            // hide stale totals until a Tick runs.
            if (today != _day) { _day = today; _washedToday.Clear(); }

            // Cents each open venue takes from the stash on every tick.
            int centsPerSec = Math.Max(0, Plugin.WashCentsPerSecond.Value);
            foreach (var (venue, hum, key) in venues)
            {
                // The stash is checked per venue because an earlier venue in the same tick may
                // have drained it.
                if (Dirty <= 0 || centsPerSec <= 0 || raided.Contains(key)) continue;

                bool open = false;
                // A venue whose state cannot be read counts as closed.
                try { open = hum.IsOpen != null && hum.IsOpen.Value; } catch { }
                if (!open) continue;

                // With 500 cents per tick and 300 left in the stash, it takes 300 and pays
                // RoundToInt(300 × 0.85) = 255.
                int take = Math.Min(Dirty, centsPerSec);
                int keep = Mathf.RoundToInt(take * (1f - CutRate));
                Dirty -= take;
                _washedToday[key] = (_washedToday.TryGetValue(key, out int w) ? w : 0) + take;

                try { SingletonLocator.Get<PlayerManager>()?.LocalPlayer?.Inventory?.ChangeMoneyWithoutReceipt(keep); }
                catch (Exception e) { Plugin.L.LogWarning("Wash pay: " + e.Message); }

                _pendingClean += keep;
                _pendingDirty += take;
            }

            // One notification per hundred dollars washed, or when the stash runs dry.
            if (_pendingClean > 0 && (_pendingDirty >= Threshold || Dirty <= 0))
            {
                Note($"washed {D(_pendingDirty)} -> {D(_pendingClean)} clean");
                Scan.Toast($"<color=#59FF80>+{D(_pendingClean)} CLEAN</color>  ·  WASHED THROUGH YOUR VENUES  ·  {D(Dirty)} DIRTY LEFT", 3.5f);
                _pendingClean = 0;
                _pendingDirty = 0;
            }
        }

        // Dirty cents washed before a notification goes out.
        private const int Threshold = 10000;

        /// <summary>A sweep. Takes a slice of the stash and says so, rather than bleeding a cent per second quietly.</summary>
        public static void Seize()
        {
            // A 12000-cent stash loses 3000 at 25%, or 1200 with cap1. A stash of a few cents
            // rounds to zero and nothing is seized.
            int cut = Mathf.RoundToInt(Dirty * SeizePct);
            if (cut <= 0) return;
            Dirty -= cut;
            Note("-" + D(cut) + " seized by the investigation");
            Bridge.Notify("CELL", "STASH SEIZED", $"The investigation seized {D(cut)} of your dirty money. {D(Dirty)} left to wash.", Scan.Red);
            Plugin.L.LogInfo($"[wash] seized {cut}c, stash {Dirty}c");
        }

        /// <summary>Cents one venue has washed today, before the cut comes off.</summary>
        public static int WashedToday(string key)
        {
            if (!_washedToday.TryGetValue(key, out int washed) || _day != Today) return 0;
            return washed;
        }

        /// <summary>A summary row (dirty|washed|clean|rate|cut) followed by the log, newest first.</summary>
        public static string[] Info()
        {
            int total = 0;
            foreach (var kv in _washedToday) total += kv.Value;
            if (_day != Today) total = 0;
            // The rate and cut are floats formatted in the current culture, so the decimal
            // separator can be a comma.
            var lines = new List<string> { $"{Dirty}|{total}|{Mathf.RoundToInt(total * (1f - CutRate))}|{Rate}|{CutRate}" };
            lines.AddRange(Log);
            return lines.ToArray();
        }

        /// <summary>
        /// _day is kept, so a reset midday does not trigger a second daily clear.
        /// </summary>
        public static void Reset() { Dirty = 0; _seen.Clear(); _washedToday.Clear(); Log.Clear(); _pendingClean = _pendingDirty = 0; }
    }
}
