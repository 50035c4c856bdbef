// Stand-in for the engine's input (UnityEngine Input, KeyCode); the host presses keys and buttons and moves the pointer through the stand-in-only setters.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        private static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3], buttonsUp = new bool[3];
        private static Vector3 pointer;
        internal static bool pointerMoved;
        internal static readonly StringBuilder typed = new StringBuilder();

        /// <summary>
        /// Pixels, origin bottom-left. The setter is the stand-in's: the host moves the pointer.
        /// </summary>
        public static Vector3 mousePosition
        {
            get => pointer;
            set
            {
                pointerMoved |= value != pointer;
                pointer = value;
            }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => buttonsDown[button];
        public static bool GetMouseButtonUp(int button) => buttonsUp[button];

        internal static IEnumerable<KeyCode> KeysDown => down;

        /// <summary>
        /// Stand-in only: presses or releases a key; the edge shows until the end of the next frame.
        /// </summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed == held.Contains(key)) return;
            if (pressed) { held.Add(key); down.Add(key); }
            else { held.Remove(key); up.Add(key); }
        }

        /// <summary>
        /// Stand-in only: presses or releases a mouse button (0 left, 1 right, 2 middle).
        /// </summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            if (buttons[button] == pressed) return;
            buttons[button] = pressed;
            if (pressed) buttonsDown[button] = true; else buttonsUp[button] = true;
        }

        /// <summary>
        /// Stand-in only: text typed during the next frame, given to IMGUI as KeyDown characters.
        /// </summary>
        public static void TypeText(string text) => typed.Append(text);

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            for (int i = 0; i < 3; i++) buttonsDown[i] = buttonsUp[i] = false;
            pointerMoved = false;
            typed.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            for (int i = 0; i < 3; i++) buttons[i] = false;
            pointer = Vector3.zero;
        }
    }
}
