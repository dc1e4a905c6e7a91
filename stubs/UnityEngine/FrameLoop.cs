// Stand-in for Unity's UnityEngine assembly: Time and the frame loop a host steps by hand (no player loop).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    // The host's frame driver: Step advances Time, runs pending Start, due Invoke/InvokeRepeating calls,
    // then Update and LateUpdate on live, enabled behaviours of active objects.
    public static class FrameLoop
    {
        private sealed class Scheduled
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public float Rate;
        }

        private static readonly List<Scheduled> s_scheduled = new List<Scheduled>();

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.frameCount++;

            MonoBehaviour.All.RemoveAll(b => b.m_destroyed);
            var behaviours = MonoBehaviour.All.ToList();
            foreach (var b in behaviours)
            {
                if (!Runs(b) || b.m_started) continue;
                b.m_started = true;
                b.SendMessageNow("Start");
            }
            RunScheduled();
            foreach (var b in behaviours)
                if (Runs(b) && b.m_started) b.SendMessageNow("Update");
            foreach (var b in behaviours)
                if (Runs(b) && b.m_started) b.SendMessageNow("LateUpdate");
        }

        public static void Step(int frames, float deltaTime)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        // Destroys every live object and sets Time back to zero; real time since startup runs on, as in a process.
        public static void Reset()
        {
            // OnDestroy handlers may create objects; a few rounds catch those, the rest are dropped.
            for (int round = 0; round < 4 && Object.Live.Count > 0; round++)
            {
                foreach (var o in Object.Live.Values.ToList())
                    if (o is GameObject go && Object.Alive(go) && go.transform.parent == null) Object.DestroyImmediate(go);
                foreach (var o in Object.Live.Values.ToList()) Object.DestroyImmediate(o);
            }
            foreach (var o in Object.Live.Values.ToList()) o.MarkDestroyed();
            MonoBehaviour.All.Clear();
            s_scheduled.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
        }

        private static bool Runs(MonoBehaviour b)
            => !b.m_destroyed && b.m_awoken && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static void Schedule(MonoBehaviour target, string method, float time, float repeatRate)
        {
            s_scheduled.Add(new Scheduled { Target = target, Method = method, Due = Time.time + Math.Max(0f, time), Rate = repeatRate });
        }

        internal static void Cancel(MonoBehaviour target, string method)
            => s_scheduled.RemoveAll(s => ReferenceEquals(s.Target, target) && (method == null || s.Method == method));

        internal static bool IsScheduled(MonoBehaviour target, string method)
            => s_scheduled.Any(s => ReferenceEquals(s.Target, target) && (method == null || s.Method == method));

        // Each due call runs once per frame; a repeating call that fell behind catches up over later frames.
        private static void RunScheduled()
        {
            foreach (var s in s_scheduled.ToList())
            {
                if (s.Due > Time.time + 1e-6 || !s_scheduled.Contains(s)) continue;
                if (s.Target.m_destroyed)
                {
                    s_scheduled.Remove(s);
                    continue;
                }
                if (!s.Target.gameObject.activeInHierarchy) continue;
                if (s.Rate > 0f) s.Due += s.Rate;
                else s_scheduled.Remove(s);
                var method = MonoBehaviour.FindMessage(s.Target.GetType(), s.Method);
                if (method == null)
                {
                    Console.Error.WriteLine("Trying to Invoke method: " + s.Target.GetType().Name + "." + s.Method + " couldn't be called.");
                    continue;
                }
                s.Target.SendMessageNow(s.Method);
            }
        }

        // Exceptions thrown by messages are logged (as Unity does) and the loop goes on.
        internal static void Report(Exception e, string where)
        {
            Console.Error.WriteLine("[Unity] Exception in " + where + ": " + e);
        }
    }
}
