/*
 * Shows the online commander profile or a leaderboard page in one centred menu window, fed by an
 * OnlineProfileCoordinator created in Bind. Button actions and the Show methods only set the mode
 * and page and start an asynchronous refresh; they never read results. Update polls the
 * coordinator's state every frame while the window is open and rewrites the status line and body
 * text, so results appear as soon as the coordinator holds them. Bind must be called before the
 * panel shows anything, because without a coordinator Refresh and Update do nothing.
 */
using System.Text;
using QuariRen.Core;
using QuariRen.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The online commander profile (with the reward of the match that just ended) and the
    /// leaderboard pages, over Networking's OnlineProfileCoordinator; Refresh, page ◀/▶, Close.
    /// </summary>
    public sealed class OnlineProgressPanel : MonoBehaviour
    {
        private OnlineProfileCoordinator progress;
        private MatchStamp? endedMatch;
        private bool board;
        private int page = 1;
        private MenuWindow window;
        private Text title, state, body;
        private Button[] pages;

        public bool IsOpen { get { return window != null && window.Visible; } }
        public bool IsBusy { get { return progress != null && progress.IsBusy; } }

        private void Awake()
        {
            // The window is built with a fixed row order: title, status line, a 400-unit body, the
            // page buttons and then the action buttons; it starts hidden.
            window = new MenuWindow(gameObject, 34, new Vector2(0.5f, 0.5f), 520f);
            title = window.Line(32f, 22);
            state = window.Line(20f, 14);
            state.color = MenuKit.AccentColor;
            body = window.Line(400f, 14);
            body.alignment = TextAnchor.UpperLeft;
            // The first button always selects page 1 and the second page 2; each then reloads.
            pages = window.Buttons((() => LocaleAdapter.Get("topPrev"), () => Page(1)), (() => LocaleAdapter.Get("topNext"), () => Page(2)));
            window.Buttons((() => LocaleAdapter.Get("topRefresh"), Refresh),
                (() => LocaleAdapter.Get("hub_profile"), ShowProfile), (() => LocaleAdapter.Get("hub_top"), ShowLeaderboard),
                (() => LocaleAdapter.Get("profileClose"), Hide));
            window.Show(false);
        }

        private void Page(int value)
        {
            page = value;
            Refresh();
        }

        private void Refresh()
        {
            if (progress == null) return;
            // The task is discarded rather than awaited; the outcome is read later by Update
            // through the coordinator's State, Error, Profile and Leaderboard.
            _ = board ? progress.RefreshLeaderboardAsync(page) : progress.RefreshProfileAsync();
        }

        private void Update()
        {
            // Scale is synced even while the window is closed, so it opens at the current HUD
            // scale.
            window.Tick();
            if (!IsOpen || progress == null) return;
            MenuKit.SetText(title, LocaleAdapter.Get(board ? "topTitle" : "profileTitle"));
            OnlineProfileState s = progress.State;
            // Status precedence: loading, then a sign-in error, then a general failure, then the
            // page number on the leaderboard; the profile view otherwise shows an empty line.
            MenuKit.SetText(state, s == OnlineProfileState.Loading ? LocaleAdapter.Get(board ? "topLoading" : "profileAvailability_loading")
                : progress.Error == OnlineProfileError.SignInRequired ? MenuWindow.T("Sign in to see online progress.", "Autentifică-te pentru progresul online.")
                : s == OnlineProfileState.Failed ? LocaleAdapter.Get(board ? "topUnavailable" : "profileAvailability_unavailable")
                : board ? LocaleAdapter.Format("topPage", page) : string.Empty);
            foreach (Button b in pages) MenuKit.SetActive(b, board);
            MenuKit.SetText(body, board ? BoardText() : ProfileText());
        }

        private string ProfileText()
        {
            OnlineCommanderProfile profile = progress.Profile;
            var text = new StringBuilder();
            if (endedMatch.HasValue)
            {
                OnlineMatchProgress reward = progress.GetMatchFeedback(endedMatch);
                // The reward line comes first; any status other than saved, waiting or ineligible
                // reads as unavailable.
                text.Append(reward.Status == OnlineMatchProgressStatus.Saved ? LocaleAdapter.Format("profileRewardXp", reward.Xp)
                    : reward.Status == OnlineMatchProgressStatus.Waiting ? LocaleAdapter.Get("profileRewardWaiting")
                    : reward.Status == OnlineMatchProgressStatus.Ineligible ? LocaleAdapter.Get("profileRewardNone")
                    : LocaleAdapter.Get("profileAvailability_unavailable")).Append("\n\n");
            }
            if (profile == null) return text.ToString();
            text.Append(LocaleAdapter.Format("profileLevel", profile.Level)).Append('\n')
                .Append(LocaleAdapter.Format("profileXp", profile.TotalXp)).Append('\n');
            // Modes are listed in this fixed order, and a mode with no stats is left out.
            foreach (string mode in new[] { "pvp", "coop" })
            {
                OnlineCommanderStats stats;
                if (profile.ModeStats.TryGetValue(mode, out stats))
                    text.Append(LocaleAdapter.Format("profileModeStats", LocaleAdapter.Get("profileMode_" + mode), stats.Wins, stats.Losses, stats.Matches)).Append('\n');
            }
            return text.ToString();
        }

        private string BoardText()
        {
            OnlineLeaderboardPage leaderboard = progress.Leaderboard;
            if (leaderboard == null) return string.Empty;
            var text = new StringBuilder(LocaleAdapter.Get("topBasis")).Append("\n\n");
            foreach (OnlineLeaderboardEntry row in leaderboard.Rows)
                text.Append(LocaleAdapter.Format("topRank", row.Rank)).Append("  ").Append(row.Username).Append("  ")
                    .Append(LocaleAdapter.Format("profileLevel", row.Level)).Append(" · ").Append(row.TotalXp).Append(" XP\n");
            return text.ToString();
        }

        /// <summary>The profile and leaderboard travel over their own authorised HTTP client.</summary>
        public void Bind(IMatchHttpClient http)
        {
            // The previous coordinator is disposed before being replaced, so only one is ever
            // held.
            progress?.Dispose();
            progress = new OnlineProfileCoordinator(http);
        }

        /// <summary>The ended match whose reward the profile shows; null for none.</summary>
        public void SetMatchContext(MatchStamp? endedMatch) { this.endedMatch = endedMatch; }

        public void ShowProfile()
        {
            board = false;
            window.Show(true);
            Refresh();
        }

        public void ShowLeaderboard()
        {
            board = true;
            // Opening the leaderboard always starts on page 1.
            page = 1;
            window.Show(true);
            Refresh();
        }

        public void Hide() { window.Show(false); }

        private void OnDestroy() { progress?.Dispose(); }
    }
}
