// Stand-in for the engine's Input System (UnityEngine.InputSystem): a keyboard whose keys a host
// presses; a pressed key reads as pressed during the next frame only.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        private readonly HashSet<Key> queued = new HashSet<Key>();
        private readonly HashSet<Key> down = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl(down.Contains(key));

        /// <summary>The host's key press; it shows during the next frame.</summary>
        public void Press(Key key) => queued.Add(key);

        internal void BeginFrame()
        {
            down.Clear();
            down.UnionWith(queued);
            queued.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;

        public bool wasPressedThisFrame { get; }
    }
}
