// Stand-in for BepInEx's plug-in base, attributes, paths and chainloader (BepInEx can't be had here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    /// <summary>
    /// Holds only Location here, unlike BepInEx's PluginInfo, which also carries the plugin's
    /// metadata and instance.
    /// </summary>
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Settable; defaults to ./BepInEx/config under the current directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] type of the assembly to "BepInEx_Manager" (kept across scenes), as BepInEx does.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            var log = Logger.CreateLogSource("BepInEx");
            // Plugins are added in the order reflection returns their types, unlike BepInEx's
            // chainloader, which sorts plugins by their declared dependencies and skips duplicate
            // GUIDs.
            foreach (Type t in types)
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}
