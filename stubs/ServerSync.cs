// Stand-in for ServerSync, the config-sync library built into mods. There is no server here, so a
// ConfigSync only keeps what is registered with it.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        /// <summary>The entry that decides whether the server's values override local ones.</summary>
        public ConfigEntryBase LockingConfigEntry { get; private set; }
        public readonly List<OwnConfigEntryBase> ConfigEntries = new List<OwnConfigEntryBase>();

        public ConfigSync(string name)
        {
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfigEntry = lockingConfig;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            ConfigEntries.Add(synced);
            return synced;
        }
    }

    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }
}
