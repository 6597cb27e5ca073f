/*
 * Builds a sandbox tools window in Awake and connects each button to a delegate field. The host
 * fills these fields later through Bind, SetSpawnTools and SetCounts, and every handler checks for
 * null, so presses before binding do nothing. While the window is visible, Update redraws every
 * caption each frame from those delegates; the panel keeps no copy of the options or counts.
 * Option presses go through Flip, which reads the current options and passes a new definition to
 * applyOptions. Reset scene and Return to lobby go through a confirmation: Ask stores the chosen
 * action in pending and replaces the menu row with the Yes/No row.
 */
using System;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// Sandbox tools: the four option toggles, unit and building counts, the spawn row (unit,
    /// ×1/×5, own units or passive targets), and Reset scene and Return to lobby after a
    /// confirmation.
    /// </summary>
    public sealed class SandboxPanel : MonoBehaviour
    {
        /// <summary>
        /// The order matches the indices in Flag: 0 free credits, 1 unlock tech, 2 reveal fog, 3
        /// instant. Its length also sets the size of the options array.
        /// </summary>
        private static readonly string[] OptionKeys = { "sandbox_freeCredits", "sandbox_unlockTech", "sandbox_revealFog", "sandbox_instant" };

        private Func<SandboxOptionsDefinition> getOptions;
        private Action<SandboxOptionsDefinition> applyOptions;
        /// <summary>
        /// pending holds the action that waits for confirmation; null means no question is open.
        /// </summary>
        private Action reset, leave, nextUnit, toggleCount, spawnOwn, spawnEnemy, pending;
        private Func<string> unitName;
        /// <summary>
        /// count supplies the spawn multiplier. When it is unbound, Update shows 1.
        /// </summary>
        private Func<int> count, units, buildings;
        /// <summary>
        /// These fixed limits are printed next to the live unit and building counts.
        /// </summary>
        private int unitLimit, buildingLimit;
        private MenuWindow window;
        private Text counts, spawn, confirm;
        private Button[] options = new Button[OptionKeys.Length], menu, answers;
        private Button unitButton, countButton;

        private void Awake()
        {
            window = new MenuWindow(gameObject, 15, new Vector2(0f, 1f), 420f);
            window.Window.anchoredPosition = new Vector2(8f, -56f);
            MenuKit.Localize(window.Line(24f, 16), () => LocaleAdapter.Get("sandbox_tools"));
            counts = window.Line(20f, 13);
            // The option buttons start with empty captions because Update rewrites them every
            // frame.
            Button[] row = window.Buttons((string.Empty, () => Flip(0)), (string.Empty, () => Flip(1)));
            options[0] = row[0]; options[1] = row[1];
            row = window.Buttons((string.Empty, () => Flip(2)), (string.Empty, () => Flip(3)));
            options[2] = row[0]; options[3] = row[1];
            spawn = window.Line(20f, 13);
            row = window.Buttons((string.Empty, () => nextUnit?.Invoke()), (string.Empty, () => toggleCount?.Invoke()));
            unitButton = row[0];
            countButton = row[1];
            window.Buttons((() => LocaleAdapter.Get("sandbox_own"), () => spawnOwn?.Invoke()),
                (() => LocaleAdapter.Get("sandbox_target"), () => spawnEnemy?.Invoke()));
            menu = window.Buttons((() => LocaleAdapter.Get("sandbox_reset"), () => Ask("sandbox_reset", reset)),
                (() => LocaleAdapter.Get("sandbox_exit"), () => Ask("sandbox_exit", leave)));
            confirm = window.Line(20f, 14);
            // Yes copies pending before Ask(null, null) clears it, then invokes the copy. The
            // confirmation row is therefore closed before reset or leave runs.
            answers = window.Buttons((() => LocaleAdapter.Get("sandbox_yes"), () => { Action a = pending; Ask(null, null); a?.Invoke(); }),
                (() => LocaleAdapter.Get("sandbox_no"), () => Ask(null, null)));
            // The panel starts with no question open, so only the Reset/Return row is active.
            Ask(null, null);
            window.Show(false);
        }

        private void Ask(string captionKey, Action action)
        {
            pending = action;
            bool asking = action != null;
            // For example, Ask("sandbox_reset", reset) formats "sandbox_confirm" with the
            // localized reset caption. If reset is still unbound, the action is null and the press
            // only clears the row.
            MenuKit.SetText(confirm, asking ? LocaleAdapter.Format("sandbox_confirm", LocaleAdapter.Get(captionKey)) : string.Empty);
            foreach (Button b in answers) MenuKit.SetActive(b, asking);
            foreach (Button b in menu) MenuKit.SetActive(b, !asking);
        }

        private static bool Flag(SandboxOptionsDefinition o, int index)
        {
            // Any index other than 0, 1 or 2 reads Instant.
            return index == 0 ? o.FreeCredits : index == 1 ? o.UnlockTech : index == 2 ? o.RevealFog : o.Instant;
        }

        /// <summary>Hands the options over with one flag flipped.</summary>
        private void Flip(int index)
        {
            SandboxOptionsDefinition o = getOptions?.Invoke();
            // If the options source or sink is unbound, the press is ignored.
            if (o == null || applyOptions == null) return;
            // Each != keeps a flag unless its index is the one pressed, where it inverts. For
            // example, index 2 with (true, false, false, false) gives (true, false, true, false).
            applyOptions(new SandboxOptionsDefinition(Flag(o, 0) != (index == 0), Flag(o, 1) != (index == 1),
                Flag(o, 2) != (index == 2), Flag(o, 3) != (index == 3)));
        }

        private void Update()
        {
            // Tick runs even while the window is hidden; the redraw below runs only while it is
            // visible.
            window.Tick();
            if (!window.Visible) return;
            SandboxOptionsDefinition o = getOptions?.Invoke();
            for (int i = 0; i < options.Length; i++)
                MenuKit.Style(options[i], LocaleAdapter.Get(OptionKeys[i]) + ": " + LocaleAdapter.Get(o != null && Flag(o, i) ? "sandbox_on" : "sandbox_off"),
                    o != null && Flag(o, i) ? MenuKit.AccentColor : MenuKit.ButtonColor, o != null);
            // The counts line stays empty until SetCounts supplies both delegates.
            // ResetMatchLifecycle blanks it again.
            MenuKit.SetText(counts, units != null && buildings != null
                ? LocaleAdapter.Format("sandbox_counts", units(), unitLimit, buildings(), buildingLimit) : string.Empty);
            int n = count != null ? count() : 1;
            MenuKit.SetText(spawn, LocaleAdapter.Format("sandbox_spawn", n));
            MenuKit.SetText(MenuKit.Caption(unitButton), "‹" + (unitName?.Invoke() ?? string.Empty) + "› ▶");
            MenuKit.SetText(MenuKit.Caption(countButton), "×" + n);
        }

        public void Bind(Func<SandboxOptionsDefinition> getOptions, Action<SandboxOptionsDefinition> applyOptions, Action reset, Action leave)
        {
            this.getOptions = getOptions;
            this.applyOptions = applyOptions;
            this.reset = reset;
            this.leave = leave;
        }

        public void SetSpawnTools(Func<string> unitName, Action nextUnit, Func<int> count, Action toggleCount, Action spawnOwn, Action spawnEnemy)
        {
            this.unitName = unitName;
            this.nextUnit = nextUnit;
            this.count = count;
            this.toggleCount = toggleCount;
            this.spawnOwn = spawnOwn;
            this.spawnEnemy = spawnEnemy;
        }

        public void SetCounts(Func<int> units, Func<int> buildings, int unitLimit, int buildingLimit)
        {
            this.units = units;
            this.buildings = buildings;
            this.unitLimit = unitLimit;
            this.buildingLimit = buildingLimit;
        }

        public void SetVisible(bool visible) { window.Show(visible); }

        /// <summary>
        /// Closes any open confirmation and drops the counts delegates, so the counts line stays
        /// blank until the next SetCounts. The option, reset, leave and spawn bindings are kept.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            Ask(null, null);
            units = buildings = null;
        }

        public void SetFonts(Font label, Font body) { window.SetFonts(label, body); }

        public void SetTouchLayout(bool touch) { window.SetTouchLayout(touch); }
    }
}
