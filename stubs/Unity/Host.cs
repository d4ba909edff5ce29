// Stand-in for the Unity engine's player loop and clocks (UnityEngine.Time, AudioSettings), plus
// Host, the frame driver a host program calls in place of Unity's own loop: it advances the clocks,
// calls Start, Update and LateUpdate on the live behaviours and runs delayed destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly HashSet<Object> kept = new HashSet<Object>();
        private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Exceptions thrown by callbacks since the start, so a host can fail on them.
        /// </summary>
        public static int Errors { get; private set; }

        internal static void Keep(Object o) => kept.Add(o);
        internal static void DestroyLater(Object o, float at) => doomed.Add(new KeyValuePair<Object, float>(o, at));

        /// <summary>
        /// One frame: the clocks move on by deltaTime, each enabled behaviour of an active object
        /// gets Start before its first Update, then Update, then LateUpdate, and due destroys run.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            AudioSettings.dspTime += deltaTime;
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour b in live)
                if (b && b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            foreach (MonoBehaviour b in live) if (b && b.isActiveAndEnabled) Call(b, "Update");
            foreach (MonoBehaviour b in Live()) if (b && b.isActiveAndEnabled) Call(b, "LateUpdate");
            foreach (var d in doomed.Where(d => d.Value <= Time.time).ToList())
            {
                doomed.Remove(d);
                Object.Destroy(d.Key);
            }
        }

        /// <summary>
        /// Destroys every object but those kept by DontDestroyOnLoad, as a scene change does.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in Objects.Where(g => g.transform.parent == null && !kept.Contains(g)).ToList()) Object.Destroy(g);
            doomed.Clear();
        }

        private static List<MonoBehaviour> Live()
            => Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        /// <summary>
        /// Calls a message method by name, private ones too, as Unity does. An exception is printed
        /// as Unity's console prints it and counted, and the frame goes on.
        /// </summary>
        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Errors++;
                Exception inner = e.InnerException ?? e;
                Console.WriteLine($"{inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
            }
        }
    }
}
