// Stand-in for UnityEngine (Unity can't be had here): the engine frame, messages, Time, Input, KeyCode and the settings statics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // host: the host program drives the world with Frame and clears it with Reset.
    public static class Engine
    {
        internal static readonly SortedDictionary<int, MonoBehaviour> Behaviours = new SortedDictionary<int, MonoBehaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly List<(Object obj, float at)> Later = new List<(Object, float)>();
        internal static bool InFrame;
        private static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly object[] NoArguments = new object[0], LayerZero = { 0 };

        // host: advances Time, then Start (once) and Update, LateUpdate, the animators' pose, OnAnimatorIK(0) beside an Animator; then the
        // objects destroyed during the frame go and Input's one-frame state is cleared.
        public static void Frame(float dt)
        {
            // deltaTime and time ignore timeScale in this stub, whereas Unity scales both by it.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            InFrame = true;
            try
            {
                Run("Update", NoArguments, false);
                Run("LateUpdate", NoArguments, false);
                foreach (var animator in Object.FindObjectsByType<Animator>(FindObjectsSortMode.None))
                {
                    if (animator.enabled) animator.Animate();
                }
                // Sent to every awake, enabled behaviour beside an enabled Animator, while Unity
                // sends OnAnimatorIK only for layers with IK Pass turned on.
                Run("OnAnimatorIK", LayerZero, true);
            }
            finally
            {
                InFrame = false;
                foreach (var due in Later.Where(l => l.at <= Time.time).ToArray())
                {
                    Later.Remove(due);
                    Doomed.Add(due.obj);
                }

                var doomed = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in doomed) Object.DestroyImmediate(o);
                Input.EndFrame();
            }
        }

        private static void Run(string message, object[] arguments, bool besideAnimator)
        {
            foreach (var b in Behaviours.Values.ToArray())
            {
                if (b.dead || !b.awoken || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (besideAnimator && !(b.GetComponent<Animator>() is Animator a && a.enabled)) continue;
                // Start runs just before the object's own first Update, in between other objects'
                // Updates, whereas Unity runs a frame's pending Starts before any Update.
                if (!b.started && message == "Update")
                {
                    b.started = true;
                    Send(b, "Start");
                    if (b.dead || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                }

                Send(b, message, arguments);
            }
        }

        // Unity's messages: found by name at any access level, the most derived declaration wins.
        internal static void Send(Object target, string message, params object[] arguments)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message, arguments.Length), out var method))
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; method == null && t != null && t != typeof(Object); t = t.BaseType)
                {
                    method = t.GetMethods(all).FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments.Length);
                }

                Messages[(type, message, arguments.Length)] = method;
            }

            if (method == null) return;
            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("[Exception] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }

        // host: destroys every live object (OnDestroy runs) and puts the statics back to their defaults.
        public static void Reset()
        {
            InFrame = false;
            Doomed.Clear();
            Later.Clear();
            foreach (var o in Object.Live.Values.ToArray())
            {
                if (o is GameObject g && !g.dead && (object)g.transform.parentT == null) Object.DestroyImmediate(g);
            }

            foreach (var o in Object.Live.Values.ToArray()) Object.DestroyImmediate(o);
            foreach (var o in Object.Live.Values.ToArray()) o.Kill();
            Behaviours.Clear();
            Time.Reset();
            Input.EndFrame();
            Screen.width = 1920;
            Screen.height = 1080;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            QualitySettings.lodBias = 1.5f;
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fog = true;
        }
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        public static void PressKey(KeyCode key) => Pressed.Add(key); // host: down (and held) for the next frame

        public static void TurnWheel(float notches) => mouseScrollDelta += new Vector2(0f, notches); // host: for the next frame

        internal static void EndFrame()
        {
            Pressed.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920; // host: settable
        public static int height { get; set; } = 1080; // host: settable
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan; // host: settable
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1.5f;
    }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; } = 0.01f;
        public static bool fog { get; set; } = true;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21
    }
}
