// Stand-in for the game engine (UnityEngine): behaviours, their lifecycle and the frame loop.
// AddComponent runs Awake at once; each frame step runs Start once before the first Update, then
// Update, LateUpdate, due InvokeRepeating callbacks and, last, the pending destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] private readonly List<Invocation> _invocations = new List<Invocation>();

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            _invocations.Add(new Invocation(methodName, Time.time + time, repeatRate));

        public void CancelInvoke(string methodName) => _invocations.RemoveAll(invocation => invocation.MethodName == methodName);

        public bool IsInvoking(string methodName) => _invocations.Any(invocation => invocation.MethodName == methodName);

        internal void RunAwake()
        {
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
        }

        internal void RunDueInvocations()
        {
            foreach (Invocation invocation in _invocations.ToArray())
            {
                // The small tolerance absorbs float drift in the summed frame times.
                if (!_invocations.Contains(invocation) || Time.time + 0.0001f < invocation.NextTime)
                {
                    continue;
                }

                invocation.NextTime += invocation.RepeatRate;
                Call(invocation.MethodName);
            }
        }

        /// <summary>
        /// Calls a message method by name, private or inherited; an exception is logged and the loop
        /// goes on, as in the engine.
        /// </summary>
        internal void Call(string methodName)
        {
            MethodInfo method = FindMethod(GetType(), methodName);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Error: Unity] {e.InnerException}");
            }
        }

        private static MethodInfo FindMethod(Type type, string methodName)
        {
            if (Methods.TryGetValue((type, methodName), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo method = null;
            for (Type current = type; method == null && current != typeof(MonoBehaviour); current = current.BaseType)
            {
                method = current.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }

            return Methods[(type, methodName)] = method;
        }

        private sealed class Invocation
        {
            public Invocation(string methodName, float nextTime, float repeatRate)
            {
                MethodName = methodName;
                NextTime = nextTime;
                RepeatRate = repeatRate;
            }

            public string MethodName { get; }
            public float NextTime { get; set; }
            public float RepeatRate { get; }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float deltaTime { get; private set; } = 0.02f;

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
        }
    }

    /// <summary>
    /// Stand-in only: the engine's frame loop, stepped by the start and the tests. Only active and
    /// enabled behaviours of objects in a scene run.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            List<MonoBehaviour> behaviours = Object.AllOfType<MonoBehaviour>().Where(Runs).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(Runs))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            }

            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in behaviours.Where(Runs))
                {
                    behaviour.Call(message);
                }
            }

            foreach (MonoBehaviour behaviour in behaviours.Where(Runs))
            {
                behaviour.RunDueInvocations();
            }

            Object.FlushDestroys();
        }

        /// <summary>
        /// Steps frames of the given length until the given number of seconds has passed.
        /// </summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (int frame = 0; frame < Math.Round(seconds / deltaTime); frame++)
            {
                Step(deltaTime);
            }
        }

        private static bool Runs(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.awoken && behaviour.isActiveAndEnabled && behaviour.gameObject.scene.IsValid();
    }
}
