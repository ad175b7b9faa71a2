// Stand-in for the Unity engine (UnityEngine): the frame runner (the one stand-in-only call) and Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, double>> pendingDestroys = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        // One frame of the given length: fixed steps (FixedUpdate, then Rigidbody integration) for the time that
        // has built up, Start for behaviours not yet started, Update, LateUpdate, then the deferred Destroys.
        public static void RunFrame(float deltaTime)
        {
            Graphics.drawnMeshes.Clear();
            Time.BeginFrame(deltaTime);
            // Unity starts behaviours before their first FixedUpdate as well as before their first Update.
            RunStarts();
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue + 1e-6)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    Call("FixedUpdate");
                    Rigidbody.Step(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
            RunStarts();
            Call("Update");
            Call("LateUpdate");
            RunDestroys();
        }

        internal static void Register(MonoBehaviour behaviour, bool add) => Component.Track(behaviours, behaviour, add);

        internal static void QueueDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, double>(obj, Time.timeValue + delay));
        }

        private static void RunDestroys()
        {
            List<KeyValuePair<Object, double>> due = pendingDestroys.Where(p => p.Value <= Time.timeValue + 1e-6).ToList();
            pendingDestroys.RemoveAll(p => p.Value <= Time.timeValue + 1e-6);
            foreach (KeyValuePair<Object, double> entry in due)
            {
                Object.DestroyImmediate(entry.Key);
            }
        }

        private static List<MonoBehaviour> Ordered()
        {
            // OrderBy is stable, so behaviours of equal order keep their creation order.
            return behaviours.OrderBy(b => Order(b.GetType())).ToList();
        }

        private static int Order(Type type)
        {
            if (!executionOrder.TryGetValue(type, out int order))
            {
                DefaultExecutionOrder attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                order = attribute != null ? attribute.order : 0;
                executionOrder[type] = order;
            }
            return order;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            }
        }

        private static void Call(string message)
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
                {
                    behaviour.Send(message);
                }
            }
        }
    }

    public static class Time
    {
        internal static double timeValue;
        internal static double fixedTimeValue;
        internal static bool inFixedStep;
        private static float frameDelta;

        // Inside FixedUpdate Unity reports the fixed clock and step.
        public static float time => (float)(inFixedStep ? fixedTimeValue : timeValue);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedTime => (float)fixedTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void BeginFrame(float delta)
        {
            frameDelta = delta;
            timeValue += delta;
        }
    }
}
