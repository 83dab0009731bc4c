// Stand-in for BepInEx's chainloader (the real loader cannot be had here). LoadPlugins is a stand-in
// extra for the host: it adds every [BepInPlugin] type of an assembly to one kept GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>The object that holds the plug-ins; kept across scene loads.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Plug-in instances loaded onto the current ManagerObject.</summary>
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>Adds each [BepInPlugin] type of the assembly to the manager object; each Awake runs at once.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                Plugins.Clear();
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in types)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    Plugins.Add(plugin);
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e));
                }
            }
            return loaded;
        }
    }
}
