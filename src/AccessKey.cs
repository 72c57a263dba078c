using System;
using UnityEngine;

namespace XenoBreach;

/// <summary>
/// Once a mark is dead the building knows you've been there, and the very next door asks you
/// to pay again, more each time: the access key is burned until a new one is bought.
/// </summary>
internal static class AccessKey
{
    /// <summary>The next door's quoted price, set by the last marked clear. 0: your key still works.</summary>
    public static int Due;
    public static bool Burned => Due > 0;

    /// <summary>
    /// A setting below 1 is read as 1.
    /// </summary>
    private static int Base => Mathf.Max(1, Plugin.KeyCost.Value);

    /// <summary>
    /// Base 50 with two venues flagged gives 50 &lt;&lt; 2 = 200, or 100 with cap1. Counts above 5
    /// stop at 32 times base.
    /// </summary>
    public static void Burn(int flagged)
    {
        // Each venue already flagged doubles the price, up to five times; "cap1" halves it.
        Due = (Base << Mathf.Clamp(flagged, 0, 5)) / (Shop.Has("cap1") ? 2 : 1);
        Plugin.L.LogInfo($"[key] burned, new key ${Due} ({flagged} venue(s) already flagged)");
    }

    public static string Prompt => $"<color=#FF4740>ACCESS KEY BURNED</color>  ·  NEW KEY ${Due:N0}";

    public static string Buy()
    {
        if (!Burned) return "NO|Your key works fine.";
        // Inventory money is kept in hundredths, so a $200 key takes 20000, and the shortfall
        // message divides back to dollars.
        int cost = Due * 100;
        int before = 0;
        try
        {
            var inv = SingletonLocator.Get<Nivalis.PlayerManager>().LocalPlayer.Inventory;
            before = inv.Money;
            if (before < cost) return $"NO|A new key is ${Due:N0}. You have ${before / 100:N0}.";
            inv.ChangeMoneyWithoutReceipt(-cost);
            // A second removal is tried only when the first changed nothing. The key stays burned
            // unless the balance actually dropped.
            if (inv.Money == before) inv.TakeMoney(cost);
            if (inv.Money >= before) return "NO|The payment didn't go through.";
        }
        catch (Exception e) { return "NO|" + e.Message; }
        int paid = Due;
        Due = 0;
        Plugin.L.LogInfo($"[key] new key bought for ${paid}");
        Synth.Play(Synth.Granted, 0.6f);
        return $"OK|New access key generated for ${paid:N0}. You're back in.";
    }
}
