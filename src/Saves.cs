/*
 * Keeps a record of mod state for each game save in a text file in the BepInEx config folder,
 * keyed by the save's file name without its extension. A Harmony prefix on
 * SerializationManager.Save calls Investigation.Export and Shop.Export into a new Rec and rewrites
 * the file. A postfix on AutoSave finds the autosave file it just wrote and stores under that
 * name. The Load prefix only records the name in PendingLoad; Arrive later looks that name up,
 * imports the record into Investigation and Shop, and resets People and Loot. The file is read
 * once, on first use of Recs, and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Nivalis;

namespace XenoBreach
{
    // Every save the game writes gets a record of the state XENO keeps outside
    // the save file, and loading puts that record back at the arrival point.
    internal static class Saves
    {
        internal class Rec
        {
            /// <summary>
            /// int.TryParse writes 0 when it fails, so a field that is present but unreadable
            /// becomes 0, while a field the line lacks keeps this -1.
            /// </summary>
            public int Start = -1, End = -1, Reg = -1, Vend = -1, PeopleDay = -1;
            public Dictionary<string, int> Orig = new();
            public string Cases = "", Upgrades = "";
            public int KeyDue, Dirty, PeopleTake;

            /// <summary>
            /// Orig gets a new dictionary, so whoever receives the copy can change it without
            /// touching the cached record.
            /// </summary>
            public Rec Copy() => new()
            {
                Start = Start, End = End, Reg = Reg, Vend = Vend,
                Orig = new(Orig), Cases = Cases, Upgrades = Upgrades,
                KeyDue = KeyDue, Dirty = Dirty,
                PeopleDay = PeopleDay, PeopleTake = PeopleTake
            };
        }
        /// <summary>
        /// Stays null until the first read of Recs fills it.
        /// </summary>
        static Dictionary<string, Rec> _recs;
        static string PathTxt => Path.Combine(BepInEx.Paths.ConfigPath,
            "com.zenrobex.xenobreach.saves.txt");
        static Dictionary<string, Rec> Recs
        {
            get
            {
                if (_recs != null) return _recs;
                _recs = new Dictionary<string, Rec>();
                try
                {
                    if (File.Exists(PathTxt))
                        foreach (var line in File.ReadAllLines(PathTxt))
                        {
                            // A line has up to twelve fields: name, Start, End, Reg, Vend, Orig,
                            // Cases, Upgrades, KeyDue, Dirty, PeopleDay, PeopleTake. For example,
                            // "Slot1|3|7|2|0" gives Start 3, End 7, Reg 2 and Vend 0, and leaves
                            // everything else at its default.
                            var p = line.Split('|');
                            if (p.Length < 5) continue;
                            var r = new Rec();
                            int.TryParse(p[1], out r.Start);
                            int.TryParse(p[2], out r.End);
                            int.TryParse(p[3], out r.Reg);
                            int.TryParse(p[4], out r.Vend);
                            if (p.Length > 5)
                                foreach (var kv in p[5].Split(';'))
                                {
                                    // Orig is written as key=value pairs joined by ';'. A pair
                                    // that does not split into exactly two parts, or whose value
                                    // is not an integer, is dropped.
                                    var q = kv.Split('=');
                                    if (q.Length == 2 && int.TryParse(q[1], out var o))
                                        r.Orig[q[0]] = o;
                                }
                            if (p.Length > 6)  r.Cases = p[6];
                            if (p.Length > 7)  r.Upgrades = p[7];
                            if (p.Length > 8)  int.TryParse(p[8], out r.KeyDue);
                            if (p.Length > 9)  int.TryParse(p[9], out r.Dirty);
                            // The two People fields are read only together, so a line with eleven
                            // fields leaves PeopleDay at -1.
                            if (p.Length > 11) { int.TryParse(p[10], out r.PeopleDay); int.TryParse(p[11], out r.PeopleTake); }
                            // If a name appears twice in the file, the later line wins.
                            _recs[p[0]] = r;
                        }
                }
                catch (Exception ex) { Plugin.L.LogWarning("Save records: " + ex.Message); }
                // If reading fails partway, the records read so far stay cached, and the file is
                // not read again this session.
                return _recs;
            }
        }
        static void Write()
        {
            try
            {
                // Keys have ';', '=' and '|' removed, and Cases and Upgrades have '|' removed, so
                // each line still splits back into the same fields.
                var lines = Recs.Select(kv =>
                    $"{kv.Key}|{kv.Value.Start}|{kv.Value.End}|{kv.Value.Reg}|{kv.Value.Vend}|" +
                    $"{string.Join(";", kv.Value.Orig.Select(o => o.Key.Replace(";", "").Replace("=", "").Replace("|", "") + "=" + o.Value))}|" +
                    $"{kv.Value.Cases.Replace("|", "")}|{kv.Value.Upgrades.Replace("|", "")}|{kv.Value.KeyDue}|{kv.Value.Dirty}|" +
                    $"{kv.Value.PeopleDay}|{kv.Value.PeopleTake}");
                // bounded: records are keyed by file name, so every new save name adds one
                File.WriteAllLines(PathTxt, lines.Reverse().Take(60).Reverse());
            }
            catch (Exception ex) { Plugin.L.LogWarning("Save records write: " + ex.Message); }
        }
        static Rec Capture()
        {
            var r = new Rec();
            Investigation.Export(r);
            Shop.Export(r);
            return r;
        }

        // manual saves come to us by name; the autosave is found by the
        // newest AUTOSAVE file written in the last half minute.
        public static float PendingAt;
        public static string PendingLoad;
        // the save that restored this session (null: a fresh start).
        public static string Current;
        public static void OnSave(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // The extension is stripped so the key matches the one the Load prefix stores in
            // PendingLoad.
            name = Path.GetFileNameWithoutExtension(name);
            // Removed, then copied in order, so a slot saved again moves to the end and the file's
            // trim to 60 lines keeps it.
            Recs.Remove(name);
            _recs = new Dictionary<string, Rec>(Recs) { [name] = Capture() };
            Write();
            Current = name;
            // The log reads the record back through Recs, which now holds the rebuilt dictionary.
            Plugin.L.LogInfo($"[saves] stored state with save '{name}' (cases '{Recs[name].Cases}')");
        }
        public static void OnAutoSave()
        {
            try
            {
                var auto = new DirectoryInfo(UnityEngine.Application.persistentDataPath)
                    .GetFiles("*.sav").Where(x => x.Name.StartsWith("AUTOSAVE", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
                // If the newest autosave is 30 seconds old or more, no record is stored for it.
                if (auto != null && (DateTime.UtcNow - auto.LastWriteTimeUtc).TotalSeconds < 30)
                    OnSave(auto.Name);
            }
            catch (Exception ex) { Plugin.L.LogWarning("Autosave record: " + ex.Message); }
        }
        // put the record from the last write back at the arrival point; a save
        // that never carried one (older saves, and fresh games) clears it.
        public static void Arrive(bool newGame)
        {
            Rec r = null;
            // There are three outcomes: a pending load restores its record, a new game resets to
            // defaults, and anything else returns without importing.
            if (PendingLoad != null)
            {
                Current = PendingLoad;
                Recs.TryGetValue(PendingLoad, out r);
                Plugin.L.LogInfo($"[saves] loaded '{PendingLoad}': {(r == null ? "no XENO record, clean" : "cases '" + r.Cases + "'")}");
                PendingLoad = null;
            }
            else if (newGame)
            {
                // no save restored this session: a fresh one starts clean
                Current = null;
                Plugin.L.LogInfo("[saves] new game: clean");
            }
            else return; // a mid session scene change keeps what is in hand
            // A missing record becomes a fresh Rec, whose -1 numbers and empty strings reset both
            // systems.
            r ??= new Rec();
            // Investigation gets a copy, while Shop gets the record itself.
            Investigation.Import(r.Copy());
            Shop.Import(r);
            People.NewWorld();
            Loot.NewWorld();
        }
        // fold the old state files' records into Investigation.LegacyOrig
        // and retire those files
        public static void ImportLegacy()
        {
            try
            {
                foreach (var f in Directory.GetFiles(BepInEx.Paths.ConfigPath, "com.zenrobex.xenobreach.*.txt"))
                {
                    var name = Path.GetFileName(f);
                    // These are the current files, so they are left alone.
                    if (name == "com.zenrobex.xenobreach.saves.txt" || name == "com.zenrobex.xenobreach.forced.txt" || name == "com.zenrobex.xenobreach.practice.txt") continue;
                    // A name containing ".saves." is kept unless it starts with the loot prefix.
                    if (!name.StartsWith("com.zenrobex.xenobreach.loot.") && name.Contains(".saves.")) continue;
                    try
                    {
                        foreach (var line in File.ReadAllLines(f))
                        {
                            var p = line.Split('|');
                            // Only lines of the form R|key|integer are folded in. Split always
                            // returns at least one part, so checking p[0] first is fine.
                            if (p[0] != "R" || p.Length < 3 || !int.TryParse(p[2], out var v)) continue;
                            Investigation.LegacyOrig[p[1]] = v;
                        }
                    }
                    catch { }
                    // This runs even when reading threw, because the inner catch swallows the
                    // error.
                    File.Delete(f);
                    Plugin.L.LogInfo("[saves] retired old state file " + name);
                }
            }
            catch { }
        }

    }

    /// <summary>
    /// Each patch wraps its call in try/catch, so an error in this mod never reaches the game's own
    /// save or load code.
    /// </summary>
    [HarmonyPatch]
    internal static class SavePatches
    {
        /// <summary>
        /// As a prefix, this captures the state before the game writes the save.
        /// </summary>
        [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Save))]
        [HarmonyPrefix]
        static void OnSave(string saveName)
        {
            try { Saves.OnSave(saveName); } catch { }
        }

        /// <summary>
        /// As a postfix, this runs after the autosave file exists, which is why the 30 second
        /// timestamp check can find it.
        /// </summary>
        [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.AutoSave))]
        [HarmonyPostfix]
        static void OnAuto()
        {
            try { Saves.OnAutoSave(); } catch { }
        }

        [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Load))]
        [HarmonyPrefix]
        static void OnLoad(string saveName)
        {
            try
            {
                // Only the name is noted here; the record is applied when Arrive runs later.
                Saves.PendingLoad = Path.GetFileNameWithoutExtension(saveName);
                Saves.PendingAt = UnityEngine.Time.unscaledTime;
                Plugin.L.LogInfo($"[saves] game loading '{saveName}'");
            }
            catch { }
        }
    }
}
