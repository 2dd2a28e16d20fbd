// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): only the
// members the plugin calls. The real loader is not served by any registry here.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid) => DependencyGUID = dependencyGuid;
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // Settable so that tests can point the config files at a folder of their own.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, whereas in BepInEx a set raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, Func<object> value)> bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    stored[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second entry and writes the key
            // twice, whereas BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // A value that does not parse as T leaves the default, as the loader does.
            if (stored.TryGetValue(section + "\n" + key, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var group in bound.GroupBy(e => e.section))
                {
                    w.WriteLine($"[{group.Key}]");
                    foreach (var e in group)
                        w.WriteLine($"\n## {e.description}\n{e.key} = {Convert.ToString(e.value(), CultureInfo.InvariantCulture)}");
                    w.WriteLine();
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each entry to its log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
