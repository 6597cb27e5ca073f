using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The top resource bar: credits against storage and power used against produced, marked
    /// when consumption exceeds production. It shows "—" while the economy is unavailable and has
    /// no actions.
    /// </summary>
    public sealed class EconomyHud : HudPanel
    {
        private IHudEconomyView view;
        private Image bar;
        private Text credits;
        private Text power;

        protected override int SortingOrder { get { return 10; } }

        public void Bind(IHudEconomyView economy)
        {
            view = economy;
        }

        /// <summary>Nothing is cached across matches but the shown text, which is cleared.</summary>
        public void ResetMatchLifecycle()
        {
            MenuKit.SetText(credits, string.Empty);
            MenuKit.SetText(power, string.Empty);
        }

        protected override void Build()
        {
            bar = MenuKit.Box("Bar", Root, MenuKit.WindowColor);
            bar.raycastTarget = false;
            credits = MenuKit.Label("Credits", bar.transform, BodyFont, 14, MenuKit.TextColor, TextAnchor.MiddleLeft);
            power = MenuKit.Label("Power", bar.transform, BodyFont, 14, MenuKit.TextColor, TextAnchor.MiddleRight);
        }

        protected override void Relayout()
        {
            float height = TouchLayout ? 36f : 28f;
            MenuKit.Place(bar.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -4f), new Vector2(TouchLayout ? 360f : 440f, height));
            MenuKit.Place(credits.rectTransform, new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(TouchLayout ? 180f : 220f, height));
            MenuKit.Place(power.rectTransform, new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(TouchLayout ? 160f : 200f, height));
        }

        protected override void Refresh()
        {
            bool available = false;
            double c = 0d, storage = 0d, produced = 0d, consumed = 0d;
            // A throwing view reads as unavailable, never as a crash in the HUD.
            try
            {
                available = view != null && view.IsAvailable;
                if (available) { c = view.Credits; storage = view.MaxStorage; produced = view.EnergyProduced; consumed = view.EnergyConsumed; }
            }
            catch { available = false; }
            if (!available)
            {
                MenuKit.SetText(credits, LocaleAdapter.Get("credits") + ": —");
                MenuKit.SetText(power, LocaleAdapter.Get("power") + ": —");
                power.color = MenuKit.TextColor;
                return;
            }
            MenuKit.SetText(credits, LocaleAdapter.Get("credits") + ": " + Whole(c) + (storage > 0d ? " / " + Whole(storage) : string.Empty));
            bool low = consumed > produced;
            MenuKit.SetText(power, LocaleAdapter.Get("power") + ": " + Whole(consumed) + " / " + Whole(produced)
                + (low ? "  " + LocaleAdapter.Get("lowPower") : string.Empty));
            power.color = low ? MenuKit.WarningColor : MenuKit.TextColor;
        }

        /// <summary>Whole units, rounded down; NaN or infinite values read 0.</summary>
        internal static string Whole(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
            return Math.Floor(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
