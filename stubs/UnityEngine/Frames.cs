// Stand-in for Unity's player loop: the frame driver that the host calls, with Time, Input, Screen and Cursor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: queue input, then step frames in game time.</summary>
    public static class Frames
    {
        static readonly Queue<Event[]> inputs = new Queue<Event[]>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        internal static Vector2 mouse;
        static int frame;

        /// <summary>The texts that the last Repaint drew, with their screen rects.</summary>
        public static readonly List<KeyValuePair<string, Rect>> Texts = new List<KeyValuePair<string, Rect>>();

        /// <summary>Whether the last click went on to the game, unused by any IMGUI control.</summary>
        public static bool ClickReachedGame { get; private set; }

        public static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            inputs.Enqueue(new[] { new Event {
                type = EventType.KeyDown, keyCode = key, mods = modifiers,
                control = modifiers.Contains(KeyCode.LeftControl) || modifiers.Contains(KeyCode.RightControl),
                shift = modifiers.Contains(KeyCode.LeftShift) || modifiers.Contains(KeyCode.RightShift),
                alt = modifiers.Contains(KeyCode.LeftAlt) || modifiers.Contains(KeyCode.RightAlt) } });
        }

        /// <summary>A left click at IMGUI pixels (origin top left): a MouseDown and a MouseUp.</summary>
        public static void Click(float x, float y)
        {
            var p = new Vector2(x, y);
            inputs.Enqueue(new[] { new Event { type = EventType.MouseDown, mousePosition = p }, new Event { type = EventType.MouseUp, mousePosition = p } });
        }

        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            frame++;
            // Keys count as down and held only in the frame whose input holds their press, so
            // Input.GetKey is false again in the next frame, where Unity keeps a key held until it
            // is released.
            down.Clear(); held.Clear();
            Event[] evs = inputs.Count > 0 ? inputs.Dequeue() : new Event[0];
            foreach (var e in evs.Where(e => e.type == EventType.KeyDown)) { down.Add(e.keyCode); held.Add(e.keyCode); held.UnionWith(e.mods); }
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var c in coroutines.ToArray()) Resume(c);
            foreach (var e in evs)
            {
                bool click = e.type == EventType.MouseDown;
                if (click) mouse = e.mousePosition; else e.mousePosition = mouse;
                // Each event reaches OnGUI alone, without the Layout event that Unity sends ahead
                // of every other event.
                Gui(e);
                if (click) ClickReachedGame = e.type != EventType.Used;
            }
            Texts.Clear();
            Gui(new Event { type = EventType.Repaint, mousePosition = mouse });
            foreach (var g in Object.FindObjectsOfType<UI.Graphic>()) g.Rebuild();
            foreach (var s in Object.FindObjectsOfType<AudioSource>()) s.Advance(dt);
        }

        /// <summary>Quitting: every behaviour gets OnDestroy.</summary>
        public static void Shutdown()
        {
            // Only OnDestroy is sent, where Unity sends OnApplicationQuit and OnDisable first.
            foreach (var b in Behaviours()) Send(b, "OnDestroy");
        }

        static Behaviour[] Behaviours() => GameObject.All.ToArray().SelectMany(g => g.components.OfType<Behaviour>()).ToArray();

        static void Gui(Event e)
        {
            foreach (var b in Behaviours())
            {
                if (!b.isActiveAndEnabled) continue;
                Event.current = e;
                GUI.Reset();
                Send(b, "OnGUI");
            }
        }

        internal static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + message + ": " + e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine, from = frame };
            if (routine.MoveNext()) coroutines.Add(c);
            return c;
        }

        static void Resume(Coroutine c)
        {
            // A coroutine goes on in the frames after the one that started it.
            if (!coroutines.Contains(c) || c.from == frame) return;
            // Only an unfinished AsyncOperation holds a coroutine back; any other yielded value
            // resumes it in the next frame, where Unity waits out timed yield instructions.
            if (c.routine.Current is AsyncOperation op && !op.isDone) return;
            if (!c.routine.MoveNext()) coroutines.Remove(c);
        }

        internal static void StopCoroutines(Component owner) => coroutines.RemoveAll(c => c.owner == owner);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Frames.down.Contains(key);
        public static bool GetKey(KeyCode key) => Frames.held.Contains(key);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}
