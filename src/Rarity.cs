using System;
using BepInEx;
using BepInEx.Logging;
using Nivalis;
using UnityEngine;

namespace XenoBreach
{
    // A per-target roll. The rarity of a person, a camera or a machine is not a stored flag:
    // it is a hash of the game day and the target's stable id, folded down to a die face.
    // So it survives a restart and a save reload, and it costs no file.
    internal static class Rarity
    {
        // One place the colours and the names live, so the scan panel, the detail menu and the
        // combo all agree on what each tier looks like.
        public static readonly string[] Names = { "COMMON", "UNCOMMON", "RARE", "JACKPOT" };
        /// <summary>
        /// Camera tier names, at the same indices as Names.
        /// </summary>
        public static readonly string[] CamNames = { "BASIC", "SECURE", "HARDENED", "BLACK ICE" };
        /// <summary>
        /// Indexed by tier, 0 to 3.
        /// </summary>
        public static readonly Color[] Colors =
        {
            new Color(0.93f, 0.96f, 1.00f),
            new Color(0.30f, 1.00f, 0.45f),
            new Color(1.00f, 0.78f, 0.22f),
            new Color(1f, 0.38f, 0.78f),
        };

        /// <summary>
        /// Each odds row must sum to 100, since the roll is 0..99. Example: a person rolling 90
        /// passes 60 and 85, then falls under 96, so tier 2.
        /// </summary>
        private static readonly int[] PeopleOdds = { 60, 25, 11, 4 };
        private static readonly int[] VendOdds = { 55, 28, 13, 4 };
        private static readonly (int Lo, int Hi)[] PeopleCash =
        {
            (20, 80), (60, 160), (150, 325), (300, 650),
        };
        private static readonly int[] CamOdds = { 55, 28, 13, 4 };
        /// <summary>
        /// Tier 0 pays nothing. CamBounty and CamRange both treat Hi of 0 as "no resale".
        /// </summary>
        private static readonly (int Lo, int Hi)[] CamCash =
        {
            (0, 0), (40, 90), (100, 200), (220, 420),
        };
        private static readonly (int Lo, int Hi)[] VendCash =
        {
            (15, 60), (50, 130), (120, 260), (250, 500),
        };

        // One number per game day.
        private static int Today { get { try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; } } }

        /// <summary>
        /// A fixed string hash, unlike string.GetHashCode, which .NET randomizes per process. That
        /// keeps rolls the same across restarts. The final mask clears the sign bit so % 100 stays
        /// in 0..99.
        /// </summary>
        private static int Hash(string s)
        {
            unchecked
            {
                int h = 17;
                foreach (char c in s) h = h * 31 + c;
                h ^= h >> 13; h *= 1540483477;
                h ^= h >> 15;
                return h & 0x7fffffff;
            }
        }

        // Before noon still counts as the previous night.
        private static int Night { get { try { return TimeOfDayManager.GameplayGameDay - (TimeOfDayManager.ClockHour < 12 ? 1 : 0); } catch { return 0; } } }

        // Practice targets always roll the lowest tier.
        public static int RarityOf(Target t)
        {
            if (t == null || Practice.IsPracticeTarget(t)) return 0;
            var odds = t.IsLoot ? (t.IsPerson ? PeopleOdds : VendOdds) : CamOdds;
            // Cameras roll per night and loot per day. The "|" separator keeps this hash apart
            // from the "#" one in Carrying.
            int n = Hash(t.Id + "|" + (t.IsLoot ? Today : Night)) % 100;
            int acc = 0;
            for (int i = 0; i < 4; i++)
            {
                acc += odds[i];
                if (n < acc) return i;
            }
            return 0;
        }

        public static Color ColorOf(Target t) => Colors[RarityOf(t)];
        public static string NameOf(Target t) => (t != null && !t.IsLoot ? CamNames : Names)[RarityOf(t)];

        // Camera footage pays a random amount within its tier's range.
        public static int CamBounty(Target t)
        {
            var range = CamCash[RarityOf(t)];
            // Unity's int Random.Range excludes its max, so the +1 makes Hi payable.
            return range.Hi > 0 ? UnityEngine.Random.Range(range.Lo, range.Hi + 1) : 0;
        }

        public static string CamRange(Target t)
        {
            var range = CamCash[RarityOf(t)];
            return range.Hi > 0 ? $"FOOTAGE ${range.Lo}-{range.Hi}" : "NO RESALE";
        }

        public static int LowCash(Target t)
        {
            int v = (t.IsPerson ? PeopleCash : VendCash)[RarityOf(t)].Lo;
            return Boost(t, v);
        }
        public static int HighCash(Target t)
        {
            int v = (t.IsPerson ? PeopleCash : VendCash)[RarityOf(t)].Hi;
            return Boost(t, v);
        }

        /// <summary>
        /// Example: a 650 top with ppl3 owned becomes 845.
        /// </summary>
        private static int Boost(Target t, int v) => t.IsPerson && Shop.Has("ppl3") ? Mathf.RoundToInt(v * 1.3f) : v;

        // Money walking around: the carried total inside its tier's range. Held for the shift
        // rather than re-rolled per frame, so opening a wallet twice shows the same number.
        public static int Carrying(Target t)
        {
            int lo = LowCash(t), hi = HighCash(t);
            // f runs 0..1 inclusive. The 1.6 power skews toward the low end. Example: 20–80 with f
            // = 0.5 gives 20 + round(60 × 0.33) = 40.
            float f = (Hash(t.Id + "#" + Today) % 1000) / 999f;
            return lo + Mathf.RoundToInt((hi - lo) * Mathf.Pow(f, 1.6f));
        }

        // A machine pays one roll per hack. Rare ones stay rare, but an upgrade smooths the tail.
        public static int Vend(Target t)
        {
            int lo = LowCash(t), hi = HighCash(t);
            // 1.8 skews payouts low and 0.6 skews them high. Example: 15–60 with a roll of 0.5
            // gives 28 without the upgrade and 45 with it.
            float power = Shop.Has("vend3") ? 0.6f : 1.8f;
            return lo + Mathf.RoundToInt((hi - lo) * Mathf.Pow(UnityEngine.Random.value, power));
        }
    }
}
