/*
 * Keeps a client's place in a multiplayer party room in step with an HTTP match service, and packs
 * and unpacks fixed-size binary possession datagrams. PartyCoordinator's public operations check
 * their preconditions locally and then go through Run. Run allows one request at a time, sends it
 * through IMatchHttpClient, and then, under a single lock, hands a successful response to Apply
 * and the Read helpers. Those helpers validate the response strictly before writing the shared
 * room, invite and ticket fields. Nearly every public entry point first calls SynchronizeIdentity,
 * which resets all party state when the client's sign-in changes, and generation counters make
 * late responses from superseded operations be ignored. PossessionIngress writes and reads Enter,
 * Exit and Input frames whose length is fixed for each kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Networking {
    /// <summary>
    /// All mutable fields are read and written under gate. Network sends and the signalling of
    /// cancellation happen outside the lock, after the fields have been updated.
    /// </summary>
    public sealed class PartyCoordinator : IDisposable {
        /// <summary>
        /// Used both as a limit on the response's length in characters and as the byte limit handed
        /// to the JSON parser.
        /// </summary>
        public const int MaxResponseBytes = 65536;
        /// <summary>
        /// Passed as both bounds of the descriptor's deadlineSeconds, so a descriptor carrying any
        /// other deadline is rejected.
        /// </summary>
        public const double PilotDeadlineSeconds = 1800d;

        private readonly IMatchHttpClient http;
        private readonly Func<DateTimeOffset> utcNow;
        private readonly object gate = new object();
        /// <summary>
        /// The client's Generation value as of the last synchronisation; Run compares it after its
        /// await.
        /// </summary>
        private long identityGeneration;
        private long ownOwner;
        /// <summary>
        /// Incremented by each Run, Cancel, Dispose and identity change. Run keeps the value it
        /// took as a nonce, so a response that arrives after any of these no longer matches and is
        /// dropped.
        /// </summary>
        private long operationGeneration;
        private bool authenticated;
        /// <summary>
        /// Volatile because SynchronizeIdentity reads it before taking the lock and the ticket's
        /// validity callback reads it from outside.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Linked source of the single in-flight request, or null when idle. It is cleared only in
        /// Run's finally, so Cancel alone does not make IsBusy false.
        /// </summary>
        private CancellationTokenSource active;
        private PartyRoom room;
        private PartyMatchTicket ticket;
        private string invite;
        private PartyState state;
        private PartyError error;
        /// <summary>
        /// Monotonic time before which Tick will not start an automatic refresh. An identity change
        /// resets it to zero, so the next eligible Tick refreshes at once.
        /// </summary>
        private double nextRefresh;

        public PartyCoordinator(IMatchHttpClient http, Func<DateTimeOffset> utcNow = null) {
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            // If the client is signed out and its generation equals the zero defaults, this
            // returns early and the fields keep their default values.
            SynchronizeIdentity();
        }

        /// <summary>
        /// After Dispose, Disposed is reported whatever value the state field holds.
        /// </summary>
        public PartyState State { get { SynchronizeIdentity(); lock (gate) return disposed ? PartyState.Disposed : state; } }
        public PartyRoom Room { get { SynchronizeIdentity(); lock (gate) return room; } }
        public bool IsBusy { get { SynchronizeIdentity(); lock (gate) return active != null; } }
        public PartyError Error { get { SynchronizeIdentity(); lock (gate) return error; } }
        public long OwnOwner { get { SynchronizeIdentity(); lock (gate) return ownOwner; } }
        /// <summary>
        /// Returns an empty string instead of null when there is no invite.
        /// </summary>
        public string InviteCode { get { SynchronizeIdentity(); lock (gate) return invite ?? string.Empty; } }

        public Task<bool> CreateAsync(string mode, CancellationToken cancel = default) {
            // Only the two literal modes pass, so the hand-built JSON body never contains caller
            // text that needs escaping. Success is expected as status 201.
            if (mode != "pvp" && mode != "coop") return Reject(PartyError.InvalidInput);
            // The Room getter resynchronises identity first, and an existing room blocks both
            // creating and joining.
            if (Room != null) return Reject(PartyError.RoomUnavailable);
            return Run(Operation.Create, "/v1/matches/rooms", "POST",
                       "{\"mode\":\"" + mode + "\"}", 201, cancel, mode);
        }

        public Task<bool> JoinAsync(string inviteCode, CancellationToken cancel = default) {
            // Token allows only 43 letters, digits, '-' or '_', so the code can be spliced into
            // the JSON without escaping.
            if (!Token(inviteCode)) return Reject(PartyError.InvalidInput);
            if (Room != null) return Reject(PartyError.RoomUnavailable);
            return Run(Operation.Join, "/v1/matches/rooms/join", "POST",
                       "{\"inviteCode\":\"" + inviteCode + "\"}", 200, cancel);
        }

        public Task<bool> RefreshAsync(CancellationToken cancel = default) {
            // No local precondition; Run still requires a signed-in, idle coordinator. If there is
            // no room, the server's status decides the outcome.
            return Run(Operation.Refresh, "/v1/matches/room", "GET", null, 200, cancel);
        }

        public Task<bool> SetReadyAsync(bool ready, CancellationToken cancel = default) {
            // Sends default(Faction), which goes on the wire only when the room reports faction
            // support.
            return SetReadyAsync(ready, default(Faction), cancel);
        }

        public Task<bool> SetReadyAsync(bool ready, Faction faction, CancellationToken cancel = default) {
            // Ready changes are accepted only while the room is in the lobby phase.
            if (Room == null || Room.Phase != "lobby") return Reject(PartyError.RoomUnavailable);
            string body = ready ? "{\"ready\":true" : "{\"ready\":false";
            // FactionsSupported is true when any player entry in the last room read carried a
            // faction field.
            if (Room.FactionsSupported)
                body += ",\"faction\":\"" + FactionIds.ToWire(faction) + "\"";
            return Run(Operation.Ready, "/v1/matches/room/ready", "POST", body + "}", 200, cancel);
        }

        public Task<bool> StartAsync(CancellationToken cancel = default) {
            // Takes one snapshot so that the phase, host and ready checks all look at the same
            // room.
            PartyRoom current = Room;
            if (current == null || current.Phase != "lobby") return Reject(PartyError.RoomUnavailable);
            // Only the host, compared with the synchronised owner id, may start the match.
            if (current.HostOwner != OwnOwner) return Reject(PartyError.NotHost);
            if (!current.AllReady) return Reject(PartyError.NotReady);
            return Run(Operation.Start, "/v1/matches/room/start", "POST", "{}", 200, cancel);
        }

        public Task<bool> LeaveAsync(CancellationToken cancel = default) {
            if (Room == null) return Reject(PartyError.RoomUnavailable);
            // Leave expects 204, and Apply then requires an empty body.
            return Run(Operation.Leave, "/v1/matches/room/leave", "POST", "{}", 204, cancel);
        }

        public Task<bool> RequestTicketAsync(CancellationToken cancel = default) {
            // A ticket can be requested only once a start has produced a descriptor and the room
            // is running.
            if (Room?.Descriptor == null || Room.Phase != "running") return Reject(PartyError.RoomUnavailable);
            return Run(Operation.Ticket, "/v1/matches/room/ticket", "POST", "{}", 200, cancel);
        }

        /// <summary>
        /// Hands the ticket to the caller and clears the field, so the coordinator no longer
        /// disposes it. A second call returns null until another ticket request succeeds.
        /// </summary>
        public PartyMatchTicket TakeTicket() {
            SynchronizeIdentity();
            lock (gate) { PartyMatchTicket value = ticket; ticket = null; return value; }
        }

        public void Tick(double monotonicNow, bool refreshWhileOpen) {
            SynchronizeIdentity();
            // Non-finite or negative clock values, or refreshing switched off, make the tick do
            // nothing.
            if (!CoreLimits.Finite(monotonicNow) || monotonicNow < 0d || !refreshWhileOpen) return;
            lock (gate) {
                // An automatic refresh needs a signed-in, idle coordinator that holds a room and
                // whose refresh is due.
                if (disposed || !authenticated || active != null || room == null || monotonicNow < nextRefresh) return;
                // Schedules the next refresh five seconds on: a tick at 12.0 sets 17.0, so ticks
                // at 13.0 to 16.9 are skipped.
                nextRefresh = monotonicNow + 5d;
            }
            // The returned task is not awaited; its outcome shows through State and Error.
            RefreshAsync();
        }

        public void Cancel(bool clearRoom = false) {
            CancellationTokenSource cancellation;
            lock (gate) {
                if (disposed) return;
                // Bumping the generation makes any in-flight response be discarded when it
                // returns. The state becomes Canceled even if nothing was running.
                ++operationGeneration;
                cancellation = active;
                error = PartyError.Canceled;
                state = PartyState.Canceled;
                ticket?.Dispose(); ticket = null;
                // Without clearRoom the room and invite are kept, so the caller can still refresh,
                // start or leave.
                if (clearRoom) { room = null; invite = null; }
            }
            // The request's source is cancelled outside the lock, after the state has been
            // recorded.
            Signal(cancellation);
        }

        public void Dispose() {
            CancellationTokenSource cancellation;
            lock (gate) {
                if (disposed) return;
                disposed = true;
                ++operationGeneration;
                cancellation = active;
                ticket?.Dispose(); ticket = null;
                // Clears identity as well, so later Run calls return false at the disposed check.
                // SynchronizeIdentity also becomes a no-op.
                room = null; invite = null; ownOwner = 0; authenticated = false;
            }
            Signal(cancellation);
        }

        /// <summary>
        /// Records the local rejection as an Error state and returns a completed false task without
        /// touching the network.
        /// </summary>
        private Task<bool> Reject(PartyError reason) {
            SynchronizeIdentity();
            lock (gate) { if (!disposed) { error = reason; state = PartyState.Error; } }
            return Task.FromResult(false);
        }

        private async Task<bool> Run(Operation operation, string path, string method, string json,
                                     int expected, CancellationToken cancel, string expectedMode = null) {
            SynchronizeIdentity();
            CancellationTokenSource linked;
            long identity; long owner; long nonce; PartyRoom before;
            lock (gate) {
                if (disposed) return false;
                // Not signed in: the operation fails as SignedOut without sending anything.
                if (!authenticated) { error = PartyError.SignInRequired; state = PartyState.SignedOut; return false; }
                // Busy sets only the error and leaves the running operation's Working state in
                // place.
                if (active != null) { error = PartyError.Busy; return false; }
                // Captures identity, owner, nonce and the prior room. After the await, the first
                // three decide whether the response is still relevant, and the room is the base
                // that Apply validates against.
                identity = identityGeneration; owner = ownOwner;
                nonce = ++operationGeneration; before = room;
                linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Joins the caller's token with a ten-second timeout. Either one ends up in the
                // Canceled outcome below.
                linked.CancelAfter(TimeSpan.FromSeconds(10d));
                active = linked;
                state = PartyState.Working; error = PartyError.None;
                // The old ticket is dropped before sending, so a failed ticket request leaves no
                // ticket behind.
                if (operation == Operation.Ticket) { ticket?.Dispose(); ticket = null; }
            }
            try {
                MatchHttpResponse response = await http.SendAsync(path, method, json, linked.Token);
                // Catches a sign-in change that happened during the request. Such a change bumps
                // operationGeneration, so the nonce check below fails.
                SynchronizeIdentity();
                lock (gate) {
                    // A stale response returns false without touching state, which now belongs to
                    // the newer operation or identity.
                    if (disposed || nonce != operationGeneration || identity != identityGeneration ||
                        owner != ownOwner || !authenticated) return false;
                    // A timeout or caller cancellation wins even if a response had already
                    // arrived.
                    if (linked.IsCancellationRequested) { error = PartyError.Canceled; state = PartyState.Canceled; return false; }
                    if (response == null || response.Failure != MatchHttpFailure.None) {
                        // Only a failure that the client itself reports as canceled becomes
                        // Canceled; every other transport failure becomes Unavailable.
                        error = response?.Failure == MatchHttpFailure.Canceled
                            ? PartyError.Canceled : PartyError.Unavailable;
                        state = PartyState.Error;
                        return false;
                    }
                    // A wrong status fails even if it is a success code. For example, a Create
                    // answered with 200 instead of 201 maps through ErrorFor to Unavailable.
                    if (response.StatusCode != expected) {
                        error = ErrorFor(response.StatusCode);
                        state = PartyState.Error;
                        // 401, 404 and 410 drop the local room and ticket. A 409 maps to
                        // RoomUnavailable too, but the room is kept.
                        if (response.StatusCode == 401 || response.StatusCode == 404 ||
                            response.StatusCode == 410) { room = null; invite = null; ticket?.Dispose(); ticket = null; }
                        return false;
                    }
                    // Apply throws FormatException on any invalid content, and in each branch it
                    // does so before assigning, so a rejected response leaves room, invite and
                    // ticket as they were.
                    Apply(operation, response.Json, before, owner, identity, expectedMode);
                    error = PartyError.None;
                    // The state follows from the result. A descriptor means Launched, a room
                    // without one means InRoom, and no room means Idle.
                    state = room?.Descriptor != null ? PartyState.Launched :
                            room != null ? PartyState.InRoom : PartyState.Idle;
                    return true;
                }
            } catch (OperationCanceledException) {
                lock (gate) {
                    if (!disposed && nonce == operationGeneration) { error = PartyError.Canceled; state = PartyState.Canceled; }
                }
                return false;
            } catch (FormatException) {
                lock (gate) {
                    if (!disposed && nonce == operationGeneration) { error = PartyError.ProtocolRejected; state = PartyState.Error; }
                }
                return false;
            } catch (Exception) {
                lock (gate) {
                    if (!disposed && nonce == operationGeneration) { error = PartyError.Unavailable; state = PartyState.Error; }
                }
                return false;
            } finally {
                // Clears active only while it still holds this request's source, then disposes the
                // source. Signal tolerates a source disposed here.
                lock (gate) { if (ReferenceEquals(active, linked)) active = null; }
                linked.Dispose();
            }
        }

        /// <summary>
        /// Always called from Run while gate is held; it writes fields directly.
        /// </summary>
        private void Apply(Operation operation, string json, PartyRoom before,
                           long owner, long identity, string expectedMode) {
            if (operation == Operation.Leave) {
                // A Leave response must have an empty body. Anything else is rejected before the
                // room is cleared.
                if (!string.IsNullOrEmpty(json)) throw new FormatException();
                room = null; invite = null; ticket?.Dispose(); ticket = null;
                return;
            }
            BoundedJson.Value value = Parse(json);
            if (operation == Operation.Create) {
                value.Closed("room", "inviteCode");
                PartyRoom created = ReadRoom(value.At("room"), owner);
                string inviteCode = value.At("inviteCode").Text(43);
                // The created room must echo the requested mode, be hosted by the caller as its
                // only player, be in the lobby phase and come with a well-formed invite.
                if (created.Mode != expectedMode || !Token(inviteCode) || created.HostOwner != owner ||
                    created.Players.Count != 1 || created.Phase != "lobby") throw new FormatException();
                room = created; invite = inviteCode;
                return;
            }
            if (operation == Operation.Start) {
                // A Start response carries only a descriptor. It is merged into the room held
                // before sending: the phase becomes running, the player list is copied and the
                // invite is cleared.
                if (before == null) throw new FormatException();
                PartyMatchDescriptor descriptor = ReadDescriptor(value, owner, before.Players, before.Mode);
                room = new PartyRoom(before.RoomId, before.Mode, before.HostOwner, "running",
                                     new List<PartyPlayer>(before.Players), descriptor, false);
                invite = null;
                return;
            }
            if (operation == Operation.Ticket) {
                value.Closed("ticket", "expiresAt", "descriptor");
                string ticketValue = value.At("ticket").Text(43);
                // The ticket's descriptor is read against the pre-request room and must match the
                // descriptor already held.
                PartyMatchDescriptor descriptor = ReadDescriptor(value.At("descriptor"), owner, before.Players, before.Mode);
                DateTimeOffset expires;
                if (!SameDescriptor(before.Descriptor, descriptor) || !Token(ticketValue) ||
                    !DateTimeOffset.TryParse(value.At("expiresAt").Text(64), CultureInfo.InvariantCulture,
                                             DateTimeStyles.None, out expires) ||
                    expires <= utcNow() || expires > utcNow().AddSeconds(35d)) throw new FormatException();
                // The validity callback ties the ticket to the identity and owner captured when
                // the request began. Dispose or any sign-in change makes it return false.
                ticket = new PartyMatchTicket(ticketValue, descriptor, expires, utcNow,
                                              () => !disposed && http.IsAuthenticated &&
                                                    http.Generation == identity && http.OwnOwner == owner);
                return;
            }
            // Join, Refresh and Ready responses are full rooms. Once a room is known, its id and
            // mode must stay the same, and a descriptor that was already held must not change.
            PartyRoom next = ReadRoom(value, owner);
            if (before != null && (next.RoomId != before.RoomId || next.Mode != before.Mode ||
                                   (before.Descriptor != null && !SameDescriptor(before.Descriptor, next.Descriptor))))
                throw new FormatException();
            room = next;
            // An invite is no longer offered once the match has launched.
            if (room.Descriptor != null) invite = null;
        }

        /// <summary>
        /// Reads the client's sign-in outside the lock and compares it as a triple with the stored
        /// copy. Any difference resets all party state.
        /// </summary>
        private void SynchronizeIdentity() {
            if (disposed) return;
            long generation = http.Generation;
            bool authenticatedNow = http.IsAuthenticated;
            long owner = authenticatedNow ? http.OwnOwner : 0;
            CancellationTokenSource cancellation = null;
            lock (gate) {
                if (disposed || (identityGeneration == generation && authenticated == authenticatedNow && ownOwner == owner)) return;
                identityGeneration = generation;
                // A signed-in client whose owner id is not positive is treated as signed out.
                authenticated = authenticatedNow && CoreLimits.PositiveId(owner);
                ownOwner = authenticated ? owner : 0;
                // Bumping the generation discards the in-flight response, and its source is
                // signalled after the lock is released.
                ++operationGeneration; cancellation = active; room = null; invite = null;
                ticket?.Dispose(); ticket = null; error = PartyError.None;
                state = authenticated ? PartyState.Idle : PartyState.SignedOut;
                nextRefresh = 0d;
            }
            Signal(cancellation);
        }

        private static void Signal(CancellationTokenSource cancellation) {
            // The source may already have been disposed by Run's finally, so that exception is
            // ignored.
            try { cancellation?.Cancel(); } catch (ObjectDisposedException) {}
        }

        private static PartyError ErrorFor(int status) {
            // 409 and 410 join 404 as RoomUnavailable. Any status not listed, including server
            // errors, becomes Unavailable.
            return status == 401 ? PartyError.SignInRequired :
                   status == 403 ? PartyError.NotHost :
                   status == 404 || status == 409 || status == 410 ? PartyError.RoomUnavailable :
                   status == 400 ? PartyError.InvalidInput : PartyError.Unavailable;
        }

        private static BoundedJson.Value Parse(string json) {
            // This checks length in characters. Characters outside ASCII can encode to more bytes,
            // so the same limit is passed to the parser for the encoded bytes.
            if (json == null || json.Length == 0 || json.Length > MaxResponseBytes) throw new FormatException();
            try { return BoundedJson.Parse(BoundedJson.Utf8.GetBytes(json), MaxResponseBytes); }
            catch (System.Text.EncoderFallbackException) { throw new FormatException(); }
        }

        private static PartyRoom ReadRoom(BoundedJson.Value value, long owner) {
            value.Closed("roomId", "mode", "hostOwner", "phase", "players", "descriptor");
            string roomId = value.At("roomId").Text(32), mode = value.At("mode").Text(4), phase = value.At("phase").Text(16);
            // The host id must lie between 1 and CoreLimits.MaxExactInteger.
            long host = value.At("hostOwner").Integer(1, CoreLimits.MaxExactInteger);
            // Room ids must be exactly 32 lowercase hex characters, and the mode and phase must be
            // among the listed literals.
            if (!Hex(roomId, 32) || (mode != "pvp" && mode != "coop") ||
                (phase != "lobby" && phase != "running" && phase != "ended")) throw new FormatException();
            var players = new List<PartyPlayer>(); var owners = new HashSet<long>();
            int own = 0; bool factions = false;
            // Four is passed as the limit on the player array.
            foreach (BoundedJson.Value entry in value.At("players").Array(4)) {
                entry.ClosedOptional(OptionalFaction, "owner", "name", "ready");
                // One player entry with a faction is enough to mark the whole room as supporting
                // factions.
                if (entry.Has("faction")) factions = true;
                long playerOwner = entry.At("owner").Integer(1, CoreLimits.MaxExactInteger);
                string name = entry.At("name").Text(24);
                // Duplicate owners are rejected, and names must be 3 to 24 letters, digits or
                // underscores.
                if (!owners.Add(playerOwner) || !Username(name)) throw new FormatException();
                if (playerOwner == owner) ++own;
                players.Add(new PartyPlayer(playerOwner, name, entry.At("ready").Boolean(),
                                            ReadFaction(entry)));
            }
            // Because duplicates were already rejected, own is 0 or 1, so this requires the caller
            // to be present. The host must also be a listed player.
            if (players.Count == 0 || own != 1 || !owners.Contains(host)) throw new FormatException();
            PartyMatchDescriptor descriptor = value.At("descriptor").IsNull ? null :
                ReadDescriptor(value.At("descriptor"), owner, players, mode);
            // The lobby phase must have no descriptor, and running or ended must have one.
            if ((phase == "lobby") != (descriptor == null)) throw new FormatException();
            return new PartyRoom(roomId, mode, host, phase, players, descriptor, factions);
        }

        private static Faction ReadFaction(BoundedJson.Value value) {
            // A missing faction yields the default value.
            if (!value.Has("faction")) return default;
            Faction faction;
            if (!FactionIds.TryParse(value.At("faction").Text(16), out faction))
                throw new FormatException();
            return faction;
        }

        private static PartyMatchDescriptor ReadDescriptor(BoundedJson.Value value, long owner,
                                                           IList<PartyPlayer> players, string expectedMode) {
            value.Closed("processId", "stamp", "mode", "biome", "contentIdentity", "rulesVersion",
                         "blueprintHash", "applicationProtocol", "commandFramingVersion",
                         "snapshotFramingVersion", "deadlineSeconds", "roster");
            // processId and blueprintHash are later required to be lowercase hex of exactly 32 and
            // 64 characters.
            string processId = value.At("processId").Text(32), blueprint = value.At("blueprintHash").Text(64);
            string mode = value.At("mode").Text(4), biome = value.At("biome").Text(32);
            string content = value.At("contentIdentity").Text(128), rules = value.At("rulesVersion").Text(128);
            BoundedJson.Value stamp = value.At("stamp"); stamp.Closed("matchUid", "epoch", "generation");
            MatchStamp identity;
            // The stamp must build a MatchStamp. Biome, content revision and rules version must
            // match this build's BiomeDefinitions, and the mode must match the room's.
            if (!MatchStamp.TryCreate(stamp.At("matchUid").Text(32), stamp.At("epoch").Integer(1, CoreLimits.MaxExactInteger),
                                      stamp.At("generation").Integer(1, CoreLimits.MaxExactInteger), out identity) ||
                !Hex(processId, 32) || !Hex(blueprint, 64) || mode != expectedMode || (mode != "pvp" && mode != "coop") ||
                biome != "temperate" || content != BiomeDefinitions.ContentRevision.ToString(CultureInfo.InvariantCulture) || rules != BiomeDefinitions.RulesVersion || rules != BiomeDefinitions.RulesVersion)
                throw new FormatException();
            // These three reads only enforce exact protocol and framing versions; their values are
            // discarded.
            value.At("applicationProtocol").Integer(1, 1);
            value.At("commandFramingVersion").Integer(CommandIngress.FramingVersion, CommandIngress.FramingVersion);
            value.At("snapshotFramingVersion").Integer(TransportProbe.ProtocolVersion, TransportProbe.ProtocolVersion);
            double deadline = value.At("deadlineSeconds").Number(PilotDeadlineSeconds, PilotDeadlineSeconds);
            var roster = new List<PartyRosterSlot>(); var owners = new HashSet<long>();
            int index = 0, selfCount = 0, aiCount = 0;
            foreach (BoundedJson.Value entry in value.At("roster").Array(5)) {
                entry.ClosedOptional(OptionalFaction, "owner", "team", "role", "name");
                // Negative owners are allowed here because the AI slot uses -1.
                long slotOwner = entry.At("owner").Integer(-CoreLimits.MaxExactInteger, CoreLimits.MaxExactInteger);
                int team = (int)entry.At("team").Integer(1, 2);
                string role = entry.At("role").Text(8);
                string name = entry.At("name").Text(24);
                // Owners must be unique across all slots, humans and AI alike.
                if (!owners.Add(slotOwner)) throw new FormatException();
                if (role == "human") {
                    // Human slots must list the room's players in the same order. In pvp, teams
                    // alternate by position: index 0 is team 1, index 1 is team 2, index 2 is team
                    // 1. In coop, all humans are on team 1.
                    if (index >= players.Count || slotOwner != players[index].Owner ||
                        name != players[index].Name || slotOwner <= 0 ||
                        team != (mode == "coop" ? 1 : (index % 2) + 1)) throw new FormatException();
                    // index counts the human slots seen so far and so points at the next expected
                    // player.
                    ++index;
                    // Counts the caller's slot, which must appear exactly once.
                    if (slotOwner == owner) ++selfCount;
                } else if (role == "ai") {
                    // Coop has exactly one AI slot, owned by -1 and on team 2. Pvp has none.
                    if (mode != "coop" || slotOwner != -1 || team != 2 ||
                        name != "Computer" || aiCount++ != 0) throw new FormatException();
                } else throw new FormatException();
                roster.Add(new PartyRosterSlot(slotOwner, team, role, name, ReadFaction(entry)));
            }
            // Every room player must appear as a human, with at least two humans and the right AI
            // count for the mode. Coop with two players needs human, human, ai; pvp with one
            // player fails because index is below 2.
            if (index < 2 || index > players.Count || index != players.Count || selfCount != 1 ||
                aiCount != (mode == "coop" ? 1 : 0)) throw new FormatException();
            return new PartyMatchDescriptor(processId, identity, mode, biome, content, rules, blueprint, deadline, roster);
        }

        /// <summary>
        /// Compares field by field, with the roster compared in order. Factions are not part of the
        /// comparison.
        /// </summary>
        private static bool SameDescriptor(PartyMatchDescriptor a, PartyMatchDescriptor b) {
            if (a == null || b == null || a.ProcessId != b.ProcessId || !a.Stamp.Equals(b.Stamp) ||
                a.Mode != b.Mode || a.Biome != b.Biome || a.ContentIdentity != b.ContentIdentity ||
                a.RulesVersion != b.RulesVersion || a.BlueprintHash != b.BlueprintHash ||
                a.DeadlineSeconds != b.DeadlineSeconds || a.Roster.Count != b.Roster.Count) return false;
            for (int index = 0; index < a.Roster.Count; ++index)
                if (a.Roster[index].Owner != b.Roster[index].Owner ||
                    a.Roster[index].Team != b.Roster[index].Team || a.Roster[index].Role != b.Roster[index].Role ||
                    a.Roster[index].Name != b.Roster[index].Name) return false;
            return true;
        }

        private static readonly string[] OptionalFaction = { "faction" };

        /// <summary>
        /// Exactly 43 characters, each a letter, digit, '-' or '_'.
        /// </summary>
        private static bool Token(string value) {
            if (value == null || value.Length != 43) return false;
            foreach (char c in value) if (!Ascii(c) && c != '-' && c != '_') return false;
            return true;
        }
        /// <summary>
        /// Between 3 and 24 letters, digits or underscores.
        /// </summary>
        private static bool Username(string value) {
            if (value == null || value.Length < 3 || value.Length > 24) return false;
            foreach (char c in value) if (!Ascii(c) && c != '_') return false;
            return true;
        }
        private static bool Ascii(char c) { return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'; }
        /// <summary>
        /// Only lowercase hex digits pass, so uppercase ids are rejected.
        /// </summary>
        private static bool Hex(string value, int length) {
            if (value == null || value.Length != length) return false;
            foreach (char c in value) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }

        private enum Operation { Create, Join, Refresh, Ready, Start, Leave, Ticket }
    }

    /// <summary>
    /// Immutable value built only through the three factories, which zero the fields that the given
    /// kind does not use.
    /// </summary>
    public sealed class PossessionMessage {
        public PossessionMessageKind Kind { get; }
        public string MatchUid { get; }
        public long Epoch { get; }
        public long UnitId { get; }
        public long Seq { get; }
        public float MoveX { get; }
        public float MoveZ { get; }
        public float YawRadians { get; }
        public float PitchRadians { get; }
        public bool Fire { get; }
        public bool SemiAuto { get; }

        private PossessionMessage(PossessionMessageKind kind, string matchUid, long epoch,
                                  long unitId, long seq, float moveX, float moveZ,
                                  float yaw, float pitch, bool fire, bool semiAuto) {
            Kind = kind; MatchUid = matchUid; Epoch = epoch; UnitId = unitId; Seq = seq;
            MoveX = moveX; MoveZ = moveZ; YawRadians = yaw; PitchRadians = pitch;
            Fire = fire; SemiAuto = semiAuto;
        }

        /// <summary>
        /// UnitId is the only kind-specific field an Enter carries.
        /// </summary>
        public static PossessionMessage Enter(string matchUid, long epoch, long unitId) {
            return new PossessionMessage(PossessionMessageKind.Enter, matchUid, epoch, unitId, 0, 0, 0, 0, 0, false, false);
        }
        public static PossessionMessage Exit(string matchUid, long epoch) {
            return new PossessionMessage(PossessionMessageKind.Exit, matchUid, epoch, 0, 0, 0, 0, 0, 0, false, false);
        }
        /// <summary>
        /// Input leaves UnitId at zero and carries the sequence number, the axes and the button
        /// flags.
        /// </summary>
        public static PossessionMessage Input(string matchUid, long epoch, long seq,
                                              float moveX, float moveZ, float yaw,
                                              float pitch, bool fire, bool semiAuto) {
            return new PossessionMessage(PossessionMessageKind.Input, matchUid, epoch, 0, seq,
                                         moveX, moveZ, yaw, pitch, fire, semiAuto);
        }
    }

    public static class PossessionIngress {
        public const uint Magic = 0x4D504343; // CCPM
        public const byte Version = 1;
        public const int HeaderBytes = 46; // magic + version + kind + uid + epoch
        /// <summary>
        /// Header plus the unit id: 54 bytes.
        /// </summary>
        public const int EnterBytes = HeaderBytes + sizeof(long);
        public const int ExitBytes = HeaderBytes;
        /// <summary>
        /// Header plus sequence, four floats and one button byte: 71 bytes, the largest kind.
        /// </summary>
        public const int InputBytes = HeaderBytes + sizeof(long) + sizeof(float) * 4 + 1;
        public const int MaxMessageBytes = InputBytes;
        /// <summary>
        /// No byte-order mark, and invalid bytes or characters throw instead of being replaced.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 =
            new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Only the first four bytes are checked; TryDecode does the full validation.
        /// </summary>
        public static bool IsFrame(byte[] data) {
            return data != null && data.Length >= sizeof(uint) &&
                   BitConverter.ToUInt32(data, 0) == Magic;
        }

        /// <summary>
        /// Encodes one CCPM datagram. Returns false for nulls, unknown enum
        /// values, or invalid/non-finite fields.
        /// </summary>
        public static bool TryEncode(PossessionMessage message, out byte[] bytes) {
            bytes = null;
            try {
                // Match uid and epoch are checked before anything is written.
                if (message == null ||
                    !Core.CoreLimits.MatchUid(message.MatchUid) ||
                    !Core.CoreLimits.PositiveId(message.Epoch)) return false;
                using (var output = new System.IO.MemoryStream(MaxMessageBytes))
                using (var writer = new System.IO.BinaryWriter(output, Utf8, true)) {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write((byte)message.Kind);
                    // Written as raw bytes with no length prefix; the decoder reads a fixed 32
                    // bytes back.
                    writer.Write(Utf8.GetBytes(message.MatchUid));
                    writer.Write(message.Epoch);
                    switch (message.Kind) {
                        case PossessionMessageKind.Enter:
                            if (!Core.CoreLimits.PositiveId(message.UnitId)) return false;
                            writer.Write(message.UnitId);
                            break;
                        case PossessionMessageKind.Input:
                            if (!Core.CoreLimits.PositiveId(message.Seq) ||
                                !Finite(message.MoveX) || !Finite(message.MoveZ) ||
                                !Finite(message.YawRadians) || !Finite(message.PitchRadians))
                                return false;
                            writer.Write(message.Seq);
                            writer.Write(message.MoveX);
                            writer.Write(message.MoveZ);
                            writer.Write(message.YawRadians);
                            writer.Write(message.PitchRadians);
                            // Bit 0 is fire and bit 1 is semi-auto, so both set give 3.
                            writer.Write((byte)((message.Fire ? 1 : 0) |
                                                (message.SemiAuto ? 2 : 0)));
                            break;
                        case PossessionMessageKind.Exit:
                            break;
                        default:
                            return false;
                    }
                    bytes = output.ToArray(); return true;
                }
            } catch (Exception) { bytes = null; return false; }
        }

        public static bool TryDecode(byte[] data, out PossessionMessage message) {
            message = null;
            // Rejects by length before reading: the Exit size is the minimum and the Input size
            // the maximum.
            if (data == null || data.Length < ExitBytes || data.Length > MaxMessageBytes)
                return false;
            try {
                using (var input = new System.IO.MemoryStream(data, false))
                using (var reader = new System.IO.BinaryReader(input, Utf8, true)) {
                    if (reader.ReadUInt32() != Magic || reader.ReadByte() != Version) return false;
                    // An unknown kind is mapped to -1 below and fails the exact-length check.
                    var kind = (PossessionMessageKind)reader.ReadByte();
                    int expected;
                    switch (kind) {
                        case PossessionMessageKind.Enter: expected = EnterBytes; break;
                        case PossessionMessageKind.Input: expected = InputBytes; break;
                        case PossessionMessageKind.Exit: expected = ExitBytes; break;
                        default: expected = -1; break;
                    }
                    // Each kind must arrive with exactly its own length; for example, a 54-byte
                    // frame tagged Input fails.
                    if (expected != data.Length) return false;
                    // The strict encoding throws on invalid bytes, and the catch below turns that
                    // into false.
                    string uid = Utf8.GetString(reader.ReadBytes(32));
                    long epoch = reader.ReadInt64();
                    if (!Core.CoreLimits.MatchUid(uid) || !Core.CoreLimits.PositiveId(epoch))
                        return false;
                    switch (kind) {
                        case PossessionMessageKind.Enter: {
                            long unit = reader.ReadInt64();
                            if (!Core.CoreLimits.PositiveId(unit)) return false;
                            message = PossessionMessage.Enter(uid, epoch, unit); return true;
                        }
                        case PossessionMessageKind.Exit:
                            message = PossessionMessage.Exit(uid, epoch); return true;
                        // Only Input reaches this branch, since unknown kinds were rejected by the
                        // length check.
                        default: {
                            long seq = reader.ReadInt64();
                            float mx = reader.ReadSingle(), mz = reader.ReadSingle();
                            float yaw = reader.ReadSingle(), pitch = reader.ReadSingle();
                            byte buttons = reader.ReadByte();
                            if (!Core.CoreLimits.PositiveId(seq) || !Finite(mx) || !Finite(mz) ||
                                !Finite(yaw) || !Finite(pitch) || (buttons & ~(byte)3) != 0)
                                return false;
                            message = PossessionMessage.Input(uid, epoch, seq, mx, mz, yaw, pitch,
                                                              (buttons & 1) != 0,
                                                              (buttons & 2) != 0);
                            return true;
                        }
                    }
                }
            } catch (Exception) { message = null; return false; }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
    /// <summary>
    /// Immutable record of a sequence number with status and reason text; its constructor is
    /// internal, so only this assembly creates receipts.
    /// </summary>
    public sealed class SnapshotCommandReceipt {
        public long Sequence { get; }
        public string Status { get; }
        public string Reason { get; }

        internal SnapshotCommandReceipt(long sequence, string status, string reason) {
            Sequence = sequence; Status = status; Reason = reason;
        }
    }
}
