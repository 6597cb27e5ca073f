/*
 * Builds a settings window in Awake, with rows connected to delegate fields that the host sets
 * through Bind and the Set*Handlers methods. Each press checks its delegates, so an unbound
 * feature does nothing. Update also hides the quality, fullscreen and Leave match buttons while
 * their delegates are missing. While the window is open, Update repaints every caption from those
 * delegates each frame, so the settings state is held by the host, not by this panel. A separate
 * launcher button, created hidden and shown through SetLauncherVisible, toggles the window.
 */
using System;
using QuariRen.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Settings: language, volume and mute per audio group, music previous/play-stop/next,
    /// graphics quality, fullscreen, leave match and close; plus the in-match gear launcher and
    /// the paused badge of a solo match.
    /// </summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        /// <summary>One volume button press moves a group by a tenth of full scale.</summary>
        public const float VolumeStep = 0.1f;

        /// <summary>
        /// This order sets the row order; volumeTexts and muteButtons use the same indices.
        /// </summary>
        private static readonly AudioGroup[] Groups = { AudioGroup.Master, AudioGroup.Music, AudioGroup.Voice, AudioGroup.Sfx, AudioGroup.Ambient };
        /// <summary>
        /// This is the order CycleQuality steps through; High wraps back to Auto.
        /// </summary>
        private static readonly GraphicsQuality[] Qualities = { GraphicsQuality.Auto, GraphicsQuality.Low, GraphicsQuality.Medium, GraphicsQuality.High };

        private Func<string> getLocale;
        private Action<string> setLocale;
        private Func<AudioGroup, float> getVolume;
        private Action<AudioGroup, float> setVolume;
        private Func<AudioGroup, bool> isMuted;
        private Action<AudioGroup, bool> setMuted;
        private Func<string> trackTitle;
        private Func<bool> isSilent;
        private Func<GraphicsQuality> getQuality;
        private Action<GraphicsQuality> setQuality;
        private Func<bool> fullscreenAvailable, isFullscreen;
        private Action toggleFullscreen, leave, previous, playStop, next;

        private MenuWindow window;
        private Text paused, track;
        /// <summary>
        /// Set by SetPaused and used only for the badge text.
        /// </summary>
        private bool isPaused;
        private Text[] volumeTexts = new Text[Groups.Length];
        private Button[] muteButtons = new Button[Groups.Length];
        private Button languageButton, playStopButton, qualityButton, fullscreenButton, leaveButton, launcher;

        public bool IsOpen { get { return window != null && window.Visible; } }

        private void Awake()
        {
            window = new MenuWindow(gameObject, 40, new Vector2(0.5f, 0.5f), 520f);
            MenuKit.Localize(window.Line(32f, 22), () => LocaleAdapter.Get("hub_settings"));
            paused = window.Line(20f, 14);
            paused.color = MenuKit.AccentColor;
            languageButton = window.Buttons((string.Empty, () =>
            {
                // The language toggles between two values: "ro" switches to "en", and anything
                // else, including an unbound getter, switches to "ro". Relocalize then refreshes
                // the localized captions.
                setLocale?.Invoke(getLocale != null && getLocale() == "ro" ? "en" : "ro");
                MenuKit.Relocalize();
            }))[0];
            float w = window.Width, h = MenuWindow.RowHeight;
            for (int i = 0; i < Groups.Length; i++)
            {
                AudioGroup group = Groups[i];
                volumeTexts[i] = window.Text(0f, w * 0.4f, h, 15, TextAnchor.MiddleLeft);
                // These captions are built once from the enum name, such as "Master -", and are
                // not localized.
                window.Button(w * 0.4f, w * 0.18f, h, group + " -", () => StepVolume(group, -1));
                window.Button(w * 0.6f, w * 0.18f, h, group + " +", () => StepVolume(group, +1));
                // An unbound mute getter counts as not muted, so the first press asks to mute.
                muteButtons[i] = window.Button(w * 0.8f, w * 0.2f, h, string.Empty, () => setMuted?.Invoke(group, !(isMuted?.Invoke(group) ?? false)));
                window.Next(h);
            }
            track = window.Line(22f, 14);
            // Only the middle (play/stop) button is kept, because it is the one whose caption
            // Update rewrites.
            playStopButton = window.Buttons((() => MenuWindow.T("◀ Previous", "◀ Anterior"), () => previous?.Invoke()),
                (() => string.Empty, () => playStop?.Invoke()),
                (() => MenuWindow.T("Next ▶", "Următor ▶"), () => next?.Invoke()))[1];
            Button[] row = window.Buttons((string.Empty, CycleQuality), (string.Empty, () => toggleFullscreen?.Invoke()));
            qualityButton = row[0];
            fullscreenButton = row[1];
            row = window.Buttons((() => LocaleAdapter.Get("hub_leave_match"), Leave), (() => LocaleAdapter.Get("hub_close"), () => SetOpen(false)));
            leaveButton = row[0];
            window.Show(false);

            // The launcher is created hidden, apart from the window, and opens or closes the
            // window through Toggle.
            launcher = MenuKit.Button("Launcher", window.Root, string.Empty, MenuKit.LabelFont, 14, Toggle);
            MenuKit.Localize(MenuKit.Caption(launcher), () => "⚙ " + LocaleAdapter.Get("hub_settings"));
            MenuKit.Place((RectTransform)launcher.transform, new Vector2(1f, 1f), new Vector2(-8f, -8f), new Vector2(120f, 36f));
            MenuKit.SetActive(launcher, false);
        }

        /// <summary>Moves a group one step up or down, clamped to 0..1 and kept on the tenth.</summary>
        private void StepVolume(AudioGroup group, int direction)
        {
            if (getVolume == null || setVolume == null) return;
            // The result is snapped to the nearest tenth. For example, 0.73 + 0.1 = 0.83 rounds to
            // 0.8. The clamp holds the ends, so 1.0 + 0.1 stays at 1.
            float level = Mathf.Round((getVolume(group) + direction * VolumeStep) / VolumeStep) * VolumeStep;
            setVolume(group, Mathf.Clamp01(level));
        }

        private void CycleQuality()
        {
            if (getQuality == null || setQuality == null) return;
            // A value missing from Qualities gives IndexOf -1, so the next step is Auto.
            setQuality(Qualities[(Array.IndexOf(Qualities, getQuality()) + 1) % Qualities.Length]);
        }

        private void Leave()
        {
            // The window is closed first, then the leave action runs.
            Action action = leave;
            SetOpen(false);
            action?.Invoke();
        }

        private void Update()
        {
            // Tick runs even while the window is closed; the redraw below runs only while it is
            // open.
            window.Tick();
            if (!IsOpen) return;
            MenuKit.SetText(paused, isPaused ? MenuWindow.T("PAUSED", "PAUZĂ") : string.Empty);
            MenuKit.SetText(MenuKit.Caption(languageButton), MenuWindow.T("Language: ", "Limba: ")
                + (getLocale != null && getLocale() == "ro" ? "Română" : "English"));
            for (int i = 0; i < Groups.Length; i++)
            {
                // With no volume getter, every group shows 100%.
                float volume = getVolume != null ? getVolume(Groups[i]) : 1f;
                bool muted = isMuted != null && isMuted(Groups[i]);
                MenuKit.SetText(volumeTexts[i], Groups[i] + " " + Mathf.RoundToInt(volume * 100f) + "%" + (muted ? " ✖" : string.Empty));
                MenuKit.SetText(MenuKit.Caption(muteButtons[i]), (muted ? MenuWindow.T("Unmute ", "Sunet ") : MenuWindow.T("Mute ", "Mut ")) + Groups[i]);
            }
            // With no isSilent delegate the music counts as silent, so the button shows Play.
            bool silent = isSilent == null || isSilent();
            // A null title, meaning no music is audible, shows a dash.
            MenuKit.SetText(track, "♪ " + (trackTitle?.Invoke() ?? "—"));
            MenuKit.SetText(MenuKit.Caption(playStopButton), silent ? "▶ Play" : "■ Stop");
            MenuKit.SetActive(qualityButton, getQuality != null);
            if (getQuality != null)
                MenuKit.SetText(MenuKit.Caption(qualityButton), MenuWindow.T("Graphics: ", "Grafică: ") + getQuality());
            bool fullscreen = fullscreenAvailable != null && fullscreenAvailable();
            MenuKit.SetActive(fullscreenButton, fullscreen);
            if (fullscreen)
                MenuKit.SetText(MenuKit.Caption(fullscreenButton), MenuWindow.T("Fullscreen: ", "Ecran complet: ")
                    + LocaleAdapter.Get(isFullscreen != null && isFullscreen() ? "sandbox_on" : "sandbox_off"));
            // The Leave match button is visible only while a leave action is set.
            MenuKit.SetActive(leaveButton, leave != null);
        }

        public void Bind(Func<string> getLocale, Action<string> setLocale, Func<AudioGroup, float> getVolume, Action<AudioGroup, float> setVolume)
        {
            this.getLocale = getLocale;
            this.setLocale = setLocale;
            this.getVolume = getVolume;
            this.setVolume = setVolume;
        }

        public void SetMuteHandlers(Func<AudioGroup, bool> isMuted, Action<AudioGroup, bool> setMuted)
        {
            this.isMuted = isMuted;
            this.setMuted = setMuted;
        }

        /// <summary>The title reads null while no music is audible.</summary>
        public void SetMusicHandlers(Func<string> trackTitle, Func<bool> isSilent, Action previous, Action playStop, Action next)
        {
            this.trackTitle = trackTitle;
            this.isSilent = isSilent;
            this.previous = previous;
            this.playStop = playStop;
            this.next = next;
        }

        public void SetGraphicsHandlers(Func<GraphicsQuality> requested, Action<GraphicsQuality> set)
        {
            getQuality = requested;
            setQuality = set;
        }

        public void SetFullscreenHandlers(Func<bool> available, Func<bool> isFullscreen, Action toggle)
        {
            fullscreenAvailable = available;
            this.isFullscreen = isFullscreen;
            toggleFullscreen = toggle;
        }

        /// <summary>Null hides the Leave match button (no match to leave).</summary>
        public void SetLeaveAction(Action leave) { this.leave = leave; }

        public void SetLauncherVisible(bool visible) { MenuKit.SetActive(launcher, visible); }

        /// <summary>
        /// Only the window is shown or hidden here; the launcher keeps its own visibility.
        /// </summary>
        public void SetOpen(bool open) { window.Show(open); }

        public void Toggle() { SetOpen(!IsOpen); }

        /// <summary>
        /// This only stores the flag; the badge changes at the next Update while the window is
        /// open.
        /// </summary>
        public void SetPaused(bool paused) { isPaused = paused; }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch) { window.SetTouchLayout(touch); }
    }
}
