/*
 * Follows the online path without a network. Client-encoded commands are decoded as a server
 * would, view snapshots are split into frames and rebuilt, including chunk loss and recovery, and
 * a recovery channel gates input on bootstrap, private and snapshot data. A party room is also
 * driven through its lifecycle against an in-memory imitation of the party service. Helpers at the
 * top build a running two-human MatchAuthority, fog-based views and the server's JSON messages.
 * Each test feeds them in the order the protocol needs: bootstrap before private, snapshot commit
 * and acknowledgement before input opens, readiness before start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Networking;
using Xunit;

namespace QuariRen.Tests
{
    public class NetworkingTests
    {
        /// <summary>
        /// Knows every definition and sees every target, so neither can cause the router to refuse
        /// anything here.
        /// </summary>
        sealed class Policy : ICommandPolicy
        {
            public bool HasDefinition(EntityKind kind, string definitionId) => true;
            public bool IsTargetVisible(ActorContext actor, EntityState target) => true;
        }

        static MatchAuthority Match()
        {
            // Two human seats on teams 1 and 2, with the clock left at its default.
            var authority = new MatchAuthority(new Clock(), new[] { new RosterEntry(1, 1, ActorNamespace.Human), new RosterEntry(2, 2, ActorNamespace.Human) },
                MatchKind.Normal, "3", "1.1.0");
            Assert.True(authority.Start());
            return authority;
        }

        // The server half of the text frame: what a match server does with a command message.
        static CommandRequest ServerDecode(byte[] text)
        {
            using JsonDocument json = JsonDocument.Parse(text);
            // A command message is JSON whose "type" is "command" and whose "frame" holds the
            // binary frame in base64. The method returns null when the frame does not decode.
            Assert.Equal("command", json.RootElement.GetProperty("type").GetString());
            return CommandIngress.TryDecode(Convert.FromBase64String(json.RootElement.GetProperty("frame").GetString()), out var request) ? request : null;
        }

        [Fact]
        public void CommandTheClientEncodesIsAdmittedWithTheSameMeaning()
        {
            MatchAuthority authority = Match();
            // The actor's session id serves both in the binding and as the session argument to
            // TrySubmit, and the two must match.
            ActorContext actor = authority.IssueActor(1, ActorNamespace.Human);
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Rifleman", 1, new WorldPosition(10, 0, 10), 100, 100, 0, out EntityKey unit));
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Apc", 1, new WorldPosition(12, 0, 10), 100, 100, 0, out EntityKey apc));
            Assert.True(authority.TryAddEntity(EntityKind.Building, "Barracks", 1, new WorldPosition(40, 0, 40), 500, 500, 0, out EntityKey barracks));
            var router = new CommandRouter(authority, new Policy());
            var recorder = new Accepting();
            // The recorder is registered for exactly these six kinds, so each sent request has to
            // reach Commit for the count below to hold.
            foreach (CommandKind kind in new[] { CommandKind.Scatter, CommandKind.LoadTransport, CommandKind.SellBuilding, CommandKind.SetRallyPoint, CommandKind.Airdrop, CommandKind.RequestFullSnapshot })
                router.RegisterHandler(kind, recorder);
            // Binds team 1, the actor's session and generation 1, which TrySubmit checks later.
            var binding = new RecipientBinding(authority.State.Stamp, "3", "1.1.0", 1, actor.SessionId, 1);
            var session = new SessionCommandIngress(actor, router, binding);
            string uid = authority.State.MatchUid;

            // One request per payload shape, all from the same sender, with sequences 1 to 6.
            var sent = new[] {
                new CommandRequest(uid, 1, 1, CommandKind.Scatter, CommandPayload.Units(new[] { unit.Id })),
                new CommandRequest(uid, 1, 2, CommandKind.LoadTransport, CommandPayload.UnitsTarget(new[] { unit.Id }, apc)),
                new CommandRequest(uid, 1, 3, CommandKind.SellBuilding, CommandPayload.Entity(barracks)),
                new CommandRequest(uid, 1, 4, CommandKind.SetRallyPoint, CommandPayload.BuildingAt(barracks, new WorldPosition(60, 0, 64))),
                new CommandRequest(uid, 1, 5, CommandKind.Airdrop, CommandPayload.At(new WorldPosition(100, 0, 120))),
                new CommandRequest(uid, 1, 6, CommandKind.RequestFullSnapshot, CommandPayload.Snapshot(4)) };
            foreach (CommandRequest request in sent)
            {
                // Each request goes through encoding, JSON, base64 and decoding before it is
                // submitted.
                CommandRequest received = ServerDecode(TransportEnvelope.EncodeCommand(request));
                Assert.True(session.TrySubmit(actor.SessionId, 1, received, out CommandResult result));
                Assert.Equal(CommandStatus.Queued, result.Status);
            }
            // Drain validates and commits the queued requests; all six must be accepted.
            Assert.All(router.Drain(), r => Assert.Equal(CommandStatus.Accepted, r.Status));
            Assert.Equal(sent.Length, recorder.Committed.Count);
            for (int i = 0; i < sent.Length; i++)
            {
                CommandRequest a = sent[i], b = recorder.Committed[i];
                // Tuple equality compares arrays by reference, so Selection is compared apart,
                // where Assert.Equal compares its elements.
                Assert.Equal((a.Kind, a.Sequence, a.Payload.ShapeDiscriminator, a.Payload.Target, a.Payload.Position, a.Payload.KnownRevision),
                             (b.Kind, b.Sequence, b.Payload.ShapeDiscriminator, b.Payload.Target, b.Payload.Position, b.Payload.KnownRevision));
                Assert.Equal(a.Payload.Selection, b.Payload.Selection);
            }

            // What Core's router refuses, the client does not put on the wire: a sale needs a
            // building, loading needs a unit.
            Assert.Null(TransportEnvelope.EncodeCommand(new CommandRequest(uid, 1, 7, CommandKind.SellBuilding, CommandPayload.Entity(apc))));
            Assert.Null(TransportEnvelope.EncodeCommand(new CommandRequest(uid, 1, 7, CommandKind.LoadTransport, CommandPayload.UnitsTarget(new[] { unit.Id }, barracks))));
            // The router calls the same sale of an Apc Malformed, the same request the encoder
            // refused to put on the wire.
            Assert.Equal(CommandStatus.Malformed, router.Submit(actor, new CommandRequest(uid, 1, 7, CommandKind.SellBuilding, CommandPayload.Entity(apc))).Status);
            // A frame presented under another session generation never reaches the router.
            Assert.False(session.TrySubmit(actor.SessionId, 2, sent[0], out _));
        }

        static ViewProjection View(MatchAuthority authority, TeamVisibility fog, double time)
        {
            // Fog is refreshed from the current state before projecting for team 1, so the view
            // reflects every change made before the call.
            fog.Update(authority.State);
            Assert.True(ViewProjection.TryCreate(authority.State, fog, 1, time, out ViewProjection view));
            return view;
        }

        static TransportFrameResult Deliver(TransportReceiver receiver, IEnumerable<byte[]> frames, double now)
        {
            // Returns the result of the last frame, or null when there are none.
            TransportFrameResult last = null;
            foreach (byte[] frame in frames) last = receiver.ReceiveFrame(frame, now);
            return last;
        }

        static void AssertSameEntities(ViewProjection sent, ViewProjection rebuilt)
        {
            // Only key, owner, position and health fraction are compared, sorted by id, since the
            // two projections need not list entities in the same order.
            Assert.Equal(sent.Entities.OrderBy(e => e.Key.Id).Select(e => (e.Key, e.Owner, e.Position, e.HealthFraction)),
                         rebuilt.Entities.OrderBy(e => e.Key.Id).Select(e => (e.Key, e.Owner, e.Position, e.HealthFraction)));
        }

        [Fact]
        public void ViewTheSenderSendsIsRebuiltByTheReceiver()
        {
            MatchAuthority authority = Match();
            var units = new List<EntityKey>();
            for (int i = 0; i < 300; i++)
            {
                // 300 units on a 20-wide grid, 4 units apart from (20, 20). For example, i = 25
                // goes to (40, 24).
                Assert.True(authority.TryAddEntity(EntityKind.Unit, "Rifleman", 1, new WorldPosition(20 + i % 20 * 4, 0, 20 + i / 20 * 4), 100, 100, 0, out EntityKey key));
                units.Add(key);
            }
            // A 768 × 768 world with 8-unit cells.
            var fog = new TeamVisibility(768, 768, 8);
            var binding = new RecipientBinding(authority.State.Stamp, "3", "1.1.0", 1, "session-one", 1);
            var sender = new TransportSender(binding);
            var receiver = new TransportReceiver(binding);

            // A full snapshot of 300 units takes two chunks.
            ViewProjection full = View(authority, fog, 1);
            Assert.True(sender.TrySend(full, 1, out List<byte[]> frames));
            // The first send is a full snapshot, and the test pins it at two chunks.
            Assert.Equal(2, frames.Count);
            TransportFrameResult committed = Deliver(receiver, frames, 1);
            // The snapshot commits only when the last chunk has arrived.
            Assert.Equal(TransportFrameResult.ResultStatus.SnapshotCommitted, committed.Status);
            AssertSameEntities(full, receiver.CommittedProjection);
            // Acknowledging revision 1 is what allows the next send to be a delta.
            Assert.True(sender.ReceiveAck(committed.AckFrame, 1, out bool accepted) && accepted);

            // A delta: one unit moved and hurt, one removed.
            Assert.True(authority.TryUpdateEntity(units[0], 1, new WorldPosition(200, 0, 210), 0, 40, 0));
            Assert.True(authority.RemoveEntity(units[1]));
            ViewProjection moved = View(authority, fog, 2);
            Assert.True(sender.TrySend(moved, 2, out frames));
            // The delta fits in one frame and commits as revision 2.
            Assert.Single(frames);
            committed = Deliver(receiver, frames, 2);
            Assert.Equal(2L, committed.Revision);
            AssertSameEntities(moved, receiver.CommittedProjection);
            Assert.True(sender.ReceiveAck(committed.AckFrame, 2, out accepted) && accepted);

            // Every unit moves, the second chunk is lost: the receiver gives up on the assembly,
            // asks for a full snapshot, and the sender's next one repairs the view.
            foreach (EntityKey key in units.Skip(2)) Assert.True(authority.TryUpdateEntity(key, 1, new WorldPosition(300 + key.Id % 20 * 4, 0, 300 + key.Id / 20 * 4), 0, 100, 0));
            ViewProjection lost = View(authority, fog, 3);
            Assert.True(sender.TrySend(lost, 3, out frames));
            Assert.Equal(2, frames.Count);
            // Only the first chunk arrives; the second is never delivered.
            Assert.Equal(TransportFrameResult.ResultStatus.ChunkAccepted, receiver.ReceiveFrame(frames[0], 3).Status);
            // At time 4, one second after the chunk, recovery is not yet allowed. At 14 it is, so
            // the wait lies between 1 and 11 seconds.
            Assert.False(receiver.TryCreateRecoveryRequest(4, out _));
            Assert.True(receiver.TryCreateRecoveryRequest(14, out byte[] recovery));
            Assert.True(receiver.NeedsFull);
            Assert.True(sender.ReceiveRecoveryRequest(recovery, 14, out accepted) && accepted);
            // After the recovery request the sender's next send is full again, and committing it
            // clears NeedsFull.
            Assert.True(sender.TrySend(lost, 14, out frames));
            committed = Deliver(receiver, frames, 14);
            Assert.Equal(TransportFrameResult.ResultStatus.SnapshotCommitted, committed.Status);
            Assert.False(receiver.NeedsFull);
            AssertSameEntities(lost, receiver.CommittedProjection);
        }

        const string Process = "fedcba9876543210fedcba9876543210";
        /// <summary>
        /// The roster's teams alternate with position in the list: the first human is team 1, the
        /// second team 2, the third team 1 again.
        /// </summary>
        static string DescriptorJson(string matchUid, string blueprintHash, IEnumerable<(long Owner, string Name)> humans) =>
            "{\"processId\":\"" + Process + "\",\"stamp\":{\"matchUid\":\"" + matchUid + "\",\"epoch\":1,\"generation\":1},"
            + "\"mode\":\"pvp\",\"biome\":\"temperate\",\"contentIdentity\":\"3\",\"rulesVersion\":\"1.1.0\",\"blueprintHash\":\"" + blueprintHash + "\","
            + "\"applicationProtocol\":1,\"commandFramingVersion\":1,\"snapshotFramingVersion\":1,\"deadlineSeconds\":1800,\"roster\":["
            + string.Join(",", humans.Select((p, i) => "{\"owner\":" + p.Owner + ",\"team\":" + (i % 2 + 1) + ",\"role\":\"human\",\"name\":\"" + p.Name + "\"}")) + "]}";

        [Fact]
        public void ClientFollowsTheMatchFeedAndOpensInput()
        {
            // Web defaults serialise with camelCase names, matching the hand-written JSON keys.
            var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            MapBlueprint map = MapGenerator.Generate("temperate", 7u);
            var authority = new MatchAuthority(new Clock(), new[] { new RosterEntry(1, 1, ActorNamespace.Human), new RosterEntry(2, 2, ActorNamespace.Human) },
                MatchKind.Normal, "3", "1.1.0", map.MapWidth, map.MapHeight, map.GridSize);
            Assert.True(authority.Start());
            MatchStamp stamp = authority.State.Stamp;
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Rifleman", 1, new WorldPosition(40, 0, 40), 100, 100, 0, out _));
            // The barracks is never added to the authority; it exists only in the private message,
            // keyed under this match's uid with id 1.
            var barracks = new EntityKey(stamp.MatchUid, EntityKind.Building, 1);
            string binding = "{\"stamp\":" + JsonSerializer.Serialize(stamp, web) + ",\"contentIdentity\":\"3\",\"rulesVersion\":\"1.1.0\",\"viewerTeam\":1,\"sessionId\":\"s1\",\"sessionGeneration\":1}";
            // The bootstrap carries the descriptor, the binding for team 1 with session "s1" and
            // generation 1, the own owner and the full blueprint. The channel checks these against
            // what it was constructed with.
            string bootstrap = "{\"type\":\"bootstrap\",\"protocolVersion\":1,\"matchReady\":true,\"channels\":[\"recipient-snapshot\",\"recipient-private\"],\"limitations\":[],"
                + "\"privateApplyPolicy\":\"stage-until-matching-snapshot-commit\",\"inputPolicy\":\"frozen-until-authoritative-snapshot-ack\",\"payload\":{\"descriptor\":"
                + DescriptorJson(stamp.MatchUid, map.BlueprintHash, new[] { (1L, "one"), (2L, "two") }) + ",\"binding\":" + binding + ",\"ownOwner\":1,\"blueprint\":" + JsonSerializer.Serialize(map, web) + "}}";
            // A private message for owner 1: an economy with 2500 credits, one built Barracks
            // under the given key and one harvester whose refinery is that building. All other
            // lists are empty.
            string Private(EntityKey building) => "{\"type\":\"private\",\"wireRevision\":1,\"deliveryId\":1,\"binding\":" + binding
                + ",\"economy\":" + JsonSerializer.Serialize(new PlayerEconomySnapshot(1, 1, 2500, 5000, 10, 5, stamp), web)
                + ",\"buildings\":[" + JsonSerializer.Serialize(new BuildingSnapshot(building, "Barracks", 1, 1, 5, 5, 2, 2, true, 1, stamp), web)
                + "],\"queues\":[],\"harvesters\":[" + JsonSerializer.Serialize(new HarvesterSnapshot(new EntityKey(stamp.MatchUid, EntityKind.Unit, 1), 1, (HarvesterState)1, 50, 100,
                    new CellCoordinate(3, 4), building, true), web)
                + "],\"resources\":[],\"resourcePolicy\":\"visible-only-absence-is-unknown\",\"results\":[],\"accepted\":[],\"winnerTeam\":0,"
                + "\"resultReason\":null,\"phase\":\"running\",\"matchReady\":true,\"gameplay\":{\"readouts\":[],\"abilityReadouts\":[],\"crates\":[],\"ownSupport\":[],"
                + "\"ownCaptures\":[],\"ownTransports\":[],\"ownUnitAbilities\":[],\"ownAbilities\":[]}}";

            var channel = new RecoveryChannel(stamp, Process, map.BlueprintHash, "3", "1.1.0", 1, 1);
            // The bootstrap must be accepted before any private or snapshot.
            Assert.True(channel.AcceptBootstrap(Encoding.UTF8.GetBytes(bootstrap)));
            // A private naming a building of another match is refused.
            Assert.False(channel.ReceiveText(Encoding.UTF8.GetBytes(Private(new EntityKey(Process, EntityKind.Building, barracks.Id)))));
            Assert.True(channel.ReceiveText(Encoding.UTF8.GetBytes(Private(barracks))));
            var fog = new TeamVisibility(map.MapWidth, map.MapHeight, map.GridSize);
            // A snapshot is sent under the channel's own binding. committed keeps the result of
            // the last frame, which carries the revision.
            Assert.True(new TransportSender(channel.Binding).TrySend(View(authority, fog, 1), 1, out List<byte[]> frames));
            TransportFrameResult committed = null;
            foreach (byte[] frame in frames) committed = channel.ReceiveSnapshot(frame, 1);
            var request = new CommandRequest(stamp.MatchUid, 1, 1, CommandKind.Stop, CommandPayload.Units(new[] { 1L }));
            // Input stays frozen until the committed snapshot is acknowledged.
            Assert.False(channel.CanSubmit(request));
            Assert.True(channel.ConfirmAcknowledgement(committed.Revision));

            // Input opens once the snapshot and its private are committed and acknowledged.
            SnapshotChannelReadout readout = channel.ReadLatest();
            Assert.Equal(SnapshotChannelStatus.Ready, readout.Status);
            var state = new OnlineGameState(1, stamp, map.BlueprintHash, Process);
            // Applying the ready readout opens input, and the state then shows the building,
            // credits and refinery from the private message.
            Assert.True(state.TryApply(readout));
            Assert.True(state.InputReady);
            Assert.Equal(barracks, state.Current.Buildings.Single().Key);
            Assert.Equal(2500, state.Current.Economy.Credits);
            Assert.Equal(barracks, state.Current.Harvesters.Single().RefineryKey);
            // Once the request is recorded, its sequence cannot be sent again.
            Assert.NotNull(channel.RecordSubmitted(request));
            Assert.False(channel.CanSubmit(request));
            // A request with 2 instead of the channel's 1 in its second argument is refused even
            // with a fresh sequence. The same sender with sequence 2 is allowed.
            Assert.False(channel.CanSubmit(new CommandRequest(stamp.MatchUid, 2, 2, CommandKind.Stop, CommandPayload.Units(new[] { 1L }))));
            Assert.True(channel.CanSubmit(new CommandRequest(stamp.MatchUid, 1, 2, CommandKind.Stop, CommandPayload.Units(new[] { 1L }))));
        }

        // Answers as the party service does (shared/notes/online.md §3), one room for every client.
        sealed class PartyServer
        {
            const string RoomId = "0123456789abcdef0123456789abcdef";
            public const string Invite = "invite_code_0123456789_abcdefghijklmnopqrst";
            public const string Ticket = "ticket_0123456789_abcdefghijklmnopqrstuvwxy";
            /// <summary>
            /// A fixed instant keeps the ticket's expiry reproducible.
            /// </summary>
            public readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
            /// <summary>
            /// Players in joining order; the first one added is reported as host.
            /// </summary>
            readonly List<(long Owner, string Name, bool Ready)> players = new List<(long, string, bool)>();
            bool running;

            /// <summary>
            /// The phase reads "running" and the descriptor is filled only after a start.
            /// </summary>
            string Room(long host) => "{\"roomId\":\"" + RoomId + "\",\"mode\":\"pvp\",\"hostOwner\":" + host + ",\"phase\":\"" + (running ? "running" : "lobby") + "\",\"players\":["
                + string.Join(",", players.Select(p => "{\"owner\":" + p.Owner + ",\"name\":\"" + p.Name + "\",\"ready\":" + (p.Ready ? "true" : "false") + "}"))
                + "],\"descriptor\":" + (running ? Descriptor() : "null") + "}";
            /// <summary>
            /// Descriptor teams follow joining order, so the second player to join gets team 2.
            /// </summary>
            string Descriptor() => DescriptorJson("00112233445566778899aabbccddeeff", new string('a', 64), players.Select(p => (p.Owner, p.Name)));

            /// <summary>
            /// Dispatches on the path alone and ignores the method. Any unlisted path, such as a
            /// refresh, answers with the room.
            /// </summary>
            public MatchHttpResponse Answer(long owner, string name, string path, string body)
            {
                switch (path)
                {
                    case "/v1/matches/rooms": players.Add((owner, name, false)); return new MatchHttpResponse(201, "{\"room\":" + Room(owner) + ",\"inviteCode\":\"" + Invite + "\"}", MatchHttpFailure.None);
                    case "/v1/matches/rooms/join":
                        // A join succeeds only if the body contains the invite code; otherwise 404
                        // with an empty body.
                        if (!body.Contains(Invite)) return new MatchHttpResponse(404, "", MatchHttpFailure.None);
                        players.Add((owner, name, false)); break;
                    // The caller's entry is marked ready when the body contains "true".
                    case "/v1/matches/room/ready": int i = players.FindIndex(p => p.Owner == owner); players[i] = (owner, name, body.Contains("true")); break;
                    // This server never refuses a start, so the NotReady result in the test comes
                    // from the coordinator.
                    case "/v1/matches/room/start": running = true; return new MatchHttpResponse(200, Descriptor(), MatchHttpFailure.None);
                    case "/v1/matches/room/ticket":
                        // The ticket expires 30 seconds after Now.
                        return new MatchHttpResponse(200, "{\"ticket\":\"" + Ticket + "\",\"expiresAt\":\"" + Now.AddSeconds(30).ToString("O") + "\",\"descriptor\":" + Descriptor() + "}", MatchHttpFailure.None);
                }
                // Join and ready also end here, answering with the updated room.
                return new MatchHttpResponse(200, Room(players[0].Owner), MatchHttpFailure.None);
            }
        }

        sealed class PartyClient : IMatchHttpClient
        {
            readonly PartyServer server; readonly string name;
            public PartyClient(PartyServer server, long owner, string name) { this.server = server; OwnOwner = owner; this.name = name; }
            public long Generation => 1;
            public bool IsAuthenticated => true;
            public long OwnOwner { get; }
            /// <summary>
            /// Every request is answered synchronously by the shared server, as the client's owner
            /// and name.
            /// </summary>
            public Task<MatchHttpResponse> SendAsync(string relativePath, string method, string json, CancellationToken cancellation) =>
                Task.FromResult(server.Answer(OwnOwner, name, relativePath, json));
        }

        [Fact]
        public async Task PartyRoomGoesFromCreateToTicket()
        {
            var server = new PartyServer();
            // Both coordinators share one server and its fixed clock.
            var host = new PartyCoordinator(new PartyClient(server, 7, "host_one"), () => server.Now);
            var guest = new PartyCoordinator(new PartyClient(server, 8, "guest_two"), () => server.Now);

            Assert.True(await host.CreateAsync("pvp"));
            Assert.Equal(PartyState.InRoom, host.State);
            Assert.Equal(PartyServer.Invite, host.InviteCode);

            // A refused answer: the service knows no room under this code.
            Assert.False(await guest.JoinAsync(PartyServer.Invite.Replace('i', 'x')));
            Assert.Equal(PartyError.RoomUnavailable, guest.Error);
            Assert.Null(guest.Room);

            Assert.True(await guest.JoinAsync(PartyServer.Invite));
            Assert.Equal(2, guest.Room.Players.Count);
            Assert.True(await guest.SetReadyAsync(true));
            // Only the guest is ready, so the host cannot start yet.
            Assert.False(await host.StartAsync());
            Assert.Equal(PartyError.NotReady, host.Error);
            Assert.True(await host.SetReadyAsync(true));
            Assert.True(host.Room.AllReady);

            Assert.True(await host.StartAsync());
            Assert.Equal(PartyState.Launched, host.State);
            // The guest, owner 8, joined second and so plays for team 2.
            Assert.Equal(2, host.Room.Descriptor.TeamFor(8));
            // The guest learns of the launch only by refreshing.
            Assert.True(await guest.RefreshAsync());
            Assert.Equal(PartyState.Launched, guest.State);

            Assert.True(await guest.RequestTicketAsync());
            PartyMatchTicket ticket = guest.TakeTicket();
            // The ticket hands out its secret once; a second TryTake fails.
            Assert.True(ticket.TryTake(out string secret));
            Assert.Equal(PartyServer.Ticket, secret);
            Assert.False(ticket.TryTake(out _));
        }
    }
}
