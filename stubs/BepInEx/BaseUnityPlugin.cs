// Stand-in for BepInEx's plug-in attribute and base class (the real loader cannot be had here):
// BaseUnityPlugin is a MonoBehaviour whose Logger and Config are ready before the plug-in's Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin type as a plug-in for the chainloader.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public string Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Log source named after the plug-in's Name.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>Settings stored in BepInEx/config/&lt;GUID&gt;.cfg under the game folder.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), false, meta);
        }
    }
}
