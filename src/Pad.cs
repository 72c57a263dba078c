using UnityEngine;
using UnityEngine.InputSystem;

namespace XenoBreach
{
    /// <summary>
    /// One place that knows about the gamepad, so the rest of the code asks "was that pressed" instead of
    /// repeating IsPressed checks. Gamepad.current is the device that most recently produced input, which is
    /// exactly the behaviour we want: plug it in or put it down and everything else follows on its own.
    /// </summary>
    internal static class Pad
    {
        public static Gamepad Gamepad => Gamepad.current;

        /// <summary>
        /// Starting far in the past means Using is false until the pad is actually touched.
        /// </summary>
        private static float _usedAt = -999f;
        public static bool Using
        {
            get
            {
                var g = Gamepad;
                // Only fresh input this frame counts, so a resting stick or trigger is not
                // mistaken for use.
                if (g != null && g.wasUpdatedThisFrame)
                {
                    if (g.leftStick.ReadValue().sqrMagnitude > 0.1f || g.rightStick.ReadValue().sqrMagnitude > 0.1f
                        || g.leftTrigger.ReadValue() > 0.3f || g.rightTrigger.ReadValue() > 0.3f
                        || g.buttonSouth.isPressed || g.dpad.ReadValue().sqrMagnitude > 0.1f) _usedAt = Time.unscaledTime;
                }
                var mouse = Mouse.current;
                if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                    || mouse.delta.ReadValue().sqrMagnitude > 25f)) _usedAt = -999f;

                // The getter updates state only when something reads it. A pad press on a frame
                // where nothing reads Using goes unnoticed.
                return Time.unscaledTime - _usedAt < 120f;
            }
        }

        // Read ONCE per frame and handed out as a bool, so twice in one frame can never disagree about
        // whether the press happened.
        private static bool _a;
        private static int _frame = -1;

        /// South face button: confirm in every list and picker.
        public static bool ActionPressed
        {
            get
            {
                // Cached by frame count.
                if (_frame != Time.frameCount) { _frame = Time.frameCount; _a = Gamepad != null && Gamepad.buttonSouth.wasPressedThisFrame; }
                return _a;
            }
        }

        /// Left trigger is SCAN, read as held.
        public static bool ScanHeld => Gamepad != null && Gamepad.leftTrigger.ReadValue() > 0.4f;

        /// Right trigger is HACK, read on the frame it is pressed.
        public static bool HackPressed => Gamepad != null && Gamepad.rightTrigger.wasPressedThisFrame;

        /// Prompt strings, so the reticle can say what the key IS rather than always saying the keyboard's
        /// name for it.
        public static string Hack => Using ? "[RT]" : "[LMB]";
        public static string ScanBtn => Using ? "[LT]" : "[RMB]";

        /// Face buttons by their physical position rather than by the letter printed on them, because the
        /// glyphs differ between an Xbox and a PlayStation pad and the position is what the player's thumb
        /// already knows: 0 = North, 1 = West, 2 = South, 3 = East, or -1 for none this frame.
        public static int Face()
        {
            var g = Gamepad;
            if (g == null) return -1;
            // Only one button is reported per frame, checked in the order North, West, South,
            // East.
            if (g.buttonNorth.wasPressedThisFrame) return 0;
            if (g.buttonWest.wasPressedThisFrame) return 1;
            if (g.buttonSouth.wasPressedThisFrame) return 2;
            if (g.buttonEast.wasPressedThisFrame) return 3;
            return -1;
        }

        private static bool _stickWas;

        /// Moves through a list with the d-pad (and the stick once it has crossed a notch, so one push is one move).
        /// 0 = up, 1 = left, 2 = down, 3 = right, or -1 for no movement this frame.
        public static int Dir()
        {
            var g = Gamepad;
            if (g == null) return -1;
            if (g.dpad.up.wasPressedThisFrame) return 0;
            if (g.dpad.left.wasPressedThisFrame) return 1;
            if (g.dpad.down.wasPressedThisFrame) return 2;
            if (g.dpad.right.wasPressedThisFrame) return 3;

            var s = g.leftStick.ReadValue();
            // Hysteresis. The stick must pass about 0.71 to fire and fall below about 0.39 to
            // re-arm, so holding it halfway gives one move.
            if (s.sqrMagnitude > 0.5f && !_stickWas)
            {
                _stickWas = true;
                if (Mathf.Abs(s.x) > Mathf.Abs(s.y)) return s.x < 0 ? 1 : 3;
                return s.y > 0 ? 0 : 2;
            }
            if (s.sqrMagnitude < 0.15f) _stickWas = false;
            return -1;
        }
    }
}
