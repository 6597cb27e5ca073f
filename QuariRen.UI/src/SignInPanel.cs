/*
 * Builds the account window once in Awake and drives it from two sides: button clicks go through
 * Run, which awaits one IdentityAdapter request at a time, and Update redraws the status, the
 * error text and the button states from the adapter every frame. The adapter arrives later through
 * Bind. Until then the window can be built and shown, but every request is skipped, and so is
 * every redraw after Tick. Form text is cleared only by a successful request, so a refused one
 * leaves the fields for the player to correct.
 */
using System;
using System.Threading.Tasks;
using QuariRen.Platform;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The account window over Platform's IdentityAdapter: log in, register (then the recovery
    /// codes, shown once), recover with a code and a new password, log out, delete the account.
    /// A refused request shows the adapter's reason and keeps what was typed.
    /// </summary>
    public sealed class SignInPanel : MonoBehaviour
    {
        /// <summary>
        /// Null until Bind. The button lambdas read this field when clicked, not when Awake built
        /// them, so binding after Awake still reaches them.
        /// </summary>
        private IdentityAdapter identity;
        private MenuWindow window;
        private Text status, error, codes;
        private InputField username, password, recoveryCode;
        private Button[] actions, accountActions;

        /// <summary>
        /// False before Awake has made the window, as well as while the window is hidden.
        /// </summary>
        public bool IsOpen { get { return window != null && window.Visible; } }

        private void Awake()
        {
            window = new MenuWindow(gameObject, 32, new Vector2(0.5f, 0.5f), 460f);
            MenuKit.Localize(window.Line(32f, 22), () => MenuWindow.T("ACCOUNT", "CONT"));
            status = window.Line(20f, 14);
            error = window.Line(36f, 14);
            error.color = MenuKit.WarningColor;
            username = LabelledField(() => MenuWindow.T("Username", "Utilizator"), false);
            password = LabelledField(() => MenuWindow.T("Password", "Parolă"), true);
            recoveryCode = LabelledField(() => MenuWindow.T("Recovery code", "Cod de recuperare"), false);
            // Only Log in passes true, so only a successful login closes the window.
            actions = window.Buttons((() => MenuWindow.T("Log in", "Autentificare"), () => Run(() => identity.LoginAsync(username.text, password.text), true)),
                (() => MenuWindow.T("Register", "Înregistrare"), () => Run(() => identity.RegisterAsync(username.text, password.text), false)),
                (() => MenuWindow.T("Recover", "Recuperare"), () => Run(() => identity.RecoverAsync(username.text, recoveryCode.text, password.text), false)));
            // Kept apart from the first row so Update can require a signed-in account for these.
            // Delete reuses the password field as its confirmation.
            accountActions = window.Buttons((() => MenuWindow.T("Log out", "Deconectare"), () => Run(() => identity.LogoutAsync(), false)),
                (() => MenuWindow.T("Delete account", "Șterge contul"), () => Run(() => identity.DeleteAsync(password.text), false)));
            codes = window.Line(96f, 13);
            // The close button is in neither array, so Update never disables it, even while a
            // request is busy.
            window.Buttons((() => LocaleAdapter.Get("hub_close"), Hide));
            window.Show(false);
        }

        /// <summary>
        /// The label takes the first 35% of the width and the field the rest. With a width of 460,
        /// the label covers 0 to 161 and the field covers 161 to 460, with a width of 299. Next
        /// then moves down one row for the following field.
        /// </summary>
        private InputField LabelledField(Func<string> label, bool secret)
        {
            MenuKit.Localize(window.Text(0f, window.Width * 0.35f, MenuWindow.RowHeight, 14, TextAnchor.MiddleLeft), label);
            InputField field = window.Field(window.Width * 0.35f, window.Width * 0.65f, MenuWindow.RowHeight, secret);
            window.Next(MenuWindow.RowHeight);
            return field;
        }

        /// <summary>
        /// Runs one identity request. On success the secrets and any codes shown before are
        /// cleared from the form and a registration's recovery codes are shown; a login closes the
        /// window. On refusal the form stays as typed.
        /// </summary>
        private async void Run(Func<Task<bool>> request, bool closeOnSuccess)
        {
            // A click while a request is pending, or before Bind, does nothing, so at most one
            // request runs at a time.
            if (identity == null || identity.IsBusy) return;
            bool ok;
            // Run is async void, so a throw here is logged and ends the call there. Nothing
            // reaches the caller, and the form stays as typed.
            try { ok = await request(); }
            catch (Exception exc) { Debug.LogException(exc); return; }
            // A refusal keeps every field. The reason reaches the player through SafeError in
            // Update.
            if (!ok) return;
            // Only the secrets are cleared. The username stays for the next request.
            password.text = string.Empty;
            recoveryCode.text = string.Empty;
            string[] taken = identity.TakeRecoveryCodes();
            // Codes from an earlier success are wiped even when this request brings none.
            MenuKit.SetText(codes, string.Empty);
            // Returned codes keep the window open even after a login, so they can be read before
            // closing.
            if (taken.Length > 0)
                MenuKit.SetText(codes, MenuWindow.T("Keep these recovery codes; they are shown once:\n", "Păstrează aceste coduri de recuperare; apar o singură dată:\n")
                    + string.Join("\n", taken));
            else if (closeOnSuccess) Hide();
        }

        private void Update()
        {
            window.Tick();
            if (!IsOpen || identity == null) return;
            // Busy takes precedence over signed in, which takes precedence over the adapter's
            // Status value.
            MenuKit.SetText(status, identity.IsBusy ? MenuWindow.T("Working…", "Se lucrează…")
                : identity.IsAuthenticated ? MenuWindow.T("Signed in: ", "Conectat: ") + identity.Account.Username
                : identity.Status.ToString());
            MenuKit.SetText(error, identity.SafeError);
            foreach (Button b in actions) b.interactable = !identity.IsBusy;
            // Log out and Delete need a signed-in account as well as an idle adapter.
            foreach (Button b in accountActions) b.interactable = !identity.IsBusy && identity.IsAuthenticated;
        }

        public void Bind(IdentityAdapter identity) { this.identity = identity; }

        public void Show()
        {
            // Codes are cleared at each opening, so codes shown once do not reappear the next
            // time.
            MenuKit.SetText(codes, string.Empty);
            window.Show(true);
        }

        public void Hide() { window.Show(false); }
    }
}
