// Stand-in for the engine's keyboard input (the real engine and input package cannot be had here): the legacy
// KeyCode enum, and the input system's Key, Keyboard, KeyControl and KeyboardState. There is no device:
// Keyboard.Press (a stand-in extra for the host and tests) makes a key read as pressed during the next
// EngineLoop.RunFrame only. Keyboard.current is never null.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _controls = new Dictionary<Key, KeyControl>();
        KeyboardState _pending;
        internal KeyboardState _frame;

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>The control of a key (the same object each time).</summary>
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!_controls.TryGetValue(key, out KeyControl c)) _controls[key] = c = new KeyControl(this, key);
                return c;
            }
        }

        /// <summary>Stand-in extra: the key reads as pressed during the next EngineLoop.RunFrame only.</summary>
        public void Press(Key key) => _pending.Set(key, true);

        internal void BeginFrame()
        {
            _frame = _pending;
            _pending = default;
        }

        internal void EndFrame() => _frame = default;

        internal void Clear() => _pending = _frame = default;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly Keyboard _keyboard;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            _keyboard = keyboard;
            keyCode = key;
        }

        public Key keyCode { get; }

        public bool wasPressedThisFrame => _keyboard._frame.Get(keyCode);

        /// <summary>A press lasts one frame here, so this matches wasPressedThisFrame.</summary>
        public bool isPressed => wasPressedThisFrame;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Which keys are down, one bit per Key.</summary>
    public struct KeyboardState
    {
        ulong _low, _high;

        public bool Get(Key key)
        {
            int i = (int)key;
            return i >= 0 && (i < 64 ? (_low >> i & 1UL) != 0 : i < 128 && (_high >> (i - 64) & 1UL) != 0);
        }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            if (i < 0 || i >= 128) throw new ArgumentOutOfRangeException(nameof(key));
            ref ulong bits = ref i < 64 ? ref _low : ref _high;
            ulong mask = 1UL << (i & 63);
            bits = state ? bits | mask : bits & ~mask;
        }
    }
}
