/*
 * Shows one image from a texture list on a renderer's material, with zoom and pan, and keeps the
 * chosen image and framing in the object's networked ZDO so every client shows the same thing. A
 * plain use writes the next, previous or default image straight to the ZDO. Ctrl+use starts an
 * edit session: the client asks the ZDO owner for a timed lock by RPC, previews zoom and pan
 * locally while a repeating RPC extends the lock, and then sends a commit or cancel that the owner
 * checks against the lock. A repeating poll reapplies the ZDO state whenever its data revision
 * changes, except on the frame being edited. A static field lets only one frame per client be in
 * edit mode at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvvaRel
{
    /// <summary>
    /// Without a valid ZNetView on the same object, the frame applies no texture and Interact
    /// returns false.
    /// </summary>
    public class PaintingFrame : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// When empty, EnsureTexturesAssigned fills this from Launch.AllPaintingTextures. The ZDO
        /// stores only a position in this list, so every client needs the same order.
        /// </summary>
        public List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// A value outside the renderer's material array is reset to 0 by TrySetupMaterial.
        /// </summary>
        public int materialIndex = 0;
        /// <summary>
        /// Scale and offset are always set on this property name, even when the material lacks it
        /// and the texture goes to mainTexture instead.
        /// </summary>
        public string textureProperty = "_MainTex";

        public string hoverName = "$piece_paintingframe";
        public string interactText = "$paintingframe_use_change";
        /// <summary>
        /// When true, a denied ward check uses up the interaction without changing anything.
        /// </summary>
        public bool requireWardAccess = true;

        [Header("Default image")]
        public int defaultImageIndex = 0;

        [Header("Timing")]
        public float syncInterval = 2f;
        public float editInputInterval = 0.05f;
        /// <summary>
        /// The lock refresh first fires after max(0.25, half of this) seconds and then repeats
        /// every max(0.5, this) seconds.
        /// </summary>
        public float lockRefreshInterval = 1f;
        /// <summary>
        /// The lock expires this many seconds after it was last set, so with the defaults a lock
        /// gets about ten refreshes before it would lapse.
        /// </summary>
        public float lockTimeoutSeconds = 10f;

        [Header("Frame editing")]
        public float zoomStep = 0.1f;
        /// <summary>
        /// Zoom divides the base texture scale: 1 shows the whole base area, and 4 shows a quarter
        /// of it in each direction.
        /// </summary>
        public float minZoom = 1f;
        public float maxZoom = 4f;
        /// <summary>
        /// Held arrows pan by moveStep × 8 UV units per second, so 0.025 gives 0.2 per second.
        /// </summary>
        public float moveStep = 0.025f;

        /// <summary>
        /// The committed image and framing that all clients read.
        /// </summary>
        private const string ZdoKeyImageIndex = "EvvaRel.painting_image_index";
        private const string ZdoKeyZoom = "EvvaRel.painting_zoom";
        private const string ZdoKeyOffsetX = "EvvaRel.painting_offset_x";
        private const string ZdoKeyOffsetY = "EvvaRel.painting_offset_y";
        /// <summary>
        /// The edit lock: a flag, the editing player's id (0 means none) and an expiry in UTC
        /// ticks.
        /// </summary>
        private const string ZdoKeyInUse = "EvvaRel.in_use";
        private const string ZdoKeyEditorPlayerId = "EvvaRel.editor_player_id";
        private const string ZdoKeyEditorTimeout = "EvvaRel.editor_timeout";
        /// <summary>
        /// The material's base UV scale and offset, written once so every client measures zoom and
        /// pan from the same base.
        /// </summary>
        private const string ZdoKeyBaseUvInitialized = "EvvaRel.base_uv_initialized";
        private const string ZdoKeyBaseScaleX = "EvvaRel.base_scale_x";
        private const string ZdoKeyBaseScaleY = "EvvaRel.base_scale_y";
        private const string ZdoKeyBaseOffsetX = "EvvaRel.base_offset_x";
        private const string ZdoKeyBaseOffsetY = "EvvaRel.base_offset_y";

        /// <summary>
        /// Awake registers these names and InvokeRPC sends them, so they must match on every peer.
        /// </summary>
        private const string RpcRequestStartEdit = "RPC_RequestStartEdit";
        private const string RpcStartEditResponse = "RPC_StartEditResponse";
        private const string RpcRequestCommitEdit = "RPC_RequestCommitEdit";
        private const string RpcCommitEditResponse = "RPC_CommitEditResponse";
        private const string RpcRequestCancelEdit = "RPC_RequestCancelEdit";
        private const string RpcCancelEditResponse = "RPC_CancelEditResponse";
        private const string RpcRefreshEditLock = "RPC_RefreshEditLock";

        /// <summary>
        /// The frame this client is editing, if any. Entering edit mode on one frame first makes
        /// the previous frame leave edit mode.
        /// </summary>
        private static PaintingFrame ActiveEditor;

        private ZNetView nview;
        public Renderer targetRenderer;
        /// <summary>
        /// Taken from Renderer.materials, which gives this renderer its own material instance, so
        /// changes do not reach the shared asset.
        /// </summary>
        private Material runtimeMaterial;

        private Vector2 baseTextureScale = Vector2.one;
        private Vector2 baseTextureOffset = Vector2.zero;
        /// <summary>
        /// Once set, EnsureBaseTextureTransform does not read the base transform again.
        /// </summary>
        private bool materialDefaultsCached;

        private bool startedSync;
        private bool isEditMode;
        /// <summary>
        /// The awaiting flags block repeated requests until the matching response arrives.
        /// ExitLocalEditMode and OnDisable clear them.
        /// </summary>
        private bool awaitingStartEditResponse;
        private bool awaitingCommitResponse;
        private bool awaitingCancelResponse;

        /// <summary>
        /// The preview values are only meaningful while isEditMode is true. They are seeded from
        /// the ZDO when editing starts.
        /// </summary>
        private float previewZoom = 1f;
        private float previewOffsetX = 0f;
        private float previewOffsetY = 0f;
        private int previewImageIndex;

        /// <summary>
        /// These sentinels cannot match real values, so the first non-forced apply is never
        /// skipped.
        /// </summary>
        private int lastAppliedIndex = -1;
        private float lastAppliedZoom = float.MinValue;
        private float lastAppliedOffsetX = float.MinValue;
        private float lastAppliedOffsetY = float.MinValue;
        /// <summary>
        /// uint.MaxValue makes the first non-forced sync apply, unless the ZDO revision happens to
        /// equal it.
        /// </summary>
        private uint lastRevision = uint.MaxValue;

        private void Awake()
        {
            // The RPC methods below call nview without a null check, so they rely on the handlers
            // being registered here only when a ZNetView exists.
            nview = GetComponent<ZNetView>();
            EnsureTexturesAssigned();
            TrySetupMaterial();

            if (nview != null)
            {
                nview.Register<long>(RpcRequestStartEdit, RPC_RequestStartEdit);
                nview.Register<bool>(RpcStartEditResponse, RPC_StartEditResponse);
                nview.Register<ZPackage>(RpcRequestCommitEdit, RPC_RequestCommitEdit);
                nview.Register<bool>(RpcCommitEditResponse, RPC_CommitEditResponse);
                nview.Register<long>(RpcRequestCancelEdit, RPC_RequestCancelEdit);
                nview.Register<bool>(RpcCancelEditResponse, RPC_CancelEditResponse);
                nview.Register<long>(RpcRefreshEditLock, RPC_RefreshEditLock);
            }
        }

        /// <summary>
        /// The forced apply shows the committed state right away instead of waiting syncInterval
        /// seconds for the first poll.
        /// </summary>
        private void OnEnable()
        {
            EnsureTexturesAssigned();
            StartSync();
            ApplyCommittedStateFromZDO(true);
        }

        /// <summary>
        /// No cancel RPC is sent from here. The owner's lock stays until it expires, because the
        /// refresh timer stops.
        /// </summary>
        private void OnDisable()
        {
            CancelInvoke(nameof(SyncFromZDO));
            CancelInvoke(nameof(RefreshLocalEditLock));
            startedSync = false;
            awaitingStartEditResponse = false;
            awaitingCommitResponse = false;
            awaitingCancelResponse = false;
            if (ActiveEditor == this)
                ActiveEditor = null;
            isEditMode = false;
        }

        /// <summary>
        /// Edit input is handled only while the camera ray hits this frame. Looking away pauses
        /// input, but the frame stays in edit mode and the lock keeps being refreshed.
        /// </summary>
        private void Update()
        {
            if (!isEditMode) return;
            if (ActiveEditor != this) return;
            if (Player.m_localPlayer == null) return;
            if (textures == null || textures.Count == 0) return;
            if (targetRenderer == null) return;
            if (!IsLocalPlayerAimingAtPainting()) return;

            HandleEditInput();
        }

        /// <summary>
        /// A blank hoverName falls back to the built-in token. The text is localized only when a
        /// Localization instance exists.
        /// </summary>
        public string GetHoverName()
        {
            string name = string.IsNullOrWhiteSpace(hoverName) ? "$piece_paintingframe" : hoverName;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// The checks run in order: an empty list, a lock held by another player, this client's own
        /// edit session, and then the normal controls. The count shown is 1-based, so index 0 of 5
        /// images shows as (1/5).
        /// </summary>
        public string GetHoverText()
        {
            EnsureTexturesAssigned();

            string name = string.IsNullOrWhiteSpace(hoverName) ? "$piece_paintingframe" : hoverName;

            if (textures == null || textures.Count == 0)
            {
                string emptyText = name + "\n<color=orange>$paintingframe_hover_noimages</color>";
                return Localization.instance != null ? Localization.instance.Localize(emptyText) : emptyText;
            }

            if (IsEditLockedByOtherPlayer())
            {
                string lockedText = name + "\n<color=orange>$paintingframe_edit_inuse</color>";
                return Localization.instance != null ? Localization.instance.Localize(lockedText) : lockedText;
            }

            int displayIndex = isEditMode ? previewImageIndex : GetImageIndex();

            if (isEditMode && ActiveEditor == this)
            {
                string editText =
                    $"{name} ({displayIndex + 1}/{textures.Count})\n" +
                    "$paintingframe_edit_controls";

                return Localization.instance != null ? Localization.instance.Localize(editText) : editText;
            }

            string text =
                $"{name} ({displayIndex + 1}/{textures.Count})\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] " + interactText + "\n" +
                "[<color=yellow><b>Shift+$KEY_Use</b></color>] $paintingframe_use_previous\n" +
                "[<color=yellow><b>Alt+$KEY_Use</b></color>] $paintingframe_use_reset\n" +
                "[<color=yellow><b>Ctrl+$KEY_Use</b></color>] $paintingframe_use_edit";

            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// The order of the checks matters. Ctrl+use is handled before the lock check because
        /// RequestStartEdit makes its own checks. During this client's own session a plain use does
        /// nothing. Alt resets to the default image, Shift goes back one, and a bare use goes
        /// forward one.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            EnsureTexturesAssigned();

            // A held use returns false, so holding the key does not keep cycling images.
            if (hold) return false;
            if (textures == null || textures.Count == 0) return false;
            if (nview == null || !nview.IsValid()) return false;
            if (targetRenderer == null) return false;

            // Returning true here uses up the interaction without changing anything.
            if (requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, false, true))
                return true;

            if (IsCtrlHeld())
            {
                // The same Ctrl+use starts a session, or commits it when one is already open on
                // this frame.
                if (isEditMode && ActiveEditor == this)
                    RequestCommitEdit();
                else
                    RequestStartEdit();

                return true;
            }

            if (isEditMode && ActiveEditor == this)
                return true;

            if (IsEditLockedByOtherPlayer())
            {
                MessageLocal("$paintingframe_edit_inuse");
                return true;
            }

            if (IsAltHeld())
            {
                SetImageIndexImmediate(defaultImageIndex);
                return true;
            }

            if (IsShiftHeld())
            {
                SetImageIndexImmediate(GetPreviousIndex(GetImageIndex()));
                return true;
            }

            SetImageIndexImmediate(GetNextIndex(GetImageIndex()));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Forced, so it reapplies even when the values and the revision are unchanged. During a
        /// session it shows the preview instead of the ZDO state.
        /// </summary>
        public void RefreshNow()
        {
            EnsureTexturesAssigned();

            if (isEditMode && ActiveEditor == this)
                ApplyPreviewState(true);
            else
                ApplyCommittedStateFromZDO(true);
        }

        /// <summary>
        /// Returns the committed index from the ZDO, or the clamped default when there is no ZDO.
        /// </summary>
        public int GetImageIndex()
        {
            EnsureTexturesAssigned();

            if (nview == null || !nview.IsValid())
                return ClampIndex(defaultImageIndex);

            var zdo = nview.GetZDO();
            if (zdo == null)
                return ClampIndex(defaultImageIndex);

            return ClampIndex(zdo.GetInt(ZdoKeyImageIndex, defaultImageIndex));
        }

        private void StartSync()
        {
            // The guard stops a second InvokeRepeating when OnEnable runs again. OnDisable clears
            // the flag.
            if (startedSync) return;

            if (syncInterval <= 0f)
                syncInterval = 2f;

            if (editInputInterval <= 0f)
                editInputInterval = 0.05f;

            if (lockRefreshInterval <= 0f)
                lockRefreshInterval = 1f;

            if (lockTimeoutSeconds <= 0f)
                lockTimeoutSeconds = 10f;

            CancelInvoke(nameof(SyncFromZDO));
            InvokeRepeating(nameof(SyncFromZDO), syncInterval, syncInterval);
            startedSync = true;
        }

        /// <summary>
        /// Skipped on the frame this client is editing, so the poll does not overwrite the local
        /// preview.
        /// </summary>
        private void SyncFromZDO()
        {
            if (isEditMode && ActiveEditor == this)
                return;

            ApplyCommittedStateFromZDO(false);
        }

        /// <summary>
        /// Unless forced, this returns early when the ZDO's data revision matches the last one
        /// seen. Offsets are clamped against the stored zoom because the valid pan range shrinks as
        /// zoom falls.
        /// </summary>
        private void ApplyCommittedStateFromZDO(bool force)
        {
            EnsureTexturesAssigned();

            if (textures == null || textures.Count == 0) return;
            if (targetRenderer == null) return;
            if (nview == null || !nview.IsValid()) return;

            var zdo = nview.GetZDO();
            if (zdo == null) return;

            uint rev = zdo.DataRevision;
            if (!force && rev == lastRevision)
                return;

            // The revision is recorded before the material is touched, so an apply that fails on a
            // null texture is not retried until the ZDO changes again.
            lastRevision = rev;

            int index = ClampIndex(zdo.GetInt(ZdoKeyImageIndex, defaultImageIndex));
            float zoom = ClampZoom(zdo.GetFloat(ZdoKeyZoom, 1f));
            float offsetX = zdo.GetFloat(ZdoKeyOffsetX, 0f);
            float offsetY = zdo.GetFloat(ZdoKeyOffsetY, 0f);

            ClampOffsets(zoom, ref offsetX, ref offsetY);

            ApplyMaterialState(index, zoom, offsetX, offsetY, force);
        }

        private void ApplyPreviewState(bool force)
        {
            EnsureTexturesAssigned();
            ApplyMaterialState(previewImageIndex, previewZoom, previewOffsetX, previewOffsetY, force);
        }

        /// <summary>
        /// A shared sink for committed and preview values. It clamps the inputs and skips the
        /// update when every value is within 0.0001 of the last applied one, unless forced.
        /// </summary>
        private void ApplyMaterialState(int imageIndex, float zoom, float offsetX, float offsetY, bool force)
        {
            EnsureTexturesAssigned();

            if (textures == null || textures.Count == 0) return;
            if (targetRenderer == null) return;

            imageIndex = ClampIndex(imageIndex);
            zoom = ClampZoom(zoom);

            // The material setup must come before ClampOffsets, because it caches the base offset
            // that ClampOffsets subtracts.
            if (!TrySetupMaterial())
                return;

            ClampOffsets(zoom, ref offsetX, ref offsetY);

            if (!force &&
                imageIndex == lastAppliedIndex &&
                Mathf.Abs(zoom - lastAppliedZoom) < 0.0001f &&
                Mathf.Abs(offsetX - lastAppliedOffsetX) < 0.0001f &&
                Mathf.Abs(offsetY - lastAppliedOffsetY) < 0.0001f)
            {
                return;
            }

            Texture2D tex = textures[imageIndex];
            // A null list entry leaves the material and the last-applied values unchanged.
            if (tex == null) return;

            if (runtimeMaterial.HasProperty(textureProperty))
                runtimeMaterial.SetTexture(textureProperty, tex);
            else
                runtimeMaterial.mainTexture = tex;

            // The zoom is turned into a UV scale and the relative pan into an absolute UV offset
            // against the cached base.
            Vector2 appliedScale = GetAppliedTextureScale(zoom);
            Vector2 appliedOffset = GetAppliedTextureOffset(offsetX, offsetY);

            runtimeMaterial.SetTextureScale(textureProperty, appliedScale);
            runtimeMaterial.SetTextureOffset(textureProperty, appliedOffset);

            lastAppliedIndex = imageIndex;
            lastAppliedZoom = zoom;
            lastAppliedOffsetX = offsetX;
            lastAppliedOffsetY = offsetY;
        }

        /// <summary>
        /// Takes the material once and then only makes sure the base UV transform is cached. It
        /// returns false when there is no renderer or material to work on.
        /// </summary>
        private bool TrySetupMaterial()
        {
            if (runtimeMaterial == null)
            {
                if (targetRenderer == null)
                    return false;

                Material[] mats = targetRenderer.materials;
                if (mats == null || mats.Length == 0)
                    return false;

                if (materialIndex < 0 || materialIndex >= mats.Length)
                    materialIndex = 0;

                runtimeMaterial = mats[materialIndex];
                if (runtimeMaterial == null)
                    return false;
            }

            EnsureBaseTextureTransform();
            return true;
        }

        /// <summary>
        /// With a base scale of (1,1) and zoom 2 this gives (0.5,0.5), so half the texture fills
        /// the frame and the image looks twice as large.
        /// </summary>
        private Vector2 GetAppliedTextureScale(float zoom)
        {
            zoom = ClampZoom(zoom);
            return new Vector2(baseTextureScale.x / zoom, baseTextureScale.y / zoom);
        }

        /// <summary>
        /// Stored offsets are relative to the base, so a base of 0.1 and a stored value of 0.2 give
        /// 0.3.
        /// </summary>
        private Vector2 GetAppliedTextureOffset(float relativeOffsetX, float relativeOffsetY)
        {
            return new Vector2(baseTextureOffset.x + relativeOffsetX, baseTextureOffset.y + relativeOffsetY);
        }

        /// <summary>
        /// Runs only while the list is empty. Null entries in the source list are skipped, so
        /// indices follow the filtered list.
        /// </summary>
        private void EnsureTexturesAssigned()
        {
            if (textures != null && textures.Count > 0)
                return;

            if (Launch.AllPaintingTextures == null || Launch.AllPaintingTextures.Count == 0)
                return;

            if (textures == null)
                textures = new List<Texture2D>();
            else
                textures.Clear();

            for (int i = 0; i < Launch.AllPaintingTextures.Count; i++)
            {
                Texture2D tex = Launch.AllPaintingTextures[i];
                if (tex != null)
                    textures.Add(tex);
            }
        }

        /// <summary>
        /// Changes only the image and keeps the stored zoom and pan, clamped again in case the new
        /// texture count or base changed them. It is refused while another player holds an active
        /// lock.
        /// </summary>
        private void SetImageIndexImmediate(int index)
        {
            EnsureTexturesAssigned();

            if (nview == null || !nview.IsValid()) return;

            var zdo = nview.GetZDO();
            if (zdo == null) return;

            if (IsEditLockedByOtherPlayer())
            {
                MessageLocal("$paintingframe_edit_inuse");
                return;
            }

            index = ClampIndex(index);

            float zoom = ClampZoom(zdo.GetFloat(ZdoKeyZoom, 1f));
            float offsetX = zdo.GetFloat(ZdoKeyOffsetX, 0f);
            float offsetY = zdo.GetFloat(ZdoKeyOffsetY, 0f);
            ClampOffsets(zoom, ref offsetX, ref offsetY);

            // Ownership is claimed before the writes so this client is allowed to change the ZDO.
            if (!nview.IsOwner())
                nview.ClaimOwnership();

            zdo.Set(ZdoKeyImageIndex, index);
            zdo.Set(ZdoKeyZoom, zoom);
            zdo.Set(ZdoKeyOffsetX, offsetX);
            zdo.Set(ZdoKeyOffsetY, offsetY);

            ApplyMaterialState(index, zoom, offsetX, offsetY, true);
            // Recording the new revision keeps the next poll from reapplying what was just
            // applied.
            lastRevision = zdo.DataRevision;
        }

        /// <summary>
        /// Runs local checks first, then asks the owner for the lock. The owner's reply arrives in
        /// RPC_StartEditResponse, which clears the awaiting flag.
        /// </summary>
        private void RequestStartEdit()
        {
            if (awaitingStartEditResponse || awaitingCommitResponse || awaitingCancelResponse)
                return;

            if (ActiveEditor != null && ActiveEditor != this)
            {
                MessageLocal("$paintingframe_edit_inuse");
                return;
            }

            if (IsEditLockedByOtherPlayer())
            {
                MessageLocal("$paintingframe_edit_inuse");
                return;
            }

            long playerId = GetLocalPlayerId();
            // An id of 0 also means "no editor" in the lock keys, so it is never sent as a
            // requester.
            if (playerId == 0L)
                return;

            awaitingStartEditResponse = true;
            nview.InvokeRPC(RpcRequestStartEdit, playerId);
        }

        /// <summary>
        /// The write order here (long, int, three floats) must match the reads in
        /// RPC_RequestCommitEdit.
        /// </summary>
        private void RequestCommitEdit()
        {
            if (!isEditMode || ActiveEditor != this)
                return;

            if (awaitingCommitResponse || awaitingCancelResponse)
                return;

            long playerId = GetLocalPlayerId();
            if (playerId == 0L)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(playerId);
            pkg.Write(previewImageIndex);
            pkg.Write(previewZoom);
            pkg.Write(previewOffsetX);
            pkg.Write(previewOffsetY);

            awaitingCommitResponse = true;
            nview.InvokeRPC(RpcRequestCommitEdit, pkg);
        }

        /// <summary>
        /// The answer comes in RPC_CancelEditResponse, which leaves edit mode whether or not the
        /// owner granted it.
        /// </summary>
        private void RequestCancelEdit()
        {
            if (!isEditMode || ActiveEditor != this)
                return;

            if (awaitingCommitResponse || awaitingCancelResponse)
                return;

            long playerId = GetLocalPlayerId();
            if (playerId == 0L)
                return;

            awaitingCancelResponse = true;
            nview.InvokeRPC(RpcRequestCancelEdit, playerId);
        }

        /// <summary>
        /// Another frame's session on this client is closed first, with its committed state
        /// restored. The preview is then seeded from the ZDO and the lock refresh timer starts.
        /// With lockRefreshInterval 1 the first refresh comes after 0.5 s and then every 1 s.
        /// </summary>
        private void EnterLocalEditModeFromCommitted()
        {
            EnsureTexturesAssigned();

            if (ActiveEditor != null && ActiveEditor != this)
                ActiveEditor.ExitLocalEditMode(true);

            var zdo = nview.GetZDO();
            if (zdo == null) return;

            previewImageIndex = ClampIndex(zdo.GetInt(ZdoKeyImageIndex, defaultImageIndex));
            previewZoom = ClampZoom(zdo.GetFloat(ZdoKeyZoom, 1f));
            previewOffsetX = zdo.GetFloat(ZdoKeyOffsetX, 0f);
            previewOffsetY = zdo.GetFloat(ZdoKeyOffsetY, 0f);
            ClampOffsets(previewZoom, ref previewOffsetX, ref previewOffsetY);

            isEditMode = true;
            ActiveEditor = this;

            CancelInvoke(nameof(RefreshLocalEditLock));
            InvokeRepeating(nameof(RefreshLocalEditLock), Mathf.Max(0.25f, lockRefreshInterval * 0.5f), Mathf.Max(0.5f, lockRefreshInterval));

            ApplyPreviewState(true);
        }

        /// <summary>
        /// With restoreCommitted false the caller applies the ZDO state itself, as happens after a
        /// successful commit.
        /// </summary>
        private void ExitLocalEditMode(bool restoreCommitted)
        {
            CancelInvoke(nameof(RefreshLocalEditLock));
            isEditMode = false;
            awaitingStartEditResponse = false;
            awaitingCommitResponse = false;
            awaitingCancelResponse = false;

            if (ActiveEditor == this)
                ActiveEditor = null;

            if (restoreCommitted)
                ApplyCommittedStateFromZDO(true);
        }

        /// <summary>
        /// Escape sends a cancel and stops all other input for that frame. Held keys scale by
        /// Time.deltaTime, so speed does not depend on frame rate: at 60 fps a zoomStep of 0.1 adds
        /// about 0.0133 per frame. R resets to zoom 1 with no pan. Pan is clamped after zoom so
        /// that zooming out pulls the offset back into range.
        /// </summary>
        private void HandleEditInput()
        {
            bool changed = false;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                RequestCancelEdit();
                return;
            }

            if (IsIncreaseScaleHeld())
            {
                previewZoom = ClampZoom(previewZoom + zoomStep * Time.deltaTime * 8f);
                changed = true;
            }
            else if (IsDecreaseScaleHeld())
            {
                previewZoom = ClampZoom(previewZoom - zoomStep * Time.deltaTime * 8f);
                changed = true;
            }

            if (Input.GetKey(KeyCode.RightArrow))
            {
                // The right arrow lowers the X offset and the left arrow raises it. When both are
                // held, only the first branch runs.
                previewOffsetX -= moveStep * Time.deltaTime * 8f;
                changed = true;
            }
            else if (Input.GetKey(KeyCode.LeftArrow))
            {
                previewOffsetX += moveStep * Time.deltaTime * 8f;
                changed = true;
            }

            if (Input.GetKey(KeyCode.DownArrow))
            {
                previewOffsetY += moveStep * Time.deltaTime * 8f;
                changed = true;
            }
            else if (Input.GetKey(KeyCode.UpArrow))
            {
                previewOffsetY -= moveStep * Time.deltaTime * 8f;
                changed = true;
            }

            if (Input.GetKeyDown(KeyCode.R))
            {
                previewZoom = 1f;
                previewOffsetX = 0f;
                previewOffsetY = 0f;
                changed = true;
            }

            if (!changed)
                return;

            ClampOffsets(previewZoom, ref previewOffsetX, ref previewOffsetY);
            // Not forced, so a frame whose clamped values did not really change leaves the
            // material alone.
            ApplyPreviewState(false);
        }

        /// <summary>
        /// Fired by InvokeRepeating during a session. The owner only extends a lock this player
        /// already holds.
        /// </summary>
        private void RefreshLocalEditLock()
        {
            if (!isEditMode || ActiveEditor != this)
                return;

            long playerId = GetLocalPlayerId();
            if (playerId == 0L)
                return;

            nview.InvokeRPC(RpcRefreshEditLock, playerId);
        }

        /// <summary>
        /// Only the ZDO owner acts. A lock is granted when none is active or the requester already
        /// holds it. The ZDO is force-sent to the requester before the reply, and a reply is sent
        /// even when the request is denied.
        /// </summary>
        private void RPC_RequestStartEdit(long senderUid, long playerId)
        {
            if (!nview.IsOwner())
                return;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return;

            bool granted = CanPlayerEdit(zdo, playerId);

            if (granted)
            {
                SetEditLock(zdo, playerId);
                ZDOMan.instance.ForceSendZDO(senderUid, zdo.m_uid);
            }

            nview.InvokeRPC(senderUid, RpcStartEditResponse, granted);
        }

        /// <summary>
        /// The awaiting flag is cleared before the local-player check, so a reply that arrives with
        /// no player does not block later requests.
        /// </summary>
        private void RPC_StartEditResponse(long senderUid, bool granted)
        {
            awaitingStartEditResponse = false;

            if (!Player.m_localPlayer)
                return;

            if (granted)
            {
                EnterLocalEditModeFromCommitted();
            }
            else
            {
                MessageLocal("$paintingframe_edit_inuse");
            }
        }

        /// <summary>
        /// The owner clamps the client's values again before writing. The lock is cleared once the
        /// values are in, so the session ends with the commit. An expired lock makes the commit
        /// fail.
        /// </summary>
        private void RPC_RequestCommitEdit(long senderUid, ZPackage pkg)
        {
            if (!nview.IsOwner())
                return;

            if (pkg == null)
                return;

            long playerId = pkg.ReadLong();
            int index = pkg.ReadInt();
            float zoom = pkg.ReadSingle();
            float offsetX = pkg.ReadSingle();
            float offsetY = pkg.ReadSingle();

            var zdo = nview.GetZDO();
            if (zdo == null)
                return;

            bool granted = HasValidLock(zdo, playerId);

            if (granted)
            {
                index = ClampIndex(index);
                zoom = ClampZoom(zoom);
                ClampOffsets(zoom, ref offsetX, ref offsetY);

                zdo.Set(ZdoKeyImageIndex, index);
                zdo.Set(ZdoKeyZoom, zoom);
                zdo.Set(ZdoKeyOffsetX, offsetX);
                zdo.Set(ZdoKeyOffsetY, offsetY);

                ClearEditLock(zdo);
                ZDOMan.instance.ForceSendZDO(senderUid, zdo.m_uid);
            }

            nview.InvokeRPC(senderUid, RpcCommitEditResponse, granted);
        }

        /// <summary>
        /// On success the frame leaves edit mode without restoring and then forces an apply from
        /// the ZDO. On denial the committed state is restored and the preview is discarded.
        /// </summary>
        private void RPC_CommitEditResponse(long senderUid, bool granted)
        {
            awaitingCommitResponse = false;

            if (!Player.m_localPlayer)
                return;

            if (granted)
            {
                MessageLocal("$paintingframe_edit_saved");
                ExitLocalEditMode(false);
                ApplyCommittedStateFromZDO(true);
            }
            else
            {
                MessageLocal("$paintingframe_edit_inuse");
                ExitLocalEditMode(true);
            }
        }

        private void RPC_RequestCancelEdit(long senderUid, long playerId)
        {
            if (!nview.IsOwner())
                return;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return;

            bool granted = HasValidLock(zdo, playerId);

            if (granted)
            {
                ClearEditLock(zdo);
                ZDOMan.instance.ForceSendZDO(senderUid, zdo.m_uid);
            }

            nview.InvokeRPC(senderUid, RpcCancelEditResponse, granted);
        }

        /// <summary>
        /// Leaves edit mode and restores the committed state in both cases. The grant only decides
        /// whether a message is shown.
        /// </summary>
        private void RPC_CancelEditResponse(long senderUid, bool granted)
        {
            awaitingCancelResponse = false;

            if (granted)
                MessageLocal("$paintingframe_edit_canceled");

            ExitLocalEditMode(true);
        }

        /// <summary>
        /// Only renews a lock the player still validly holds. A lock that has already expired is
        /// not brought back, so a later commit or cancel is denied.
        /// </summary>
        private void RPC_RefreshEditLock(long senderUid, long playerId)
        {
            if (!nview.IsOwner())
                return;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return;

            if (HasValidLock(zdo, playerId))
            {
                SetEditLock(zdo, playerId);
            }
        }

        /// <summary>
        /// The difference from HasValidLock: this one is true when no lock is active, while
        /// HasValidLock requires an active lock owned by the player.
        /// </summary>
        private bool CanPlayerEdit(ZDO zdo, long playerId)
        {
            if (zdo == null) return false;
            if (!IsLockActive(zdo)) return true;

            long owner = zdo.GetLong(ZdoKeyEditorPlayerId, 0L);
            return owner == playerId;
        }

        private bool HasValidLock(ZDO zdo, long playerId)
        {
            if (zdo == null) return false;
            if (!IsLockActive(zdo)) return false;

            long owner = zdo.GetLong(ZdoKeyEditorPlayerId, 0L);
            return owner == playerId;
        }

        /// <summary>
        /// Active means the flag is set, the owner id is nonzero and the expiry lies ahead of this
        /// machine's UTC clock. An expired lock is cleared here as a side effect, which writes to
        /// the ZDO.
        /// </summary>
        private bool IsLockActive(ZDO zdo)
        {
            if (zdo == null) return false;
            bool inUse = zdo.GetBool(ZdoKeyInUse, false);
            if (!inUse) return false;

            long owner = zdo.GetLong(ZdoKeyEditorPlayerId, 0L);
            if (owner == 0L) return false;

            long timeout = zdo.GetLong(ZdoKeyEditorTimeout, 0L);
            long now = DateTime.UtcNow.Ticks;

            if (timeout <= now)
            {
                ClearEditLock(zdo);
                return false;
            }

            return true;
        }

        private void SetEditLock(ZDO zdo, long playerId)
        {
            if (zdo == null) return;

            // One tick is 100 ns, so the default 10 s adds 100,000,000 ticks to the current time.
            long timeout = DateTime.UtcNow.AddSeconds(lockTimeoutSeconds).Ticks;

            zdo.Set(ZdoKeyInUse, true);
            zdo.Set(ZdoKeyEditorPlayerId, playerId);
            zdo.Set(ZdoKeyEditorTimeout, timeout);
        }

        private void ClearEditLock(ZDO zdo)
        {
            if (zdo == null) return;

            zdo.Set(ZdoKeyInUse, false);
            zdo.Set(ZdoKeyEditorPlayerId, 0L);
            zdo.Set(ZdoKeyEditorTimeout, 0L);
        }

        /// <summary>
        /// When the local player id is 0, any active lock counts as held by another player.
        /// </summary>
        private bool IsEditLockedByOtherPlayer()
        {
            if (nview == null || !nview.IsValid())
                return false;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return false;

            if (!IsLockActive(zdo))
                return false;

            long owner = zdo.GetLong(ZdoKeyEditorPlayerId, 0L);
            long local = GetLocalPlayerId();
            return owner != 0L && owner != local;
        }

        /// <summary>
        /// Only the first solid collider along the camera's forward ray counts, so anything in
        /// front of the frame blocks editing input.
        /// </summary>
        private bool IsLocalPlayerAimingAtPainting()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return false;

            Camera cam = Camera.main;
            if (cam == null)
                return false;

            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // The default layers are every layer except layer 2, Unity's Ignore Raycast layer.
            // Triggers are ignored and range is 10 units. A child collider of this frame counts as
            // a hit.
            if (!Physics.Raycast(ray, out var hit, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;

            var hitTransform = hit.transform;
            if (hitTransform == null)
                return false;

            return hitTransform == transform || hitTransform.IsChildOf(transform);
        }

        /// <summary>
        /// Limits the pan so the visible UV window stays inside 0..1 in absolute UV terms, then
        /// turns that back into a range relative to the base offset. With a base scale of 1, a base
        /// offset of 0.1 and zoom 2, X may run from -0.1 to 0.4. At zoom 1 the range shrinks to a
        /// single value. The swap keeps the bounds ordered when the base scale is above 1.
        /// </summary>
        private void ClampOffsets(float zoom, ref float offsetX, ref float offsetY)
        {
            Vector2 appliedScale = GetAppliedTextureScale(zoom);

            float relativeMinX = 0f;
            float relativeMaxX = 1f - appliedScale.x;
            float relativeMinY = 0f;
            float relativeMaxY = 1f - appliedScale.y;

            float minOffsetX = relativeMinX - baseTextureOffset.x;
            float maxOffsetX = relativeMaxX - baseTextureOffset.x;
            float minOffsetY = relativeMinY - baseTextureOffset.y;
            float maxOffsetY = relativeMaxY - baseTextureOffset.y;

            if (minOffsetX > maxOffsetX)
            {
                float t = minOffsetX;
                minOffsetX = maxOffsetX;
                maxOffsetX = t;
            }

            if (minOffsetY > maxOffsetY)
            {
                float t = minOffsetY;
                minOffsetY = maxOffsetY;
                maxOffsetY = t;
            }

            offsetX = Mathf.Clamp(offsetX, minOffsetX, maxOffsetX);
            offsetY = Mathf.Clamp(offsetY, minOffsetY, maxOffsetY);
        }

        /// <summary>
        /// If minZoom is greater than maxZoom, every input returns maxZoom.
        /// </summary>
        private float ClampZoom(float zoom)
        {
            if (zoom < minZoom) zoom = minZoom;
            if (zoom > maxZoom) zoom = maxZoom;
            return zoom;
        }

        /// <summary>
        /// Clamps rather than wraps, so index 7 with 5 textures becomes 4. An empty list gives 0.
        /// </summary>
        private int ClampIndex(int index)
        {
            if (textures == null || textures.Count == 0)
                return 0;

            if (index < 0)
                return 0;

            if (index >= textures.Count)
                return textures.Count - 1;

            return index;
        }

        /// <summary>
        /// Wraps around, so with 5 textures index 4 goes to 0.
        /// </summary>
        private int GetNextIndex(int current)
        {
            if (textures == null || textures.Count == 0)
                return 0;

            return (current + 1) % textures.Count;
        }

        /// <summary>
        /// Wraps backward, so with 5 textures index 0 goes to 4.
        /// </summary>
        private int GetPreviousIndex(int current)
        {
            if (textures == null || textures.Count == 0)
                return 0;

            current--;
            if (current < 0)
                current = textures.Count - 1;

            return current;
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        private static bool IsCtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        private static bool IsDecreaseScalePressed()
        {
            return Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);
        }

        private static bool IsIncreaseScalePressed()
        {
            return Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
        }

        private static bool IsDecreaseScaleHeld()
        {
            return Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus);
        }

        private static bool IsIncreaseScaleHeld()
        {
            return Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.KeypadPlus);
        }

        /// <summary>
        /// Returns 0 when there is no Game instance. The callers treat 0 as "no player".
        /// </summary>
        private static long GetLocalPlayerId()
        {
            if (Game.instance == null)
                return 0L;

            return Game.instance.GetPlayerProfile().GetPlayerID();
        }

        /// <summary>
        /// The text is a localization token shown as a center-screen message. Nothing is shown when
        /// there is no local player.
        /// </summary>
        private static void MessageLocal(string text)
        {
            if (!Player.m_localPlayer)
                return;

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Runs at most once per component, because the flag is set on both paths. A base already
        /// saved in the ZDO wins over the material's own values, so clients share one base. A zero
        /// scale becomes 1 to avoid dividing by zero in GetAppliedTextureScale.
        /// </summary>
        private void EnsureBaseTextureTransform()
        {
            if (materialDefaultsCached)
                return;

            Vector2 fallbackScale = Vector2.one;
            Vector2 fallbackOffset = Vector2.zero;

            if (runtimeMaterial != null && runtimeMaterial.HasProperty(textureProperty))
            {
                fallbackScale = runtimeMaterial.GetTextureScale(textureProperty);
                fallbackOffset = runtimeMaterial.GetTextureOffset(textureProperty);
            }

            if (Mathf.Approximately(fallbackScale.x, 0f)) fallbackScale.x = 1f;
            if (Mathf.Approximately(fallbackScale.y, 0f)) fallbackScale.y = 1f;

            if (TryLoadBaseTextureTransformFromZDO(out baseTextureScale, out baseTextureOffset))
            {
                materialDefaultsCached = true;
                return;
            }

            baseTextureScale = fallbackScale;
            baseTextureOffset = fallbackOffset;
            materialDefaultsCached = true;

            TrySaveBaseTextureTransformToZDO(baseTextureScale, baseTextureOffset);
        }

        /// <summary>
        /// Returns false until some client has saved a base. A saved zero scale is read as 1, as in
        /// EnsureBaseTextureTransform.
        /// </summary>
        private bool TryLoadBaseTextureTransformFromZDO(out Vector2 scale, out Vector2 offset)
        {
            scale = Vector2.one;
            offset = Vector2.zero;

            if (nview == null || !nview.IsValid())
                return false;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return false;

            if (!zdo.GetBool(ZdoKeyBaseUvInitialized, false))
                return false;

            float savedScaleX = zdo.GetFloat(ZdoKeyBaseScaleX, 1f);
            float savedScaleY = zdo.GetFloat(ZdoKeyBaseScaleY, 1f);
            float savedOffsetX = zdo.GetFloat(ZdoKeyBaseOffsetX, 0f);
            float savedOffsetY = zdo.GetFloat(ZdoKeyBaseOffsetY, 0f);

            if (Mathf.Approximately(savedScaleX, 0f)) savedScaleX = 1f;
            if (Mathf.Approximately(savedScaleY, 0f)) savedScaleY = 1f;

            scale = new Vector2(savedScaleX, savedScaleY);
            offset = new Vector2(savedOffsetX, savedOffsetY);
            return true;
        }

        /// <summary>
        /// The first writer wins: once the initialized flag is set, later calls write nothing.
        /// Ownership is claimed before the writes.
        /// </summary>
        private void TrySaveBaseTextureTransformToZDO(Vector2 scale, Vector2 offset)
        {
            if (nview == null || !nview.IsValid())
                return;

            var zdo = nview.GetZDO();
            if (zdo == null)
                return;

            if (zdo.GetBool(ZdoKeyBaseUvInitialized, false))
                return;

            if (!nview.IsOwner())
                nview.ClaimOwnership();

            zdo.Set(ZdoKeyBaseScaleX, scale.x);
            zdo.Set(ZdoKeyBaseScaleY, scale.y);
            zdo.Set(ZdoKeyBaseOffsetX, offset.x);
            zdo.Set(ZdoKeyBaseOffsetY, offset.y);
            zdo.Set(ZdoKeyBaseUvInitialized, true);
        }
    }
}
