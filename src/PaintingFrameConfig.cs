/*
 * Binds the plug-in's BepInEx settings. Five gameplay and editor settings are registered for
 * server sync through BindSynced, LockConfiguration is registered as the locking entry, and
 * AudioDebugLogging stays local. A change to any of the five synced settings reapplies runtime
 * settings to loaded prefabs. Bind must run after ServerSyncBridge.Initialize.
 */
using BepInEx.Configuration;
using Brivovel.Shared;

namespace EvvaRel
{
    internal static class PaintingFrameConfig
    {
        /// <summary>
        /// These stay null until Bind has run, so any code that reads them must run after Bind.
        /// </summary>
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> RequireWardAccess;
        internal static ConfigEntry<float> LockTimeoutSeconds;
        internal static ConfigEntry<float> ZoomStep;
        internal static ConfigEntry<float> MaxZoom;
        internal static ConfigEntry<float> MoveStep;
        internal static ConfigEntry<bool> AudioDebugLogging;

        internal static void Bind(ConfigFile config)
        {
            LockConfiguration = config.Bind("Server", "LockConfiguration", true, "Lock synchronized EvvaRel settings to the server/host values.");
            // Registered as the locking entry, so the sync library uses it to decide whether the
            // server's values apply to the other synced entries.
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

            RequireWardAccess = BindSynced(config, "Interaction", "RequireWardAccess", true, "Require PrivateArea/ward access before a player may edit a painting.");
            LockTimeoutSeconds = BindSynced(config, "Interaction", "EditLockTimeoutSeconds", 10f, "How long an abandoned painting edit lock remains valid before another player may take it over.");
            ZoomStep = BindSynced(config, "Editor", "ZoomStep", 0.1f, "Base zoom speed used by the painting editor.");
            MaxZoom = BindSynced(config, "Editor", "MaxZoom", 4f, "Maximum painting image zoom. Values below 1 are clamped by the component.");
            MoveStep = BindSynced(config, "Editor", "MoveStep", 0.025f, "Base image pan speed used by the painting editor.");

            // Plain Bind without registration keeps this setting on the local client only.
            AudioDebugLogging = config.Bind("Diagnostics", "AudioDebugLogging", false, "Enable detailed AudioRoutingService logging. Local client setting; not synchronized.");

            // The same handler is attached to all five synced settings, so a change to any one of
            // them reapplies everything.
            RequireWardAccess.SettingChanged += OnGameplaySettingChanged;
            LockTimeoutSeconds.SettingChanged += OnGameplaySettingChanged;
            ZoomStep.SettingChanged += OnGameplaySettingChanged;
            MaxZoom.SettingChanged += OnGameplaySettingChanged;
            MoveStep.SettingChanged += OnGameplaySettingChanged;
        }

        /// <summary>
        /// Binds the entry and registers it for sync in one step, then returns the entry for the
        /// caller to store.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key, T value, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, value, description);
            ServerSyncBridge.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Ignores sender and arguments, so any change reapplies all runtime settings to the loaded
        /// prefabs.
        /// </summary>
        private static void OnGameplaySettingChanged(object sender, System.EventArgs e)
        {
            PrefabSetup.ApplyRuntimeSettingsToLoadedPrefabs();
        }
    }
}
