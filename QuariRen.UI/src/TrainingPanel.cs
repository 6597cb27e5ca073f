/*
 * Builds a card anchored top-left with rows of text and two button rows. Each frame the card is
 * visible, its texts are refilled from a snapshot callback, with locale keys chosen by step
 * number, completion, attack need and touch or desktop layout. Restart and Exit go through Ask,
 * which parks the action in pending and swaps the menu buttons for Yes and No. Retry skips the
 * question. The game supplies the callbacks through Bind and BindRetry, and ResetMatchLifecycle
 * drops any question still open.
 */
using System;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Basic training's step card (title, hint, progress, retry and reset notes) and its menu:
    /// Restart and Exit after a confirmation, Retry step at once.
    /// </summary>
    public sealed class TrainingPanel : MonoBehaviour
    {
        /// <summary>
        /// Null until Bind, and its result may itself be null. In either case Update leaves the
        /// texts as they were.
        /// </summary>
        private Func<TrainingSnapshot> snapshot;
        /// <summary>
        /// pending holds the action waiting for Yes. restart and leave stay null until Bind, and
        /// Ask treats a null action as no question, so Restart or Exit before Bind only resets the
        /// menu.
        /// </summary>
        private Action restart, leave, retry, pending;
        private bool touch;
        private MenuWindow window;
        private Text progress, title, body, note, confirm;
        private Button[] menu, answers;

        private void Awake()
        {
            window = new MenuWindow(gameObject, 15, new Vector2(0f, 1f), 420f);
            // Offsets the card 8 units right and 56 units down from its top-left placement.
            window.Window.anchoredPosition = new Vector2(8f, -56f);
            progress = window.Line(20f, 13);
            title = window.Line(26f, 18);
            body = window.Line(40f, 14);
            note = window.Line(20f, 13);
            note.color = MenuKit.WarningColor;
            menu = window.Buttons((() => LocaleAdapter.Get("training_menu_restart"), () => Ask("training_confirm_restart", restart)),
                (() => LocaleAdapter.Get("training_menu_retry"), () => retry?.Invoke()),
                (() => LocaleAdapter.Get("training_menu_exit"), () => Ask("training_confirm_exit", leave)));
            confirm = window.Line(20f, 14);
            // pending is copied and the question cleared before the action runs, so an action that
            // asks again or changes the menu keeps its own state.
            answers = window.Buttons((() => LocaleAdapter.Get("training_confirm_yes"), () => { Action a = pending; Ask(null, null); a?.Invoke(); }),
                (() => LocaleAdapter.Get("training_confirm_no"), () => Ask(null, null)));
            // Starts with the menu showing and the Yes and No row hidden.
            Ask(null, null);
            window.Show(false);
        }

        /// <summary>Holds an action until the player confirms it; null clears the question.</summary>
        private void Ask(string questionKey, Action action)
        {
            pending = action;
            bool asking = action != null;
            MenuKit.SetText(confirm, asking ? LocaleAdapter.Get(questionKey) : string.Empty);
            foreach (Button b in answers) MenuKit.SetActive(b, asking);
            foreach (Button b in menu) MenuKit.SetActive(b, !asking);
        }

        private void Update()
        {
            window.Tick();
            if (!window.Visible) return;
            TrainingSnapshot s = snapshot?.Invoke();
            if (s == null) return;
            string mode = touch ? "touch" : "desktop";
            // For step 3 on touch, the title key is training_step3_title and the body key is
            // training_step3_touch, or training_step3_needAttack_touch when the snapshot needs an
            // attack. Completed replaces both with the final keys.
            string step = "training_step" + s.CurrentStep;
            MenuKit.SetText(progress, LocaleAdapter.Format("training_progress", s.CurrentStep));
            MenuKit.SetText(title, LocaleAdapter.Get(s.Completed ? "training_final_title" : step + "_title"));
            MenuKit.SetText(body, LocaleAdapter.Get(s.Completed ? "training_final_body"
                : s.NeedAttack ? step + "_needAttack_" + mode : step + "_" + mode));
            // A failed reset is shown ahead of a retry in progress. With neither, the note is
            // empty.
            MenuKit.SetText(note, s.ResetFailed ? LocaleAdapter.Get("training_resetFailed")
                : s.Retrying ? LocaleAdapter.Get("training_retrying") : string.Empty);
        }

        public void Bind(Func<TrainingSnapshot> snapshot, Action restart, Action leave)
        {
            this.snapshot = snapshot;
            this.restart = restart;
            this.leave = leave;
        }

        public void BindRetry(Action retry) { this.retry = retry; }

        public void SetVisible(bool visible) { window.Show(visible); }

        /// <summary>
        /// Drops an open confirmation without running its action.
        /// </summary>
        public void ResetMatchLifecycle() { Ask(null, null); }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch)
        {
            // The flag only changes which body keys the next Update picks.
            this.touch = touch;
            window.SetTouchLayout(touch);
        }
    }
}
