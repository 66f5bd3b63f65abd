// Stand-in for the Unity engine: Time and the player loop, which the host drives through
// FrameDriver.Step/Run. Own code, written from what the plug-in and the game stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The player loop for the host: each Step is one frame.</summary>
    public static class FrameDriver
    {
        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Rate;
        }

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();

        /// <summary>True while a frame runs; Object.Destroy then waits for the end of the frame.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>One frame: advances Time, runs the pending Start calls, FixedUpdate, Update,
        /// LateUpdate, the Invoke/InvokeRepeating calls that are due, then the deferred Destroys.
        /// Only enabled behaviours on objects active in the hierarchy take part.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            InFrame = true;
            try
            {
                MonoBehaviour[] snapshot = s_behaviours.ToArray();
                foreach (MonoBehaviour b in snapshot)
                {
                    if (b.m_awoken && !b.m_started && Runs(b))
                    {
                        b.m_started = true;
                        b.Send("Start");
                    }
                }
                foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                {
                    foreach (MonoBehaviour b in snapshot)
                    {
                        if (b.m_started && Runs(b))
                        {
                            b.Send(message);
                        }
                    }
                }
                foreach (Invocation call in s_invokes.ToArray())
                {
                    if (call.Due <= Time.time && s_invokes.Contains(call))
                    {
                        call.Due += call.Rate;
                        if (call.Rate <= 0f)
                        {
                            s_invokes.Remove(call);
                        }
                        if (Runs(call.Target))
                        {
                            call.Target.Send(call.Method);
                        }
                    }
                }
                for (int i = 0; i < s_destroys.Count; i++)
                {
                    if (s_destroys[i].Value <= Time.time)
                    {
                        Object target = s_destroys[i].Key;
                        s_destroys.RemoveAt(i--);
                        Object.DestroyNow(target);
                    }
                }
            }
            finally
            {
                InFrame = false;
            }
        }

        /// <summary>Steps frames of deltaTime until the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.isActiveAndEnabled;

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

        internal static void Unregister(MonoBehaviour behaviour)
        {
            s_behaviours.Remove(behaviour);
            CancelInvoke(behaviour, null);
        }

        internal static void ScheduleDestroy(Object obj, float when) => s_destroys.Add(new KeyValuePair<Object, float>(obj, when));

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float rate) =>
            s_invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + delay, Rate = rate });

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_invokes.RemoveAll(call => ReferenceEquals(call.Target, target) && (method == null || call.Method == method));
    }
}
