/*
 * Drives an immediate-mode action bar: each frame the caller runs BeginFrame, then Use once per
 * button in display order, then EndFrame, which shows only the slots used that frame and reflows
 * their sections. Slots are cached by string key across frames and are only hidden, never removed.
 * ApplyLayout picks one of two arrangements. In desktop mode slots sit in two fixed columns at the
 * top left; in context mode (touch layout or a compact screen) they move to a scrolling bottom
 * strip plus a camera grid, and each move restyles them. Update watches the safe area, screen size
 * and canvas scale and re-runs the layout when any of them changes.
 */
using System;
using System.Collections.Generic;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.Bootstrap
{
    // Left-side command sections plus the context-aware bottom strip. Unused slots are hidden
    // but keep their GameObjects and listeners. Hit areas keep a 44 px minimum; the
    // smaller icons are only visual.
    public sealed class ActionBar : MonoBehaviour
    {
        /// <summary>
        /// Row picks the parent. In desktop mode Abilities go to the ability column and both Touch
        /// and Camera go to the touch column; in context mode Camera goes to the camera group and
        /// the other rows go to the scrolling strip.
        /// </summary>
        public enum Row { Abilities, Touch, Camera }

        /// <summary>
        /// Cached button hierarchy for one key. Used marks whether Use touched it since BeginFrame,
        /// and StyleMode records which style ApplySlotStyle last applied.
        /// </summary>
        private sealed class Slot
        {
            public GameObject Root;
            public RectTransform Rect;
            public Button Button;
            public Image Image;
            public Image Icon;
            public Text Label;
            public LayoutElement Layout;
            public Action OnClick;
            public Row Row;
            public bool Used;
            /// <summary>
            /// -1 matches none of StyleDesktop, StyleContext or StyleCamera, so the first
            /// ApplySlotStyle call on a new slot always applies a style.
            /// </summary>
            public int StyleMode = -1;
        }

        /// <summary>
        /// Public presets for callers to pass as the color argument of Use; nothing in this class
        /// reads them itself.
        /// </summary>
        public static readonly Color AvailableColor = new Color(46f / 255f, 56f / 255f, 43f / 255f, 0.95f);
        public static readonly Color DisabledColor = new Color(38f / 255f, 40f / 255f, 36f / 255f, 0.85f);
        public static readonly Color ArmedColor = new Color(213f / 255f, 169f / 255f, 68f / 255f, 0.95f);
        public static readonly Color CancelColor = new Color(120f / 255f, 40f / 255f, 40f / 255f, 0.95f);

        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Fire" and "fire" get separate slots.
        /// </summary>
        private readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
        /// <summary>
        /// Counts Use calls per row since BeginFrame. ReflowSections reads these counts to size the
        /// desktop sections and to build its change signature.
        /// </summary>
        private readonly Dictionary<Row, int> rowOrder = new Dictionary<Row, int>();
        /// <summary>
        /// Counts Use calls per parent transform, which gives the next sibling index. In desktop
        /// mode Touch and Camera rows share the touch column, so their slots interleave in emission
        /// order.
        /// </summary>
        private readonly Dictionary<Transform, int> parentOrder = new Dictionary<Transform, int>();
        private Canvas canvas;
        private CanvasScaler scaler;
        private RectTransform safeRoot;
        private RectTransform abilityColumn;
        private RectTransform touchColumn;
        private RectTransform contextBar;
        private RectTransform contextContent;
        private ScrollRect contextScroll;
        private RectTransform cameraGroup;
        private GridLayoutGroup cameraGrid;
        private Text status;
        private Text toast;
        private Font font;
        private float toastUntil;
        /// <summary>
        /// Starting at -10 keeps the one-second duplicate guard in ShowToast from swallowing the
        /// first toast shown near time zero.
        /// </summary>
        private float lastToastAt = -10f;
        private string lastToast;
        private bool touchLayout;
        private Rect lastSafeArea;
        private Vector2 lastScreenSize;
        private Vector2 lastLogicalSize;
        private float lastScaleFactor;
        private const int StyleDesktop = 0, StyleContext = 1, StyleCamera = 2;
        private bool visible = true;
        /// <summary>
        /// Set only by ApplyLayout: true when the touch layout is on or HudResponsiveLayout reports
        /// the size as compact.
        /// </summary>
        private bool contextMode;
        /// <summary>
        /// Last valid size from ApplyLayout. PositionContext reuses it when SetSelectionShown
        /// triggers a reposition with no new size.
        /// </summary>
        private float layoutWidth;
        private float layoutHeight;
        /// <summary>
        /// Until SetReservations is first called, LeftReserve, RightReserve and MinimapTopEdge fall
        /// back to built-in constants.
        /// </summary>
        private bool hasReservations;
        private float reservedLeft;
        private float reservedRight;
        private float minimapTop;
        private bool selectionShown;
        /// <summary>
        /// -1 forces the next ReflowSections call to run instead of returning early. ApplyLayout
        /// and ResetMatchLifecycle both reset it.
        /// </summary>
        private int lastSectionSignature = -1;

        public RectTransform SafeRoot { get { return safeRoot; } }
        public bool IsContextMode { get { return contextMode; } }
        public RectTransform ContextBar { get { return contextBar; } }
        public ScrollRect ContextScrollRect { get { return contextScroll; } }
        public RectTransform CameraGroup { get { return cameraGroup; } }

        /// <summary>
        /// Falls back to Unity's built-in legacy font when none is given. The hierarchy is built
        /// only once, so a second call just updates the touch flag and re-lays out. Must run before
        /// Use, which dereferences the section that ParentFor returns.
        /// </summary>
        public void Initialize(Font labelFont, bool touch)
        {
            font = labelFont != null ? labelFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            touchLayout = touch;
            if (safeRoot == null) { BuildHierarchy(); }
            ApplyLayout();
        }

        public void SetTouchLayout(bool touch)
        {
            if (touchLayout == touch) { return; }
            touchLayout = touch;
            ApplyLayout();
        }

        public void SetReservations(float left, float right, float minimapTopEdge)
        {
            // The first call always applies, because hasReservations starts false. Later calls
            // with values equal under Mathf.Approximately are ignored, which avoids a relayout
            // every frame.
            if (hasReservations
                && Mathf.Approximately(left, reservedLeft)
                && Mathf.Approximately(right, reservedRight)
                && Mathf.Approximately(minimapTopEdge, minimapTop)) { return; }
            // These values replace the fallback reserves in LeftReserve, RightReserve and
            // MinimapTopEdge from now on.
            hasReservations = true;
            reservedLeft = left;
            reservedRight = right;
            minimapTop = minimapTopEdge;
            ApplyLayout();
        }

        /// <summary>
        /// Only the context-bar geometry depends on the flag, so an immediate reposition is needed
        /// only in context mode. In desktop mode it affects just the signature checked at the next
        /// reflow.
        /// </summary>
        public void SetSelectionShown(bool shown)
        {
            if (selectionShown == shown) { return; }
            selectionShown = shown;
            if (contextMode) { PositionContext(); }
        }

        public void SetVisible(bool value)
        {
            // Stored even before the hierarchy exists, so that BuildHierarchy can start the root
            // hidden.
            visible = value;
            if (safeRoot != null) { safeRoot.gameObject.SetActive(value); }
        }

        public void BeginFrame()
        {
            // Slots are not hidden here. EndFrame hides whichever ones were not marked Used again
            // in between.
            foreach (Slot s in slots.Values) { s.Used = false; }
            rowOrder.Clear();
            parentOrder.Clear();
        }

        public void EndFrame()
        {
            foreach (Slot s in slots.Values)
            {
                // Activity flips only when it differs from the Used mark, so slots kept from frame
                // to frame are not toggled.
                if (s.Root.activeSelf != s.Used) { s.Root.SetActive(s.Used); }
            }
            // Runs after activity is settled, so CountActive inside PositionContext sees this
            // frame's slots.
            ReflowSections();
            if (toast != null)
            {
                // This local shadows the visible field. The toast shows only before toastUntil and
                // while its text is non-empty, so ClearToast hides it at the next EndFrame.
                bool visible = Time.unscaledTime < toastUntil && !string.IsNullOrEmpty(toast.text);
                if (toast.gameObject.activeSelf != visible) { toast.gameObject.SetActive(visible); }
                // The status line yields to an active toast, and reappears after it lapses.
                if (status != null) { status.gameObject.SetActive(!visible); }
            }
        }

        public void SetStatus(string text)
        {
            if (status == null) { return; }
            // Null becomes an empty string, and the text is assigned only when it differs.
            text = text ?? string.Empty;
            if (status.text != text) { status.text = text; }
        }

        public void ShowToast(string text, float seconds = 3f)
        {
            if (toast == null || string.IsNullOrEmpty(text)) { return; }
            float now = Time.unscaledTime;
            // Repeating the same text within one second is ignored and does not extend the timer.
            // For example, "Out of range" at 5.0 s shows, at 5.6 s it is dropped, and at 6.2 s it
            // shows again.
            if (string.Equals(text, lastToast, StringComparison.Ordinal) && now - lastToastAt < 1f) { return; }
            lastToast = text;
            lastToastAt = now;
            toast.text = text;
            // Duration is clamped to 0.5–8 s: 20 becomes 8, and 0 becomes 0.5.
            toastUntil = now + Mathf.Clamp(seconds, 0.5f, 8f);
        }

        public void ClearToast()
        {
            // Clearing lastToast lets the same text be shown again immediately, bypassing the
            // duplicate guard.
            toastUntil = 0f;
            lastToast = null;
            if (toast != null) { toast.text = string.Empty; }
        }

        // Writes one slot; the caller emits rows in display order, which fixes sibling order.
        public void Use(Row row, string key, string label, Sprite icon, Color color, bool interactable, Action onClick)
        {
            Slot slot;
            // Slots are created lazily the first time a key is seen and then reused for the
            // lifetime of the bar.
            if (!slots.TryGetValue(key, out slot))
            {
                slot = CreateSlot(key);
                slots[key] = slot;
            }
            slot.Row = row;
            // Reparenting happens on every call because a key may move between rows, or the mode
            // may have changed since the last frame. The style is applied after the move, since in
            // context mode it depends on the row.
            RectTransform parent = ParentFor(row);
            if (slot.Root.transform.parent != parent) { slot.Root.transform.SetParent(parent, false); }
            ApplySlotStyle(slot);
            // The per-row count feeds the section sizing in ReflowSections. The per-parent count
            // below gives this slot's position among its siblings.
            int order;
            rowOrder.TryGetValue(row, out order);
            rowOrder[row] = order + 1;
            int siblingOrder;
            parentOrder.TryGetValue(parent, out siblingOrder);
            parentOrder[parent] = siblingOrder + 1;
            slot.Used = true;
            slot.OnClick = onClick;
            // Example in desktop mode: emitting Touch A, Camera B, Touch C puts them at sibling
            // indices 0, 1 and 2 under the touch column. The childCount check keeps the index
            // within the parent's children.
            if (slot.Root.transform.GetSiblingIndex() != siblingOrder && siblingOrder < parent.childCount)
            {
                slot.Root.transform.SetSiblingIndex(siblingOrder);
            }
            label = label ?? string.Empty;
            if (slot.Label.text != label) { slot.Label.text = label; }
            // The context-mode label rect depends on whether an icon is shown, so a change of
            // sprite or icon visibility resets StyleMode to force a full restyle.
            if (slot.Icon.sprite != icon || slot.Icon.enabled != (icon != null))
            {
                slot.Icon.sprite = icon;
                slot.Icon.enabled = icon != null;
                slot.StyleMode = -1;
                ApplySlotStyle(slot);
            }
            // Color and interactable are assigned only when they change.
            if (slot.Image.color != color) { slot.Image.color = color; }
            if (slot.Button.interactable != interactable) { slot.Button.interactable = interactable; }
        }

        // Hides every slot and clears click handlers, status and toast.
        public void ResetMatchLifecycle()
        {
            foreach (Slot slot in slots.Values)
            {
                // Handlers are dropped, but the slots and their single button listeners stay for
                // reuse. A click on a hidden slot would find OnClick null and do nothing.
                slot.OnClick = null;
                if (slot.Root.activeSelf) { slot.Root.SetActive(false); }
            }
            // Resetting the signature makes ReflowSections run even when the row counts match the
            // last reflow.
            lastSectionSignature = -1;
            ReflowSections();
            SetStatus(string.Empty);
            ClearToast();
        }

        private void Update()
        {
            UpdateScaleAndSafeArea();
        }

        private void UpdateScaleAndSafeArea()
        {
            if (scaler == null || safeRoot == null) { return; }
            // The canvas scale is pushed every frame, so changes to
            // HudResponsiveLayout.CanvasScale take effect without a layout event.
            float factor = HudResponsiveLayout.CanvasScale;
            if (!Mathf.Approximately(scaler.scaleFactor, factor)) { scaler.scaleFactor = factor; }
            Rect safe = Screen.safeArea;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            // Any change in safe area, screen size, root rect size or scale factor re-applies the
            // safe area and runs a full ApplyLayout.
            if (safe != lastSafeArea || screen != lastScreenSize
                || safeRoot.rect.size != lastLogicalSize || !Mathf.Approximately(factor, lastScaleFactor))
            {
                lastSafeArea = safe;
                lastScreenSize = screen;
                lastScaleFactor = factor;
                lastLogicalSize = safeRoot.rect.size;
                HudSidebarLayout.ApplySafeArea(safeRoot);
                ApplyLayout();
            }
        }

        private float LeftReserve
        {
            // Fallback left reserve before SetReservations: 148 px in touch layout, 216 px
            // otherwise.
            get { return hasReservations ? reservedLeft : (touchLayout ? 148f : 216f); }
        }

        private float RightReserve(float w)
        {
            // Fallback right reserve: the sidebar width for the current compactness, plus an 8 px
            // margin.
            return hasReservations ? reservedRight : HudSidebarLayout.SidebarWidth(HudSidebarLayout.IsCompact(touchLayout, w)) + 8f;
        }

        private float MinimapTopEdge
        {
            // Fallback minimap top edge: 140 px in touch layout, 208 px otherwise.
            get { return hasReservations ? minimapTop : (touchLayout ? 140f : 208f); }
        }

        // Re-anchors the fixed corner rows from the current safe-area size.
        public void ApplyLayout(float? overrideWidth = null, float? overrideHeight = null)
        {
            // The overrides let a caller lay out for a given size. A zero or negative size, as
            // before the first layout pass, returns early and keeps the previous layout.
            if (safeRoot == null) { return; }
            float w = overrideWidth ?? safeRoot.rect.width;
            float h = overrideHeight ?? safeRoot.rect.height;
            if (w <= 0f || h <= 0f) { return; }
            layoutWidth = w;
            layoutHeight = h;
            bool compact = touchLayout || HudResponsiveLayout.IsCompact(w, h);
            contextMode = compact;
            // A mode or size change invalidates the cached signature so the sections reflow below.
            lastSectionSignature = -1;
            // Under 640 px the status and toast lines move to the top-left bounds from
            // HudResponsiveLayout, with a smaller wrapping font. Otherwise they are centred 44 px
            // below the top, at most 340 px wide.
            if (w < 640f)
            {
                Rect status = HudResponsiveLayout.StatusBounds(w);
                foreach (Text t in new[] { this.status, toast })
                {
                    RectTransform rect = t.rectTransform;
                    rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                    rect.anchoredPosition = new Vector2(status.x, -status.y);
                    rect.sizeDelta = status.size;
                    t.fontSize = 11;
                    t.alignment = TextAnchor.UpperLeft;
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                }
            }
            else
            {
                foreach (Text t in new[] { this.status, toast })
                {
                    RectTransform rect = t.rectTransform;
                    rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
                    rect.anchoredPosition = new Vector2(0f, -44f);
                    rect.sizeDelta = new Vector2(Mathf.Min(340f, w - 24f), 20f);
                    t.fontSize = t == this.status ? 13 : 14;
                    t.alignment = TextAnchor.MiddleCenter;
                }
            }
            // The fixed columns are hidden in context mode.
            abilityColumn.gameObject.SetActive(!compact);
            // Both columns start 64 px below the top. The touch column sits at 84 px, which is the
            // 8 px margin plus the 72 px ability column plus a 4 px gap.
            touchColumn.gameObject.SetActive(!compact);
            if (!compact)
            {
                abilityColumn.pivot = abilityColumn.anchorMin = abilityColumn.anchorMax = new Vector2(0f, 1f);
                abilityColumn.anchoredPosition = new Vector2(8f, -64f);
                touchColumn.pivot = touchColumn.anchorMin = touchColumn.anchorMax = new Vector2(0f, 1f);
                touchColumn.anchoredPosition = new Vector2(84f, -64f);
            }
            // Reparent each slot for the current mode and reapply its style.
            foreach (Slot slot in slots.Values)
            {
                // Hidden slots are moved too, because ParentFor depends on contextMode; a slot
                // revived later is already under the right parent with the right style.
                RectTransform parent = ParentFor(slot.Row);
                if (slot.Root.transform.parent != parent) { slot.Root.transform.SetParent(parent, false); }
                ApplySlotStyle(slot);
            }
            ReflowSections();
        }

        private RectTransform ParentFor(Row row)
        {
            // Context mode ignores the Abilities/Touch split: both share the scrolling strip.
            if (contextMode) { return row == Row.Camera ? cameraGroup : contextContent; }
            return row == Row.Abilities ? abilityColumn : touchColumn;
        }

        /// <summary>
        /// Counts children active in their own right, so slots hidden by EndFrame do not take space
        /// in the context strip or camera grid.
        /// </summary>
        private int CountActive(Transform parent)
        {
            int count = 0;
            for (var i = 0; i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.activeSelf) { count++; }
            }
            return count;
        }

        private void ReflowSections()
        {
            if (abilityColumn == null) { return; }
            int abilityCount;
            rowOrder.TryGetValue(Row.Abilities, out abilityCount);
            int touchCount;
            rowOrder.TryGetValue(Row.Touch, out touchCount);
            int cameraCount;
            rowOrder.TryGetValue(Row.Camera, out cameraCount);
            // Packs the state in base 31: abilities + touch×31 + camera×961 + 29791 for touch
            // layout + 923521 for context mode + bit 26 for selection. For example, 3 ability
            // slots and 2 touch slots in desktop mode with no selection give 3 + 62 = 65.
            int signature = abilityCount + touchCount * 31 + cameraCount * 961
                + (touchLayout ? 29791 : 0) + (contextMode ? 923521 : 0)
                + (selectionShown ? 1 << 26 : 0);
            if (signature == lastSectionSignature) { return; }
            lastSectionSignature = signature;
            // Desktop mode hides the context bar and camera group. It gives the ability column a
            // single 72 px column, and a 204 px, three-column touch column holding both touch and
            // camera slots.
            if (!contextMode)
            {
                if (contextBar != null) { contextBar.gameObject.SetActive(false); }
                if (cameraGroup != null) { cameraGroup.gameObject.SetActive(false); }
                ReflowSection(abilityColumn, abilityCount, 72f, touchLayout ? 64f : 56f, 1);
                ReflowSection(touchColumn, touchCount + cameraCount, 204f, 64f, 3);
                foreach (Slot slot in slots.Values)
                {
                    // Icons are 55% of the cell height: 24.2 px for a 44 px cell, 26.4 px for a 48
                    // px cell.
                    float iconSize = (touchLayout ? 48f : 44f) * 0.55f;
                    slot.Icon.rectTransform.sizeDelta = new Vector2(iconSize, iconSize);
                }
                return;
            }
            PositionContext();
        }

        private void PositionContext()
        {
            if (contextBar == null || layoutWidth <= 0f) { return; }
            float w = layoutWidth;
            float h = layoutHeight;
            float left = LeftReserve;
            float right = RightReserve(w);
            // The count comes from active children rather than rowOrder, because the strip holds
            // both Abilities and Touch slots.
            int actionCount = CountActive(contextContent);
            Rect bar = HudResponsiveLayout.CalculateContextBarGeometry(w, h, left, right, selectionShown);
            const float cell = 56f;
            const float spacing = 4f;
            // Width is n cells of 56 px plus n−1 gaps of 4 px; for example, 5 actions need 5×56 +
            // 4×4 = 296 px.
            float contentWidth = actionCount > 0 ? actionCount * cell + (actionCount - 1) * spacing : 0f;
            float visibleWidth = Mathf.Min(contentWidth, bar.width);
            contextBar.gameObject.SetActive(actionCount > 0);
            contextBar.anchorMin = contextBar.anchorMax = contextBar.pivot = Vector2.zero;
            // A strip narrower than the bar is centred. With a 400 px bar and 296 px of content it
            // sits 52 px in from bar.x. With a 250 px bar the view is 250 px wide and the content
            // scrolls.
            contextBar.anchoredPosition = new Vector2(bar.x + Mathf.Max(0f, (bar.width - visibleWidth) * 0.5f), bar.y);
            contextBar.sizeDelta = new Vector2(visibleWidth, bar.height);
            contextContent.sizeDelta = new Vector2(contentWidth, 0f);
            // When everything fits (with a 0.5 px tolerance) the content snaps back to the start,
            // so an earlier scroll does not leave it offset.
            if (contentWidth <= visibleWidth + 0.5f) { contextContent.anchoredPosition = Vector2.zero; }

            int cameraCount = CountActive(cameraGroup);
            CameraGroupGeometry camera = HudResponsiveLayout.CalculateCameraGroupGeometry(
                w, h, MinimapTopEdge, cameraCount, left, right);
            cameraGroup.gameObject.SetActive(cameraCount > 0);
            cameraGroup.anchorMin = cameraGroup.anchorMax = cameraGroup.pivot = Vector2.zero;
            cameraGroup.anchoredPosition = camera.Bounds.position;
            cameraGroup.sizeDelta = camera.Bounds.size;
            cameraGrid.cellSize = new Vector2(camera.Cell, camera.Cell);
            cameraGrid.spacing = new Vector2(camera.Spacing, camera.Spacing);
            // At least one column is kept, because the grid layout needs a positive constraint
            // count.
            cameraGrid.constraintCount = Mathf.Max(1, camera.Columns);
            // Marks both layout groups for rebuild so they re-run with the new sizes.
            LayoutRebuilder.MarkLayoutForRebuild(contextContent);
            LayoutRebuilder.MarkLayoutForRebuild(cameraGroup);
        }

        private void ReflowSection(RectTransform section, int count, float width,
                                   float preferredCellWidth, int columns)
        {
            // An empty section is hidden and ends up with zero height.
            section.gameObject.SetActive(count > 0);
            // Cells are spaced 4 px apart; the section height grows to fit its count, so no
            // empty row height is reserved.
            GridLayoutGroup grid = section.GetComponent<GridLayoutGroup>();
            // A columns value of 0 derives the count from the preferred cell width. With a 204 px
            // width and 64 px cells, floor(208 / 68) = 3.
            if (columns == 0) { columns = Mathf.Max(1, Mathf.FloorToInt((width + 4f) / (preferredCellWidth + 4f))); }
            // Cells share the width minus the 4 px gaps: 204 px over 3 columns gives (204 − 8) / 3
            // ≈ 65.3 px, while the 72 px ability column with 1 column stays 72 px.
            float cellWidth = Mathf.Max(0f, (width - (columns - 1) * 4f) / columns);
            float cell = touchLayout ? 48f : 44f;
            grid.constraintCount = columns;
            grid.cellSize = new Vector2(cellWidth, cell);
            // For example, 7 slots in 3 columns need 3 rows, which makes the section 3×44 + 2×4 =
            // 140 px tall at the desktop cell height.
            int rows = Mathf.CeilToInt(count / (float)columns);
            float height = rows > 0 ? rows * cell + (rows - 1) * 4f : 0f;
            section.sizeDelta = new Vector2(width, height);
        }

        private void ApplySlotStyle(Slot slot)
        {
            int mode = !contextMode ? StyleDesktop : (slot.Row == Row.Camera ? StyleCamera : StyleContext);
            // The mode is cached per slot so repeated Use calls do not rewrite the rect and text
            // settings. Use resets it when the icon changes.
            if (slot.StyleMode == mode) { return; }
            slot.StyleMode = mode;
            RectTransform icon = slot.Icon.rectTransform;
            RectTransform label = slot.Label.rectTransform;
            bool iconVisible = slot.Icon.enabled;
            if (mode == StyleDesktop)
            {
                float cell = touchLayout ? 48f : 44f;
                // Desktop slots ask for 56×44 px, or 64×48 px in touch layout. Max(44) keeps both
                // dimensions at no less than 44 px.
                slot.Layout.minWidth = slot.Layout.preferredWidth = Mathf.Max(44f, touchLayout ? 64f : 56f);
                slot.Layout.minHeight = slot.Layout.preferredHeight = Mathf.Max(44f, cell);
                icon.anchorMin = icon.anchorMax = icon.pivot = new Vector2(0.5f, 1f);
                icon.sizeDelta = new Vector2(cell * 0.55f, cell * 0.55f);
                icon.anchoredPosition = new Vector2(0f, -2f);
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.offsetMin = new Vector2(2f, 1f);
                label.offsetMax = new Vector2(-2f, -1f);
                slot.Label.fontSize = 11;
                slot.Label.resizeTextForBestFit = false;
                slot.Label.alignment = TextAnchor.LowerCenter;
                return;
            }
            // Context cells are 56×48 px, matching the 56 px cell assumed by PositionContext.
            // Camera cells are 44×44 px.
            float width = mode == StyleCamera ? 44f : 56f;
            float height = mode == StyleCamera ? 44f : 48f;
            slot.Layout.minWidth = slot.Layout.preferredWidth = width;
            slot.Layout.minHeight = slot.Layout.preferredHeight = height;
            float iconSize = mode == StyleCamera ? 22f : 24f;
            icon.anchorMin = icon.anchorMax = icon.pivot = new Vector2(0.5f, 1f);
            icon.sizeDelta = new Vector2(iconSize, iconSize);
            icon.anchoredPosition = new Vector2(0f, -4f);
            label.anchorMin = new Vector2(0f, 0f);
            // With an icon, the label is a 14 px strip along the bottom under it; without one, it
            // fills the cell inset by 2 px and is centred.
            label.anchorMax = iconVisible ? new Vector2(1f, 0f) : new Vector2(1f, 1f);
            label.pivot = new Vector2(0.5f, 0f);
            label.offsetMin = new Vector2(1f, 2f);
            label.offsetMax = iconVisible ? new Vector2(-1f, 14f) : new Vector2(-1f, -2f);
            slot.Label.fontSize = iconVisible ? 9 : 10;
            // Best fit shrinks long labels down to 6 pt within the small cells, and Truncate drops
            // lines that still do not fit.
            slot.Label.resizeTextForBestFit = true;
            slot.Label.resizeTextMinSize = 6;
            slot.Label.resizeTextMaxSize = iconVisible ? 9 : 10;
            slot.Label.horizontalOverflow = HorizontalWrapMode.Wrap;
            slot.Label.verticalOverflow = VerticalWrapMode.Truncate;
            slot.Label.alignment = iconVisible ? TextAnchor.LowerCenter : TextAnchor.MiddleCenter;
        }

        private Slot CreateSlot(string key)
        {
            // The slot is parented to the safe root at first; Use moves it to its section right
            // after creation.
            var go = new GameObject("Act_" + key, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(safeRoot, false);
            var rect = go.GetComponent<RectTransform>();
            // HitAreaUtil receives the 44 px minimum for the button's rect.
            HitAreaUtil.ApplyMinimum(rect, 44f);
            var slot = new Slot
            {
                Root = go, Rect = rect,
                Button = go.GetComponent<Button>(), Image = go.GetComponent<Image>(),
                Layout = go.GetComponent<LayoutElement>()
            };
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            slot.Icon = iconGo.GetComponent<Image>();
            slot.Icon.preserveAspect = true;
            // The icon and label are not raycast targets, so clicks land on the slot's own Image
            // and Button. The icon stays disabled until Use supplies a sprite.
            slot.Icon.raycastTarget = false;
            slot.Icon.enabled = false;
            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(go.transform, false);
            slot.Label = labelGo.GetComponent<Text>();
            slot.Label.font = font;
            slot.Label.fontSize = 11;
            slot.Label.alignment = TextAnchor.LowerCenter;
            slot.Label.color = Color.white;
            slot.Label.raycastTarget = false;
            // One listener is added per slot, and it reads OnClick at click time, so Use can swap
            // handlers every frame without stacking listeners. Exceptions from a handler are
            // logged rather than passed on to the UI event system.
            slot.Button.onClick.AddListener(() =>
            {
                try { slot.OnClick?.Invoke(); }
                catch (Exception exc) { Debug.LogException(exc); }
            });
            return slot;
        }

        private void BuildHierarchy()
        {
            // An existing Canvas or CanvasScaler on the object is reused, and only missing
            // components are added.
            canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null) { canvas = gameObject.AddComponent<Canvas>(); }
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 12;
            scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null) { scaler = gameObject.AddComponent<CanvasScaler>(); }
            // Constant pixel size uses the HudResponsiveLayout.CanvasScale factor, which Update
            // keeps in sync afterwards.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = HudResponsiveLayout.CanvasScale;
            if (gameObject.GetComponent<GraphicRaycaster>() == null) { gameObject.AddComponent<GraphicRaycaster>(); }

            // The safe root first stretches over the whole canvas, then
            // HudSidebarLayout.ApplySafeArea adjusts it.
            safeRoot = NewRect("SafeArea", transform);
            safeRoot.anchorMin = Vector2.zero;
            safeRoot.anchorMax = Vector2.one;
            safeRoot.sizeDelta = Vector2.zero;
            HudSidebarLayout.ApplySafeArea(safeRoot);

            abilityColumn = NewRect("Abilities", safeRoot);
            abilityColumn.pivot = abilityColumn.anchorMin = abilityColumn.anchorMax = new Vector2(0f, 1f);
            // These starting sizes are placeholders; ReflowSection sets the real width and height.
            abilityColumn.sizeDelta = new Vector2(72f, 220f);
            ConfigureSection(abilityColumn);

            touchColumn = NewRect("Touch", safeRoot);
            touchColumn.pivot = touchColumn.anchorMin = touchColumn.anchorMax = new Vector2(0f, 1f);
            touchColumn.sizeDelta = new Vector2(204f, 156f);
            ConfigureSection(touchColumn);

            BuildContextBar();

            // The camera grid uses a fixed column count. PositionContext overwrites its cell size,
            // spacing and column count.
            cameraGroup = NewRect("CameraGroup", safeRoot);
            cameraGroup.pivot = cameraGroup.anchorMin = cameraGroup.anchorMax = Vector2.zero;
            cameraGrid = cameraGroup.gameObject.AddComponent<GridLayoutGroup>();
            cameraGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            cameraGrid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            cameraGrid.childAlignment = TextAnchor.LowerLeft;
            cameraGrid.cellSize = new Vector2(44f, 44f);
            cameraGrid.spacing = new Vector2(4f, 4f);
            cameraGroup.gameObject.SetActive(false);

            // Status and toast share the same anchor point; the toast starts hidden, and EndFrame
            // switches between them.
            status = Label("Status", new Vector2(0f, -44f), 13, new Color(1f, 0.86f, 0.40f), 340f);
            toast = Label("Toast", new Vector2(0f, -44f), 14, Color.white, 360f);
            toast.gameObject.SetActive(false);
            // Respects a SetVisible(false) call made before the hierarchy existed.
            if (!visible) { safeRoot.gameObject.SetActive(false); }
        }

        private void BuildContextBar()
        {
            contextBar = NewRect("ContextBar", safeRoot);
            contextBar.anchorMin = contextBar.anchorMax = contextBar.pivot = Vector2.zero;
            // RectMask2D clips slots that lie outside the visible width of the bar.
            contextBar.gameObject.AddComponent<RectMask2D>();
            // The bar is its own viewport. Scrolling is horizontal only and clamped, so the
            // content cannot be dragged past its ends.
            contextScroll = contextBar.gameObject.AddComponent<ScrollRect>();
            contextScroll.horizontal = true;
            contextScroll.vertical = false;
            contextScroll.movementType = ScrollRect.MovementType.Clamped;
            contextScroll.scrollSensitivity = 25f;
            contextScroll.inertia = true;
            // Content is anchored to the left edge and spans the full bar height; PositionContext
            // sets its width.
            contextContent = NewRect("Content", contextBar);
            contextContent.anchorMin = new Vector2(0f, 0f);
            contextContent.anchorMax = new Vector2(0f, 1f);
            contextContent.pivot = new Vector2(0f, 0.5f);
            contextContent.anchoredPosition = Vector2.zero;
            // The layout group sizes children from their LayoutElement preferred sizes without
            // stretching them and places them 4 px apart. This matches the cell and spacing used
            // in PositionContext's width maths.
            HorizontalLayoutGroup layout = contextContent.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            contextScroll.content = contextContent;
            contextScroll.viewport = contextBar;
            contextBar.gameObject.SetActive(false);
        }

        private static void ConfigureSection(RectTransform section)
        {
            // A fixed column count is set here, while ReflowSection sets the actual count and cell
            // size.
            GridLayoutGroup grid = section.gameObject.AddComponent<GridLayoutGroup>();
            grid.spacing = new Vector2(4f, 4f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.childAlignment = TextAnchor.UpperLeft;
            section.gameObject.AddComponent<LayoutElement>();
        }

        private Text Label(string name, Vector2 position, int size, Color color, float width)
        {
            // Text lines are anchored top-centre, 20 px tall, with a dark shadow behind the
            // glyphs.
            var go = NewRect(name, safeRoot);
            go.pivot = go.anchorMin = go.anchorMax = new Vector2(0.5f, 1f);
            go.anchoredPosition = position;
            go.sizeDelta = new Vector2(width, 20f);
            var text = go.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.raycastTarget = false;
            var shadow = go.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            return text;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Passing false to SetParent keeps local values, so a new rect starts with default
            // local position and size under its parent.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }
    }
}
