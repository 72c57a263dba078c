/*
 * Gates each hack kind behind a one-time practice run and records the kinds already passed in a
 * text file under the BepInEx config folder, one kind per line. Queue marks a kind as waiting.
 * Frame, called every frame, starts that run once the phone has been put away and no screen is
 * busy. Start builds a throwaway target with the id "practice" and opens the matching minigame.
 * The minigame reports back through Won, which records and saves the pass, or Lost, which
 * schedules a retry three seconds later that Esc or the gamepad east button cancels; Banner keeps
 * a hint line on top of the scan UI while a run is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace XenoBreach
{
    internal static class Practice
    {
        /// <summary>
        /// These strings are the keys written to the pass file and the values held in _queued,
        /// _retry and _active, so renaming one orphans passes already saved.
        /// </summary>
        public const string KindCamera = "cam", KindVend = "vend", KindPeople = "ppl";
        /// <summary>
        /// Kinds passed so far, filled from the file on first use, so read it through Passed or
        /// after Load.
        /// </summary>
        private static readonly HashSet<string> _passed = new HashSet<string>();
        private static bool _loaded;
        private static string FilePath => Path.Combine(Paths.ConfigPath, "com.zenrobex.xenobreach.practice.txt");

        private static void Load()
        {
            if (_loaded) return;
            // The flag is set before reading, so a read that throws is logged once and never
            // retried; passes then start empty, and the next SaveFile overwrites the file with
            // only those.
            _loaded = true;
            try
            {
                // Lines are trimmed and blank ones skipped, and the set drops duplicates, so a
                // hand-edited file with stray spaces still matches the kind constants.
                if (File.Exists(FilePath))
                    foreach (var k in File.ReadAllLines(FilePath))
                        if (!string.IsNullOrWhiteSpace(k)) _passed.Add(k.Trim());
            }
            catch (Exception e) { Plugin.L.LogWarning("Practice load: " + e.Message); }
        }

        private static void SaveFile()
        {
            // Rewrites the whole file each time; line order follows set enumeration and carries no
            // meaning.
            try { File.WriteAllLines(FilePath, _passed.ToArray()); }
            catch (Exception e) { Plugin.L.LogWarning("Practice save: " + e.Message); }
        }

        /// <summary>
        /// _queued waits for the player to settle, _retry waits for _retryAt after a loss, and
        /// _active names the run in progress; Running reports only _active.
        /// </summary>
        private static string _queued;
        private static string _retry;
        private static string _active;
        private static float _retryAt;
        /// <summary>
        /// Starts far in the past so the 0.6 second settle check in Frame passes before the phone
        /// has ever been opened.
        /// </summary>
        private static float _phoneClosedAt = -99f;
        /// <summary>
        /// Negative means not yet stamped; Frame stamps it on its first call after startup or
        /// Reset, and the intro waits 12 seconds from there.
        /// </summary>
        private static float _readyAt = -1f;
        private static RectTransform _banner;
        private static TextMeshProUGUI _bannerText;
        private static Image _bannerEdge;

        /// <summary>
        /// IsPerson is tested before IsLoot, so a target that is both counts as people; null and
        /// anything that is neither falls back to camera.
        /// </summary>
        public static string KindOf(Target t) => t == null ? KindCamera : t.IsPerson ? KindPeople : t.IsLoot ? KindVend : KindCamera;
        public static bool Passed(string kind) { Load(); return _passed.Contains(kind); }

        public static bool Needs(Target t) => !Passed(KindOf(t));
        public static bool IsPracticeTarget(Target t) => t != null && t.Id == "practice";
        public static bool Running => _active != null;

        private static string Title(string k) =>
            k == KindCamera ? "PLANT A VIRUS" : k == KindVend ? "REWIRE" : "SKIM";

        private static string Hint(string k) =>
            k == KindCamera ? "STEER WITH WASD / ARROWS / STICK  ·  CLOSE LOOPS TO CORRUPT  ·  KEEP THE ANTIVIRUS OFF YOUR TRAIL"
           : k == KindVend ? "CLICK A TILE TO ROTATE IT  ·  RUN POWER FROM PWR TO PAY"
           : "PRESS THE DIRECTION OF AN ARROW TO POP IT  ·  POP THEM ALL  ·  NO EXTRA PRESSES";

        public static void Queue(string kind)
        {
            // A kind already passed never queues, so a real hack goes straight through; a later
            // call replaces an earlier queued kind.
            if (Passed(kind)) return;
            _queued = kind;
            Bridge.Notify("BRCH", "PRACTICE FIRST",
                Title(kind) + " unlocked. Put your phone away for a free practice run. Pass it once to hack for real.",
                Loot.Green);
        }

        public static void Start(string kind)
        {
            // Returning here leaves the queued and retry kinds in place, so Frame tries again on a
            // later frame.
            if (Scan.Busy || Scan.Root == null) return;
            // Clearing both pending kinds means one Start consumes whichever of them triggered it.
            _queued = null; _retry = null; _active = kind;
            var t = new Target
            {
                Id = "practice",
                Label = "TRAINING NODE",
                Who = "TRAINING DUMMY",
                Group = "SIMULATION",
                Age = 0,
                Kind = kind == KindPeople ? Kind.Person : kind == KindVend ? Kind.VendingMachine : Kind.Camera,
            };
            Plugin.L.LogInfo("[practice] " + kind + " practice started");
            try
            {
                if (kind == KindPeople) ComboScreen.Open(t);
                else if (kind == KindVend) WireScreen.Open(t);
                else InfectScreen.Open(t);
            }
            catch (Exception e) { Plugin.L.LogWarning("Practice start: " + e.Message); }
            // If the screen did not open or threw, Scan stays idle, so _active is cleared and the
            // banner shows nothing; the queued kind cleared above is not restored.
            if (!Scan.Busy) _active = null;
        }

        public static void Won(Target t)
        {
            // Falls back to the target's kind when no run is marked active, for example after
            // Reset; Load runs first so the saved set is not built on top of an unread file.
            string kind = _active ?? KindOf(t);
            _active = null;
            Load();
            _passed.Add(kind);
            SaveFile();
            Plugin.L.LogInfo("[practice] " + kind + " passed");
            Synth.Play(Synth.Granted, 0.7f);
            Scan.Toast("<color=#59FF80>PRACTICE PASSED</color>  ·  " + Title(kind) + " IS LIVE"
                + "  ·  THE REAL ONES PAY AND CAN GET YOU CAUGHT", 6f);
            Bridge.Notify("BRCH", "PRACTICE PASSED",
                Title(kind) + " is live. Real hacks pay out, but failing one burns your key and gets a venue raided.",
                Loot.Green);
        }

        // Nothing was touched, so nothing is lost. Run it again until it sticks.
        public static void Lost(Target t)
        {
            string kind = _active ?? KindOf(t);
            _active = null;
            // Frame starts this once _retryAt has passed and no screen is busy: a loss at 40.0
            // seconds of unscaled time retries at 43.0.
            _retry = kind;
            // Gives him a beat to read what went wrong before it runs again.
            _retryAt = Time.unscaledTime + 3f;
            Synth.Play(Synth.Denied, 0.5f);
            Scan.Toast("<color=#FF4740>PRACTICE FAILED</color>  ·  NO HARM DONE  ·  RETRYING..."
                + "  ·  <color=#ffffff>[ESC]</color> TO TRY LATER", 3f);
        }

        public static void Reset()
        {
            // The queued kind and the passed set survive, so a practice still pending before a
            // scene loss starts again on the new scene.
            _active = null; _retry = null; _readyAt = -1f;
            if (_banner != null) _banner.gameObject.SetActive(false);
        }

        public static void Frame()
        {
            if (_readyAt < 0) _readyAt = Time.unscaledTime;
            bool phone = Bridge.PhoneOpen;
            // Refreshed on every frame the phone is open, so the settle check measures from the
            // moment it closed.
            if (phone) _phoneClosedAt = Time.unscaledTime;
            // Put the phone away for a beat before a practice run.
            bool settled = !Scan.Busy && !phone && !Bridge.GameUiOpen && Time.unscaledTime - _phoneClosedAt > 0.6f;
            // IntroSent is set before Intro runs, so the welcome goes out at most once even if
            // sending throws.
            if (!Plugin.IntroSent.Value && Time.unscaledTime - _readyAt > 12f && !Scan.Busy)
            {
                Plugin.IntroSent.Value = true;
                Intro();
            }

            // Esc or controller B skips the pending retry.
            if (_retry != null)
            {
                var kb = Keyboard.current;
                if ((kb != null && kb[Key.Escape].wasPressedThisFrame)
                    || (Pad.Gamepad != null && Pad.Gamepad.buttonEast.wasPressedThisFrame))
                {
                    _retry = null;
                    Scan.Toast("PRACTICE SKIPPED  ·  YOU'LL PRACTICE AGAIN NEXT TIME YOU TRY THIS HACK", 4f);
                }
                else if (Time.unscaledTime >= _retryAt && !Scan.Busy) Start(_retry);
            }
            else if (_queued != null && settled) Start(_queued);

            // Runs every frame so the banner hides as soon as the run ends.
            Banner();
        }

        // A line at the top of the screen, shown only while a practice minigame is running.
        private static void Banner()
        {
            // Hidden whenever no practice is marked active or no minigame is up, so a real hack
            // never shows it.
            if (_active == null || !Scan.Busy)
            {
                if (_banner != null && _banner.gameObject.activeSelf) _banner.gameObject.SetActive(false);
                return;
            }
            // Built once under Scan.Root and reused; anchored top centre at 1100 by 62, hanging 24
            // units below the top edge.
            if (_banner == null)
            {
                _banner = UiKit.Img(Scan.Root, "XB_PracticeBanner", new Color(0.005f, 0.03f, 0.015f, 0.92f)).rectTransform;
                _banner.anchorMin = _banner.anchorMax = new Vector2(0.5f, 1f);
                _banner.pivot = new Vector2(0.5f, 1f);
                _banner.sizeDelta = new Vector2(1100, 62);
                _banner.anchoredPosition = new Vector2(0, -24);

                // A 3 unit strip pinned to the banner's bottom edge and stretched across its full
                // width, its colour cycled every frame.
                _bannerEdge = UiKit.Img(_banner, "Edge", Effects.GreenColor);
                var eg = _bannerEdge.rectTransform;
                eg.anchorMin = new Vector2(0, 0); eg.anchorMax = new Vector2(1, 0);
                eg.pivot = new Vector2(0.5f, 0);
                eg.sizeDelta = new Vector2(0, 3);

                _bannerText = UiKit.Text(_banner, "", 17, Effects.GreenColor, TextAlignmentOptions.Center);
                UiKit.Stretch(_bannerText.rectTransform, 12, 4, 12, 6);
                _bannerText.characterSpacing = 2f;
            }
            if (!_banner.gameObject.activeSelf) _banner.gameObject.SetActive(true);
            // Moved to the end of its siblings every frame so it draws over minigame panels
            // created after it.
            _banner.SetAsLastSibling();
            _bannerEdge.color = Effects.OlyCycle(Time.unscaledTime * 1.5f);
            _bannerText.text = "<b><size=120%>PRACTICE RUN  ·  " + Title(_active) + "</size></b>"
                + "  ·  NO RISK, NO PAYOUT\n"
                + "<color=#9fdcb0>" + Hint(_active) + "</color>";
        }

        // Welcome messages as a text thread; a single notification if no thread is available.
        private static void Intro()
        {
            string[] say = {
                "Hey, it's Zenrobex. Thanks for installing Nivalis Hacks! Here's the quick rundown.",
                "SCAN: hold right mouse (LT on a controller). Everything you can hack lights up with a glowing outline. Aim at it and left click (RT) to hack.",
                "PLANT A VIRUS (cameras and drones, during curfew): steer your worm out of the infected edge and close loops to corrupt the camera's memory. If an antivirus sweeper touches your open trail, you're traced.",
                "REWIRE (vending machines, unlock in the HACKS app): click tiles to rotate the wires until power runs from PWR to PAY before the trace runs out.",
                "SKIM (people, unlock in the HACKS app): arrows bounce around the screen. Press the direction of an arrow to pop it and pop them all before time's up. Pressing a direction with no arrow left gets you caught.",
                "GETTING CAUGHT: your access key burns, part of your dirty money is seized and one of your venues gets raided for a day. Every hack starts with a free practice run so you can learn it first.",
                "DIRTY MONEY: whatever you steal is dirty. Your open venues wash it into clean cash over time. Spend it on upgrades in the HACKS app.",
                "That's it. Thanks again for playing, it means a lot. Have fun out there. - Zenrobex",
            };
            // A false return from Bridge.Text falls back to one short notification; the log line
            // is written either way.
            if (!Bridge.Text("ZENROBEX", say))
                Bridge.Notify("BRCH", "NIVALIS HACKS", "Hold right mouse (or LT) to scan, left click (or RT) to hack. Every hack starts with a free practice run.", Loot.Green);
            Plugin.L.LogInfo("[practice] welcome text sent");
        }
    }
}
