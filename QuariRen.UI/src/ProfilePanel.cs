/*
 * Shows a profile window that starts hidden and, while open, rewrites its lines every frame from
 * the snapshot function given to Bind. Toggle flips visibility, and the window's own close button
 * hides it. If no snapshot function is bound, or it returns null, the lines keep whatever they
 * last showed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>The local commander profile card: level, progress, lifetime XP, AI stats and save state.</summary>
    public sealed class ProfilePanel : MonoBehaviour
    {
        /// <summary>
        /// Pulled on each visible frame, so the card follows profile changes while it is open.
        /// </summary>
        private Func<ProfileDisplaySnapshot> snapshot;
        private MenuWindow window;
        private Text availability, level, progress, xp, stats, training, persistence;

        private void Awake()
        {
            window = new MenuWindow(gameObject, 30, new Vector2(0.5f, 0.5f), 440f);
            MenuKit.Localize(window.Line(32f, 22), () => LocaleAdapter.Get("profileTitle"));
            availability = window.Line(20f, 13);
            level = window.Line(26f, 18);
            progress = window.Line(20f, 14);
            xp = window.Line(20f, 14);
            stats = window.Line(20f, 14);
            training = window.Line(20f, 14);
            persistence = window.Line(20f, 13);
            window.Buttons((() => LocaleAdapter.Get("profileClose"), () => window.Show(false)));
            window.Show(false);
        }

        private void Update()
        {
            // The window ticks even while hidden; only the text refresh is skipped.
            window.Tick();
            if (!window.Visible) return;
            ProfileDisplaySnapshot s = snapshot?.Invoke();
            if (s == null) return;
            MenuKit.SetText(availability, LocaleAdapter.Get(s.AvailabilityKey));
            MenuKit.SetText(level, LocaleAdapter.Format("profileLevel", s.Level));
            // At max level, the progress line replaces the LevelXp of NextLevelXp figures.
            MenuKit.SetText(progress, s.IsMaxLevel ? LocaleAdapter.Get("profileMaxLevel")
                : LocaleAdapter.Format("profileProgress", s.LevelXp, s.NextLevelXp));
            MenuKit.SetText(xp, LocaleAdapter.Format("profileXp", s.TotalXp));
            // Only the AI mode is shown, with wins, losses and matches passed in that order.
            MenuKit.SetText(stats, LocaleAdapter.Format("profileModeStats", LocaleAdapter.Get("profileMode_ai"), s.Wins, s.Losses, s.Matches));
            MenuKit.SetText(training, s.TrainingCompleted ? LocaleAdapter.Get("training_final_title") : LocaleAdapter.Get("training_lobbyHint"));
            // The reason is appended only when ReasonKey is non-empty.
            MenuKit.SetText(persistence, LocaleAdapter.Get(s.PersistenceKey) + (s.ReasonKey.Length > 0 ? " · " + LocaleAdapter.Get(s.ReasonKey) : string.Empty));
        }

        public void Bind(Func<ProfileDisplaySnapshot> snapshot) { this.snapshot = snapshot; }

        /// <summary>
        /// Flips visibility, so the same call opens and closes the card.
        /// </summary>
        public void Toggle() { window.Show(!window.Visible); }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch) { window.SetTouchLayout(touch); }
    }
}
