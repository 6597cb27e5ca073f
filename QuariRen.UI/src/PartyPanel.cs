/*
 * Builds a party-room window once in Awake and redraws its texts every frame from the bound
 * PartyCoordinator's Room, Error, IsBusy and InviteCode. Most buttons go through Run, which sends
 * one async coordinator request and logs any exception. The coordinator's own state then drives
 * what Update shows, so results are not read back here. The exception is the host start, which
 * raises OnMatchLaunched when it succeeds. Bind must supply the coordinator first: until then room
 * buttons do nothing and Update only ticks the window. The chosen faction is local state that is
 * sent only with the ready request.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The online party room over Networking's PartyCoordinator: create a pvp or co-op room,
    /// join one by invite code, ready up with a faction, start (host) and leave; plus the
    /// account, online profile and leaderboard buttons.
    /// </summary>
    public sealed class PartyPanel : MonoBehaviour
    {
        private PartyCoordinator party;
        /// <summary>
        /// Index into LobbyPanel.Factions, cycled by the faction button and wrapped with modulo;
        /// with a length of 3 it goes 0, 1, 2, 0.
        /// </summary>
        private int faction;
        private MenuWindow window;
        private Text status, room, invite, players;
        private InputField inviteCode;
        private Button factionButton, readyButton, startButton;

        /// <summary>Raised with the room's descriptor once the host's start succeeds.</summary>
        public Action<PartyMatchDescriptor> OnMatchLaunched { get; set; }
        public Action OnAccountRequested { get; set; }
        public Action OnProfileRequested { get; set; }
        public Action OnLeaderboardRequested { get; set; }

        public bool IsOpen { get { return window != null && window.Visible; } }

        private void Awake()
        {
            window = new MenuWindow(gameObject, 30, new Vector2(0.5f, 0.5f), 520f);
            MenuKit.Localize(window.Line(32f, 22), () => MenuWindow.T("ONLINE PARTY", "GRUP ONLINE"));
            status = window.Line(20f, 14);
            status.color = MenuKit.AccentColor;
            room = window.Line(20f, 14);
            invite = window.Line(36f, 12);
            players = window.Line(84f, 14);
            window.Buttons((() => LocaleAdapter.Get("hub_pvp_global"), () => Run(() => party.CreateAsync("pvp"))),
                (() => LocaleAdapter.Get("hub_coop"), () => Run(() => party.CreateAsync("coop"))));
            // The invite field spans 70% of the row and Join starts at 72% with 28% width, leaving
            // a small gap. Join trims the typed code before sending it.
            inviteCode = window.Field(0f, window.Width * 0.7f, MenuWindow.RowHeight, false);
            MenuKit.Localize(MenuKit.Caption(window.Button(window.Width * 0.72f, window.Width * 0.28f, MenuWindow.RowHeight, string.Empty,
                () => Run(() => party.JoinAsync(inviteCode.text.Trim())))), () => MenuWindow.T("Join", "Intră"));
            // The field and the Join button take explicit x offsets on one shared row, so the row
            // height is advanced here before the next button row.
            window.Next(MenuWindow.RowHeight);
            // The faction, ready and start captions start empty because Update rewrites them every
            // frame from the room state.
            Button[] row = window.Buttons((() => string.Empty, () => faction = (faction + 1) % LobbyPanel.Factions.Length),
                (() => string.Empty, Ready), (() => string.Empty, StartMatch));
            factionButton = row[0];
            readyButton = row[1];
            startButton = row[2];
            window.Buttons((() => LocaleAdapter.Get("hub_leave_party"), () => Run(() => party.LeaveAsync())));
            window.Buttons((() => MenuWindow.T("Account", "Cont"), () => OnAccountRequested?.Invoke()),
                (() => LocaleAdapter.Get("hub_profile"), () => OnProfileRequested?.Invoke()),
                (() => LocaleAdapter.Get("hub_top"), () => OnLeaderboardRequested?.Invoke()),
                (() => LocaleAdapter.Get("hub_close"), Hide));
            // The window starts hidden; Show opens it, and IsOpen gates the per-frame redraw.
            window.Show(false);
        }

        /// <summary>Runs one room request; a refusal shows through the coordinator's Error.</summary>
        private async void Run(Func<Task<bool>> request)
        {
            // Without a bound coordinator the click is ignored. The request's bool result is
            // dropped; a refusal appears through Error in Update. Exceptions are caught here
            // because an async void method has no caller to observe them.
            if (party == null) return;
            try { await request(); }
            catch (Exception exc) { Debug.LogException(exc); }
        }

        private PartyPlayer Self()
        {
            PartyRoom current = party?.Room;
            if (current == null) return null;
            // Matches each player's Owner against the coordinator's OwnOwner. Returns null when
            // there is no room or the local player is not listed.
            foreach (PartyPlayer player in current.Players) if (player.Owner == party.OwnOwner) return player;
            return null;
        }

        private void Ready()
        {
            PartyPlayer self = Self();
            // Toggles the ready state. A missing local player entry counts as not ready, so that
            // press asks for ready. The faction sent is the one the faction button currently
            // shows.
            bool ready = self == null || !self.Ready;
            Run(() => party.SetReadyAsync(ready, LobbyPanel.Factions[faction]));
        }

        private async void StartMatch()
        {
            if (party == null) return;
            bool started;
            // Awaited directly rather than through Run, because the result decides whether the
            // match launches. An exception counts as not started.
            try { started = await party.StartAsync(); }
            catch (Exception exc) { Debug.LogException(exc); return; }
            // Room is read again after the await and may be gone by then, in which case the
            // handler receives null.
            if (started) OnMatchLaunched?.Invoke(party.Room?.Descriptor);
        }

        private static string ErrorText(PartyError error)
        {
            switch (error)
            {
                case PartyError.None: return string.Empty;
                case PartyError.SignInRequired: return MenuWindow.T("Sign in to play online.", "Autentifică-te pentru jocul online.");
                case PartyError.Busy: return LocaleAdapter.Get("party_busy");
                case PartyError.InvalidInput: return MenuWindow.T("That invite code or setting is not valid.", "Codul de invitație sau setarea nu este validă.");
                case PartyError.RoomUnavailable: return LocaleAdapter.Get("party_stale");
                case PartyError.NotHost: return LocaleAdapter.Get("party_notLeader");
                case PartyError.NotReady: return LocaleAdapter.Get("party_notReady");
                case PartyError.Canceled: return LocaleAdapter.Get("tpr_cancelled");
                // Any error value not listed above falls back to the generic unavailable text.
                default: return LocaleAdapter.Get("party_unavailable");
            }
        }

        private void Update()
        {
            // The window ticks even when closed or unbound; only the text refresh below is
            // skipped.
            window.Tick();
            if (!IsOpen || party == null) return;
            PartyRoom current = party.Room;
            PartyError error = party.Error;
            // Busy wins over an error, and an error wins over the room phase. Phase "lobby" shows
            // the waiting text; any other phase shows the launching text.
            MenuKit.SetText(status, party.IsBusy ? LocaleAdapter.Get("hub_connection_started")
                : error != PartyError.None ? ErrorText(error)
                : LocaleAdapter.Get(current == null ? "hub_party_idle" : current.Phase == "lobby" ? "hub_status_party" : "hub_party_launching"));
            MenuKit.SetText(room, current == null ? string.Empty
                : LocaleAdapter.Get(current.Mode == "coop" ? "hub_coop" : "hub_pvp_global") + " · " + current.Phase);
            string code = party.InviteCode;
            MenuKit.SetText(invite, code.Length > 0 ? LocaleAdapter.Get("hub_invite") + ": " + code : string.Empty);
            var list = new StringBuilder();
            if (current != null)
                foreach (PartyPlayer player in current.Players)
                    list.Append(player.Owner == current.HostOwner ? "★ " : "  ").Append(player.Name).Append(" — ")
                        .Append(LocaleAdapter.Get(player.Ready ? "hub_ready" : "hub_not_ready"))
                        .Append(current.FactionsSupported ? " · " + FactionCatalog.FactionName(player.Faction) : string.Empty).Append('\n');
            MenuKit.SetText(players, list.ToString());
            PartyPlayer self = Self();
            MenuKit.SetText(MenuKit.Caption(factionButton), FactionCatalog.FactionName(LobbyPanel.Factions[faction], LocaleAdapter.CurrentLocale == UiLocale.Ro));
            // The caption names what the next press does, so a player who is already ready sees
            // the not-ready text.
            MenuKit.SetText(MenuKit.Caption(readyButton), LocaleAdapter.Get(self != null && self.Ready ? "hub_not_ready" : "hub_ready"));
            MenuKit.SetText(MenuKit.Caption(startButton), LocaleAdapter.Get(current != null && current.Mode == "coop" ? "hub_start_coop" : "hub_start_pvp_global"));
            // Only the host can start; the faction and ready buttons stay usable for everyone.
            startButton.interactable = current != null && current.HostOwner == party.OwnOwner;
        }

        public void Bind(PartyCoordinator party) { this.party = party; }

        public void Show() { window.Show(true); }

        public void Hide() { window.Show(false); }
    }
}
