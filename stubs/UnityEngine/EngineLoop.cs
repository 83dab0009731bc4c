// Stand-in for the engine's player loop (the real engine cannot be had here), plus Time and Application.
// EngineLoop itself is a stand-in extra for the host and tests, not part of the real library: RunFrame runs
// one frame (Time, keys, Start/Update, coroutines, AfterUpdate, due destroys, a pending scene load).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double due)> s_destroys = new List<(Object, double)>();
        internal static double s_time;
        internal static float s_dt;
        internal static int s_frame;
        static bool s_inFrame;

        /// <summary>Raised each frame after Updates and coroutines, before destroys and scene loads.</summary>
        public static event Action AfterUpdate;

        /// <summary>The live GameObjects, in creation order (a copy).</summary>
        public static IReadOnlyList<GameObject> Objects => s_objects.ToArray();

        public static void RunFrame(float dt)
        {
            if (s_inFrame) throw new InvalidOperationException("RunFrame cannot run inside a frame.");
            s_inFrame = true;
            try
            {
                s_frame++;
                s_time += dt;
                s_dt = dt;
                Keyboard.current.BeginFrame();
                RunUpdates();
                StepCoroutines();
                if (AfterUpdate != null)
                {
                    foreach (Action a in AfterUpdate.GetInvocationList())
                    {
                        try { a(); }
                        catch (Exception e) { LogException("AfterUpdate", e); }
                    }
                }
                RunDestroys();
                SceneManager.ApplyPending();
            }
            finally
            {
                Keyboard.current.EndFrame();
                s_inFrame = false;
            }
        }

        /// <summary>Destroys every object (kept ones too), forgets coroutines, pending destroys, keys and the scene state, and resets Time.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (go.transform._parent is null) go.DestroyNow();
            s_objects.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            SceneManager.ResetState();
            Keyboard.current.Clear();
            s_time = 0d;
            s_dt = 0f;
            s_frame = 0;
        }

        static void RunUpdates()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects)
                foreach (Component c in go._components)
                    if (c is MonoBehaviour mb) behaviours.Add(mb);
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!mb.isActiveAndEnabled || mb._destroyed) continue;
                if (!mb._started)
                {
                    mb._started = true;
                    mb.Send("Start");
                    if (!mb.isActiveAndEnabled || mb._destroyed) continue;
                }
                // Only Start and Update are sent in this loop; Unity also calls FixedUpdate and
                // LateUpdate each frame, and those never run here.
                mb.Send("Update");
            }
        }

        static void StepCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c._done) continue;
                if (c.OwnerGone) c._done = true;
                else if (c.Ready) c.Step();
            }
            s_coroutines.RemoveAll(c => c._done);
        }

        internal static void ScheduleDestroy(Object obj, float t) => s_destroys.Add((obj, s_time + Math.Max(0f, t)));

        static void RunDestroys()
        {
            for (int i = 0; i < s_destroys.Count;)
            {
                if (s_destroys[i].due > s_time)
                {
                    i++;
                    continue;
                }
                Object obj = s_destroys[i].obj;
                s_destroys.RemoveAt(i);
                obj.DestroyNow();
            }
        }

        internal static void Log(string message) => Console.Error.WriteLine("[engine] " + message);

        internal static void LogException(string where, Exception e) => Log(where + " threw: " + e);
    }

    public static class Time
    {
        public static float time => (float)EngineLoop.s_time;
        /// <summary>
        /// There is no timeScale in this stub, so the scaled and unscaled values are always equal;
        /// in Unity, time and deltaTime follow Time.timeScale.
        /// </summary>
        public static float unscaledTime => (float)EngineLoop.s_time;
        public static float deltaTime => EngineLoop.s_dt;
        public static float unscaledDeltaTime => EngineLoop.s_dt;
        public static int frameCount => EngineLoop.s_frame;
    }

    public static class Application
    {
        /// <summary>
        /// This value is fixed, whereas Unity returns the version set in the project's Player
        /// Settings.
        /// </summary>
        public static string version => "1.0.0";
    }
}
