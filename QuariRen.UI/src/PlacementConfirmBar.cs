/*
 * Shows a two-button bar, Confirm on the left and Cancel on the right, built lazily through the
 * HudPanel base and repositioned on every Present call. Bind supplies the actions the buttons
 * invoke. Confirm fires only while the latest Present reported the ghost as both visible and
 * placeable.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Touch placement: Confirm (greyed while the ghost cannot be placed) and Cancel, centred in
    /// the free band between the minimap and the sidebar. Presented every frame by the Bootstrap.
    /// </summary>
    public sealed class PlacementConfirmBar : HudPanel
    {
        private Action confirm;
        private Action cancel;
        private bool canPlace;
        private RectTransform bar;
        private Button confirmButton;
        private Button cancelButton;

        /// <summary>
        /// Sort order 14, higher than the sidebar panel's 11.
        /// </summary>
        protected override int SortingOrder { get { return 14; } }

        public void SetFont(Font font) { SetFonts(font, font); }

        public void Bind(Action onConfirm, Action onCancel)
        {
            confirm = onConfirm;
            cancel = onCancel;
        }

        public void Present(bool visible, bool placeable, float leftReserve, float rightReserve)
        {
            EnsureBuilt();
            // canPlace is false whenever the bar is hidden, so a stale click cannot confirm.
            canPlace = visible && placeable;
            MenuKit.SetActive(bar, visible);
            if (!visible) return;
            // Screen pixels divided by the canvas scale give canvas units. For example, 1920 px at
            // scale 1.5 is 1280 units; with reserves of 300 and 260 the free band is 720, so the
            // bar's centre sits at 300 + 360 = 660. If the reserves exceed the width, the band
            // clamps to 0 and the bar centres on leftReserve.
            float width = Screen.width / HudResponsiveLayout.CanvasScale;
            float free = Mathf.Max(0f, width - leftReserve - rightReserve);
            bar.anchoredPosition = new Vector2(leftReserve + free * 0.5f, 16f);
            MenuKit.Style(confirmButton, "✔ " + LocaleAdapter.Get("build"), canPlace ? MenuKit.ButtonColor : MenuKit.DisabledColor, canPlace);
            MenuKit.SetText(MenuKit.Caption(cancelButton), "✖ " + LocaleAdapter.Get("act_cancel"));
        }

        protected override void Build()
        {
            bar = MenuKit.Rect("Bar", Root);
            MenuKit.Place(bar, new Vector2(0f, 0f), Vector2.zero, new Vector2(232f, 52f));
            // Anchored bottom-left with a bottom-centre pivot, so the x set in Present is the
            // bar's centre.
            bar.pivot = new Vector2(0.5f, 0f);
            // The click re-checks canPlace as well as relying on the interactable flag that Style
            // sets.
            confirmButton = MenuKit.Button("Confirm", bar, string.Empty, LabelFont, 14, () => { if (canPlace) confirm?.Invoke(); });
            cancelButton = MenuKit.Button("Cancel", bar, string.Empty, LabelFont, 14, () => cancel?.Invoke());
            cancelButton.GetComponent<Image>().color = MenuKit.WarningColor;
            MenuKit.Place((RectTransform)confirmButton.transform, new Vector2(0f, 0f), Vector2.zero, new Vector2(112f, 52f));
            // Two 112-wide buttons in a 232-wide bar leave an 8-unit gap between them.
            MenuKit.Place((RectTransform)cancelButton.transform, new Vector2(1f, 0f), Vector2.zero, new Vector2(112f, 52f));
            bar.gameObject.SetActive(false);
        }
    }
}
