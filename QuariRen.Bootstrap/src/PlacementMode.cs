using System;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuariRen.Bootstrap
{
    /// <summary>Client-side build placement: arm a definition from a command card, preview a footprint ghost
    /// on the ground under the cursor (green when placeable, red when not) and only submit the placement order
    /// on a clean click. Arming and aiming are pure local interaction; the submitted placement is an ordinary
    /// command, so whether a building is actually created is decided by the simulation. Esc cancels; right-click
    /// cancels. Shift-click keeps the mode armed for repeated builds.</summary>
    public sealed class PlacementMode
    {
        private readonly LocalMatchHost host;
        private readonly MapBlueprint blueprint;
        private readonly Func<bool> available;
        private readonly Func<string, int, int, bool> preview;
        private readonly Func<CommandKind, CommandPayload, bool> submit;
        private MapBlueprint Map => blueprint ?? host.Blueprint;
        private bool Available => available != null ? available() : host.Phase == MatchPhase.Running;
        /// <summary>
        /// The host path reports a refusal reason, but only the yes/no answer is used here. The
        /// injected preview, when supplied, replaces the host check entirely.
        /// </summary>
        private bool CanPlace(string id, int x, int z) { SafeRefusal refusal = default; return preview != null ? preview(id, x, z) : host.CanPlaceBuilding(id, x, z, out refusal); }
        private void Submit(CommandKind kind, CommandPayload payload) { if (submit != null) submit(kind, payload); else host.Ingress.Submit(kind, payload); }
        private IRtsCamera camera;
        private IUiCapture uiCapture;
        private Material ghostMaterial;          // private instance: never borrow another object's tint.
        private GameObject ghost;
        private MaterialPropertyBlock block;

        public const float TapThresholdPixels = 12f;
        /// <summary>
        /// Presses in the same frame as Arm are ignored, so the click on the command card that
        /// armed the mode is not read as a place.
        /// </summary>
        private int armedFrame = -1;             // the press that opens a menu is never a place.
        private bool mousePressArmed, touchPressArmed;
        private Vector2 mousePressPosition, touchPressPosition;

        /// <summary>Touch aiming: while armed, the ghost is pinned at an anchor seeded from
        /// <see cref="TouchAnchorOrigin"/>; a drag that starts on the ghost moves it, a still tap elsewhere moves
        /// the anchor to the tapped spot, and <see cref="ConfirmAnchor"/> places at the anchor. Green/red validity
        /// comes from the placement preview. Mouse aiming is unchanged.</summary>
        public bool TouchAnchorMode { get; set; }
        /// <summary>Screen position the anchor is seeded from when it is (re)placed; <c>null</c> falls back to
        /// the screen centre.</summary>
        public Func<Vector2> TouchAnchorOrigin { get; set; }
        public Vector2 TouchAnchor => anchor;
        public bool AnchorCanPlace { get; private set; }
        private bool hasAnchor, ghostDragging;
        private Vector2 anchor, grabOffset;
        private Vector2Int anchorScreenSize;
        /// <summary>Base radius in pixels that counts as grabbing the ghost. The effective radius also covers
        /// the footprint's projected screen extent, so the visible mesh—not just its centre—is draggable.</summary>
        public const float GhostGrabRadius = 48f;
        /// <summary>Current UI scale factor for grab generosity; <c>null</c> keeps the base radius.</summary>
        public Func<float> GrabScale { get; set; }

        public bool IsGhostDragging => ghostDragging;
        /// <summary>
        /// The host constructor answers availability, preview and submission through the host. The
        /// second constructor requires all four delegates.
        /// </summary>
        public PlacementMode(LocalMatchHost host) { this.host = host ?? throw new ArgumentNullException(nameof(host)); }
        public PlacementMode(MapBlueprint blueprint, Func<bool> available, Func<string, int, int, bool> preview,
            Func<CommandKind, CommandPayload, bool> submit) { this.blueprint = blueprint ?? throw new ArgumentNullException(nameof(blueprint));
            this.available = available ?? throw new ArgumentNullException(nameof(available));
            this.preview = preview ?? throw new ArgumentNullException(nameof(preview));
            this.submit = submit ?? throw new ArgumentNullException(nameof(submit)); }

        public string Armed { get; private set; }
        public bool IsArmed => Armed != null;

        /// <summary>Hands over the match camera and a UI-capture provider (so a click on the command card never
        /// also places), and clones <paramref name="ghostTemplate"/> as a private ghost material owned by this
        /// session only.</summary>
        public void Configure(IRtsCamera rtsCamera, IUiCapture capture, Material ghostTemplate)
        {
            camera = rtsCamera;
            uiCapture = capture;
            // The template is cloned only once. Later Configure calls replace the camera and
            // capture but keep the first clone, and a null template leaves the mode without a
            // ghost view.
            if (ghostMaterial == null && ghostTemplate != null)
            {
                // DontSave keeps the runtime clone out of scene saves. Dispose destroys it.
                ghostMaterial = new Material(ghostTemplate) { name = "PlacementGhost (owned)", hideFlags = HideFlags.DontSave };
            }
        }

        /// <summary>Arms this mode for <paramref name="definitionId"/> when placement is available and the
        /// definition exists.</summary>
        public void Arm(string definitionId)
        {
            if (!Available || !BuildingDefinitions.TryGet(definitionId, out _)) return;
            Armed = definitionId;
            armedFrame = Time.frameCount;
            mousePressArmed = touchPressArmed = false;
            hasAnchor = ghostDragging = false;
            AnchorCanPlace = false;
        }
        public void Cancel()
        {
            Armed = null;
            mousePressArmed = touchPressArmed = false;
            hasAnchor = ghostDragging = false;
            AnchorCanPlace = false;
            if (ghost != null) ghost.SetActive(false);
        }
        /// <summary>Destroys the ghost presentation instances this session created; call on teardown.</summary>
        public void Dispose()
        {
            Cancel();
            // Cancel runs first so the state is cleared before the objects are destroyed. The
            // fields are nulled so later calls recreate the ghost or skip it.
            if (ghost != null) UnityEngine.Object.Destroy(ghost);
            if (ghostMaterial != null) UnityEngine.Object.Destroy(ghostMaterial);
            ghost = null; ghostMaterial = null;
        }

        public void Tick()
        {
            if (!IsArmed) return;
            // If placement becomes unavailable or no camera is set, the mode is cancelled so an
            // armed intent never carries into another phase.
            if (!Available || camera == null) { Cancel(); return; }   // menu/loss cancels; no intent leak.
            var keyboard = Keyboard.current;
            bool shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) { Cancel(); return; }

            if (TouchAnchorMode) { TickTouchAnchor(); return; }

            // Mouse aiming keeps no anchor. Clearing it here forces a fresh seed if touch mode is
            // turned on again.
            ghostDragging = false;
            hasAnchor = false;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 screen = mouse.position.ReadValue();
                // Preview follows the cursor.
                UpdateGhost(screen);
                if (mouse.rightButton.wasPressedThisFrame) { Cancel(); return; }
                // Press/release pair: the press that opened this menu cannot also place. A pan drag exceeds the
                // press threshold and never places when released.
                if (mouse.leftButton.wasPressedThisFrame && Time.frameCount != armedFrame && !OverUi(screen))
                {
                    mousePressArmed = true;
                    mousePressPosition = screen;
                }
                if (mouse.leftButton.wasReleasedThisFrame && mousePressArmed)
                {
                    mousePressArmed = false;
                    // Press and release must be within 12 px of each other. A longer move counts
                    // as a camera pan, and an armed press whose release lands on UI is dropped.
                    if ((screen - mousePressPosition).magnitude <= TapThresholdPixels && !OverUi(screen)) TryPlace(screen, shift);
                }
            }
            // The mouse release above may already have placed and cancelled. Touch input must not
            // act on a released mode.
            if (!IsArmed) return;
            var touch = Touchscreen.current;
            if (touch != null)
            {
                var primary = touch.primaryTouch;
                Vector2 screen = primary.position.ReadValue();
                if (primary.press.wasPressedThisFrame && Time.frameCount != armedFrame && !OverUi(screen))
                {
                    touchPressArmed = true;
                    touchPressPosition = screen;
                }
                if (primary.press.wasReleasedThisFrame && touchPressArmed)
                {
                    touchPressArmed = false;
                    if ((screen - touchPressPosition).magnitude <= TapThresholdPixels && !OverUi(screen)) TryPlace(screen, false);
                }
            }
        }

        /// <summary>Pinned-ghost aiming. The ghost sits at the anchor (re-seeded from
        /// <see cref="TouchAnchorOrigin"/> whenever the screen size changes, clamped on-screen). A drag that
        /// starts on the ghost moves it; a drag that starts elsewhere or a second finger pinching the camera never
        /// moves it. A still tap away from the ghost moves the anchor to the tapped spot. Green/red validity comes
        /// from the placement preview the whole time.</summary>
        private void TickTouchAnchor()
        {
            EnsureAnchor();
            var touch = Touchscreen.current;
            if (touch != null)
            {
                var primary = touch.primaryTouch;
                Vector2 screen = primary.position.ReadValue();
                int pressed = 0;
                for (int i = 0; i < touch.touches.Count; i++) if (touch.touches[i].press.isPressed) pressed++;
                // Every pressed contact is counted, not just the primary one. Any second finger
                // stops a drag and voids a pending tap.
                bool pinch = pressed > 1;   // two fingers: camera input owns it; the ghost neither moves nor places.
                if (pinch) { ghostDragging = false; touchPressArmed = false; }
                else if (primary.press.wasPressedThisFrame && Time.frameCount != armedFrame && !OverUi(screen))
                {
                    touchPressArmed = true;
                    touchPressPosition = screen;
                    ghostDragging = IsGhostHit(screen);
                    // The offset is stored at grab time so the ghost keeps its position relative
                    // to the finger and does not jump under it.
                    grabOffset = anchor - screen;
                }
                else if (ghostDragging && primary.press.isPressed) anchor = ClampToScreen(screen + grabOffset);
                if (primary.press.wasReleasedThisFrame)
                {
                    // A still tap off the ghost moves the anchor to the tapped spot.
                    bool confirm = touchPressArmed && !ghostDragging && (screen - touchPressPosition).magnitude <= TapThresholdPixels && !OverUi(screen);
                    touchPressArmed = false;
                    ghostDragging = false;
                    if (confirm) anchor = ClampToScreen(screen);
                }
                else if (!primary.press.isPressed) { touchPressArmed = false; ghostDragging = false; }
            }
            UpdateGhost(anchor);
        }

        /// <summary>(Re)seats the anchor at the origin on arm or screen-size change.</summary>
        private void EnsureAnchor()
        {
            var size = new Vector2Int(Screen.width, Screen.height);
            // The anchor is re-seeded only on first use after arming or after a resize, so a
            // dragged anchor is kept between frames.
            if (hasAnchor && size == anchorScreenSize) return;
            anchorScreenSize = size;
            hasAnchor = true;
            ghostDragging = false;
            Vector2 origin = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // A throwing origin provider keeps the screen-centre default.
            try { if (TouchAnchorOrigin != null) origin = TouchAnchorOrigin(); } catch { }
            anchor = ClampToScreen(origin);
        }

        private static Vector2 ClampToScreen(Vector2 p)
        {
            // A non-finite position falls back to the screen centre. Max(0, size - 1) keeps the
            // clamp range valid on a zero-sized screen.
            if (!CoreLimits.Finite(p.x) || !CoreLimits.Finite(p.y)) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            return new Vector2(Mathf.Clamp(p.x, 0f, Mathf.Max(0f, Screen.width - 1f)), Mathf.Clamp(p.y, 0f, Mathf.Max(0f, Screen.height - 1f)));
        }

        /// <summary>True while the given position grabs the visible ghost — its projected screen footprint plus
        /// a grab-generosity radius.</summary>
        public bool IsGhostHit(Vector2 screenPosition)
        {
            if (!IsArmed || !TouchAnchorMode || !hasAnchor || camera == null || ghost == null || !ghost.activeSelf) return false;
            float scale = 1f;
            // The scale is clamped to 0.5–4, giving a base radius between 24 and 192 px. If the
            // provider throws, the scale stays at 1.
            try { if (GrabScale != null) scale = Mathf.Clamp(GrabScale(), 0.5f, 4f); } catch { }
            float radius = GhostGrabRadius * scale;
            var center = ghost.transform.position;
            var ext = ghost.transform.localScale * 0.5f;
            if (camera.TryWorldToScreen(new WorldPosition(center.x - ext.x, 0, center.z - ext.z), out var c00)
                && camera.TryWorldToScreen(new WorldPosition(center.x + ext.x, 0, center.z + ext.z), out var c11)
                && camera.TryWorldToScreen(new WorldPosition(center.x, 0, center.z), out var cc))
            {
                float footprint = Mathf.Max((c00 - cc).magnitude, (c11 - cc).magnitude);
                // The projected footprint can enlarge the grab radius, but never past a quarter of
                // the shorter screen side. On a 1920x1080 screen that cap is 270 px, so a huge or
                // near-camera ghost cannot swallow every tap.
                if (CoreLimits.Finite(footprint)) radius = Mathf.Max(radius, Mathf.Min(footprint, Mathf.Min(Screen.width, Screen.height) * 0.25f));
                return (screenPosition - cc).magnitude <= radius;
            }
            // When any corner fails to project, the test falls back to distance from the anchor
            // with the base radius.
            return (screenPosition - anchor).magnitude <= radius;
        }

        /// <summary>Places on the current anchor exactly as a mouse click at that spot would, keeping the mode
        /// armed when the placement is refused.</summary>
        public bool ConfirmAnchor()
        {
            if (!IsArmed || camera == null || !Available || !TouchAnchorMode) return false;
            EnsureAnchor();
            // If the anchor does not hit the map, nothing is submitted. Once submitted, this
            // returns true even if the simulation or preview later refuses.
            if (!TryAnchor(anchor, out _, out _, out _)) return false;
            TryPlace(anchor, false);
            return true;
        }

        /// <summary>Places at a screen position exactly as if clicked. Refuses locally, with no command, when
        /// the mode is not armed, no camera is set, placement is unavailable or the position is over UI.</summary>
        public bool PlaceAtScreen(Vector2 screenPosition)
        {
            if (!IsArmed || camera == null || !Available || OverUi(screenPosition)) return false;
            TryPlace(screenPosition, false);
            return true;
        }

        /// <summary>True while the pointer is over any UI the shared platform input captured, so a press on
        /// the command card or another UI surface never also places through to the map behind it.</summary>
        private bool OverUi(Vector2 pos) { try { return uiCapture != null && uiCapture.IsPointerOverUi(pos); } catch { return true; } }

        /// <summary>The footprint origin (ground cell) the given screen position anchors to, or false when
        /// the cursor/anchor does not hit the map.</summary>
        private bool TryAnchor(Vector2 screenPos, out int gx, out int gz, out BuildingDefinition def)
        {
            gx = gz = -1;
            def = null;
            if (Armed == null || !BuildingDefinitions.TryGet(Armed, out def) || def == null) return false;
            if (!camera.TryScreenToGround(screenPos, out var ground)) return false;
            double cell = Map.GridSize;
            // This centres the footprint on the cell under the cursor. With cell 1, ground.X 10.3
            // and FootprintX 3: 10.3 - 1.5 + 0.5 = 9.3, floored to 9, so the footprint covers
            // cells 9 to 11 around cell 10.
            double rawX = ground.X / cell - def.FootprintX * 0.5 + 0.5, rawZ = ground.Z / cell - def.FootprintZ * 0.5 + 0.5;
            if (!CoreLimits.Finite(rawX) || !CoreLimits.Finite(rawZ)) return false;
            // The clamp keeps the whole footprint inside the grid, so an edge aim snaps inward
            // instead of failing. If the footprint is wider than the map, the outer Max wins and
            // the origin is 0.
            rawX = Math.Max(0, Math.Min(Map.GridWidth - def.FootprintX, Math.Floor(rawX)));
            rawZ = Math.Max(0, Math.Min(Map.GridHeight - def.FootprintZ, Math.Floor(rawZ)));
            gx = (int)rawX; gz = (int)rawZ;
            return true;
        }

        /// <summary>Preview-then-submit: every submission draws a fresh <see cref="CanPlace"/> preview and always
        /// submits the placement command; the mode is released only when the preview was placeable and the
        /// caller did not ask to stay armed.</summary>
        private void TryPlace(Vector2 screenPos, bool keepArmed)
        {
            if (!TryAnchor(screenPos, out int gx, out int gz, out _)) return;
            string id = Armed;
            bool placeable = CanPlace(id, gx, gz);
            // The command is submitted even when the preview says no, because the simulation makes
            // the final decision. The preview result only decides whether the mode is released.
            Submit(CommandKind.PlaceBuilding, CommandPayload.Placement(id, gx, gz));
            // A refused placement, or a shift-click, leaves the mode armed so the player can try
            // again without re-arming.
            if (placeable && !keepArmed) Cancel();
        }

        /// <summary>Moves the armed ghost to a screen position; over UI the ghost is hidden instead.</summary>
        public void PreviewAtScreen(Vector2 screenPosition)
        {
            if (!IsArmed || camera == null || !Available) return;
            if (OverUi(screenPosition)) { if (ghost != null) ghost.SetActive(false); return; }
            UpdateGhost(screenPosition);
        }

        private void UpdateGhost(Vector2 screenPos)
        {
            if (!TryAnchor(screenPos, out int gx, out int gz, out var def)) { if (ghost != null) ghost.SetActive(false); AnchorCanPlace = false; return; }
            // Without a ghost material, no ghost object is created, but AnchorCanPlace is still
            // kept current.
            if (ghostMaterial == null) { AnchorCanPlace = CanPlace(Armed, gx, gz); return; }  // no ghost view: nothing to tint, but the button gate still needs the answer.
            if (ghost == null)
            {
                ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ghost.name = "PlacementGhost";
                ghost.hideFlags = HideFlags.DontSave;
                // The collider is removed so the preview cube has no physics presence.
                var col = ghost.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
                // The shared material plus a property block tints this renderer without creating a
                // per-renderer material copy.
                var ren = ghost.GetComponent<Renderer>(); ren.sharedMaterial = ghostMaterial; ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                block = new MaterialPropertyBlock();
            }
            ghost.SetActive(true);
            float cell = (float)Map.GridSize;
            float w = def.FootprintX * cell, d = def.FootprintZ * cell;
            // A height of 1 centred at y 0.5 puts the cube's base on ground level 0.
            ghost.transform.position = new Vector3(gx * cell + w * 0.5f, 0.5f, gz * cell + d * 0.5f);
            ghost.transform.localScale = new Vector3(w, 1, d);
            bool placeable = CanPlace(Armed, gx, gz);
            AnchorCanPlace = placeable;
            Color tint = placeable ? new Color(0.25f, 0.9f, 0.35f, 1f) : new Color(0.95f, 0.25f, 0.2f, 1f);
            var r = ghost.GetComponent<Renderer>();
            r.GetPropertyBlock(block);
            // Both colour property names are set so the tint applies whether the shader uses
            // _BaseColor or _Color.
            block.SetColor("_BaseColor", tint); block.SetColor("_Color", tint);
            r.SetPropertyBlock(block);
        }
    }
}
