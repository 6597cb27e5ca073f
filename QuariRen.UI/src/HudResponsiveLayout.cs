using UnityEngine;

namespace QuariRen.UI
{
    /// <summary>The camera-button grid above the minimap, in canvas units with a bottom-left origin.</summary>
    public struct CameraGroupGeometry
    {
        public Rect Bounds;
        public float Cell;
        public float Spacing;
        public int Columns;
    }

    /// <summary>
    /// Responsive HUD geometry in canvas units. Rects use a bottom-left origin unless a member
    /// says otherwise.
    /// </summary>
    public static class HudResponsiveLayout
    {
        /// <summary>The layout is designed for 1280 x 720 canvas units.</summary>
        public const float ReferenceWidth = 1280f, ReferenceHeight = 720f;
        public const float ContextBarHeight = 56f;
        /// <summary>Height the selection card takes above the bottom margin while it is shown.</summary>
        public const float SelectionCardHeight = 112f;

        /// <summary>
        /// The scale factor for the constant-pixel-size canvases: screens larger than the
        /// reference size in both directions scale up, from 1 to 3; always finite and positive.
        /// </summary>
        public static float CanvasScale
        {
            get
            {
                float scale = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight);
                if (float.IsNaN(scale) || float.IsInfinity(scale)) return 1f;
                return Mathf.Clamp(scale, 1f, 3f);
            }
        }

        /// <summary>Narrow or short layouts switch the action bar to the bottom context strip.</summary>
        public static bool IsCompact(float width, float height)
        {
            return width < 900f || height < 540f;
        }

        /// <summary>Status/toast bounds for layouts below 640 wide; top-left origin (x right, y down).</summary>
        public static Rect StatusBounds(float width)
        {
            // Below the economy bar on the left, clear of the sidebar on the right.
            return new Rect(8f, 40f, Mathf.Max(96f, width - HudSidebarLayout.SidebarWidth(true) - 24f), 32f);
        }

        /// <summary>
        /// The bottom strip between the minimap (left reserve) and the sidebar (right reserve),
        /// raised above the selection card while that is shown.
        /// </summary>
        public static Rect CalculateContextBarGeometry(float width, float height, float leftReserve, float rightReserve, bool selectionShown)
        {
            float x = Mathf.Max(0f, leftReserve);
            float w = Mathf.Max(0f, width - x - Mathf.Max(0f, rightReserve));
            float y = 8f + (selectionShown ? SelectionCardHeight + 8f : 0f);
            // On a very short screen the strip never climbs past the top margin.
            y = Mathf.Min(y, Mathf.Max(8f, height - ContextBarHeight - 8f));
            return new Rect(x, y, w, ContextBarHeight);
        }

        /// <summary>
        /// The camera-button grid: 44-unit cells stacked above the minimap's top edge, as many
        /// columns as fit in the minimap's width (its left reserve), at least one.
        /// </summary>
        public static CameraGroupGeometry CalculateCameraGroupGeometry(float width, float height, float minimapTopEdge,
            int buttonCount, float leftReserve, float rightReserve)
        {
            const float cell = 44f, spacing = 4f;
            int count = Mathf.Max(0, buttonCount);
            float available = Mathf.Max(cell, Mathf.Min(leftReserve, width - rightReserve) - 16f);
            int columns = Mathf.Max(1, Mathf.Min(Mathf.Max(1, count), Mathf.FloorToInt((available + spacing) / (cell + spacing))));
            int rows = count == 0 ? 0 : Mathf.CeilToInt(count / (float)columns);
            float w = columns * cell + (columns - 1) * spacing;
            float h = rows > 0 ? rows * cell + (rows - 1) * spacing : 0f;
            float y = Mathf.Min(minimapTopEdge + 8f, Mathf.Max(0f, height - h - 8f));
            return new CameraGroupGeometry { Bounds = new Rect(8f, y, w, h), Cell = cell, Spacing = spacing, Columns = columns };
        }

        /// <summary>
        /// Where a touch placement ghost starts: the middle of the free area left of the sidebar,
        /// slightly below the centre line.
        /// </summary>
        public static Vector2 PlacementAnchor(float layoutWidth, float layoutHeight, float sidebarRightReserve)
        {
            float free = Mathf.Max(0f, layoutWidth - Mathf.Max(0f, sidebarRightReserve));
            return new Vector2(free * 0.5f, Mathf.Max(0f, layoutHeight) * 0.45f);
        }
    }
}
