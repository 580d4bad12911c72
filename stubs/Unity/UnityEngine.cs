// Stand-in for the Unity engine: time, input, key codes, components and the frame loop.
// The host sets the input state; Frame.Step plays one frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        // State set by the host for the coming frame; what is "this frame" only is cleared after it.
        public static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        public static readonly HashSet<int> MouseHeld = new(), MouseDown = new();
        public static Vector2 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static string inputString = "";

        public static void Press(KeyCode key) { Down.Add(key); Held.Add(key); }

        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButtonDown(int button) => MouseDown.Contains(button);
        public static bool GetMouseButton(int button) => MouseHeld.Contains(button);

        /// <summary>
        /// Any axis other than "Mouse ScrollWheel" reads 0 in this stub, whereas Unity reads the
        /// axes set up in its input manager, such as "Horizontal", and throws for an axis name that
        /// is not set up.
        /// </summary>
        public static float GetAxis(string axisName) =>
            axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y / 10f : 0f;

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            MouseDown.Clear();
            mouseScrollDelta = default;
            inputString = "";
        }
    }

    public class MonoBehaviour : Il2CppSystem.Object
    {
        public MonoBehaviour(nint pointer) : base(pointer) { }
    }

    /// <summary>The engine's frame loop: time moves on, each component's Update runs, then the game's part.</summary>
    public static class Frame
    {
        private static readonly List<(MonoBehaviour, MethodInfo)> Components = new();

        public static void Add(MonoBehaviour component) =>
            Components.Add((component, component.GetType().GetMethod("Update",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));

        public static void Step(Action game = null, float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            foreach (var (component, update) in Components)
                update?.Invoke(component, null);
            game?.Invoke();
            Input.EndFrame();
        }
    }
}
