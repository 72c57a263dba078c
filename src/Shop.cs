using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;

namespace XenoBreach;

/// <summary>
/// The HACKS app's stock: the two hack types past PLANT A VIRUS and the upgrades the screens test
/// for. Paid from the player's clean money, so everything here has to be washed first.
/// </summary>
internal static class Shop
{
    /// <summary>
    /// Prices in dollars, set against a new key at $150, wallets at $20–650 and machines at $15–500.
    /// </summary>
    private static readonly (string Id, string Name, int Price, string What)[] Items =
    {
        ("vend",  "REWIRE",              300, "Unlocks vending machines"),
        ("ppl",   "SKIM",                600, "Unlocks people"),
        ("scan1", "LONG-RANGE ANTENNA",  250, "Scan and hack range x1.5"),
        ("scan2", "CONE OVERLAY",        400, "See detection cones during curfew"),
        ("scan3", "GHOST SIGNAL",        900, "The first failed hack of a day is masked"),
        ("cam1",  "THROTTLED ANTIVIRUS", 300, "Antivirus sweepers move slower"),
        ("cam2",  "SIGNAL SHIELD",       500, "A shield absorbs one purge"),
        ("cam3",  "DEEP WIPE",           650, "A breach wipes 40% of awareness"),
        ("cam4",  "PATIENT ZERO",        450, "Start with a patch already infected"),
        ("cam5",  "SHORT CIRCUIT",      1200, "A breach takes a second device down"),
        ("vend1", "HEAD START",          250, "The first two tiles come pre-solved"),
        ("vend2", "TUNED TIMING CHIP",   350, "+8 s on the wiring trace"),
        ("vend3", "LOADED COIN",         600, "Machine payouts skew high"),
        ("vend4", "PATH HINT",           300, "Shows the tiles on the power path"),
        ("ppl1",  "EXTRA SECOND",        300, "+1 s on the handshake"),
        ("ppl2",  "SOFT KEYS",           500, "One wrong key is forgiven"),
        ("ppl3",  "WALLET X-RAY",        750, "See what they carry, +30% take"),
        ("ppl4",  "SLOW ARROWS",         450, "Arrows move 25% slower"),
        ("cap1",  "CLEAN KEYS",          800, "A new key costs half, sweeps seize 10%"),
        ("cap2",  "BETTER CLEANERS",    1000, "The cleaners keep 8%"),
    };

    private static readonly HashSet<string> _owned = new();

    private static int IndexOf(string id) => Array.FindIndex(Items, x => x.Id == id);

    public static bool Has(string id) => Plugin.UnlockAll.Value || _owned.Contains(id);
    public static bool PeopleUnlocked => Has("ppl");
    public static bool VendingUnlocked => Has("vend");

    /// <summary>
    /// An id not in the table prices at 0.
    /// </summary>
    public static int PriceOf(string id)
    {
        if (Plugin.DollarUpgrades.Value) return 1;
        int i = IndexOf(id);
        return i < 0 ? 0 : Items[i].Price;
    }

    /// <summary>One row per item for the app: id|name|price|owned (1 or 0)|what it does.</summary>
    public static string[] Info() =>
        Items.Select(x => $"{x.Id}|{x.Name}|{PriceOf(x.Id)}|{(Has(x.Id) ? 1 : 0)}|{x.What}").ToArray();

    public static string Buy(string id)
    {
        int i = IndexOf(id);
        if (i < 0) return $"NO|There's no '{id}' in the shop.";
        var name = Items[i].Name;
        if (Has(id)) return $"NO|You already have {name}.";
        int price = PriceOf(id);
        // Inventory money is kept in hundredths, the way AccessKey.Buy pays.
        int cost = price * 100;
        try
        {
            var inv = SingletonLocator.Get<PlayerManager>().LocalPlayer.Inventory;
            int before = inv.Money;
            if (before < cost) return $"NO|{name} is ${price:N0}. You have ${before / 100:N0}.";
            inv.ChangeMoneyWithoutReceipt(-cost);
            // A second removal is tried only when the first changed nothing, and nothing is
            // handed over unless the balance actually dropped.
            if (inv.Money == before) inv.TakeMoney(cost);
            if (inv.Money >= before) return "NO|The payment didn't go through.";
        }
        catch (Exception e) { return "NO|" + e.Message; }
        _owned.Add(id);
        Plugin.L.LogInfo($"[shop] bought {id} ({name}) for ${price}");
        Synth.Play(Synth.Granted, 0.6f);
        // The hack types carry Practice's kind ids, so buying one queues its practice run.
        if (id == Practice.KindVend || id == Practice.KindPeople) Practice.Queue(id);
        return $"OK|{name} bought for ${price:N0}. {Items[i].What}.";
    }

    /// <summary>Owned ids, comma-separated, in table order.</summary>
    public static void Export(Saves.Rec r) => r.Upgrades = string.Join(",", Items.Where(x => _owned.Contains(x.Id)).Select(x => x.Id));

    /// <summary>
    /// Replaces what is owned, so a save without upgrades (and a new game) starts with none.
    /// </summary>
    public static void Import(Saves.Rec r)
    {
        _owned.Clear();
        foreach (var id in (r.Upgrades ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) _owned.Add(id.Trim());
    }
}
