/*
 * Stand-in for Unity's Input System: the keyboard and mouse state of each frame. The example and the tests set what
 * the devices will report through StandIn.Devices; the state changes at the start of the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        internal bool Next;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Advance()
        {
            wasPressedThisFrame = Next && !isPressed;
            isPressed = Next;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal init; }
    }

    public sealed class Vector2Control
    {
        internal Vector2 Next, Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();
        private readonly KeyControl[] keys = Enum.GetValues<Key>().Skip(1).Select(k => new KeyControl { keyCode = k }).ToArray();

        private Keyboard() => StandIn.Engine.FrameStarted += () => { foreach (var key in keys) key.Advance(); };

        public IReadOnlyList<KeyControl> allKeys => keys;
        public KeyControl this[Key key] => keys[(int)key - 1];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();

        private Mouse() => StandIn.Engine.FrameStarted += () =>
        {
            position.Value = position.Next;
            leftButton.Advance();
        };
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module; the plug-in imports its namespace only.</summary>
    public sealed class InputSystemUIInputModule : Behaviour { }
}

namespace StandIn
{
    using UnityEngine.InputSystem;

    /// <summary>What the keyboard and mouse report from the next frame on.</summary>
    public static class Devices
    {
        public static void Key(Key key, bool down) => Keyboard.current[key].Next = down;

        /// <summary>Screen pixels from the bottom left, as the engine counts them.</summary>
        public static void Mouse(Vector2 position, bool leftButton)
        {
            UnityEngine.InputSystem.Mouse.current.position.Next = position;
            UnityEngine.InputSystem.Mouse.current.leftButton.Next = leftButton;
        }
    }
}
