// Stands in for the phone mod's HACKS and VEN apps, which reach the plug-in's classes by reflection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Nivalis;

namespace NivalisPhone;

internal static class Mod
{
    /// <summary>A static member of the plug-in's class XenoBreach.{type}, or null while the plug-in isn't loaded.</summary>
    public static object Call(string type, string member, params object[] args)
    {
        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "XenoBreach");
        var t = asm?.GetType("XenoBreach." + type);
        if (t == null) return null;
        const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        if (t.GetField(member, all) is { } f) return f.GetValue(null);
        try { return t.GetMethod(member, all)?.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException ?? e; }
    }

    public static bool Installed => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "XenoBreach");
}

public static class HacksApp
{
    public static string[] List()
    {
        if (!Mod.Installed) return new[] { "HACKS: Nivalis Hacks is not installed" };
        var lines = new List<string> { "HACKS" };
        foreach (var row in (string[])Mod.Call("Shop", "Info"))
        {
            var p = row.Split('|');
            lines.Add($"{p[0],-6} {p[1],-22} {"$" + int.Parse(p[2]).ToString("N0"),7}  {(p[3] == "1" ? "OWNED" : "-"),-5}  {p[4]}");
        }
        if (Mod.Call("AccessKey", "Due") is int due && due > 0)
            lines.Add($"{"key",-6} {"NEW ACCESS KEY",-22} {"$" + due.ToString("N0"),7}  {"-",-5}  Your key is burned");
        var wash = (string[])Mod.Call("Wash", "Info");
        var s = wash[0].Split('|');
        string cut = double.TryParse(s[4], NumberStyles.Float, CultureInfo.CurrentCulture, out var c) ? $"{c * 100:0}%" : s[4];
        lines.Add($"STASH ${Dollars(s[0])} DIRTY  ·  WASHED TODAY ${Dollars(s[1])} -> ${Dollars(s[2])} CLEAN  ·  CLEANERS KEEP {cut}");
        lines.AddRange(wash.Skip(1));
        return lines.ToArray();
    }

    public static string Buy(string id)
    {
        if (!Mod.Installed) return "NO|Nivalis Hacks is not installed";
        return (string)(id == "key" ? Mod.Call("AccessKey", "Buy") : Mod.Call("Shop", "Buy", id));
    }

    private static string Dollars(string cents) => $"{int.Parse(cents) / 100:N0}";
}

public static class VenApp
{
    public static string[] List()
    {
        var lines = new List<string>();
        var vm = SingletonLocator.Get<VenueManager>();
        var all = vm?._venues;
        for (var i = 0; all != null && i < all.Length; i++)
        {
            var v = all[i];
            if (v == null || !v.PlayerOwned) continue;
            string key = v.name;
            bool open = vm.GetRuntimeData(v)?.IsOpen?.Value == true;
            var status = Mod.Call("Investigation", "StatusFor", key) as string;
            bool raided = status != null && status.StartsWith("UNDER INVESTIGATION");
            var wash = Mod.Call("Wash", "VenueLine", key, raided) as string;
            lines.Add($"{v.GetName()} [{key}]: {(open ? "OPEN" : "CLOSED")}"
                + (status != null ? "  ·  " + Phone.Plain(status) : "") + (wash != null ? "  ·  " + wash : ""));
        }
        if (lines.Count == 0) lines.Add("VEN: you own no venues");
        return lines.ToArray();
    }
}
