// Stand-in for the BepInEx mod loader, which no machine here has: the plug-in attribute, the
// plug-in base class, the config folder, .cfg settings and the log. Only what EvvaRel, its
// example and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped, unlike BepInEx, whose attribute keeps it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the folder that holds the plug-ins' .cfg files.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    /// <summary>The settings of one .cfg file: <c>[Section]</c> lines, then <c>Key = value</c> lines.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_fileValues = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// saveOnInit is ignored and the file is only read, unlike BepInEx, which saves settings
        /// back to the file.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath))
                return;

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    m_fileValues[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The value comes from the file when it has this entry, else it is the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(definition, defaultValue);
            if (m_fileValues.TryGetValue(definition, out string text))
                entry.SetSerializedValue(text);
            m_entries[definition] = entry;
            return entry;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition)
        {
            Definition = definition;
        }

        public ConfigDefinition Definition { get; }

        /// <summary>Sets the value from its text form, as written in a .cfg file.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue) : base(definition)
        {
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value))
                    return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Text that does not convert throws here, unlike BepInEx, which logs a warning and keeps
        /// the old value.
        /// </summary>
        public override void SetSerializedValue(string value)
            => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
