/*
 * Mirrors the desktop drag rectangle on every refresh. While DragBox is active, it converts the
 * screen rectangle's corners to canvas space and places a translucent box with four 1-unit edge
 * strips inside it; otherwise it hides the box. The edges are children of the box, so hiding the
 * box hides them as well. Raycast targets are turned off, so the overlay does not catch UI pointer
 * events.
 */
using QuariRen.Input;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>Draws the desktop drag-select rectangle as a tinted box with an outline; no actions.</summary>
    public sealed class SelectionBoxRenderer : HudPanel
    {
        private static readonly Color Fill = new Color(0.55f, 0.85f, 0.45f, 0.12f);
        private static readonly Color Edge = new Color(0.55f, 0.85f, 0.45f, 0.9f);

        private DesktopActions desktop;
        private Image box;
        private readonly Image[] edges = new Image[4];

        protected override int SortingOrder { get { return 20; } }

        public void Bind(DesktopActions desktopActions) { desktop = desktopActions; }

        protected override void Build()
        {
            box = MenuKit.Box("DragBox", Root, Fill);
            box.raycastTarget = false;
            for (int i = 0; i < edges.Length; i++)
            {
                edges[i] = MenuKit.Box("Edge" + i, box.transform, Edge);
                edges[i].raycastTarget = false;
            }
            // The box starts hidden until a drag is active.
            box.gameObject.SetActive(false);
        }

        protected override void Refresh()
        {
            bool active = desktop != null && desktop.DragBox.IsActive;
            MenuKit.SetActive(box, active);
            if (!active) return;
            Rect screen = desktop.DragBox.ScreenRect;
            // Both corners are converted separately, so the size is measured in canvas units, not
            // screen pixels.
            Vector2 min = MenuKit.ToCanvas(screen.min), max = MenuKit.ToCanvas(new Vector2(screen.xMax, screen.yMax));
            Vector2 size = max - min;
            MenuKit.Place(box.rectTransform, Vector2.zero, min, size);
            // Positions are relative to the box's lower-left corner: 0 is the bottom and 1 the top
            // (at size.y - 1). For example, a 100×40 box puts the top strip at y 39.
            MenuKit.Place(edges[0].rectTransform, Vector2.zero, Vector2.zero, new Vector2(size.x, 1f));
            MenuKit.Place(edges[1].rectTransform, Vector2.zero, new Vector2(0f, size.y - 1f), new Vector2(size.x, 1f));
            // Strip 2 is the left edge; strip 3 is the right edge at size.x - 1.
            MenuKit.Place(edges[2].rectTransform, Vector2.zero, Vector2.zero, new Vector2(1f, size.y));
            MenuKit.Place(edges[3].rectTransform, Vector2.zero, new Vector2(size.x - 1f, 0f), new Vector2(1f, size.y));
        }
    }
}
