/*
 * Builds two windows on Awake, the setup menu and the result screen, and leaves both hidden until
 * the host calls ShowLobby or ShowResult. Setup choices are plain indices (mode, map, difficulty,
 * faction) plus a nullable storm flag. Each click cycles one choice and calls Refresh, which
 * rewrites every caption from those fields. Update also calls Refresh every frame, so captions
 * pick up a locale change, and it pulls the profile snapshot for the level badge. The host wires
 * callbacks through Bind, BindOnline and the setters, and a callback that was never bound is
 * skipped by the null-conditional invokes.
 */
using System;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The main menu: match setup (mode, map, difficulty, faction, ion storms) and Start, the
    /// online, settings and profile buttons, and the result screen with play again and return.
    /// </summary>
    public sealed class LobbyPanel : MonoBehaviour
    {
        // The local match kinds, as Core names them: skirmish against the AI, blitz, training
        // and sandbox.
        private static readonly MatchKind[] Modes = { MatchKind.Normal, MatchKind.Blitz, MatchKind.Training, MatchKind.Sandbox };
        /// <summary>
        /// ModeKeys and StartKeys run in parallel with Modes, and the single index mode reads all
        /// three, so the arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] ModeKeys = { "hub_ai", "hub_blitz", "hub_training", "hub_sandbox" };
        private static readonly string[] StartKeys = { "hub_start_ai", "hub_start_blitz", "hub_start_training", "hub_start_sandbox" };
        /// <summary>
        /// The chosen string goes to onStart as is and is upper-cased for the caption; difficulty
        /// starts at 1, which is "normal".
        /// </summary>
        private static readonly string[] Difficulties = { "easy", "normal", "hard" };
        /// <summary>The factions a player picks from, here and in the party room.</summary>
        internal static readonly Faction[] Factions = { Faction.Vanguard, Faction.Syndicate };

        /// <summary>
        /// One generator per panel, so each Start draws a fresh seed.
        /// </summary>
        private readonly System.Random seeds = new System.Random();
        private Action<MatchKind, string, int, string> onStart;
        private Action onReplay, onReturn, openOnline, openSettings, openProfile;
        private Func<ProfileDisplaySnapshot> profileView;
        private bool onlineSupported, onlineProfile;
        /// <summary>
        /// A map of -1 means random; otherwise it indexes BiomeDefinitions.List. Faction indexes
        /// Factions.
        /// </summary>
        private int mode, map = -1, difficulty = 1, faction;
        private bool? storms;
        private Font titleFont;

        private MenuWindow menu, result;
        private Text title, badge, detail, message, resultTitle, resultReason, resultXp;
        private Button[] modeButtons;
        private Button mapButton, difficultyButton, factionButton, stormButton, startButton, onlineButton, replayButton;
        private Button[] profileButtons = new Button[2];

        /// <summary>Null until the player toggles storms; the match options then decide per kind.</summary>
        public bool? IonStormsEnabled { get { return storms; } }
        public Faction HumanFaction { get { return Factions[faction]; } }

        /// <summary>The same seed always gives the AI the same faction.</summary>
        public Faction ResolveAiFaction(int seed)
        {
            // The uint casts keep a negative seed in range: seed -1 becomes 4294967295, and
            // 4294967295 % 2 = 1 gives Syndicate.
            return Factions[(int)((uint)seed % (uint)Factions.Length)];
        }

        private void Awake()
        {
            menu = new MenuWindow(gameObject, 20, new Vector2(0.5f, 0.5f), 560f);
            title = menu.Line(40f, 28);
            title.alignment = TextAnchor.MiddleCenter;
            title.text = "QUARIREN";
            badge = menu.Line(22f, 14);
            MenuKit.Localize(menu.Line(20f, 13), () => LocaleAdapter.Get("modeLabel"));
            modeButtons = menu.Buttons(ModeTile(0), ModeTile(1), ModeTile(2), ModeTile(3));
            detail = menu.Line(22f, 13);
            // Map cycles through the biome indices and then back to random; with three biomes it
            // goes -1, 0, 1, 2, -1.
            Button[] row = menu.Buttons((string.Empty, () => { map = map + 1 < BiomeDefinitions.List.Count ? map + 1 : -1; Refresh(); }),
                (string.Empty, () => { difficulty = (difficulty + 1) % Difficulties.Length; Refresh(); }));
            mapButton = row[0];
            difficultyButton = row[1];
            row = menu.Buttons((string.Empty, () => { faction = (faction + 1) % Factions.Length; Refresh(); }),
                (string.Empty, () => { storms = !StormsShown; Refresh(); }));
            factionButton = row[0];
            stormButton = row[1];
            // Captions created empty here are filled in by Refresh from the current choices.
            startButton = menu.Buttons((string.Empty, StartMatch))[0];
            message = menu.Line(22f, 14);
            message.color = MenuKit.WarningColor;
            // These lambdas read the fields at click time, so actions bound after Awake still take
            // effect.
            row = menu.Buttons((() => LocaleAdapter.Get("findMatch"), () => openOnline?.Invoke()),
                (() => LocaleAdapter.Get("hub_settings"), () => openSettings?.Invoke()),
                (() => string.Empty, () => openProfile?.Invoke()));
            onlineButton = row[0];
            profileButtons[0] = row[2];

            result = new MenuWindow(gameObject, 20, new Vector2(0.5f, 0.5f), 480f);
            resultTitle = result.Line(44f, 30);
            resultTitle.alignment = TextAnchor.MiddleCenter;
            resultReason = result.Line(22f, 14);
            resultXp = result.Line(22f, 14);
            row = result.Buttons((() => LocaleAdapter.Get("playAgain"), () => onReplay?.Invoke()),
                (() => LocaleAdapter.Get("blitz_lobby"), () => onReturn?.Invoke()),
                (() => string.Empty, () => openProfile?.Invoke()));
            replayButton = row[0];
            profileButtons[1] = row[2];
            result.Show(false);
            // Hidden until the Bootstrap's start-up shows the lobby.
            menu.Show(false);
            // Fills every caption before the menu is first shown.
            Refresh();
        }

        private (string, Action) ModeTile(int index)
        {
            // Each call captures its own index, so every tile selects its own mode.
            return (LocaleAdapter.Get(ModeKeys[index]), () => { mode = index; Refresh(); });
        }

        /// <summary>
        /// An explicit toggle wins; until then the shown value follows HazardConfig's default for
        /// the selected mode, so it can change as the mode changes.
        /// </summary>
        private bool StormsShown { get { return storms ?? HazardConfig.StormDefaultEnabled(Modes[mode]); } }

        /// <summary>Start hands the chosen kind, map ("random" or a biome id), a fresh positive seed and difficulty over.</summary>
        private void StartMatch()
        {
            MenuKit.SetText(message, string.Empty);
            // Next(1, int.MaxValue) returns 1 to int.MaxValue - 1, so the seed is always positive;
            // a map of -1 is sent as "random".
            onStart?.Invoke(Modes[mode], map < 0 ? "random" : BiomeDefinitions.List[map], seeds.Next(1, int.MaxValue), Difficulties[difficulty]);
        }

        private void Refresh()
        {
            for (int i = 0; i < modeButtons.Length; i++)
                MenuKit.Style(modeButtons[i], LocaleAdapter.Get(ModeKeys[i]), i == mode ? MenuKit.AccentColor : MenuKit.ButtonColor, true);
            // The detail key is the mode key plus "_detail", e.g. "hub_blitz_detail".
            MenuKit.SetText(detail, LocaleAdapter.Get(ModeKeys[mode] + "_detail"));
            MenuKit.SetText(MenuKit.Caption(mapButton), LocaleAdapter.Get("mapLabel") + " "
                + LocaleAdapter.Get(map < 0 ? "mapRandom" : "map_" + BiomeDefinitions.List[map]));
            MenuKit.SetText(MenuKit.Caption(difficultyButton), LocaleAdapter.Get("difficultyLabel") + " " + Difficulties[difficulty].ToUpperInvariant());
            // The faction name is taken in Romanian only when the current locale is Ro.
            MenuKit.SetText(MenuKit.Caption(factionButton), FactionCatalog.FactionName(HumanFaction, LocaleAdapter.CurrentLocale == UiLocale.Ro));
            MenuKit.SetText(MenuKit.Caption(stormButton), MenuWindow.T("Ion storms: ", "Furtuni ionice: ")
                + LocaleAdapter.Get(StormsShown ? "sandbox_on" : "sandbox_off"));
            MenuKit.SetText(MenuKit.Caption(startButton), LocaleAdapter.Get(StartKeys[mode]));
        }

        private void Update()
        {
            menu.Tick();
            Refresh();
            ProfileDisplaySnapshot snapshot = profileView?.Invoke();
            MenuKit.SetText(badge, snapshot != null ? LocaleAdapter.Format("profileLevel", snapshot.Level) : string.Empty);
            // The online button is enabled only when online play is supported and an opener is
            // bound.
            onlineButton.interactable = onlineSupported && openOnline != null;
            string profileCaption = LocaleAdapter.Get("hub_profile") + (onlineProfile ? " (online)" : string.Empty);
            // The menu and the result screen each have a profile button, and both get the same
            // caption.
            foreach (Button button in profileButtons) MenuKit.SetText(MenuKit.Caption(button), profileCaption);
        }

        public void Bind(Action<MatchKind, string, int, string> onStart, Action onReplay, Action onReturn)
        {
            this.onStart = onStart;
            this.onReplay = onReplay;
            this.onReturn = onReturn;
        }

        public void BindOnline(Action openOnline, bool onlineSupported)
        {
            this.openOnline = openOnline;
            this.onlineSupported = onlineSupported;
        }

        /// <summary>
        /// These setters only store values; Update and the button handlers read them later.
        /// </summary>
        public void SetProfileView(Func<ProfileDisplaySnapshot> view) { profileView = view; }
        public void SetSettingsAction(Action action) { openSettings = action; }
        public void SetProfileAction(Action action) { openProfile = action; }
        public void SetOnlineProfileContext(bool online) { onlineProfile = online; }

        public void ShowLobby()
        {
            MenuKit.SetText(message, string.Empty);
            result.Show(false);
            menu.Show(true);
            Refresh();
        }

        public void Hide()
        {
            menu.Show(false);
            result.Show(false);
        }

        /// <summary>The menu stays up with the reason; "" reads as the generic setup failure.</summary>
        public void ShowStartRefused(string reason)
        {
            result.Show(false);
            menu.Show(true);
            // The reason is used as a locale key; null or empty falls back to solo_setupFailed.
            MenuKit.SetText(message, LocaleAdapter.Get(string.IsNullOrEmpty(reason) ? "solo_setupFailed" : reason));
        }

        public void ShowOnlineLeft()
        {
            ShowLobby();
            // The message is set after ShowLobby because ShowLobby clears it.
            MenuKit.SetText(message, LocaleAdapter.Get("solo_lobby"));
        }

        public void ShowResult(HudLobbyResult r)
        {
            // A null result simply returns to the lobby.
            if (r == null) { ShowLobby(); return; }
            menu.Show(false);
            result.Show(true);
            // Any outcome other than Victory, Defeat or Draw shows "matchOver".
            MenuKit.SetText(resultTitle, LocaleAdapter.Get(r.Outcome == MatchOutcome.Victory ? "victory"
                : r.Outcome == MatchOutcome.Defeat ? "defeat" : r.Outcome == MatchOutcome.Draw ? "draw" : "matchOver"));
            MenuKit.SetText(resultReason, LocaleAdapter.Get(r.ReasonKey));
            string xp = string.Empty;
            // Awarded with positive XP gives a level-up or plain XP line. Any other award status
            // with a value shows profileRewardNone. A null status leaves the line blank.
            if (r.AwardStatus == LocalAwardStatus.Awarded && r.XpGained > 0)
                xp = r.LevelAfter > r.LevelBefore
                    ? LocaleAdapter.Format("profileRewardLevelUp", r.XpGained, r.LevelBefore, r.LevelAfter)
                    : LocaleAdapter.Format("profileRewardXp", r.XpGained);
            else if (r.AwardStatus.HasValue) xp = LocaleAdapter.Get("profileRewardNone");
            MenuKit.SetText(resultXp, xp);
            // The replay button is hidden when the result does not allow a replay.
            MenuKit.SetActive(replayButton, r.CanReplay);
        }

        public void SetTitleFont(Font font)
        {
            titleFont = font;
            title.font = resultTitle.font = MenuKit.Or(font, MenuKit.TitleFont);
        }

        public void SetFonts(Font label, Font body)
        {
            menu.SetFonts(label, body);
            result.SetFonts(label, body);
            // The stored title font is reapplied last, so both titles end with it after the window
            // fonts change.
            SetTitleFont(titleFont);
        }

        public void SetTouchLayout(bool touch)
        {
            menu.SetTouchLayout(touch);
            result.SetTouchLayout(touch);
        }
    }
}
