// The host's part, no more: sets the config folder, adds the plug-in as the mod loader does, wakes
// the game's classes, makes the local player with a camera, then reads player commands from
// standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using EvvaRel;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Fixed game time that each stepped frame takes; wait and hold turn their seconds into a count
    /// of these steps in Run.
    /// </summary>
    private const float FrameSeconds = 0.02f;

    private static void Main(string[] args)
    {
        // The first argument names the config folder; without one it is the config folder beside
        // this source file's folder. It must be set before the plug-in is added, because the
        // plug-in base constructor builds its .cfg path from Paths.ConfigPath.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetDirectoryName(SourcePath()), "..", "config"));
        var plugin = new GameObject("BepInEx_Manager");
        plugin.AddComponent<Launch>();

        // Each AddComponent wakes the new component at once (Awake, then OnEnable), so these lines
        // also fix the order in which the game's classes start. The next line reads
        // Localization.instance only so that its getter runs here, and drops the value.
        new GameObject("_GameMain").AddComponent<AudioMan>();
        _ = Localization.instance;
        new GameObject("StartGui").AddComponent<FejdStartup>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("Player").AddComponent<Player>();
        Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.5f, 0f);

        // The hammer's build piece table, found among the scene's named prefabs by the stable hash
        // of "Hammer"; place looks up pieces by prefab name in its m_pieces list.
        PieceTable hammer = ZNetScene.instance.m_namedPrefabs["Hammer".GetStableHashCode()].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Counts placed pieces so each one goes 1.5 units further along x: the first at (0, 1.5,
        // 2), the second at (1.5, 1.5, 2).
        int placed = 0;

        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            Console.WriteLine("> " + line);
            // Found before the command so hover and use can fall through to "No painting in view"
            // when the camera sees none.
            PaintingFrame frame = InView(camera);

            switch (words[0])
            {
                // The when clauses check the word count; a known command with the wrong count
                // reaches default as unknown.
                case "place" when words.Length == 2:
                    GameObject prefab = hammer.m_pieces.Find(p => p.name == words[1]);
                    if (prefab == null)
                    {
                        Console.WriteLine("Unknown piece: " + words[1]);
                        break;
                    }
                    GameObject piece = UnityEngine.Object.Instantiate(prefab);
                    piece.transform.position = new Vector3(1.5f * placed++, 1.5f, 2f);
                    // Aims the camera at the new piece so the next raycast can hit it; for the
                    // first piece, seen from (0, 1.5, 0), forward becomes (0, 0, 1).
                    camera.transform.forward = (piece.transform.position - camera.transform.position).normalized;
                    break;
                case "hover" when frame != null:
                    Console.WriteLine(frame.GetHoverText());
                    break;
                case "use" when frame != null:
                    // With no second word the modifier is KeyCode.None, which is pressed and
                    // released like any key; an unrecognised word gives null.
                    KeyCode? modifier = words.Length < 2 ? KeyCode.None : words[1] switch
                    {
                        "shift" => KeyCode.LeftShift,
                        "alt" => KeyCode.LeftAlt,
                        "ctrl" => KeyCode.LeftControl,
                        _ => null
                    };
                    if (modifier == null)
                    {
                        Console.WriteLine("Unknown modifier: " + words[1]);
                        break;
                    }
                    // No frame runs while the key is held, so GetKey is true during Interact but
                    // GetKeyDown is not, because SetKey marks the key as going down in the next
                    // frame.
                    Host.SetKey(modifier.Value, true);
                    frame.Interact(Player.m_localPlayer, false, false);
                    Host.SetKey(modifier.Value, false);
                    break;
                case "hover":
                case "use":
                    Console.WriteLine("No painting in view");
                    break;
                case "hold" when words.Length == 3:
                    if (!Enum.TryParse(words[1], true, out KeyCode key))
                    {
                        Console.WriteLine("Unknown key: " + words[1]);
                        break;
                    }
                    Host.SetKey(key, true);
                    Run(Seconds(words[2]));
                    Host.SetKey(key, false);
                    break;
                case "wait" when words.Length == 2:
                    Run(Seconds(words[1]));
                    break;
                case "set" when words.Length == 3:
                    // Matches the key in any section and takes the first match; with none,
                    // FirstOrDefault gives a default pair whose Value is null.
                    var entry = plugin.GetComponent<Launch>().Config.FirstOrDefault(e => e.Key.Key == words[1]).Value;
                    if (entry == null)
                        Console.WriteLine("Unknown setting: " + words[1]);
                    else
                        entry.SetSerializedValue(words[2]);
                    break;
                case "language" when words.Length == 2:
                    Localization.instance.SetupLanguage(words[1]);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }

            // Found again because place may have turned the camera.
            frame = InView(camera);
            Material material = frame != null ? frame.targetRenderer.sharedMaterial : null;
            if (material != null)
                Console.WriteLine($"  applied: texture={material.mainTexture?.name} scale={material.GetTextureScale("_MainTex")} offset={material.GetTextureOffset("_MainTex")}");
        }

        UnityEngine.Object.Destroy(plugin);
        int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Launch.PluginGUID));
        Console.WriteLine($"Plug-in destroyed; methods still patched by it: {patched}");
    }

    /// <summary>The painting the camera looks at, as the player's hover finds it.</summary>
    private static PaintingFrame InView(Camera camera)
    {
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        // -5 has every bit set but bit 2, the same mask as Physics.DefaultRaycastLayers.
        // GetComponentInParent lets a hit on a child collider find the frame above it.
        return Physics.Raycast(ray, out RaycastHit hit, 10f, -5, QueryTriggerInteraction.Ignore) ? hit.collider.GetComponentInParent<PaintingFrame>() : null;
    }

    private static float Seconds(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 0f;

    /// <summary>Steps frames for the given game time.</summary>
    private static void Run(float seconds)
    {
        // The 1E-4 margin keeps float rounding from adding a step: for 0.1 s, five steps run.
        // Other times round up: 0.05 s gives three steps.
        for (float t = 0f; t < seconds - 1E-4f; t += FrameSeconds)
            Host.Step(FrameSeconds);
    }

    private static string SourcePath([CallerFilePath] string path = "") => path;
}
