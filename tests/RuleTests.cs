/*
 * Checks the limits the jobs depend on, with related cases grouped in each test. These cover
 * wrapping and clamping of the picture index, the bounds on zoom and offset, the timing and
 * refusal rules of the edit lock, ward checks, and sync being held back during an edit. They also
 * cover the language fallback, build costs per size and clamping of settings. Edit sessions are
 * closed with Escape at the end so no lock is left on a frame.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace EvvaRel.Tests
{
    /// <summary>The rules that the jobs rest on, related cases together.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Message shown on the HUD centre when another player holds the edit lock, or when the
        /// local lock has lapsed.
        /// </summary>
        private const string InUse = "[HUD Center] Someone else is editing this painting";

        [Fact]
        public void PictureIndexWrapsOnUseAndIsClampedFromTheZdo()
        {
            PaintingFrame frame = World.Place();
            ZDO zdo = World.Zdo(frame);

            World.Use(frame, KeyCode.LeftShift);
            // With 24 textures, stepping back from 0 wraps to 23, and stepping forward from 23
            // wraps to 0.
            Assert.Equal(23, frame.GetImageIndex());
            World.Use(frame);
            Assert.Equal(0, frame.GetImageIndex());

            // Out-of-range ZDO values are clamped rather than wrapped: 99 reads as 23 and -3 reads
            // as 0.
            zdo.Set(World.Index, 99);
            Assert.Equal(23, frame.GetImageIndex());
            Assert.Contains("(24/24)", frame.GetHoverText());
            zdo.Set(World.Index, -3);
            Assert.Equal(0, frame.GetImageIndex());
        }

        [Fact]
        public void ZoomAndOffsetStayInsideTheTexture()
        {
            PaintingFrame frame = World.Place();
            World.Use(frame, KeyCode.LeftControl);
            // Zoom cannot fall below 1, so Minus at the start leaves the scale at 1.
            World.Hold(KeyCode.Minus, 0.5f);
            Assert.Equal(1f, World.Scale(frame).x);
            // Five seconds would pass MaxZoom 3, so zoom stops at 3 and scale = 1/3.
            World.Hold(KeyCode.Equals, 5f);
            Assert.Equal(1f / 3f, World.Scale(frame).x, 4);
            World.Hold(KeyCode.RightArrow, 1f);
            World.Hold(KeyCode.UpArrow, 1f);
            Assert.Equal(0f, World.Offset(frame).x);
            Assert.Equal(0f, World.Offset(frame).y);
            // Offset stays within [0, 1 - scale]: Right and Up stop at 0, and Down stops at 1 -
            // 1/3 = 2/3.
            World.Hold(KeyCode.DownArrow, 10f);
            Assert.Equal(2f / 3f, World.Offset(frame).y, 4);
            World.Hold(KeyCode.Escape, 0.1f);

            // A base scale above 1 turns the offset range round: [1 - scale, 0].
            Material shared = World.Prefab("piece_painting_small_bal").transform.Find("PicturePlane").GetComponent<Renderer>().sharedMaterial;
            // The texture scale of 2 is on the shared material only while the frame is placed, so
            // the frame records base scale 2. It is reset at once so other frames keep scale 1.
            shared.SetTextureScale("_MainTex", new Vector2(2f, 2f));
            frame = World.Place();
            shared.SetTextureScale("_MainTex", Vector2.one);
            Assert.Equal(2f, World.Zdo(frame).GetFloat("EvvaRel.base_scale_x"));
            World.Use(frame, KeyCode.LeftControl);
            World.Hold(KeyCode.RightArrow, 10f);
            Assert.Equal(-1f, World.Offset(frame).x, 4);
            World.Hold(KeyCode.LeftArrow, 10f);
            Assert.Equal(0f, World.Offset(frame).x, 4);
            World.Hold(KeyCode.Equals, 5f);
            // Scale is the base divided by zoom: 2 / 3 at MaxZoom 3.
            Assert.Equal(2f / 3f, World.Scale(frame).x, 4);
            World.Hold(KeyCode.Escape, 0.1f);
        }

        [Fact]
        public void EditLockIsRefusedWhileAnotherHoldsItGrantedOnceItLapsesAndRefreshed()
        {
            PaintingFrame frame = World.Place();
            ZDO zdo = World.Zdo(frame);

            // The lock lasts 0.3 s, so sleeping 400 ms lets it lapse and the local player can take
            // it over.
            World.Lock(zdo, 42L, 0.3);
            Assert.Contains(InUse, World.Use(frame, KeyCode.LeftControl));
            Assert.Equal(42L, zdo.GetLong("EvvaRel.editor_player_id"));

            Thread.Sleep(400);
            World.Use(frame, KeyCode.LeftControl);
            Assert.Equal(World.LocalPlayer, zdo.GetLong("EvvaRel.editor_player_id"));

            long timeout = zdo.GetLong("EvvaRel.editor_timeout");
            // The short sleep moves the clock on, so a refreshed timeout is strictly larger than
            // the one read before.
            Thread.Sleep(20);
            World.Run(1f);
            Assert.True(zdo.GetLong("EvvaRel.editor_timeout") > timeout);
            World.Hold(KeyCode.Escape, 0.1f);
        }

        [Fact]
        public void CommitIsRefusedOnceTheLockHasLapsed()
        {
            PaintingFrame frame = World.Place();
            ZDO zdo = World.Zdo(frame);
            World.Use(frame, KeyCode.LeftControl);
            World.Hold(KeyCode.Equals, 0.5f);

            // The timeout is kept as UTC ticks. One tick in the past makes the lock count as
            // lapsed, so the commit below is refused.
            zdo.Set("EvvaRel.editor_timeout", DateTime.UtcNow.Ticks - 1);
            Assert.Contains(InUse, World.Use(frame, KeyCode.LeftControl));
            // Nothing reaches the ZDO, the preview zoom is dropped and edit mode is left.
            Assert.Equal(1f, zdo.GetFloat(World.Zoom, 1f));
            Assert.Equal(1f, World.Scale(frame).x);
            Assert.DoesNotContain("Zoom", frame.GetHoverText());
        }

        [Fact]
        public void UseIsRefusedInAForeignWardAndWhileAnotherPlayerEdits()
        {
            PaintingFrame frame = World.Place();
            PrivateArea ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            // The ward stands 3 units from the frame, close enough that use is refused until the
            // local player is permitted.
            ward.transform.position = frame.transform.position + new Vector3(3f, 0f, 0f);
            try
            {
                World.Use(frame);
                Assert.Equal(0, frame.GetImageIndex());
                ward.m_permitted.Add(World.LocalPlayer);
                World.Use(frame);
                Assert.Equal(1, frame.GetImageIndex());
            }
            finally
            {
                // The ward is destroyed in finally so a failed assert does not leave it covering
                // frames in later tests.
                UnityEngine.Object.Destroy(ward.gameObject);
            }

            World.Lock(World.Zdo(frame), 42L, 10);
            // Plain use is refused too while another player holds the lock, so the index stays at
            // 1.
            Assert.Contains(InUse, World.Use(frame));
            Assert.Equal(1, frame.GetImageIndex());
        }

        [Fact]
        public void PeriodicSyncLeavesAFrameBeingEditedAlone()
        {
            PaintingFrame frame = World.Place();
            World.Use(frame, KeyCode.LeftControl);
            World.Hold(KeyCode.Equals, 0.5f);

            // A remote index change made during an edit must not be applied until the edit ends.
            // Cancelling then applies index 5 and the stored scale 1.
            World.Zdo(frame).Set(World.Index, 5);
            World.Run(2.1f);
            Assert.Same(Launch.AllPaintingTextures[0], World.Material(frame).mainTexture);
            Assert.Equal(1f / 1.4f, World.Scale(frame).x, 3);

            World.Hold(KeyCode.Escape, 0.1f);
            Assert.Same(Launch.AllPaintingTextures[5], World.Material(frame).mainTexture);
            Assert.Equal(1f, World.Scale(frame).x);
        }

        [Fact]
        public void MissingLanguageFallsBackToEnglishAndAFoundOneReplacesIt()
        {
            World.Start();
            // French has no translation, so English words are used.
            Localization.instance.SetupLanguage("French");
            Assert.Equal("Small painting", Localization.instance.Localize("$piece_painting_small"));

            Localization.instance.SetupLanguage("German");
            Assert.Equal("Nächstes Bild", Localization.instance.Localize("$paintingframe_use_change"));
            // Once German is found it replaces English entirely, so a word German lacks stays as
            // its raw token instead of falling back.
            Assert.Equal("$piece_painting_large", Localization.instance.Localize("$piece_painting_large"));
            Localization.instance.SetupLanguage("English");
        }

        [Fact]
        public void ResourcesFollowThePieceSizeAndOtherFramesGetTheGenericCost()
        {
            World.Start();
            // Lists each resource as name x amount, in the order the piece stores them.
            static string Cost(GameObject prefab) => string.Join(",", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + "x" + r.m_amount));

            foreach (string size in new[] { "small", "smallV" })
                Assert.Equal("FineWoodx3,Resinx2,Dandelionx2,Bloodbagx1", Cost(World.Prefab($"piece_painting_{size}_bal")));
            foreach (string size in new[] { "medium", "mediumV" })
                Assert.Equal("FineWoodx6,Resinx4,Dandelionx4,Bloodbagx2", Cost(World.Prefab($"piece_painting_{size}_bal")));
            foreach (string size in new[] { "large", "largeV" })
                Assert.Equal("FineWoodx12,Resinx8,Dandelionx6,Bloodbagx3", Cost(World.Prefab($"piece_painting_{size}_bal")));

            // A frame that is not one of the sized paintings gets the generic cost and name.
            var frame = new GameObject("piece_frame_round");
            frame.AddComponent<Piece>();
            PrefabSetup.SetupAndRegisterPaintingPrefab(ZNetScene.instance, frame);
            Assert.Equal("Woodx6,Resinx2", Cost(frame));
            Assert.Equal("$piece_paintingframe", frame.GetComponent<Piece>().m_name);
            UnityEngine.Object.Destroy(frame);
        }

        [Fact]
        public void SettingsAreClampedWhenApplied()
        {
            World.Start();
            World.Set("ZoomStep", "0");
            World.Set("MaxZoom", "0.5");
            World.Set("MoveStep", "0");
            World.Set("EditLockTimeoutSeconds", "0");
            PaintingFrame prefab = World.Prefab("piece_painting_large_bal").GetComponent<PaintingFrame>();
            (float, float, float, float) applied = (prefab.zoomStep, prefab.maxZoom, prefab.moveStep, prefab.lockTimeoutSeconds);
            World.Set("ZoomStep", "0.1");
            World.Set("MaxZoom", "3");
            World.Set("MoveStep", "0.025");
            World.Set("EditLockTimeoutSeconds", "10");
            // Each value is raised to its floor: ZoomStep 0 → 0.01, MaxZoom 0.5 → 1, MoveStep 0 →
            // 0.001, lock timeout 0 → 1 s.
            Assert.Equal((0.01f, 1f, 0.001f, 1f), applied);
        }
    }
}
