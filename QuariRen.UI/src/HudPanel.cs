using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The shared shape of the HUD panels: each is created as a bare object under the UI root, so
    /// it builds its own overlay canvas and children on Awake, keeps the canvas scale in step,
    /// and pulls its data every frame while it is visible.
    /// </summary>
    public abstract class HudPanel : MonoBehaviour
    {
        private CanvasScaler scaler;
        private Font labelFont, bodyFont;
        private bool visible = true;

        protected RectTransform Root { get; private set; }
        protected bool TouchLayout { get; private set; }
        protected Font LabelFont { get { return MenuKit.Or(labelFont, MenuKit.LabelFont); } }
        protected Font BodyFont { get { return MenuKit.Or(bodyFont, MenuKit.BodyFont); } }
        protected bool Visible { get { return visible; } }

        protected abstract int SortingOrder { get; }

        /// <summary>Creates the panel's children under Root, once.</summary>
        protected abstract void Build();

        /// <summary>Positions the children for the current touch layout.</summary>
        protected virtual void Relayout() { }

        /// <summary>Pulls the bound data into the children; runs every frame while visible.</summary>
        protected virtual void Refresh() { }

        protected virtual void Awake() { EnsureBuilt(); }

        protected void EnsureBuilt()
        {
            if (Root != null) return;
            Root = MenuKit.CreateCanvas(gameObject, SortingOrder, out scaler);
            Build();
            Relayout();
            // Honours a SetVisible(false) that arrived before the hierarchy existed.
            Root.gameObject.SetActive(visible);
        }

        /// <summary>Button captions take the label font, every other text the body font.</summary>
        public void SetFonts(Font label, Font body)
        {
            labelFont = label;
            bodyFont = body;
            EnsureBuilt();
            MenuKit.ApplyFonts(Root, labelFont, bodyFont);
        }

        public void SetVisible(bool value)
        {
            visible = value;
            MenuKit.SetActive(Root, value);
        }

        /// <summary>Touch layouts get larger hit targets; the panel relayouts only on a change.</summary>
        public void SetTouchLayout(bool touch)
        {
            if (TouchLayout == touch) return;
            TouchLayout = touch;
            EnsureBuilt();
            Relayout();
        }

        protected virtual void Update()
        {
            if (Root == null) return;
            MenuKit.SyncScale(scaler);
            if (visible) Refresh();
        }

        /// <summary>What a bound source gives now; a missing or throwing source reads as null.</summary>
        protected static T Read<T>(Func<T> source) where T : class
        {
            try { return source != null ? source() : null; }
            catch { return null; }
        }

        /// <summary>The height of a button row in the current layout (48 on touch, 36 otherwise).</summary>
        protected float RowHeight { get { return TouchLayout ? 48f : 36f; } }

        /// <summary>The height of a cell in the sidebar's build and train grids (64 on touch, 52 otherwise).</summary>
        protected float CellHeight { get { return TouchLayout ? 64f : 52f; } }

        /// <summary>Places cell index of the sidebar's two-column grid, its rows going down from top.</summary>
        protected void PlaceCell(RectTransform cell, int index, float top)
        {
            float cellWidth = (HudSidebarLayout.SidebarWidth(TouchLayout) - 4f) * 0.5f;
            MenuKit.Place(cell, new Vector2(0f, 1f),
                new Vector2((index % 2) * (cellWidth + 4f), -top - (index / 2) * (CellHeight + 4f)), new Vector2(cellWidth, CellHeight));
        }
    }
}
