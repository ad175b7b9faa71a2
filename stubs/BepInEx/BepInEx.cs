// Replacement for the BepInEx mod loader: plugin attribute and base class, logging, the loader, and .cfg settings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        // Made on first use: the config path may be set by the host until the plugin first reads it.
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);

        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            // Plugins come from one given assembly, with no dependency ordering or duplicate-GUID
            // check. BepInEx's Chainloader instead scans the plugins folder, orders plugins by
            // their dependencies and skips duplicate GUIDs.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null)
                {
                    continue;
                }
                GameObject host = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                plugins.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return plugins;
        }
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

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract string SettingType { get; }
        internal abstract string SerializedDefault { get; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);

        internal static string Serialize(Type type, object value)
        {
            string text = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
            return type == typeof(bool) ? text.ToLowerInvariant() : text;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        // Setting a value writes the file, as a change made in game is kept.
        public T Value
        {
            get => value;
            // Every set saves the file and raises no SettingChanged event. In BepInEx, the set
            // notifies listeners and saves only when the file's SaveOnConfigSet is on.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal override string SettingType => typeof(T).Name;
        internal override string SerializedDefault => Serialize(typeof(T), DefaultValue);
        internal override string GetSerializedValue() => Serialize(typeof(T), value);

        // A value the file cannot give as T leaves the default, as BepInEx does.
        internal override void SetSerializedValue(string text)
        {
            try
            {
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                Debug.LogWarning("Config " + Section + "." + Key + ": '" + text + "' is not a " + typeof(T).Name + ", using the default");
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, including those of settings no plugin has bound yet, which are kept on save.
        private readonly Dictionary<(string section, string key), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Read();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null)
            {
                return (ConfigEntry<T>)known;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        internal void Save()
        {
            foreach (ConfigEntryBase entry in entries)
            {
                fileValues[(entry.Section, entry.Key)] = entry.GetSerializedValue();
            }
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<(string section, string key), string>> section in fileValues.GroupBy(v => v.Key.section).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (KeyValuePair<(string section, string key), string> setting in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section.Key && e.Key == setting.Key.key);
                    text.Append('\n');
                    if (entry != null)
                    {
                        text.Append("## ").Append(entry.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType).Append('\n');
                        text.Append("# Default value: ").Append(entry.SerializedDefault).Append('\n');
                    }
                    text.Append(setting.Key.key).Append(" = ").Append(setting.Value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
