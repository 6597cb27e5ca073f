using System;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The base-under-attack banner. Clicking it jumps the camera to the alert; it hides
    /// itself after a few seconds.
    /// </summary>
    public sealed class BaseAlertBanner : HudPanel
    {
        public const float ShowSeconds = 6f;

        private Action<WorldPosition> jump;
        private Button banner;
        private WorldPosition where;
        /// <summary>
        /// Starting at -100 puts the show time far more than ShowSeconds in the past, so a banner
        /// made visible without Show clears on the next Refresh.
        /// </summary>
        private float shownAt = -100f;

        protected override int SortingOrder { get { return 16; } }

        public void SetJumpAction(Action<WorldPosition> jumpTo) { jump = jumpTo; }

        public void Show(string text, WorldPosition position)
        {
            EnsureBuilt();
            where = position;
            // Unscaled time keeps the six-second timeout running while the game's time scale is
            // slowed or zero.
            shownAt = Time.unscaledTime;
            MenuKit.SetText(MenuKit.Caption(banner), text);
            MenuKit.SetActive(banner, true);
        }

        public void Clear()
        {
            shownAt = -100f;
            MenuKit.SetActive(banner, false);
        }

        protected override void Build()
        {
            // The click jumps to the position stored by the latest Show, then hides the banner.
            banner = MenuKit.Button("Alert", Root, string.Empty, LabelFont, 15, () => { jump?.Invoke(where); Clear(); });
            banner.GetComponent<Image>().color = MenuKit.WarningColor;
            MenuKit.Place((RectTransform)banner.transform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(420f, 36f));
            banner.gameObject.SetActive(false);
        }

        protected override void Refresh()
        {
            if (banner.gameObject.activeSelf && Time.unscaledTime - shownAt >= ShowSeconds) Clear();
        }
    }
}
