// Stand-in for Unity: the frame loop the host drives, time, screen, application and cursor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Each Step advances time by the given delta, latches input, calls Update and then LateUpdate
    /// on every active behaviour, and then destroys the objects whose delay has run out. Unlike
    /// Unity's frame loop, Step calls no other event methods.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new();
        private static readonly List<(Object obj, float due)> _doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> _hooks = new();

        public static IEnumerable<GameObject> Roots => Live.Where(g => g.transform.parent is null).ToList();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            InputDevice.LatchAll();
            var behaviours = Live.ToList().SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
            Call(behaviours, "Update");
            Call(behaviours, "LateUpdate");
            var due = _doomed.Where(d => d.due <= Time.time).ToList();
            _doomed.RemoveAll(d => d.due <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        public static void LoadScene()
        {
            foreach (var g in Live.Where(g => g.transform.parent is null && !g.KeepOnLoad).ToList()) DestroyNow(g);
        }

        private static void Call(List<MonoBehaviour> behaviours, string method)
        {
            foreach (var b in behaviours)
            {
                if (!b.isActiveAndEnabled || Hook(b.GetType(), method) is not { } m) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {b.GetType().Name}.{method}: {e.InnerException}"); }
            }
        }

        private static MethodInfo Hook(Type type, string method)
        {
            if (_hooks.TryGetValue((type, method), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _hooks[(type, method)] = m;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj is not null) _doomed.Add((obj, Time.time + delay));
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            switch (obj)
            {
                case GameObject g:
                    foreach (var c in g.transform.Children.ToList()) DestroyNow(c.gameObject);
                    g.transform.Detach();
                    foreach (var c in g.Components) c.Destroyed = true;
                    Live.Remove(g);
                    break;
                case Transform:
                    return;
                case Component c:
                    c.gameObject.Components.Remove(c);
                    break;
            }
            obj.Destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, unlike Unity, which reports the real window
        /// size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This path can be set here and defaults to a saves folder under the working directory,
        /// unlike Unity's read-only platform path.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "saves");
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
