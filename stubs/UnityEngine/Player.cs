// Stand-in for UnityEngine's player and machine state (Input, KeyCode, Screen, Time, Cursor, Application).
// The host sets it each frame; the mod reads it as it would read Unity's.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's names and values.</summary>
    public enum KeyCode
    {
        None = 0, Escape = 27, Delete = 127,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, AltGr = 313,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Pressed = new();
        private static readonly bool[] Buttons = new bool[3], ButtonsPressed = new bool[3];

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => Buttons[button];
        public static bool GetMouseButtonDown(int button) => ButtonsPressed[button];

        /// <summary>The player presses (down this frame, held until released) or lets go of a key.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) Pressed.Add(key);
            if (!down) Held.Remove(key);
        }

        public static void SetMouseButton(int button, bool down)
        {
            ButtonsPressed[button] = down && !Buttons[button];
            Buttons[button] = down;
        }

        /// <summary>The end of a frame: presses and the wheel belong to the frame they happened in.</summary>
        public static void EndFrame()
        {
            Pressed.Clear();
            System.Array.Clear(ButtonsPressed);
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>A new frame, dt seconds after the last.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static string productName { get; set; } = "VRising";
    }
}
