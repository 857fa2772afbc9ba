// Stand-in for the BepInEx 5 mod loader: the plugin attribute and base class, logging, config
// files and paths, only as far as the plugin calls them. The host (the example, a test) plays the
// chainloader: it sets Paths and adds the plugin class to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Sets up the log source and the config file from the class's BepInPlugin, as the loader does.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }

        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error", data); }

        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Plain "[Section]" and "Key = Value" text. A bound entry takes the file's value where the
    /// file holds its key, and the file is written again on every bind and every set.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> loaded = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                int equals = line.IndexOf('=');
                if (!line.StartsWith("#") && equals > 0)
                    loaded[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (loaded.TryGetValue(section + "." + key, out string text))
                entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                    sb.Append("[" + entry.Section + "]\n\n");
                section = entry.Section;
                sb.Append("## " + entry.Description + "\n" + entry.Key + " = " + entry.GetSerializedValue() + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }

        public string Key { get; protected set; }

        public string Description { get; protected set; }

        internal abstract string GetSerializedValue();

        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T defaultValue)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string GetSerializedValue()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enums by name; a value that does not parse keeps the default.
        /// </summary>
        internal override void SetSerializedValue(string text)
        {
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
        }
    }
}
