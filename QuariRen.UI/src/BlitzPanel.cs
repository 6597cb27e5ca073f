using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The blitz timer with its final-minute warning; once the match has a result code
    /// ("victory:timeout"...) it shows the result with Play again and Return to lobby.
    /// </summary>
    public sealed class BlitzPanel : MonoBehaviour
    {
        private Func<double> remaining;
        private Func<string> resultCode;
        private Action replay, leave;
        private MenuWindow window;
        private Text timer, result;
        private Button[] buttons;

        private void Awake()
        {
            window = new MenuWindow(gameObject, 15, new Vector2(0.5f, 1f), 460f);
            window.Window.anchoredPosition = new Vector2(0f, -56f);
            timer = window.Line(22f, 15);
            result = window.Line(40f, 15);
            buttons = window.Buttons((() => LocaleAdapter.Get("blitz_replay"), () => replay?.Invoke()),
                (() => LocaleAdapter.Get("blitz_lobby"), () => leave?.Invoke()));
            window.Show(false);
        }

        private void Update()
        {
            window.Tick();
            if (!window.Visible) return;
            double seconds = Math.Max(0d, remaining != null ? remaining() : 0d);
            string clock = ((int)seconds / 60) + ":" + ((int)seconds % 60).ToString("00");
            MenuKit.SetText(timer, seconds <= 60d ? LocaleAdapter.Format("blitz_warning", clock) : LocaleAdapter.Format("blitz_timer", clock));
            // The host's result code is empty until the match has an outcome.
            string code = resultCode?.Invoke();
            bool ended = !string.IsNullOrEmpty(code);
            string text = string.Empty;
            if (ended)
            {
                int colon = code.IndexOf(':');
                string reason = colon < 0 ? string.Empty : code.Substring(colon + 1);
                // As AwardFlow.ReasonKey: the bases reason goes only with a victory; a timeout or
                // abandon shows with any result.
                bool shown = reason != "bases" || code.StartsWith("victory:", StringComparison.Ordinal);
                text = colon < 0 ? LocaleAdapter.Get(code)
                    : LocaleAdapter.Get(code.Substring(0, colon)) + (shown ? "\n" + LocaleAdapter.Get("blitz_reason_" + reason) : string.Empty);
            }
            MenuKit.SetText(result, text);
            foreach (Button b in buttons) MenuKit.SetActive(b, ended);
        }

        public void Bind(Func<double> remainingSeconds, Func<string> resultCode, Action replay, Action leave)
        {
            remaining = remainingSeconds;
            this.resultCode = resultCode;
            this.replay = replay;
            this.leave = leave;
        }

        public void SetVisible(bool visible) { window.Show(visible); }

        public void ResetMatchLifecycle() { MenuKit.SetText(result, string.Empty); }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch) { window.SetTouchLayout(touch); }
    }
}
