// Stand-in for the Unity engine (UnityEngine.dll): the frame loop the host drives, Time, and the MonoBehaviour
// life cycle called by method name. Not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: it runs frames and marks prefab assets.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Event> QueuedEvents = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Runs one frame: advances Time, runs the fixed steps the elapsed time owes (FixedUpdate, then the physics
        /// step), Start, Update, LateUpdate, OnGUI once per queued event and once for Repaint, then the deferred destroys.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            StartPending();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.deltaTime = deltaTime;

            StartPending();
            CallAll("Update");
            CallAll("LateUpdate");

            Event[] events = QueuedEvents.ToArray();
            QueuedEvents.Clear();
            foreach (Event e in events)
            {
                Event.current = e;
                CallAll("OnGUI");
            }
            GUI.BeginRepaint();
            Event.current = new Event { type = EventType.Repaint };
            CallAll("OnGUI");
            Event.current = null;

            Object[] doomed = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in doomed) o.DestroyNow();
        }

        /// <summary>Makes a prefab asset: out of the scene (no life cycle, no physics, not found) but instantiable.</summary>
        public static void MarkAsset(GameObject root)
        {
            root.IsAsset = true;
        }

        /// <summary>Queues a mouse event for the next frame's OnGUI calls (GUI space: y grows downwards).</summary>
        public static void QueueMouseEvent(EventType type, int button, Vector2 guiPosition)
        {
            QueuedEvents.Add(new Event { type = type, button = button, mousePosition = guiPosition });
        }

        private static void StartPending()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.Started || !mb.Awoken || !mb.isActiveAndEnabled) continue;
                mb.Started = true;
                Call(mb, "Start");
            }
        }

        private static void CallAll(string method)
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (mb.Started && mb.isActiveAndEnabled) Call(mb, method);
        }

        /// <summary>Runs Awake on every behaviour under go that has not woken yet (go just became active).</summary>
        internal static void Activate(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(false))
                Awaken(mb);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.Awoken || mb._destroyed) return;
            mb.Awoken = true;
            Call(mb, "Awake");
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = FindMethod(mb.GetType(), method);
            if (m != null) Invoke(mb, m, null);
        }

        internal static void Invoke(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try { m.Invoke(mb, args); }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("[Engine] " + mb.GetType().Name + "." + m.Name + ": " + e.InnerException);
            }
        }

        /// <summary>The message method of that name (private ones and base classes' too), taking no argument or one.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.GetParameters().Length > 1) continue;
                    found = m;
                    break;
                }
            }
            Methods[(type, name)] = found;
            return found;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }
}
