using UnityEngine;

namespace QuariRen.UI
{
    /// <summary>The right-hand sidebar's size, shared by the production and build panels.</summary>
    public static class HudSidebarLayout
    {
        public const float Width = 248f, CompactWidth = 184f;

        public static float SidebarWidth(bool compact) { return compact ? CompactWidth : Width; }

        /// <summary>Touch layouts and narrow screens use the compact sidebar.</summary>
        public static bool IsCompact(bool touch, float width) { return touch || width < 900f; }

        /// <summary>Fits the root's anchors to Screen.safeArea (the whole screen when it is unknown).</summary>
        public static void ApplySafeArea(RectTransform root)
        {
            if (root == null) return;
            float w = Screen.width, h = Screen.height;
            if (w <= 0f || h <= 0f) { root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; return; }
            Rect safe = Screen.safeArea;
            root.anchorMin = new Vector2(safe.xMin / w, safe.yMin / h);
            root.anchorMax = new Vector2(safe.xMax / w, safe.yMax / h);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
        }
    }
}
