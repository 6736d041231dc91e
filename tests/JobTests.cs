/*
 * Exercises the painting plug-in end to end as each job (J1 to J9) would run in the game. Most
 * tests first call World.Start or World.Place, then drive the game with World.Use, Hold and Run.
 * They judge the result from Harmony patch info, the frame's ZDO, the renderer's material and log
 * text captured by World.Output. Tests that change global state, such as config values, the
 * texture list or the language, set it back before they end so later tests see the defaults.
 */
using System.Linq;
using System.Reflection;
using Brivovel.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace EvvaRel.Tests
{
    /// <summary>One test a job (J1 to J9), through the plug-in as the mod loader and the game join it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Log text printed when an edit is committed with Ctrl+E.
        /// </summary>
        private const string Saved = "Painting saved";
        /// <summary>
        /// Part of the edit-mode controls text, which the hover shows only while the frame is being
        /// edited.
        /// </summary>
        private const string EditControls = "[+/-] Zoom";

        [Fact]
        public void J1_StartLoadsBundleAndTranslationsAndPatches_UnloadUnpatches()
        {
            // Start is expected to load 24 textures and 6 piece prefabs from the bundle, so the
            // counts below pin the bundle contents.
            World.Start();

            Assert.Equal(24, Launch.AllPaintingTextures.Count);
            Assert.Equal(6, Launch.PaintingPiecePrefabs.Count);
            Assert.Equal("Small painting", BrivovelTranslator.getLanguage("English")["piece_painting_small"]);
            Assert.Equal("Kleines Bild", BrivovelTranslator.getLanguage("German")["piece_painting_small"]);
            // A language whose translation data cannot be read yields null rather than an empty
            // table.
            Assert.Null(BrivovelTranslator.getLanguage("Broken"));
            Assert.Contains(Launch.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Owners);
            Assert.Contains(Launch.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(AudioMan), "Awake")).Owners);

            // Destroying the plug-in object must remove every patch owned by its GUID, and
            // starting again must reapply them.
            Object.Destroy(World.Plugin);

            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Launch.PluginGUID));

            World.Start();
            Assert.Contains(Launch.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Owners);
        }

        [Fact]
        public void J2_SettingsComeFromTheCfgAreSyncedAndReachThePrefabs()
        {
            World.Start();
            // The ConfigSync instance sits in a private static field, so it is read by reflection;
            // a rename of that type or field breaks this line.
            var sync = (ServerSync.ConfigSync)typeof(Launch).Assembly.GetType("EvvaRel.ServerSyncBridge")
                .GetField("sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal("LockConfiguration", sync.LockingConfigEntry.Definition.Key);
            // The order matters, since Assert.Equal compares the sequences. AudioDebugLogging is
            // absent, so it stays a local, unsynced setting.
            Assert.Equal(new[] { "RequireWardAccess", "EditLockTimeoutSeconds", "ZoomStep", "MaxZoom", "MoveStep" },
                sync.ConfigEntries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig.Definition.Key));
            Assert.All(Launch.PaintingPiecePrefabs, p => Assert.Equal(3f, p.GetComponent<PaintingFrame>().maxZoom));

            // A changed MaxZoom reaches the existing prefabs at once. It is set back to 3 so later
            // tests see the default.
            World.Set("MaxZoom", "2");
            Assert.All(Launch.PaintingPiecePrefabs, p => Assert.Equal(2f, p.GetComponent<PaintingFrame>().maxZoom));
            World.Set("MaxZoom", "3");

            World.Set("AudioDebugLogging", "true");
            Assert.True(AudioRoutingService.DebugLogging);
            World.Set("AudioDebugLogging", "false");
            Assert.False(AudioRoutingService.DebugLogging);
        }

        [Fact]
        public void J3_WordsReachLocalizationAtStartMenuAndLanguageSetup()
        {
            World.Start();
            // The stale word shows that waking the start menu writes the plug-in's words over
            // whatever Localization already holds.
            Localization.instance.AddWord("piece_painting_small", "stale");

            new GameObject("StartGui").AddComponent<FejdStartup>();
            Assert.Equal("Small painting", Localization.instance.Localize("$piece_painting_small"));

            Localization.instance.SetupLanguage("German");
            Assert.Equal("Kleines Bild", Localization.instance.Localize("$piece_painting_small"));
            Localization.instance.SetupLanguage("English");
        }

        [Fact]
        public void J4_SceneWakeRegistersEachPieceWithTheHammer()
        {
            World.Start();
            // Output is captured while ZNetScene wakes, because the build-piece audit line is
            // logged at that moment.
            string log = World.Output(() => new GameObject("_ZNetScene").AddComponent<ZNetScene>());
            ZNetScene scene = ZNetScene.instance;
            // The hammer's piece table is found through the scene's hash-keyed prefab lookup, the
            // same lookup the registration must fill.
            PieceTable hammer = scene.m_namedPrefabs["Hammer".GetStableHashCode()].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

            foreach (GameObject prefab in Launch.PaintingPiecePrefabs)
            {
                Assert.Contains(prefab, scene.m_prefabs);
                Assert.Same(prefab, scene.m_namedPrefabs[prefab.name.GetStableHashCode()]);
                Assert.Contains(prefab, hammer.m_pieces);
                Assert.NotNull(prefab.GetComponent<ZNetView>());
                Piece piece = prefab.GetComponent<Piece>();
                Assert.StartsWith("$piece_painting_", piece.m_name);
                Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
                // Each piece must point at the scene's workbench CraftingStation instance, not a
                // copy.
                Assert.Same(scene.m_namedPrefabs["piece_workbench".GetStableHashCode()].GetComponent<CraftingStation>(), piece.m_craftingStation);
                Assert.Equal(4, piece.m_resources.Length);
                Assert.NotNull(piece.m_icon);
                PaintingFrame frame = prefab.GetComponent<PaintingFrame>();
                Assert.Same(prefab.transform.Find("PicturePlane").GetComponent<Renderer>(), frame.targetRenderer);
                Assert.Equal(24, frame.textures.Count);
                Assert.Equal(piece.m_name, frame.hoverName);
            }
            // The audit line sums up all six prefabs, and every problem count must be zero.
            Assert.Contains("Build-piece metadata audit: total=6, noPiece=0, disabled=0, zeroUsage=0, invalidCategory=0, missingIcon=0", log);
        }

        [Fact]
        public void J5_AudioSourcesGoToTheSfxGroupWhenAudioManWakes()
        {
            World.Start();
            // With AudioMan gone there is no mixer, so Process can only collect the source. It is
            // routed later, once AudioMan wakes.
            Object.Destroy(AudioMan.instance.gameObject);
            AudioSource source = new GameObject("chime").AddComponent<AudioSource>();

            string collected = World.Output(() => AudioRoutingService.Process(new[] { source.gameObject }));
            Assert.Null(source.outputAudioMixerGroup);
            Assert.Contains("Collected 1 AudioSources", collected);
            // Without debug logging the collect step names no objects, so the source name must not
            // appear.
            Assert.DoesNotContain("'chime'", collected);

            AudioRoutingService.DebugLogging = true;
            // Waking AudioMan routes the source collected earlier. Debug logging is on only here,
            // so the per-source line can be checked.
            string routed = World.Output(() => new GameObject("_GameMain").AddComponent<AudioMan>());
            AudioRoutingService.DebugLogging = false;
            Assert.Equal("SFX", source.outputAudioMixerGroup.name);
            Assert.Contains("Routed AudioSource on 'chime' to 'SFX'", routed);

            AudioMixer mixer = AudioMan.instance.m_masterMixer;
            // A mixer with only a Music group has no SFX group, so routing logs a warning and
            // leaves the new source unrouted; the real mixer is restored afterwards.
            AudioMan.instance.m_masterMixer = new AudioMixer("Master", "Master", "Master/Music");
            AudioSource unrouted = new GameObject("hum").AddComponent<AudioSource>();
            string warned = World.Output(() => AudioRoutingService.Process(new[] { unrouted.gameObject }));
            AudioMan.instance.m_masterMixer = mixer;
            Assert.Contains("[Warning:EvvaRel] [AudioRouting] No SFX mixer group found", warned);
            Assert.Null(unrouted.outputAudioMixerGroup);
        }

        [Fact]
        public void J6_HoverTextShowsPictureControlsAndItsVariants()
        {
            PaintingFrame frame = World.Place();
            string hover = frame.GetHoverText();
            Assert.StartsWith("Small painting (1/24)\n", hover);
            Assert.Contains("[<color=yellow><b>E</b></color>] Next picture", hover);
            Assert.Contains("[<color=yellow><b>Shift+E</b></color>] Previous picture", hover);
            Assert.Contains("[<color=yellow><b>Alt+E</b></color>] Default picture", hover);
            Assert.Contains("[<color=yellow><b>Ctrl+E</b></color>] Edit frame", hover);

            World.Use(frame, KeyCode.LeftControl);
            // In edit mode the hover keeps the "(1/24)" title but swaps the use hints for the edit
            // controls. The second Ctrl+E leaves edit mode again.
            Assert.Equal("Small painting (1/24)\n" + Localization.instance.Localize("$paintingframe_edit_controls"), frame.GetHoverText());
            World.Use(frame, KeyCode.LeftControl);

            // Player 42 is not the local player, so the hover drops the picture counter and shows
            // the in-use line instead.
            World.Lock(World.Zdo(frame), 42L, 10);
            Assert.Equal("Small painting\n<color=orange>Someone else is editing this painting</color>", frame.GetHoverText());

            var textures = Launch.AllPaintingTextures.ToList();
            // The global list and the frame's own list are both emptied, and the global one is
            // refilled before asserting so a failure cannot leave it empty for other tests.
            Launch.AllPaintingTextures.Clear();
            frame = World.Place();
            frame.textures.Clear();
            hover = frame.GetHoverText();
            Launch.AllPaintingTextures.AddRange(textures);
            Assert.Equal("Small painting\n<color=orange>No pictures loaded</color>", hover);
        }

        [Fact]
        public void J7_UseShowsNextPreviousAndDefaultPicture()
        {
            PaintingFrame frame = World.Place();

            // Plain use moves to the next index, Shift moves back and Alt resets to 0 wherever the
            // index was.
            World.Use(frame);
            Assert.Equal(1, World.Zdo(frame).GetInt(World.Index));
            Assert.Same(Launch.AllPaintingTextures[1], World.Material(frame).mainTexture);
            Assert.Contains("(2/24)", frame.GetHoverText());

            World.Use(frame, KeyCode.LeftShift);
            Assert.Same(Launch.AllPaintingTextures[0], World.Material(frame).mainTexture);

            World.Use(frame);
            World.Use(frame);
            World.Use(frame, KeyCode.LeftAlt);
            Assert.Equal(0, frame.GetImageIndex());
            Assert.Same(Launch.AllPaintingTextures[0], World.Material(frame).mainTexture);
        }

        [Fact]
        public void J8_EditModeZoomsPansResetsCommitsAndCancels()
        {
            PaintingFrame frame = World.Place();
            ZDO zdo = World.Zdo(frame);

            World.Use(frame, KeyCode.LeftControl);
            // Entering edit mode writes the local player's id into the ZDO as the lock holder.
            Assert.Equal(World.LocalPlayer, zdo.GetLong("EvvaRel.editor_player_id"));
            World.Hold(KeyCode.Equals, 1f);
            // The asserts imply zoom rises by 0.8 per held second, with scale = 1 / zoom: one
            // second takes zoom from 1 to 1.8, so scale = 1/1.8 ≈ 0.556.
            Assert.Equal(1f / 1.8f, World.Scale(frame).x, 3);
            World.Hold(KeyCode.LeftArrow, 3f);
            // Holding Left pushes offset x to its upper bound 1 - scale = 1 - 1/1.8 ≈ 0.444, and
            // three seconds is enough to reach it.
            Assert.Equal(1f - 1f / 1.8f, World.Offset(frame).x, 3);
            // R resets both zoom and offset to the base values.
            World.Hold(KeyCode.R, 0.1f);
            Assert.Equal(1f, World.Scale(frame).x);
            Assert.Equal(0f, World.Offset(frame).x);

            World.Hold(KeyCode.Equals, 0.5f);
            // Half a second gives zoom 1 + 0.4 = 1.4. The second Ctrl+E commits it to the ZDO and
            // clears the in-use flag.
            Assert.Contains(Saved, World.Use(frame, KeyCode.LeftControl));
            Assert.Equal(1.4f, zdo.GetFloat(World.Zoom), 3);
            Assert.False(zdo.GetBool("EvvaRel.in_use"));
            // After the frame has run for a while the applied scale still matches the committed
            // zoom, since the ZDO now holds it.
            World.Run(3f);
            Assert.Equal(1f / 1.4f, World.Scale(frame).x, 3);

            World.Use(frame, KeyCode.LeftControl);
            World.Hold(KeyCode.Equals, 0.5f);
            // Escape cancels the edit, so the extra zoom is dropped and the scale goes back to the
            // committed 1/1.4 rather than to 1.
            Assert.Contains("Painting edit canceled", World.Hold(KeyCode.Escape, 0.1f));
            Assert.Equal(1f / 1.4f, World.Scale(frame).x, 3);
            Assert.DoesNotContain(EditControls, frame.GetHoverText());
        }

        [Fact]
        public void J9_AnotherClientsChangeIsAppliedAtTheNextSync()
        {
            PaintingFrame frame = World.Place();
            ZDO zdo = World.Zdo(frame);
            // Placing the frame stores the base UV values in the ZDO. Scale 1 comes from the
            // shared material's default texture scale.
            Assert.True(zdo.GetBool("EvvaRel.base_uv_initialized"));
            Assert.Equal(1f, zdo.GetFloat("EvvaRel.base_scale_x"));

            // Writing the index straight to the ZDO stands in for a change from another client.
            // The frame must not apply it within 1 s but must apply it by 2.1 s.
            zdo.Set(World.Index, 5);
            World.Run(1f);
            Assert.Same(Launch.AllPaintingTextures[0], World.Material(frame).mainTexture);
            World.Run(1.1f);
            Assert.Same(Launch.AllPaintingTextures[5], World.Material(frame).mainTexture);
        }
    }
}
