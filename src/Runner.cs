/*
 * Unity behaviour that drives the mod every frame and tracks whether a game scene is live. Once a
 * second it checks for a local player and a curfew manager. Losing them closes each hack screen
 * and resets every system; gaining them finds the font, decides whether this arrival is a new game
 * and passes that to Saves.Arrive. Per-frame and late work runs only after a ready check has
 * passed, mostly each system in its own try block so one failure does not stop the rest.
 */
using System;
using BepInEx.Logging;
using Nivalis;
using UnityEngine;

namespace XenoBreach
{
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Constructor taking a native pointer, which the interop layer uses to wrap an existing
        /// object of this type.
        /// </summary>
        public Runner(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Unscaled time of the next once-a-second check; zero at start, so the first Update runs
        /// it.
        /// </summary>
        private float _nextSlow;
        /// <summary>
        /// Owner id and last game minute are kept across a scene loss so the next arrival can tell
        /// a new game from a return; -1 means no ready period yet.
        /// </summary>
        private string _lastOwner;
        private bool _wasReady;
        private bool _audio;
        private int _lastMin = -1;

        private static bool Ready()
        {
            // Any exception from the lookup counts as not ready, so a half-torn-down scene cannot
            // throw out of the check.
            try { return SingletonLocator.Get<PlayerManager>()?.LocalPlayer != null && SingletonLocator.Get<CurfewManager>() != null; }
            catch { return false; }
        }

        private void Update()
        {
            try
            {
                if (!_audio) { _audio = true; Synth.Init(gameObject); }
                if (Time.unscaledTime >= _nextSlow)
                {
                    _nextSlow = Time.unscaledTime + 1f;
                    bool ready = Ready();
                    // Runs once on each ready-to-unready edge: open screens are closed first, then
                    // each system is reset.
                    if (_wasReady && !ready)
                    {
                        WireScreen.Close();
                        InfectScreen.Close();
                        ComboScreen.Close();
                        VenuePicker.Close();
                        Cones.Reset();
                        Security.Reset();
                        Loot.Reset();
                        People.Reset();
                        Scan.Reset();
                        Practice.Reset();
                        Investigation.SceneLost();
                    }
                    if (!_wasReady && ready)
                    {
                        UiKit.FindFont();
                        Bridge.LogBindings();
                        string owner = null;
                        int now = 0;
                        try
                        {
                            owner = SingletonLocator.Get<PlayerManager>()?.LocalPlayer?.OwnerId;
                            // Game time flattened to minutes: day 3 at 22:10 gives 3*1440 + 22*60
                            // + 10 = 5650.
                            now = TimeOfDayManager.GameplayGameDay * 1440 + TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute;
                        }
                        catch { }
                        // After 5650, arriving at day 3 08:00 (4800) counts as new, while 5648
                        // does not; if the clock read throws, now stays 0, so any earlier minute
                        // above 2 makes it new.
                        bool newGame = _lastMin < 0 || owner != _lastOwner || now < _lastMin - 2;
                        try { Saves.Arrive(newGame); } catch (Exception e) { Warn("saves", e); }
                        _lastOwner = owner;

                        // The flag is cleared before the toast, so the tip shows on one arrival
                        // only.
                        if (Plugin.ShowTip.Value)
                        {
                            Plugin.ShowTip.Value = false;
                            Scan.Toast("<color=#59FF80>NIVALIS HACKS</color>  ·  HOLD <color=#ffffff>[RMB] / [LT]</color> TO SCAN  ·  <color=#ffffff>[LMB] / [RT]</color> TO HACK", 9f);
                        }
                    }
                    // Some builds reload the map in place. If PlayerManager never loses its LocalPlayer the
                    // Ready()/!ready branch never fires, so a second look here retries once the new scene is up.
                    if (ready && _wasReady && Saves.PendingLoad != null && Time.unscaledTime - Saves.PendingAt > 6f)
                    {
                        try { Plugin.L.LogInfo("[saves] in-place load detected"); Saves.Arrive(true); }
                        catch (Exception e) { Warn("saves", e); }
                    }
                    if (ready)
                    {
                        // Refreshed every second while ready, so the newGame check compares against
                        // the last minute before the scene was lost.
                        try { _lastMin = TimeOfDayManager.GameplayGameDay * 1440 + TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute; }
                        catch { }
                    }
                    _wasReady = ready;
                    // Investigation.Tick runs every second even when not ready; People and Loot
                    // tick only in a ready scene.
                    Investigation.Tick();
                    if (ready) { try { People.Tick(); } catch (Exception e) { Warn("people", e); } }
                    if (ready) { try { Loot.Tick(); } catch (Exception e) { Warn("loot", e); } }
                }
                // Per-frame work waits for a ready check, so after a scene comes up it can lag by
                // up to a second.
                if (!_wasReady) return;
                Security.Tick();
                Investigation.Frame();
                try { Practice.Frame(); } catch (Exception e) { Warn("practice", e); }
            }
            catch (Exception e) { Warn("update", e); }
        }

        private void LateUpdate()
        {
            if (!_wasReady) return;
            try { Security.LateTick(); } catch (Exception e) { Warn("security", e); }
            // A minigame screen that throws is closed after the warning is logged.
            try { WireScreen.Tick(); } catch (Exception e) { Warn("wiring", e); WireScreen.Close(); }
            try { InfectScreen.Tick(); } catch (Exception e) { Warn("infect", e); InfectScreen.Close(); }
            try { ComboScreen.Tick(); } catch (Exception e) { Warn("combo", e); ComboScreen.Close(); }
            try { People.FxTick(); } catch (Exception e) { Warn("people fx", e); }
            try { Cones.Tick(); } catch (Exception e) { Warn("cones", e); }
            try { VenuePicker.Tick(); } catch (Exception e) { Warn("picker", e); VenuePicker.Close(); }
            try { Scan.Tick(); } catch (Exception e) { Warn("scan", e); }
        }

        private static string _lastWarning;
        private static void Warn(string where, Exception e)
        {
            // The location is joined straight to the message as the key; only an exact repeat of
            // the previous warning is dropped, so two alternating errors both keep logging.
            string msg = $"{where}{e.Message}";
            if (msg == _lastWarning) return;
            _lastWarning = msg;
            Plugin.L.LogWarning($"Nivalis Hacks {where}: {e}");
        }
    }
}
