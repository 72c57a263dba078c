// Stand-in for the Input System: devices whose controls the host sets, latched once per frame by Engine.Step.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The host sets control values with Set, and Engine.Step latches them once per frame, so reads
    /// and wasPressedThisFrame see a single frame's snapshot. This Key enum holds only a subset of
    /// the Input System's keys.
    /// </summary>
    public enum Key
    {
        None, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    }

    public abstract class InputDevice
    {
        private static readonly List<InputDevice> _all = new();
        internal readonly List<InputControl> Controls = new();
        internal bool Updated;
        protected InputDevice() { _all.Add(this); }

        internal T Add<T>(T c) where T : InputControl { Controls.Add(c); return c; }

        internal static void LatchAll()
        {
            foreach (var d in _all)
            {
                d.Updated = false;
                foreach (var c in d.Controls) d.Updated |= c.Latch();
            }
        }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = Add(new KeyControl());
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        private Mouse()
        {
            leftButton = Add(new ButtonControl()); rightButton = Add(new ButtonControl());
            position = Add(new Vector2Control()); delta = Add(new Vector2Control());
        }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; } = new();
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        public DpadControl dpad { get; }
        /// <summary>
        /// This is true only when a control's latched value changed this frame, while the Input
        /// System sets it whenever the device received input, changed or not.
        /// </summary>
        public bool wasUpdatedThisFrame => Updated;
        private Gamepad()
        {
            leftTrigger = Add(new ButtonControl()); rightTrigger = Add(new ButtonControl());
            buttonSouth = Add(new ButtonControl()); buttonEast = Add(new ButtonControl());
            buttonNorth = Add(new ButtonControl()); buttonWest = Add(new ButtonControl());
            leftStick = Add(new Vector2Control()); rightStick = Add(new Vector2Control());
            dpad = new DpadControl();
            Add(dpad.up); Add(dpad.down); Add(dpad.left); Add(dpad.right);
        }
    }

    public struct InputBinding
    {
        internal string path { get; set; }
        public string effectivePath => path;
    }

    /// <summary>
    /// An action here only stores a name, one binding path and an enabled flag, and never reads a
    /// device, so it never triggers.
    /// </summary>
    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new();
        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
        }
        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        // Copies the value set since the last frame into this frame's state; true when it changed.
        internal abstract bool Latch();
    }

    public class AxisControl : InputControl
    {
        private float _set, _now;
        protected float Previous { get; private set; }
        public void Set(float v) => _set = v;
        public float ReadValue() => _now;
        internal override bool Latch() { Previous = _now; _now = _set; return _now != Previous; }
    }

    public class ButtonControl : AxisControl
    {
        private const float PressPoint = 0.5f;
        public void Set(bool down) => Set(down ? 1f : 0f);
        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => isPressed && Previous < PressPoint;
    }

    public sealed class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        private Vector2 _set, _now;
        public void Set(Vector2 v) => _set = v;
        public virtual Vector2 ReadValue() => _now;
        internal override bool Latch() { var was = _now; _now = _set; return _now != was; }
    }

    public sealed class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new();
        public ButtonControl down { get; } = new();
        public ButtonControl left { get; } = new();
        public ButtonControl right { get; } = new();
        public override Vector2 ReadValue() => new((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0));
    }
}
