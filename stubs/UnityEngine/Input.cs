// Часть заглушки движка Unity (stand-in for the Unity engine): клавиатура Input System.
// Клавиши нажимает и отпускает Host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only nine keys exist here, unlike the Input System's full Key enum, so numbers such as A = 3
    /// differ.
    /// </summary>
    public enum Key { None, Space, Escape, A, D, R, S, V, W }

    public sealed class KeyControl
    {
        internal bool isPressedField;
        int pressFrame = -1;

        public bool isPressed => isPressedField;

        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        internal void Press(int frame)
        {
            if (!isPressedField)
                pressFrame = frame;
            isPressedField = true;
        }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; }

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control))
                    keys[key] = control = new KeyControl();
                return control;
            }
        }
    }
}
