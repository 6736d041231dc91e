/*
 * Wraps one static ConfigSync instance for the plug-in. Initialize must run before either add
 * method, and after Reset the add methods fail until Initialize runs again.
 */
using BepInEx.Configuration;
using ServerSync;

namespace EvvaRel
{
    internal static class ServerSyncBridge
    {
        private static ConfigSync sync;

        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            // The minimum required version is set to the current version, and ModRequired is set
            // to true.
            sync = new ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = true
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            sync.AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            SyncedConfigEntry<T> synced = sync.AddConfigEntry(entry);
            // Marks the registered entry as synchronized so its value follows the server's.
            synced.SynchronizedConfig = true;
        }

        internal static void Reset()
        {
            sync = null;
        }
    }
}
