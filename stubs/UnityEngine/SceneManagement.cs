// Stand-in for UnityEngine.SceneManagement (the real engine cannot be had here). There are no scene files:
// SceneManager.Register (a stand-in extra) names a builder, and a load destroys the current scene's objects
// (all but those kept with Object.DontDestroyOnLoad) and runs that builder. As in the engine, the load is
// applied at the end of the current EngineLoop.RunFrame (or of the next one when called between frames).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }

        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        static string s_active, s_pending;

        /// <summary>Stand-in extra: registers (or replaces) the builder of a scene.</summary>
        public static void Register(string name, Action build) => s_builders[name] = build ?? throw new ArgumentNullException(nameof(build));

        /// <summary>Loads a registered scene at the end of the frame; an unknown name is logged and ignored.</summary>
        public static void LoadScene(string sceneName)
        {
            if (sceneName == null || !s_builders.ContainsKey(sceneName))
            {
                EngineLoop.Log("Scene '" + sceneName + "' couldn't be loaded because it has not been registered.");
                return;
            }
            s_pending = sceneName;
        }

        /// <summary>The last scene loaded (invalid before the first load).</summary>
        public static Scene GetActiveScene() => new Scene(s_active);

        internal static void ApplyPending()
        {
            if (s_pending == null) return;
            string name = s_pending;
            s_pending = null;
            foreach (GameObject go in EngineLoop.s_objects.ToArray())
                if (!go._destroyed && go.transform._parent is null && !go._kept) go.DestroyNow();
            s_active = name;
            try { s_builders[name](); }
            catch (Exception e) { EngineLoop.LogException("building scene " + name, e); }
        }

        internal static void ResetState() => s_active = s_pending = null;
    }
}
