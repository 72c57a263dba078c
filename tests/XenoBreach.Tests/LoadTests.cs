/*
 * Checks startup and loading: the phone loads before the plug-in, the config file is written with
 * its defaults, an old state file is retired, and the game's cursor stays locked while a minigame
 * is open. Also checks that old raid lines are folded into Investigation.LegacyOrig and removed,
 * and that every Synth clip is audible and plays. The folding test swaps the static game root for
 * a temporary folder and puts it back in a finally block.
 */
using System.Text.RegularExpressions;

namespace XenoBreach.Tests;

public class LoadTests
{
    [Fact]
    public void HostLoadsThePhoneThenThePlugInWithItsConfigPatchesAndOldState()
    {
        // Starts with an old raids file in place, which loading must retire.
        using var g = new Play(null, ("com.zenrobex.xenobreach.raids.txt", "R|bar|777\n"));
        var log = g.All;
        var phone = log.IndexOf("Nivalis Phone 1.0.0 loaded", StringComparison.Ordinal);
        var plugin = log.IndexOf("Nivalis Hacks 1.0.0 loaded", StringComparison.Ordinal);
        // Both log lines must exist, and the plug-in's must come after the phone's.
        Assert.True(phone >= 0 && plugin > phone, log);

        // Every entry with its default; the scan tip has already turned itself off for the next run.
        string section = "";
        // A header line sets the running section as a side effect and is then dropped because it
        // has no '='; each entry becomes "Section.Key=Value", and the list is sorted ordinally.
        var cfg = File.ReadAllLines(Path.Combine(g.Config, "com.zenrobex.xenobreach.cfg"))
            .Select(l => Regex.Match(l, @"^\[(.+)\]$|^(\w+) = (.*)$")).Where(m => m.Success)
            .Select(m => m.Groups[1].Success ? (section = m.Groups[1].Value) : $"{section}.{m.Groups[2].Value}={m.Groups[3].Value}")
            .Where(e => e.Contains('=')).Order(StringComparer.Ordinal);
        // Ordinal order puts "Breach" before "Debug" and "People Hack" before "Scanner".
        Assert.Equal(new[]
        {
            "Breach.AwarenessCut=0.2", "Breach.NewKeyCost=150", "Breach.WashCentsPerSecond=25",
            "Debug.DollarUpgrades=false", "Debug.UnlockAllUpgrades=false",
            "Investigation.FreezeRevenue=true", "Investigation.SirenVolume=0.6", "Investigation.Sirens=true",
            "Loot.Range=6", "People Hack.DailyCap=600", "People Hack.TimeLimit=3.5",
            "Scanner.HackRange=28", "Scanner.ScanRange=45", "Tips.ShowScanTip=false", "Tips.WelcomeTextSent=false",
        }, cfg);

        Assert.Contains("[saves] retired old state file com.zenrobex.xenobreach.raids.txt", log);
        Assert.False(File.Exists(Path.Combine(g.Config, "com.zenrobex.xenobreach.raids.txt")));

        // The game's cursor update frees the cursor for its own menu, but stands down while a minigame is open.
        Assert.Contains("cursor: free", g.Do("menu on", "screen", "menu off"));
        Assert.Contains("[practice] ppl practice started", g.Do("buy ppl", "wait 1"));
        // Once the practice minigame is open, the menu no longer frees the cursor.
        Assert.Contains("cursor: locked", g.Do("menu on", "screen"));
    }

    [Fact]
    public void OldStateFilesFoldTheirRaidLinesIntoTheOriginalsAndOnlyThoseFilesGo()
    {
        // The old root is kept for the finally block, and each run gets its own temporary folder
        // from a short GUID.
        var was = BepInEx.Paths.GameRootPath;
        BepInEx.Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "xb-" + Guid.NewGuid().ToString("N")[..8]);
        var dir = BepInEx.Paths.ConfigPath;
        try
        {
            Directory.CreateDirectory(dir);
            void Put(string name, string text) => File.WriteAllText(Path.Combine(dir, $"com.zenrobex.xenobreach.{name}.txt"), text);
            // Only R lines with a number count, and a later line wins, so bar ends at 777 while
            // "x", the missing value and the Q line are ignored.
            Put("raids", "R|bar|700\nR|club|x\nQ|diner|5\nR|club\nR|bar|777\n");
            Put("loot.saves.1", "R|club|88\n");
            Put("old.saves.2", "R|diner|9\n");
            Put("saves", "R|diner|1\n");
            Put("forced", "bar\n");
            // Makes sure a log source exists before the import runs.
            Plugin.L ??= new BepInEx.Logging.ManualLogSource("test");
            // LegacyOrig is static, so it is cleared before and after to keep other tests' entries
            // out.
            Investigation.LegacyOrig.Clear();
            Saves.ImportLegacy();
            Assert.Equal("bar=777 club=88", string.Join(" ", Investigation.LegacyOrig.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}")));
            // The slice drops the 24-character shared name prefix and ".txt"; only the raids file
            // and loot.saves.1 are gone, and the others stay.
            Assert.Equal(new[] { "forced", "old.saves.2", "saves" },
                Directory.GetFiles(dir).Select(f => Path.GetFileName(f)[24..^4]).Order(StringComparer.Ordinal));
        }
        finally
        {
            // The cleanup runs even when an assertion fails, so the static root never stays
            // pointed at a deleted folder.
            Investigation.LegacyOrig.Clear();
            Directory.Delete(BepInEx.Paths.GameRootPath, true);
            BepInEx.Paths.GameRootPath = was;
        }
    }

    [Fact]
    public void SynthBuildsEveryClipAudibleAtItsLengthAndPlaysThem()
    {
        Synth.Init(new UnityEngine.GameObject("runner"));
        // Collects every public static AudioClip field by reflection, plus the Piano and Corrupt
        // sets; adding a clip field changes the expected count.
        var clips = typeof(Synth).GetFields().Where(f => f.FieldType == typeof(UnityEngine.AudioClip))
            .Select(f => (UnityEngine.AudioClip)f.GetValue(null)).Concat(Synth.Piano).Concat(Synth.Corrupt).ToList();
        Assert.Equal(13 + 12 + 4, clips.Count);
        foreach (var c in clips)
        {
            var data = new float[c.samples];
            c.GetData(data, 0);
            Assert.InRange(c.length, 0.02f, 2.5f);
            // A clip whose peak sample magnitude is 0.1 or less counts as silent.
            Assert.True(data.Max(Math.Abs) > 0.1f, c.name + " is silent");
        }
        Assert.True(Synth.Key.length < 0.1f && Synth.Granted.length < 1f && Synth.PowerDown.length < 1f);
        // AudioSource.Played records the names of the clips played, so it is cleared before the
        // two calls.
        UnityEngine.AudioSource.Played.Clear();
        Synth.Play(Synth.Granted, 0.6f);
        // The siren is placed at the origin as a looping source, audible out to 60 units.
        var siren = Synth.At(Synth.Siren, UnityEngine.Vector3.zero, 0.6f, 60f, true);
        Assert.Equal(new[] { "Granted", "Siren" }, UnityEngine.AudioSource.Played);
        Assert.True(siren.loop && siren.isPlaying && siren.maxDistance == 60f);
    }
}
