// Stand-in for the BepInEx mod loader: the plugin attributes, BaseUnityPlugin with its Config and Logger,
// and a ConfigFile that reads BepInEx/config/<GUID>.cfg under the current folder when that file exists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped; real BepInEx keeps it as a parsed Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, string minimumVersion) { }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public sealed class ManualLogSource
    {
        private readonly string m_name;
        public ManualLogSource(string name) { m_name = name; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + m_name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_name + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plain holder: setting Value raises no SettingChanged event and saves nothing, unlike real
    /// BepInEx.
    /// </summary>
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        // "Section/Key" -> the text after '=' in the file
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) m_read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Reads only: real BepInEx also writes bound entries, with defaults and descriptions, to
        /// the .cfg file; this stub never creates or changes it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_read.TryGetValue(section + "/" + key, out var text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) { } // a value that does not read keeps the default
            }
            return entry;
        }
    }
}
