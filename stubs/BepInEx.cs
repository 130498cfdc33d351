// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, a config file that
// reads and writes BepInEx/config/<GUID>.cfg under the working folder, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Lines are "[Section]", "Key = value", and "#" comments. A bound key that the file lacks is
    /// appended with its description and default, so a value edited in the file wins at the next load.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    _lastSection = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _values[_lastSection + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, even for a key bound before, where BepInEx hands back
            // the entry it already holds for that section and key.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                return entry;
            }

            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            string block = (_lastSection == section ? "" : $"[{section}]\n") +
                           $"## {description}\n# Default value: {value}\n{key} = {value}\n\n";
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Only the new block is appended, where BepInEx rewrites the whole file from all its
            // entries on a new bind.
            File.AppendAllText(_path, block);
            _lastSection = section;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
