/*
 * Registers a set of painting build pieces with the game's networked prefab scene and the Hammer's
 * build menu, and feeds mod translations into the game's localization. A postfix on
 * ZNetScene.Awake walks Launch.PaintingPiecePrefabs. For each prefab, PrefabSetup ensures a
 * ZNetView, sets Piece metadata and costs, and attaches and fills a PaintingFrame. It then
 * registers the prefab by object and by name hash and appends it to the Hammer's PieceTable, and
 * an audit line is logged at the end. PrefabSetup keeps the scene in a static field that
 * AddResource depends on, so cost building must follow SetupAndRegisterPaintingPrefab.
 * TranslationPatches choose a language dictionary, falling back to English, and add its words when
 * the start screen GUI is built and before the game sets up or loads a language.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Linq;

namespace EvvaRel
{
    /// <summary>
    /// Holds the nested class that patches ZNetScene.Awake.
    /// </summary>
    [HarmonyPatch]
    public static class Patches
    {
        /// <summary>
        /// Running as a postfix means the name lookups done here see whatever ZNetScene.Awake has
        /// already set up, such as the Hammer, the workbench and resource items.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Any exception is caught and logged so it does not propagate out of
                // ZNetScene.Awake; it also stops processing of every prefab after the one that
                // failed.
                try
                {
                    if (__instance == null)
                        return;

                    // A null list and an empty list are both treated as nothing to register and
                    // end with a warning.
                    if (Launch.PaintingPiecePrefabs == null || Launch.PaintingPiecePrefabs.Count == 0)
                    {
                        Debug.LogWarning("[EvvaRel] No painting prefabs loaded");
                        return;
                    }

                    foreach (var prefab in Launch.PaintingPiecePrefabs)
                    {
                        if (prefab == null)
                            continue;

                        // Order matters: the setup call stores the scene in
                        // PrefabSetup.s_znetScene and configures the Piece before the Hammer table
                        // receives the prefab.
                        PrefabSetup.SetupAndRegisterPaintingPrefab(__instance, prefab);
                        PrefabSetup.TryRegisterPieceToHammer(__instance, prefab);
                    }

                    // The audit only counts and logs; it changes no prefab.
                    PrefabSetup.AuditBuildPieceMetadata();

                    // The reported count is the list size, which includes any null entries that
                    // were skipped above.
                    Debug.Log($"[EvvaRel] ZNetScene patch completed. Registered pieces: {Launch.PaintingPiecePrefabs.Count}");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[EvvaRel] ZNetScene patch failed\n{ex}");
                }
            }
        }
    }

    /// <summary>
    /// Static helpers that turn a loaded painting prefab into a buildable, networked piece. Two
    /// static fields are shared across all calls: the last scene passed in and one cached runtime
    /// icon sprite.
    /// </summary>
    public static class PrefabSetup
    {
        /// <summary>
        /// Set by SetupAndRegisterPaintingPrefab. AddResource reads this field instead of taking a
        /// scene argument, so while it is still null every resource lookup fails with a warning.
        /// </summary>
        private static ZNetScene s_znetScene;
        /// <summary>
        /// Last sprite built by EnsurePieceIcon; it is reused while the next piece needs the same
        /// texture and replaced when the texture differs.
        /// </summary>
        private static Sprite s_fallbackPieceIcon;

        /// <summary>
        /// Configures the prefab first, then adds it to both scene registries. The Contains and
        /// ContainsKey checks mean repeat calls for the same prefab add no duplicates.
        /// </summary>
        public static void SetupAndRegisterPaintingPrefab(ZNetScene zNetScene, GameObject prefab)
        {
            if (zNetScene == null || prefab == null)
            {
                Debug.LogWarning("[EvvaRel] SetupAndRegisterPaintingPrefab failed: null argument");
                return;
            }

            // Must be assigned before ConfigurePaintingPrefab, because ConfigurePiece builds costs
            // through AddResource, which uses this field.
            s_znetScene = zNetScene;

            ConfigurePaintingPrefab(zNetScene, prefab);

            // This is a reference check, so the same GameObject is never listed twice; a different
            // object with the same name would still be added.
            if (!zNetScene.m_prefabs.Contains(prefab))
            {
                zNetScene.m_prefabs.Add(prefab);
                Debug.Log($"[EvvaRel] Added '{prefab.name}' to ZNetScene.m_prefabs");
            }

            // The key is the stable hash of the name, the same key FindPrefabInZNet uses. If
            // another object already holds that hash, the existing entry is kept and this prefab
            // is not reachable by name through the dictionary.
            int hash = prefab.name.GetStableHashCode();
            if (!zNetScene.m_namedPrefabs.ContainsKey(hash))
            {
                zNetScene.m_namedPrefabs.Add(hash, prefab);
                Debug.Log($"[EvvaRel] Added '{prefab.name}' to ZNetScene.m_namedPrefabs");
            }
        }

        /// <summary>
        /// Looks up the Hammer on every call and appends the piece to its build table once. A
        /// missing Hammer prefab, ItemDrop, item data, shared data or PieceTable ends the call with
        /// a warning and leaves everything unchanged.
        /// </summary>
        public static void TryRegisterPieceToHammer(ZNetScene zNetScene, GameObject piecePrefab)
        {
            if (zNetScene == null || piecePrefab == null)
            {
                Debug.LogWarning("[EvvaRel] TryRegisterPieceToHammer failed: null argument");
                return;
            }

            GameObject hammerPrefab = FindPrefabInZNet("Hammer", zNetScene);
            if (hammerPrefab == null)
            {
                Debug.LogWarning("[EvvaRel] Hammer prefab not found in ZNetScene");
                return;
            }

            ItemDrop itemDrop = hammerPrefab.GetComponent<ItemDrop>();
            // Each link in the chain down to the shared data is checked, since a null at any level
            // would throw on the next access.
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Debug.LogWarning("[EvvaRel] Hammer ItemDrop data missing");
                return;
            }

            PieceTable pieceTable = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (pieceTable == null)
            {
                Debug.LogWarning("[EvvaRel] Hammer PieceTable missing");
                return;
            }

            if (!pieceTable.m_pieces.Contains(piecePrefab))
            {
                pieceTable.m_pieces.Add(piecePrefab);
                Debug.Log($"[EvvaRel] Registered '{piecePrefab.name}' to Hammer PieceTable");
            }
        }

        /// <summary>
        /// The steps run in a fixed order: network view, then Piece metadata and costs, then the
        /// PaintingFrame, then a log-only validation. ConfigurePaintingComponent reads the Piece
        /// name that ConfigurePiece has just set and uses it as hover text.
        /// </summary>
        public static void ConfigurePaintingPrefab(ZNetScene zNetScene, GameObject prefab)
        {
            if (prefab == null)
                return;

            EnsureZNetView(prefab);
            ConfigurePiece(zNetScene, prefab);
            ConfigurePaintingComponent(prefab);
            ValidatePiece(prefab);
        }

        /// <summary>
        /// Adds a ZNetView only when none is present, so a prefab that already carries one keeps
        /// its own settings.
        /// </summary>
        private static void EnsureZNetView(GameObject prefab)
        {
            var netView = prefab.GetComponent<ZNetView>();
            if (netView == null)
            {
                prefab.AddComponent<ZNetView>();
                Debug.Log($"[EvvaRel] Added ZNetView to '{prefab.name}'");
            }
        }

        /// <summary>
        /// Re-applies the config-driven PaintingFrame fields to every loaded prefab, using the same
        /// clamps and defaults as ConfigurePaintingComponent; the two must be kept in step. Prefabs
        /// without a PaintingFrame are skipped. Fields such as minZoom and syncInterval are left
        /// alone, and RefreshNow is not called.
        /// </summary>
        internal static void ApplyRuntimeSettingsToLoadedPrefabs()
        {
            for (int i = 0; i < Launch.PaintingPiecePrefabs.Count; i++)
            {
                var prefab = Launch.PaintingPiecePrefabs[i];
                if (prefab == null)
                    continue;

                var paintingFrame = prefab.GetComponent<PaintingFrame>();
                if (paintingFrame == null)
                    continue;

                // A null config entry falls back to the default on the right. Otherwise values are
                // clamped from below: for example, a configured ZoomStep of 0 becomes 0.01 and a
                // LockTimeoutSeconds of 0.5 becomes 1.
                paintingFrame.requireWardAccess = PaintingFrameConfig.RequireWardAccess != null
                    ? PaintingFrameConfig.RequireWardAccess.Value
                    : true;
                paintingFrame.lockTimeoutSeconds = PaintingFrameConfig.LockTimeoutSeconds != null
                    ? Mathf.Max(1f, PaintingFrameConfig.LockTimeoutSeconds.Value)
                    : 10f;
                paintingFrame.zoomStep = PaintingFrameConfig.ZoomStep != null
                    ? Mathf.Max(0.01f, PaintingFrameConfig.ZoomStep.Value)
                    : 0.1f;
                paintingFrame.maxZoom = PaintingFrameConfig.MaxZoom != null
                    ? Mathf.Max(1f, PaintingFrameConfig.MaxZoom.Value)
                    : 4f;
                paintingFrame.moveStep = PaintingFrameConfig.MoveStep != null
                    ? Mathf.Max(0.001f, PaintingFrameConfig.MoveStep.Value)
                    : 0.025f;
            }
        }

        /// <summary>
        /// Adds a PaintingFrame if one is missing, then fills it from the found renderer, the
        /// global texture list and config. When no renderer is found, it returns after adding the
        /// component and leaves the fields unset.
        /// </summary>
        private static void ConfigurePaintingComponent(GameObject prefab)
        {
            var paintingFrame = prefab.GetComponent<PaintingFrame>();

            if (paintingFrame == null)
            {
                paintingFrame = prefab.AddComponent<PaintingFrame>();
                Debug.Log($"[EvvaRel] Added PaintingFrame to '{prefab.name}'");
            }

            Renderer renderer = FindPaintingRenderer(prefab);
            if (renderer == null)
            {
                Debug.LogWarning($"[EvvaRel] No painting renderer found on '{prefab.name}'");
                return;
            }

            // Each prefab gets its own copy of the same filtered global list; the name is used
            // only in the log line.
            var textures = BuildTextureListForPrefab(prefab.name);

            paintingFrame.targetRenderer = renderer;
            paintingFrame.textures = textures;
            // These values take no config: the first material slot, the _MainTex property, image 0
            // as the default, fixed timing intervals and a minimum zoom of 1.
            paintingFrame.materialIndex = 0;
            paintingFrame.textureProperty = "_MainTex";
            // This is the localization token that ConfigurePiece assigned, such as
            // $piece_painting_small.
            paintingFrame.hoverName = GetHoverNameForPrefab(prefab);
            paintingFrame.interactText = "$paintingframe_use_change";
            paintingFrame.requireWardAccess = PaintingFrameConfig.RequireWardAccess != null
                ? PaintingFrameConfig.RequireWardAccess.Value
                : true;
            paintingFrame.defaultImageIndex = 0;
            paintingFrame.syncInterval = 2f;
            paintingFrame.editInputInterval = 0.05f;
            paintingFrame.lockRefreshInterval = 1f;
            paintingFrame.lockTimeoutSeconds = PaintingFrameConfig.LockTimeoutSeconds != null
                ? Mathf.Max(1f, PaintingFrameConfig.LockTimeoutSeconds.Value)
                : 10f;
            paintingFrame.zoomStep = PaintingFrameConfig.ZoomStep != null
                ? Mathf.Max(0.01f, PaintingFrameConfig.ZoomStep.Value)
                : 0.1f;
            paintingFrame.minZoom = 1f;
            paintingFrame.maxZoom = PaintingFrameConfig.MaxZoom != null
                ? Mathf.Max(1f, PaintingFrameConfig.MaxZoom.Value)
                : 4f;
            paintingFrame.moveStep = PaintingFrameConfig.MoveStep != null
                ? Mathf.Max(0.001f, PaintingFrameConfig.MoveStep.Value)
                : 0.025f;

            Debug.Log($"[EvvaRel] ConfigurePaintingComponent '{prefab.name}' textures={paintingFrame.textures?.Count ?? 0}");

            // Called last, after every field has been assigned.
            paintingFrame.RefreshNow();
        }

        /// <summary>
        /// Tries direct children named PicturePlane, Canvas, Image and Plane in that order and
        /// returns the first one that has a Renderer; Transform.Find with a plain name checks only
        /// immediate children. Failing that, it takes the first renderer anywhere below the root,
        /// inactive objects included.
        /// </summary>
        private static Renderer FindPaintingRenderer(GameObject prefab)
        {
            Transform t = prefab.transform.Find("PicturePlane");
            if (t != null)
            {
                Renderer r = t.GetComponent<Renderer>();
                if (r != null)
                    return r;
            }

            t = prefab.transform.Find("Canvas");
            if (t != null)
            {
                Renderer r = t.GetComponent<Renderer>();
                if (r != null)
                    return r;
            }

            t = prefab.transform.Find("Image");
            if (t != null)
            {
                Renderer r = t.GetComponent<Renderer>();
                if (r != null)
                    return r;
            }

            t = prefab.transform.Find("Plane");
            if (t != null)
            {
                Renderer r = t.GetComponent<Renderer>();
                if (r != null)
                    return r;
            }

            Renderer[] all = prefab.GetComponentsInChildren<Renderer>(true);
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer r = all[i];
                    if (r == null)
                        continue;

                    // GetComponentsInChildren also returns components on the root object itself,
                    // so this check excludes a renderer sitting on the root.
                    if (r.transform == prefab.transform)
                        continue;

                    return r;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies Launch.AllPaintingTextures and drops null entries. It returns an empty list,
        /// never null, when the source is null or empty. For example, a source of [A, null, B]
        /// gives [A, B].
        /// </summary>
        private static List<Texture2D> BuildTextureListForPrefab(string prefabName)
        {
            var fullList = Launch.AllPaintingTextures;
            var result = new List<Texture2D>();

            if (fullList == null || fullList.Count == 0)
            {
                Debug.LogWarning($"[EvvaRel] BuildTextureListForPrefab '{prefabName}' - Launch.AllPaintingTextures is empty");
                return result;
            }

            for (int i = 0; i < fullList.Count; i++)
            {
                var tex = fullList[i];
                if (tex != null)
                    result.Add(tex);
            }

            Debug.Log($"[EvvaRel] BuildTextureListForPrefab '{prefabName}' -> {result.Count} textures");

            return result;
        }

        /// <summary>
        /// By the time this runs, ConfigurePiece has already replaced m_name with a localization
        /// token.
        /// </summary>
        private static string GetHoverNameForPrefab(GameObject prefab)
        {
            return prefab.GetComponent<Piece>().m_name;
        }

        /// <summary>
        /// Sets the shared build metadata, then chooses display tokens and costs by exact prefab
        /// name. Any name not listed gets the generic frame tokens and a cost of Wood plus Resin.
        /// </summary>
        private static void ConfigurePiece(ZNetScene zNetScene, GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                Debug.LogWarning($"[EvvaRel] Prefab '{prefab.name}' has no Piece");
                return;
            }

            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Furniture;
            // OR-ing keeps the usage bits the prefab already has and adds the bits in this
            // constant.
            piece.m_usage |= (Piece.UsageTagFlags)640;
            // This is null when the workbench cannot be resolved, and the piece is then left
            // without a station.
            piece.m_craftingStation = FindCraftingStation("piece_workbench", zNetScene);

            switch (prefab.name)
            {
                case "piece_painting_smallV_bal":
                    {
                        piece.m_name = "$piece_painting_small_v";
                        piece.m_description = "$piece_painting_small_desc";

                        // Each case clears the array before AddResource appends to it, so
                        // configuring the same prefab again does not stack duplicate costs. This
                        // case ends with four requirements: 3 FineWood, 2 Resin, 2 Dandelion and 1
                        // Bloodbag, all recoverable.
                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 3, 0, true);
                        AddResource(piece, "Resin", 2, 0, true);
                        AddResource(piece, "Dandelion", 2, 0, true);
                        AddResource(piece, "Bloodbag", 1, 0, true);
                        break;
                    }
                case "piece_painting_small_bal":
                    {
                        piece.m_name = "$piece_painting_small";
                        piece.m_description = "$piece_painting_small_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 3, 0, true);
                        AddResource(piece, "Resin", 2, 0, true);
                        AddResource(piece, "Dandelion", 2, 0, true);
                        AddResource(piece, "Bloodbag", 1, 0, true);
                        break;
                    }
                // The upright and plain variants of each size share one cost. Medium doubles the
                // small amounts, and large uses 12, 8, 6 and 3.
                case "piece_painting_mediumV_bal":
                    {
                        piece.m_name = "$piece_painting_medium_v";
                        piece.m_description = "$piece_painting_medium_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 6, 0, true);
                        AddResource(piece, "Resin", 4, 0, true);
                        AddResource(piece, "Dandelion", 4, 0, true);
                        AddResource(piece, "Bloodbag", 2, 0, true);
                        break;
                    }
                case "piece_painting_medium_bal":
                    {
                        piece.m_name = "$piece_painting_medium";
                        piece.m_description = "$piece_painting_medium_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 6, 0, true);
                        AddResource(piece, "Resin", 4, 0, true);
                        AddResource(piece, "Dandelion", 4, 0, true);
                        AddResource(piece, "Bloodbag", 2, 0, true);
                        break;
                    }
                case "piece_painting_largeV_bal":
                    {
                        piece.m_name = "$piece_painting_large_v";
                        piece.m_description = "$piece_painting_large_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 12, 0, true);
                        AddResource(piece, "Resin", 8, 0, true);
                        AddResource(piece, "Dandelion", 6, 0, true);
                        AddResource(piece, "Bloodbag", 3, 0, true);
                        break;
                    }
                case "piece_painting_large_bal":
                    {
                        piece.m_name = "$piece_painting_large";
                        piece.m_description = "$piece_painting_large_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "FineWood", 12, 0, true);
                        AddResource(piece, "Resin", 8, 0, true);
                        AddResource(piece, "Dandelion", 6, 0, true);
                        AddResource(piece, "Bloodbag", 3, 0, true);
                        break;
                    }
                default:
                    {
                        piece.m_name = "$piece_paintingframe";
                        piece.m_description = "$piece_paintingframe_desc";

                        piece.m_resources = new Piece.Requirement[0];
                        AddResource(piece, "Wood", 6, 0, true);
                        AddResource(piece, "Resin", 2, 0, true);
                        break;
                    }
            }

            // Runs after the name and costs are set, and fills the icon only if it is empty.
            EnsurePieceIcon(piece, prefab);

            Debug.Log($"[EvvaRel] Piece '{prefab.name}' configured with {piece.m_resources.Length} resources, category={piece.m_category}, usage={piece.m_usage}, icon={(piece.m_icon != null ? piece.m_icon.name : "NULL")}");
        }

        /// <summary>
        /// Leaves an existing icon in place. Otherwise it takes the texture from the picture
        /// renderer's shared material, or else the first global painting texture, and builds a
        /// centred sprite over the whole texture at 100 pixels per unit.
        /// </summary>
        private static void EnsurePieceIcon(Piece piece, GameObject prefab)
        {
            if (piece == null || piece.m_icon != null)
                return;

            Texture2D iconTexture = null;
            Renderer paintingRenderer = prefab != null ? FindPaintingRenderer(prefab) : null;
            if (paintingRenderer != null && paintingRenderer.sharedMaterial != null)
                iconTexture = paintingRenderer.sharedMaterial.mainTexture as Texture2D;

            if (iconTexture == null && Launch.AllPaintingTextures != null && Launch.AllPaintingTextures.Count > 0)
                iconTexture = Launch.AllPaintingTextures[0];

            if (iconTexture == null)
            {
                Debug.LogWarning($"[EvvaRel] Piece '{(prefab != null ? prefab.name : "NULL")}' has no icon and no texture was available for a runtime fallback icon");
                return;
            }

            // The sprite is rebuilt only when the texture changes, so pieces configured one after
            // another with the same texture share one Sprite object. Pieces configured earlier
            // keep the sprite they were given.
            if (s_fallbackPieceIcon == null || s_fallbackPieceIcon.texture != iconTexture)
            {
                s_fallbackPieceIcon = Sprite.Create(
                    iconTexture,
                    new Rect(0f, 0f, iconTexture.width, iconTexture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);

                s_fallbackPieceIcon.name = "EvvaRel_RuntimeIcon";
            }

            piece.m_icon = s_fallbackPieceIcon;
            Debug.Log($"[EvvaRel] Assigned runtime fallback icon to '{prefab.name}'");
        }

        /// <summary>
        /// Counts metadata problems across the loaded prefabs and logs one summary line. A prefab
        /// without a Piece is counted once under noPiece and not checked further.
        /// </summary>
        public static void AuditBuildPieceMetadata()
        {
            int count = 0;
            int missingPieceComponent = 0;
            int disabled = 0;
            int zeroUsage = 0;
            int invalidCategory = 0;
            int missingIcon = 0;

            for (int i = 0; i < Launch.PaintingPiecePrefabs.Count; i++)
            {
                GameObject prefab = Launch.PaintingPiecePrefabs[i];
                if (prefab == null)
                    continue;

                count++;

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    missingPieceComponent++;
                    continue;
                }

                if (!piece.m_enabled)
                    disabled++;

                if (piece.m_usage == Piece.UsageTagFlags.None)
                    zeroUsage++;

                // Counts any category whose integer value lies outside 0 to 8.
                if ((int)piece.m_category < 0 || (int)piece.m_category >= 9)
                    invalidCategory++;

                if (piece.m_icon == null)
                    missingIcon++;
            }

            Debug.Log($"[EvvaRel] Build-piece metadata audit: total={count}, noPiece={missingPieceComponent}, disabled={disabled}, zeroUsage={zeroUsage}, invalidCategory={invalidCategory}, missingIcon={missingIcon}");
        }

        /// <summary>
        /// Returns null with a warning when the prefab or its CraftingStation component is missing,
        /// and returns null without a warning when the scene is null.
        /// </summary>
        private static CraftingStation FindCraftingStation(string prefabName, ZNetScene zNetScene)
        {
            if (zNetScene == null)
                return null;

            GameObject station = FindPrefabInZNet(prefabName, zNetScene);
            if (station == null)
            {
                Debug.LogWarning($"[EvvaRel] Could not find station prefab '{prefabName}'");
                return null;
            }

            CraftingStation craftingStation = station.GetComponent<CraftingStation>();
            if (craftingStation == null)
            {
                Debug.LogWarning($"[EvvaRel] Prefab '{prefabName}' has no CraftingStation");
                return null;
            }

            return craftingStation;
        }

        /// <summary>
        /// Appends one requirement by copying the current array into a list and building a new
        /// array. An unknown item name, or an item prefab without ItemDrop, is skipped with a
        /// warning and leaves earlier requirements intact. amountPerLevel defaults to 0 and recover
        /// to true.
        /// </summary>
        private static void AddResource(Piece piece, string itemName, int amount, int amountPerLevel = 0, bool recover = true)
        {
            if (piece == null || s_znetScene == null)
            {
                Debug.LogWarning($"[EvvaRel] AddResource failed for '{itemName}'");
                return;
            }

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            if (piece.m_resources != null)
            {
                reqs.AddRange(piece.m_resources);
            }

            GameObject itemPrefab = FindPrefabInZNet(itemName, s_znetScene);
            if (itemPrefab == null)
            {
                Debug.LogWarning($"[EvvaRel] AddResource: could not find item '{itemName}' in ZNetScene");
                return;
            }

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogWarning($"[EvvaRel] AddResource: item '{itemName}' has no ItemDrop");
                return;
            }

            reqs.Add(new Piece.Requirement
            {
                m_resItem = itemDrop,
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = recover
            });

            piece.m_resources = reqs.ToArray();
        }

        private static GameObject FindPrefabInZNet(string name, ZNetScene zNetScene)
        {
            if (zNetScene == null || string.IsNullOrWhiteSpace(name))
                return null;

            // A hash hit returns immediately; only a miss falls back to scanning m_prefabs for an
            // exact, case-sensitive name. A null scene or a blank name gives null.
            if (!zNetScene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject namedPrefab))
            {
                namedPrefab = zNetScene.m_prefabs.Find(x => x != null && x.name == name);
            }

            return namedPrefab;
        }

        /// <summary>
        /// Log-only: reports the crafting station and each requirement, and warns on null entries
        /// or entries without an item; it never changes the piece.
        /// </summary>
        private static void ValidatePiece(GameObject prefab)
        {
            if (prefab == null) return;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;

            Debug.Log($"[EvvaRel] ValidatePiece '{prefab.name}' station=" +
                      (piece.m_craftingStation != null ? piece.m_craftingStation.name : "NULL"));

            if (piece.m_resources == null)
            {
                Debug.LogWarning($"[EvvaRel] Piece '{prefab.name}' has NULL resources");
                return;
            }

            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                var req = piece.m_resources[i];
                if (req == null || req.m_resItem == null)
                {
                    Debug.LogWarning($"[EvvaRel] Piece '{prefab.name}' resource[{i}] invalid");
                    continue;
                }

                Debug.Log($"[EvvaRel] Resource[{i}] {req.m_resItem.name} x{req.m_amount} recover={req.m_recover}");
            }
        }
    }

    /// <summary>
    /// Adds the mod's translation dictionary to the game's Localization at three points: after the
    /// start screen GUI is set up, and before SetupLanguage and LoadCSV run.
    /// </summary>
    [HarmonyPatch]
    internal static class TranslationPatches
    {
        /// <summary>
        /// Always loads English first. A non-English request replaces that dictionary entirely when
        /// found; otherwise English is kept and a line is logged. The comparison ignores case, so
        /// "english" counts as English. The result is null when no dictionary is found.
        /// </summary>
        private static Dictionary<string, string> GetTranslations(string language)
        {
            var translations = BrivovelTranslator.getLanguage("English");
            if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
            {
                var requestedTranslations = BrivovelTranslator.getLanguage(language);
                if (requestedTranslations != null)
                    translations = requestedTranslations;
                else
                    Debug.Log($"EvvaRel: Did not find translation file for '{language}', loading English");
            }

            return translations;
        }

        /// <summary>
        /// Adds every key and value to the given Localization, or to Localization.instance when
        /// none is passed; a null dictionary only logs a warning.
        /// </summary>
        private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
        {
            if (translations == null)
            {
                Debug.LogWarning("EvvaRel: No translation file found!");
                return;
            }

            if (localizationInstance != null)
            {
                foreach (KeyValuePair<string, string> kvp in translations)
                {
                    localizationInstance.AddWord(kvp.Key, kvp.Value);
                }
            }
            else
            {
                foreach (KeyValuePair<string, string> kvp in translations)
                {
                    Localization.instance.AddWord(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Has no language argument, so it uses the language currently selected in
        /// Localization.instance.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        private class FejdStartup_SetupGUI
        {
            private static void Postfix()
            {
                var language = Localization.instance.GetSelectedLanguage();
                var translations = GetTranslations(language);
                AddTranslations(translations);
            }
        }

        /// <summary>
        /// Priority.First places this prefix ahead of other Harmony prefixes on SetupLanguage. It
        /// uses the language name the game passes in and adds the words to that same instance.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private class Translation_SetupLanguage
        {
            private static void Prefix(Localization __instance, string language)
            {
                var translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }

        /// <summary>
        /// Works the same way as the SetupLanguage prefix, but runs before LoadCSV.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Localization), "LoadCSV")]
        private class Translation_LoadCSV
        {
            private static void Prefix(Localization __instance, string language)
            {
                var translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }
    }
}
