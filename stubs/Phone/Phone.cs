// Stands in for the phone mod: its plug-in, open state, HUD banner, texts and notifications.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace NivalisPhone;

[BepInPlugin("com.zenrobex.nivalisphone", "Nivalis Phone", "1.0.0")]
public class PhonePlugin : BasePlugin
{
    public override void Load()
    {
        Phone.Clear();
        Log.LogInfo("Nivalis Phone 1.0.0 loaded");
    }
}

public static class PhoneUI
{
    public static bool IsOpen;
}

public static class PhoneApi
{
    public static string VenueBanner;

    public static void Text(string from, string[] lines) => Phone.Receive($"TEXT {from}: {string.Join(" / ", lines)}");
}

public static class Notify
{
    public static void Push(string app, string title, string body, Color colour) =>
        Phone.Receive($"{app} · {title} ({Hex(colour)}): {body}");

    private static string Hex(Color c) => $"#{To255(c.r):X2}{To255(c.g):X2}{To255(c.b):X2}";
    private static int To255(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
}

public static class Phone
{
    private static readonly List<string> _received = new();
    private static string _shownBanner;

    internal static void Clear()
    {
        _received.Clear();
        _shownBanner = PhoneApi.VenueBanner = null;
        PhoneUI.IsOpen = false;
    }

    internal static void Receive(string line)
    {
        line = Plain(line);
        _received.Add(line);
        Console.Out.WriteLine("[phone] " + line);
    }

    public static IEnumerable<string> Lines()
    {
        foreach (var l in _received) yield return l;
        if (PhoneApi.VenueBanner != null) yield return "BANNER " + Plain(PhoneApi.VenueBanner);
    }

    public static void Poll()
    {
        if (PhoneApi.VenueBanner == _shownBanner) return;
        _shownBanner = PhoneApi.VenueBanner;
        Console.Out.WriteLine("[phone] " + (_shownBanner == null ? "banner cleared" : "BANNER " + Plain(_shownBanner)));
    }

    /// <summary>Rich-text tags dropped and line breaks folded, for one console line.</summary>
    internal static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\n", "  ·  ");
}
