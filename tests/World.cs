using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using Xunit;

// The plug-in's start fills static tables once, so the tests share one game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaRel.Tests
{
    /// <summary>
    /// The game as a player meets it: the plug-in added as the mod loader adds it, with a config
    /// folder of its own, the game's classes woken, and a local player whose camera looks at the
    /// one painting placed from the Hammer.
    /// </summary>
    internal static class World
    {
        public const string Index = "EvvaRel.painting_image_index";
        public const string Zoom = "EvvaRel.painting_zoom";
        public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "evvarel-tests-" + Environment.ProcessId);
        public static GameObject Plugin;
        public static Camera Camera;
        private static GameObject s_placed;

        /// <summary>Starts the game, or starts it again after the plug-in was unloaded.</summary>
        public static void Start()
        {
            if (Plugin)
                return;

            string translations = Directory.CreateDirectory(Path.Combine(ConfigPath, "EvvaRel-translation")).FullName;
            File.WriteAllText(Path.Combine(ConfigPath, Launch.PluginGUID + ".cfg"), "[Editor]\nMaxZoom = 3\n");
            File.Copy(Path.Combine(SourceDir(), "..", "config", "EvvaRel-translation", "English.json"), Path.Combine(translations, "English.json"), true);
            File.WriteAllText(Path.Combine(translations, "German.json"), "{\"piece_painting_small\": \"Kleines Bild\", \"paintingframe_use_change\": \"Nächstes Bild\"}");
            File.WriteAllText(Path.Combine(translations, "Broken.json"), "[\"Bild\", \"Rahmen\"]");
            Paths.ConfigPath = ConfigPath;

            Plugin = new GameObject("BepInEx_Manager");
            Plugin.AddComponent<Launch>();
            new GameObject("_GameMain").AddComponent<AudioMan>();
            new GameObject("StartGui").AddComponent<FejdStartup>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            if (Camera)
                return;
            new GameObject("_Game").AddComponent<Game>();
            new GameObject("Player").AddComponent<Player>();
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
        }

        public static long LocalPlayer => Game.instance.GetPlayerProfile().GetPlayerID();

        public static GameObject Prefab(string name) => Launch.PaintingPiecePrefabs.First(p => p.name == name);

        /// <summary>Places the piece from the Hammer's table in front of the camera, in place of the last one.</summary>
        public static PaintingFrame Place(string name = "piece_painting_small_bal")
        {
            Start();
            if (s_placed)
                UnityEngine.Object.Destroy(s_placed);
            PieceTable hammer = ZNetScene.instance.m_namedPrefabs["Hammer".GetStableHashCode()].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            s_placed = UnityEngine.Object.Instantiate(hammer.m_pieces.Find(p => p.name == name));
            s_placed.transform.position = new Vector3(0f, 1.5f, 2f);
            Camera.transform.position = new Vector3(0f, 1.5f, 0f);
            Camera.transform.forward = new Vector3(0f, 0f, 1f);
            return s_placed.GetComponent<PaintingFrame>();
        }

        public static ZDO Zdo(PaintingFrame frame) => frame.GetComponent<ZNetView>().GetZDO();
        public static Material Material(PaintingFrame frame) => frame.targetRenderer.sharedMaterial;
        public static Vector2 Scale(PaintingFrame frame) => Material(frame).GetTextureScale("_MainTex");
        public static Vector2 Offset(PaintingFrame frame) => Material(frame).GetTextureOffset("_MainTex");

        /// <summary>The player presses Use with the modifier held; returns what was printed.</summary>
        public static string Use(PaintingFrame frame, KeyCode modifier = KeyCode.None) => Output(() =>
        {
            Host.SetKey(modifier, true);
            frame.Interact(Player.m_localPlayer, false, false);
            Host.SetKey(modifier, false);
        });

        public static string Hold(KeyCode key, float seconds) => Output(() =>
        {
            Host.SetKey(key, true);
            Run(seconds);
            Host.SetKey(key, false);
        });

        /// <summary>Frames of 20 ms for the given game time.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 1E-4f; t += 0.02f)
                Host.Step(0.02f);
        }

        /// <summary>Another player's edit lock, as their client writes it.</summary>
        public static void Lock(ZDO zdo, long player, double seconds)
        {
            zdo.Set("EvvaRel.in_use", true);
            zdo.Set("EvvaRel.editor_player_id", player);
            zdo.Set("EvvaRel.editor_timeout", DateTime.UtcNow.AddSeconds(seconds).Ticks);
        }

        /// <summary>A runtime change of a setting, as a settings manager makes it.</summary>
        public static void Set(string key, string value)
            => Plugin.GetComponent<Launch>().Config.First(e => e.Key.Key == key).Value.SetSerializedValue(value);

        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        private static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
    }
}
