using QuariRen.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>A transient centre line (refusals, storm bulletins) that fades out; no actions.</summary>
    public sealed class CommandFeedback : HudPanel
    {
        public const float ShowSeconds = 2.5f, FadeSeconds = 0.5f;

        private Text line;
        private float shownAt = -100f;

        protected override int SortingOrder { get { return 15; } }

        public void Show(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            EnsureBuilt();
            MenuKit.SetText(line, message);
            shownAt = Time.unscaledTime;
        }

        /// <summary>The refusal's localized command_* line; a refusal without one shows nothing.</summary>
        public void Show(SafeRefusal refusal)
        {
            Show(LocaleAdapter.GetRefusalText(refusal));
        }

        protected override void Build()
        {
            line = MenuKit.Label("Message", Root, BodyFont, 16, MenuKit.AccentColor, TextAnchor.MiddleCenter);
            MenuKit.Place(line.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f), new Vector2(560f, 48f));
            line.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            line.gameObject.SetActive(false);
        }

        protected override void Refresh()
        {
            // Unscaled time keeps the line fading while the game is paused.
            float age = Time.unscaledTime - shownAt;
            bool show = age < ShowSeconds + FadeSeconds;
            MenuKit.SetActive(line, show);
            if (!show) return;
            Color c = MenuKit.AccentColor;
            c.a = age <= ShowSeconds ? 1f : 1f - (age - ShowSeconds) / FadeSeconds;
            line.color = c;
        }
    }
}
