// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the devices the game reads; the host presses them.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        int pressedFrame = -1;

        public bool isPressed { get; private set; }
        /// True only in the frame of the press.
        public bool wasPressedThisFrame => isPressed && pressedFrame == Time.frameCount;

        /// Pressed from the next frame on.
        internal void Press()
        {
            if (isPressed) return;
            isPressed = true;
            pressedFrame = Time.frameCount + 1;
        }

        internal void Release() => isPressed = false;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; internal set; }

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl pKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();

        /// The key by the host's name for it: a d w s p space escape left right up down.
        internal KeyControl this[string name] => name switch
        {
            "a" => aKey, "d" => dKey, "w" => wKey, "s" => sKey, "p" => pKey,
            "space" => spaceKey, "escape" => escapeKey,
            "left" => leftArrowKey, "right" => rightArrowKey, "up" => upArrowKey, "down" => downArrowKey,
            _ => null,
        };
    }

    public sealed class Mouse
    {
        public static Mouse current { get; internal set; }

        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class Touchscreen
    {
        public static Touchscreen current { get; internal set; }

        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}
