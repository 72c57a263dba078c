/*
 * Shows a blocking picker that makes the player choose one venue from a list and hands the choice
 * back through a callback. Open builds the panel, registers each row as a UiKit button that calls
 * Choose with its index, and blocks the game through Bridge. The caller must run Tick every frame
 * while the picker is open. Tick drives UiKit.Pointer for mouse and pad and also reads the number
 * keys. Choose closes the picker before firing the callback, and Close tears down the panel, its
 * buttons and all stored state, so _holder being non-null is the only open flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine.InputSystem;

namespace XenoBreach
{
    /// <summary>
    /// The case file. After a bust the player picks one of their venues to take the raid. It blocks the
    /// game until a pick is made: click a row, press its number, or use the pad.
    /// </summary>
    internal static class VenuePicker
    {
        /// <summary>
        /// _holder stretches over the whole parent and marks the picker as open; _root is the sized
        /// panel inside it.
        /// </summary>
        static RectTransform _holder, _root;
        private static Action<string, string> _done;                       // key + name of the venue you charge
        static List<(string Key, string Name)> _opts;
        /// <summary>
        /// Choose compares against this to ignore presses in the first 0.4 seconds.
        /// </summary>
        static float _openedAt;

        public static bool IsOpen => _holder != null;

        public static void Open(List<(string Key, string Name)> options, string why, Action<string, string> done)
        {
            // Refuse to stack a second file on top of a live one.
            if (_holder != null || Scan.Root == null || options.Count == 0) return;
            _opts = options; _done = done; _openedAt = Time.unscaledTime;

            // Height is 230 plus 62 per row. Three options give 416: rows sit at y 150, 212 and
            // 274, and the footer hint sits at 416 - 34 = 382.
            float H = 230 + options.Count * 62;
            _holder = UiKit.Rect("XB_PickHolder", Scan.Root);
            UiKit.Stretch(_holder, 0, 0, 0, 0);
            _root = Effects.Panel(_holder, "XB_Picker", 560, H);

            var hot = Effects.Bad;
            var head = UiKit.Img(_root, "Head", new Color(hot.r, hot.g, hot.b, 0.14f));
            UiKit.PlaceTL(head.rectTransform, 0, 0, 560, 54);

            var h1 = UiKit.Text(_root, "BUSTED", 30, hot, TextAlignmentOptions.MidlineLeft);
            UiKit.PlaceTL(h1.rectTransform, 26, 0, 300, 54);
            h1.characterSpacing = 10;
            var file = UiKit.Text(_root, "NIVALIS PD  //  CASE FILE", 12, new Color(hot.r, hot.g, hot.b, 0.7f), TextAlignmentOptions.MidlineRight);
            UiKit.PlaceTL(file.rectTransform, 260, 0, 274, 54);

            // Auto-sized so a long reason still fits on its one line.
            var s1 = UiKit.Text(_root, (why ?? "You got caught hacking.").ToUpperInvariant(), 14, Effects.GreenColor, TextAlignmentOptions.TopLeft);
            UiKit.PlaceTL(s1.rectTransform, 26, 70, 508, 22);
            s1.enableAutoSizing = true; s1.fontSizeMax = 14f; s1.fontSizeMin = 9f; s1.enableWordWrapping = false;
            var s2 = UiKit.Text(_root, "PICK ONE VENUE TO TAKE THE HIT. IT GETS RAIDED " +
                "FROM WHEN YOU WAKE UP\nUNTIL YOU GO TO SLEEP: CLOSED, TAPED OFF, ZERO REVENUE.", 12, Effects.GMid, TextAlignmentOptions.TopLeft);
            UiKit.PlaceTL(s2.rectTransform, 26, 98, 508, 40);
            s2.enableWordWrapping = true;

            // Each rim is one unit larger than its row on every side and is drawn first, so it
            // shows as a border round the row.
            for (int i = 0; i < options.Count; i++)
            {
                string name = options[i].Name;
                float y = 150 + i * 62;

                var rim = UiKit.Img(_root, "Rim", new Color(Effects.GreenColor.r, Effects.GreenColor.g, Effects.GreenColor.b, 0.45f));
                UiKit.PlaceTL(rim.rectTransform, 25, y - 1, 510, 52);
                var row = UiKit.Img(_root, "Opt", new Color(0.02f, 0.08f, 0.04f, 1f));
                UiKit.PlaceTL(row.rectTransform, 26, y, 508, 50);

                var n = UiKit.Text(row.transform, $"{i + 1}", 22, Effects.GreenColor, TextAlignmentOptions.Center);
                UiKit.PlaceTL(n.rectTransform, 0, 0, 50, 50);
                var nm = UiKit.Text(row.transform, name.ToUpperInvariant(), 18, Effects.GreenColor, TextAlignmentOptions.MidlineLeft);
                UiKit.PlaceTL(nm.rectTransform, 56, 0, 440, 50);
                nm.characterSpacing = 2f;

                // Copy the index so each lambda captures its own row and not the shared loop
                // variable.
                int idx = i;
                UiKit.Button(row, () => Choose(idx));
            }

            // The hint is picked once at open from Pad.Using and is not updated if the player
            // switches input.
            var h2 = UiKit.Text(_root, Pad.Using ? "D-PAD TO PICK  ·  A TO CONFIRM" : "CLICK A VENUE OR PRESS ITS NUMBER",
                11, Effects.GDim, TextAlignmentOptions.Center);
            UiKit.PlaceTL(h2.rectTransform, 0, H - 34, 560, 18);

            Effects.Crt(_root);
            // Close pairs this call with Bridge.Unblock.
            Bridge.Block(true, true);
            Synth.Play(Synth.Alarm, 0.5f);
        }

        private static void Choose(int i)
        {
            // Ignore presses in the first moment after opening, so the press that opened it cannot pick.
            if (_opts == null || i < 0 || i >= _opts.Count || Time.unscaledTime - _openedAt < 0.4f) return;
            // Close() wipes the callback, so take the one we are going to fire first.
            var (key, name) = _opts[i];
            var cb = _done;
            Close();
            Synth.Play(Synth.Denied, 0.6f);
            try { cb?.Invoke(key, name); } catch (Exception e) { Plugin.L.LogWarning("Picker: " + e.Message); }
        }

        public static void Tick()
        {
            if (_holder == null) return;
            // The cursor is forced free on every frame while the picker is open, so nothing else
            // can re-lock it in the meantime.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Effects.CrtTick(_root);
            UiKit.Pointer();
            // Pointer may have fired a row's click, and Choose then calls Close, which nulls
            // _holder and _opts.
            if (_holder == null || _opts == null) return;           // that click was the answer

            var kb = Keyboard.current;
            // Only the first nine options get a number key, on either the top row or the numpad.
            if (kb != null)
                for (int i = 0; i < Math.Min(9, _opts.Count); i++)
                    if (kb[Key.Digit1 + i].wasPressedThisFrame || kb[Key.Numpad1 + i].wasPressedThisFrame)
                    { Choose(i); return; }
        }

        public static void Close()
        {
            if (_holder == null) return;
            // Buttons are dropped before the holder is destroyed, so UiKit holds no clicks for
            // dead rows.
            UiKit.ForgetButtons(_holder);
            try { UnityEngine.Object.Destroy(_holder.gameObject); } catch { }
            _holder = null; _root = null; _opts = null; _done = null;
            Bridge.Unblock();
            // The cursor is re-locked and hidden, and then the game's UIManager is asked to
            // reapply its own cursor state.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            try { SingletonLocator.Get<UIManager>()?.UpdateCursorState(); } catch { }
        }
    }
}
