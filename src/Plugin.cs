/*
 * BepInEx entry point: Load binds every config setting, registers and adds the Runner component,
 * applies the Harmony patches in Patches and SavePatches, and imports legacy saves. The config
 * entries and logger are static fields, so other code can read them only after Load has run.
 * Patches has one prefix that stops the game updating its cursor while the scanner is busy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Nivalis;

namespace XenoBreach;

/// <summary>
/// The hard dependency makes BepInEx load the phone plugin first and skip this one without it.
/// </summary>
[BepInPlugin(Guid, "Nivalis Hacks", Version)]
[BepInDependency("com.zenrobex.nivalisphone", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zenrobex.xenobreach";
    public const string Version = "1.0.0";
    internal static BepInEx.Logging.ManualLogSource L;

    internal static ConfigEntry<float> ScanRange, HackRange, AwarenessCut, LootRange, ComboSeconds, SirenVolume;
    internal static ConfigEntry<bool> DollarUpgrades;
    internal static ConfigEntry<int> KeyCost, WashCentsPerSecond, PeopleDailyCap;
    internal static ConfigEntry<bool> UnlockAll, SeizeRevenue, ExtraSirens, ShowTip, IntroSent;

    public override void Load()
    {
        // Set before anything else so the rest of Load can log.
        L = Log;
        // Each Bind returns the saved value or writes the default under that section and key; some
        // keys differ from their field names, such as LootRange under Loot.Range and SeizeRevenue
        // under FreezeRevenue.
        ScanRange = Config.Bind("Scanner", "ScanRange", 45f, "How far (metres) the scan (hold right mouse) picks up security cameras and drones.");
        HackRange = Config.Bind("Scanner", "HackRange", 28f, "How close (metres) you must be to start a breach.");
        AwarenessCut = Config.Bind("Breach", "AwarenessCut", 0.2f, "How much of the security awareness meter a successful breach wipes (0.2 = 20%).");
        WashCentsPerSecond = Config.Bind("Breach", "WashCentsPerSecond", 25, "Dirty cents each open venue washes every second (the cleaners keep 15%).");
        PeopleDailyCap = Config.Bind("People Hack", "DailyCap", 600, "Most you can skim from people in one day.");
        DollarUpgrades = Config.Bind("Debug", "DollarUpgrades", false, "Testing: every upgrade costs $1.");
        KeyCost = Config.Bind("Breach", "NewKeyCost", 150, "Getting caught burns your access key. A new one costs this much, doubled for every venue already under raid.");
        ComboSeconds = Config.Bind("People Hack", "TimeLimit", 3.5f, "Seconds to punch in the handshake (longer ones on rarer marks get a little extra).");
        LootRange = Config.Bind("Loot", "Range", 6f, "How close (metres) you must be to crack a vending machine.");
        SeizeRevenue = Config.Bind("Investigation", "FreezeRevenue", true, "If a venue still makes money during an investigation, it is frozen (taken back), so you earn nothing.");
        ExtraSirens = Config.Bind("Investigation", "Sirens", true, "Police sirens and lights at your venues during an investigation.");
        SirenVolume = Config.Bind("Investigation", "SirenVolume", 0.6f, "Siren volume (0-1).");
        ShowTip = Config.Bind("Tips", "ShowScanTip", true, "Show the 'hold right mouse to scan' tip next time you load in (turns itself off).");
        IntroSent = Config.Bind("Tips", "WelcomeTextSent", false, "The welcome text from Zenrobex has been sent to your phone (set to false to get it again).");
        UnlockAll = Config.Bind("Debug", "UnlockAllUpgrades", false, "Testing: every hack type and upgrade is unlocked for free.");

        // The type is registered with the IL2CPP runtime first, since AddComponent cannot create
        // an unregistered type.
        ClassInjector.RegisterTypeInIl2Cpp<Runner>();
        AddComponent<Runner>();
        // Only the two listed classes are patched, under the plugin Guid as the Harmony id.
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(SavePatches));
        Saves.ImportLegacy();
        L.LogInfo($"Nivalis Hacks {Version} loaded. Hold right mouse to scan.");
    }
}

internal static class Patches
{
    /// While the scanner is busy this stops the game from updating the cursor state.
    [HarmonyPatch(typeof(UIManager), "UpdateCursorState")]
    [HarmonyPrefix]
    static bool Cursor() => !Scan.Busy;
}
