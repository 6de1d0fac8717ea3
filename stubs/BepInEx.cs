// Stand-in for the BepInEx 5 mod loader, the host of this plug-in, which no registry serves.
// It holds only what the plugin, the example and the tests call: the plugin base class with its
// logger and config file, the game's paths, and the Chainloader that loads plugin DLLs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        /// <summary>
        /// The path of the DLL the plugin was loaded from.
        /// </summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        internal static void SetGameRoot(string gameRoot)
        {
            ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            PluginPath = Path.Combine(gameRoot, "BepInEx", "plugins");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every DLL under the game's BepInEx/plugins folder and starts its plugins.
        /// </summary>
        public static void Start(string gameRoot)
        {
            string plugins = Path.Combine(gameRoot, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Start(gameRoot, Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).Select(Assembly.LoadFrom));
        }

        /// <summary>
        /// Creates each [BepInPlugin] class of the assemblies on its own GameObject, kept across
        /// scene loads; Unity then calls its Awake.
        /// </summary>
        public static void Start(string gameRoot, IEnumerable<Assembly> assemblies)
        {
            Paths.SetGameRoot(gameRoot);
            PluginInfos.Clear();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    PluginInfo info = new PluginInfo { Location = assembly.Location };
                    PluginInfos[metadata.GUID] = info;
                    GameObject holder = new GameObject(metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        private void Log(string level, object data) => Console.WriteLine($"[{level} :{sourceName}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Settings read from a BepInEx .cfg file: "[Section]" headers, then "Key = Value" lines;
    /// lines starting with '#' are comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The value the file sets for the section and key, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (values.TryGetValue((section, key), out string text))
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
