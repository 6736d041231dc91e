/*
 * Acts as the plug-in entry point. Awake runs a fixed start-up sequence: it sets up server config
 * sync, binds settings, sets up audio logging, loads translations, loads the embedded asset
 * bundle, then loads textures and "piece_" prefabs from it, passes those prefabs to audio routing,
 * and applies Harmony patches. A nested patch hooks the first of AudioMan's Awake, Start or
 * OnEnable that exists, so audio routing sees each AudioMan instance. OnDestroy removes this
 * plug-in's patches and drops the sync object.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using Brivovel.Shared;
using System.Collections.Generic;
using UnityEngine;

namespace EvvaRel
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.paintingframe";
        public const string PluginName = "EvvaRel";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Matched against embedded resource names by suffix, so the spelling here must match the
        /// end of the resource name exactly.
        /// </summary>
        private const string BundleResourceName = "paitingframe";
        private const string AssetBasePath = "Assets/Custom/EvvaRel/";
        private const string PiecesPath = "Assets/Custom/EvvaRel/Pieces/";
        private const string BackgroundsPath = "Assets/Custom/EvvaRel/Backgrounds/";

        /// <summary>
        /// Uses the plug-in GUID as the Harmony ID, which lets UnpatchSelf remove only the patches
        /// made under this ID.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        public static JsonLoader jsonLoader = new JsonLoader();
        public static Launch Instance;

        private AssetBundle assetBundle;

        /// <summary>
        /// Static lists filled by the loaders below. Each loader clears its list first, so calling
        /// it again does not add duplicates.
        /// </summary>
        public static readonly List<GameObject> PaintingPiecePrefabs = new List<GameObject>();
        public static readonly List<Texture2D> AllPaintingTextures = new List<Texture2D>();

        private void Awake()
        {
            Instance = this;
            // Must run before PaintingFrameConfig.Bind, because Bind registers entries through
            // ServerSyncBridge, which uses the sync object created here.
            ServerSyncBridge.Initialize(PluginGUID, PluginName, PluginVersion);
            PaintingFrameConfig.Bind(Config);
            AudioRoutingService.ConfigureLogging(message => Logger.LogInfo(message), message => Logger.LogWarning(message), message => Logger.LogError(message));
            AudioRoutingService.DebugLogging = PaintingFrameConfig.AudioDebugLogging.Value;
            // Keeps the audio debug flag in step when the setting changes at runtime, not only at
            // start-up.
            PaintingFrameConfig.AudioDebugLogging.SettingChanged += (_, _) => AudioRoutingService.DebugLogging = PaintingFrameConfig.AudioDebugLogging.Value;

            jsonLoader.loadJson();

            // The texture and prefab loaders both depend on the bundle. If the bundle fails to
            // load, each one logs an error and leaves its list empty.
            LoadAssetBundle();
            LoadPaintingTextures();
            LoadPaintingPrefabs();
            // Runs only after the prefab list is filled, so audio routing sees the loaded pieces.
            AudioRoutingService.Process(PaintingPiecePrefabs);

            harmony.PatchAll();

            Debug.Log($"[{PluginName}] Awake finished. Prefabs={PaintingPiecePrefabs.Count}, Textures={AllPaintingTextures.Count}");
        }

        [HarmonyPatch]
        private static class AudioMan_Initialize_Patch
        {
            /// <summary>
            /// Returns the first of Awake, Start or OnEnable that AudioMan declares. If none exist,
            /// it throws rather than returning null.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
                => AccessTools.Method(typeof(AudioMan), "Awake")
                   ?? AccessTools.Method(typeof(AudioMan), "Start")
                   ?? AccessTools.Method(typeof(AudioMan), "OnEnable")
                   ?? throw new System.MissingMethodException(typeof(AudioMan).FullName, "Awake/Start/OnEnable");
            /// <summary>
            /// Runs after the chosen AudioMan method and hands that instance to audio routing.
            /// </summary>
            private static void Postfix(AudioMan __instance) => AudioRoutingService.OnAudioManAwake(__instance);
        }

        private void OnDestroy()
        {
            harmony.UnpatchSelf();
            ServerSyncBridge.Reset();
        }

        private void LoadAssetBundle()
        {
            assetBundle = GetAssetBundleFromResources(BundleResourceName);

            if (assetBundle == null)
            {
                Debug.LogError($"[{PluginName}] Failed to load asset bundle from embedded resources: {BundleResourceName}");
                return;
            }

            Debug.Log($"[{PluginName}] Asset bundle loaded: {BundleResourceName}");
        }

        private void LoadPaintingTextures()
        {
            AllPaintingTextures.Clear();

            if (assetBundle == null)
            {
                Debug.LogError($"[{PluginName}] Cannot load textures because asset bundle is null.");
                return;
            }

            // Each name is joined to BackgroundsPath, so "blank-canvas.png" is loaded from
            // "Assets/Custom/EvvaRel/Backgrounds/blank-canvas.png". Names that fail to load are
            // skipped, which shifts the list positions of the textures after them.
            string[] textureNames =
            {
                "blank-canvas.png",
                "ola-nordmann-apple-release.jpg",
                "ola-nordmann-ashlands-encounter.jpg",
                "ola-nordmann-ashlands-fortress.jpg",
                "ola-nordmann-ashlands-ruins.jpg",
                "ola-nordmann-ashlands-ship.jpg",
                "ola-nordmann-bog-witch.jpg",
                "ola-nordmann-mistletoe.jpg",
                "ola-nordmann-the-battle.jpg",
                "ola-nordmann-valheim-base.jpg",
                "ola-nordmann-valheim-dragons.jpg",
                "ola-nordmann-valheim-gjall.jpg",
                "ola-nordmann-valheim-halloween.jpg",
                "ola-nordmann-valheim-halloween2.jpg",
                "ola-nordmann-valheim-hildir.jpg",
                "ola-nordmann-valheim-midsummer.jpg",
                "ola-nordmann-valheim-mistlands.jpg",
                "ola-nordmann-valheim-misunderstanding.jpg",
                "ola-nordmann-valheim-seeker.jpg",
                "ola-nordmann-valheim-serpent.jpg",
                "ola-nordmann-valheim-valborg.jpg",
                "ola-nordmann-valheim-valentine.jpg",
                "ola-nordmann-valheim-xbox.jpg",
                "ola-nordmann-valheim-yule.jpg"
            };

            foreach (string textureName in textureNames)
            {
                string texturePath = BackgroundsPath + textureName;
                Texture2D texture = assetBundle.LoadAsset<Texture2D>(texturePath);

                if (texture == null)
                {
                    Debug.LogWarning($"[{PluginName}] Missing texture: {texturePath}");
                    continue;
                }

                AllPaintingTextures.Add(texture);
            }

            Debug.Log($"[{PluginName}] Loaded painting textures: {AllPaintingTextures.Count}");
        }

        private void LoadPaintingPrefabs()
        {
            PaintingPiecePrefabs.Clear();

            if (assetBundle == null)
            {
                Debug.LogError($"[{PluginName}] Cannot load painting prefabs because asset bundle is null.");
                return;
            }

            // Only prefabs whose name starts with "piece_", ignoring case, are kept, so
            // "Piece_Frame" is kept and "frame_piece" is not.
            GameObject[] loadedPrefabs = assetBundle.LoadAllAssets<GameObject>();

            foreach (GameObject prefab in loadedPrefabs)
            {
                if (prefab == null)
                    continue;

                if (!prefab.name.StartsWith("piece_", System.StringComparison.OrdinalIgnoreCase))
                    continue;

                PaintingPiecePrefabs.Add(prefab);
            }

            Debug.Log($"[{PluginName}] Loaded painting prefabs: {PaintingPiecePrefabs.Count}");
        }

        private static AssetBundle GetAssetBundleFromResources(string filename)
        {
            var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // SingleOrDefault gives null when no resource name ends with the file name, and throws
            // when more than one does.
            string resourceName = execAssembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(filename));

            if (string.IsNullOrEmpty(resourceName))
            {
                Debug.LogError($"[{PluginName}] Embedded resource not found: {filename}");
                return null;
            }

            // The using declaration disposes the stream when the method returns, after
            // LoadFromStream has run.
            using var stream = execAssembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                Debug.LogError($"[{PluginName}] Embedded resource stream is null: {resourceName}");
                return null;
            }

            return AssetBundle.LoadFromStream(stream);
        }
    }
}
