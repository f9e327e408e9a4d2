// Stand-in for the BepInEx 5 mod loader: the plug-in attribute and base class, the config file in
// BepInEx/config below the working folder, and the console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" headers and "Key = value" lines; a key the file lacks keeps its default.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (line.Contains('='))
                    _values[section + "/" + line.Split('=')[0].Trim()] = line.Split('=', 2)[1].Trim();
            }
        }

        /// <summary>
        /// Unlike BepInEx, this Bind ignores the description, writes nothing to the file and
        /// returns a new entry on each call; the real ConfigFile saves bound defaults with their
        /// descriptions.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new()
        {
            Value = _values.TryGetValue(section + "/" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue,
        };
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}
