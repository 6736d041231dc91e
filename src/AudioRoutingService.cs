using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Brivovel.Shared
{
    /// <summary>
    /// Routes the AudioSources of this add-on's prefabs that have no mixer group to the game's SFX
    /// group, so they follow the game's volume settings. Sources are collected by Process and
    /// routed once AudioMan exists.
    /// </summary>
    public static class AudioRoutingService
    {
        public static bool DebugLogging;

        private static readonly List<AudioSource> sources = new List<AudioSource>();
        private static Action<string> logInfo = message => Debug.Log(message);
        private static Action<string> logWarning = message => Debug.LogWarning(message);
        private static Action<string> logError = message => Debug.LogError(message);

        public static void ConfigureLogging(Action<string> info, Action<string> warning, Action<string> error)
        {
            logInfo = info;
            logWarning = warning;
            logError = error;
        }

        /// <summary>
        /// Collects the unrouted sources below each prefab, inactive ones included, and routes them
        /// at once when AudioMan is already awake.
        /// </summary>
        public static void Process(IEnumerable<GameObject> prefabs)
        {
            int added = 0;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                    continue;

                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source.outputAudioMixerGroup != null || sources.Contains(source))
                        continue;

                    sources.Add(source);
                    added++;
                    if (DebugLogging)
                        logInfo($"[AudioRouting] Collected AudioSource on '{source.name}'");
                }
            }

            logInfo($"[AudioRouting] Collected {added} AudioSources without a mixer group");

            if (AudioMan.instance != null)
                OnAudioManAwake(AudioMan.instance);
        }

        /// <summary>
        /// Routes every collected source to the SFX group of the given AudioMan's master mixer.
        /// </summary>
        public static void OnAudioManAwake(AudioMan audioMan)
        {
            if (audioMan == null || audioMan.m_masterMixer == null)
            {
                logError("[AudioRouting] AudioMan has no master mixer");
                return;
            }

            AudioMixerGroup[] groups = audioMan.m_masterMixer.FindMatchingGroups("SFX");
            if (groups == null || groups.Length == 0)
            {
                logWarning("[AudioRouting] No SFX mixer group found");
                return;
            }

            int routed = 0;
            foreach (AudioSource source in sources)
            {
                if (source == null)
                    continue;

                source.outputAudioMixerGroup = groups[0];
                routed++;
                if (DebugLogging)
                    logInfo($"[AudioRouting] Routed AudioSource on '{source.name}' to '{groups[0].name}'");
            }

            logInfo($"[AudioRouting] Routed {routed} AudioSources to SFX");
        }
    }
}
