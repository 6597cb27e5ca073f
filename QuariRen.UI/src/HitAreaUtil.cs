using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>Keeps touch targets at a minimum size whatever their content draws.</summary>
    public static class HitAreaUtil
    {
        /// <summary>
        /// Raises the rect's layout minimums and its own size to at least minSize; the icons and
        /// labels inside keep their smaller visual size.
        /// </summary>
        public static void ApplyMinimum(RectTransform rect, float minSize)
        {
            if (rect == null) return;
            LayoutElement layout = rect.GetComponent<LayoutElement>();
            if (layout == null) layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = Mathf.Max(layout.minWidth, minSize);
            layout.minHeight = Mathf.Max(layout.minHeight, minSize);
            Vector2 size = rect.sizeDelta;
            rect.sizeDelta = new Vector2(Mathf.Max(size.x, minSize), Mathf.Max(size.y, minSize));
        }
    }
}
