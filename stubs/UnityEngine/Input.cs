// Stand-in for the Unity Input System's devices. Nothing reads real hardware: each button's isPressed
// and the mouse position are set by the caller (a run or a test), and EngineLoop.Reset releases them.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private static readonly List<ButtonControl> all = new List<ButtonControl>();

        public ButtonControl() => all.Add(this);

        /// <summary>
        /// Settable here; in the Input System it is read-only.
        /// </summary>
        public bool isPressed { get; set; }

        internal static void ReleaseAll()
        {
            foreach (ButtonControl button in all) button.isPressed = false;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        public Vector2 value { get; set; }

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Never null here, unlike the Input System, where it is null when no such device is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl digit1Key { get; } = new KeyControl();
        public KeyControl digit2Key { get; } = new KeyControl();
        public KeyControl digit3Key { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public Vector2Control position { get; } = new Vector2Control();
    }
}
