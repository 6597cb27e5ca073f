// Part of the online service stand-in (stubs/OnlineService; the game's online service is not in the
// repository), written from the client's calls (Networking's SnapshotChannel, RecoveryChannel, OnlineGameState):
// the match socket /v1/play. A one-use ticket connects a player to its room's MultiplayerMatchHost; the
// host runs on the wall clock, and each player gets its private state and snapshot frames through the
// project's own TransportSender, its commands through CommandIngress and its possession frames through
// PossessionIngress. Every host call runs under the service's one lock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Networking;

namespace QuariRen.OnlineService
{
    public sealed class Play
    {
        const double TickSeconds = 0.05;
        static readonly JsonSerializerOptions Web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        readonly object gate;
        readonly Party party;
        readonly Progress progress;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<Link> links = new List<Link>();
        double last;

        /// <summary>One player's socket: its recipient, its sender, and what its next privates carry.</summary>
        sealed class Link
        {
            public Room Room;
            public MultiplayerRecipient Recipient;
            public TransportSender Sender;
            public RecipientBinding Binding;
            public readonly Channel<(byte[] Bytes, WebSocketMessageType Type)> Out = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
            public readonly List<CommandResult> Results = new List<CommandResult>();
            public readonly List<HostAcceptedCommand> Accepted = new List<HostAcceptedCommand>();
            // Receipts in the private that awaits its ack: they go once the ack is accepted.
            public int SentResults, SentAccepted;
            public long Delivery;

            public void Send(byte[] bytes, WebSocketMessageType type) { Out.Writer.TryWrite((bytes, type)); }
            public void Send(object json) { Send(JsonSerializer.SerializeToUtf8Bytes(json, Web), WebSocketMessageType.Text); }
        }

        public Play(object gate, Party party, Progress progress)
        {
            this.gate = gate;
            this.party = party;
            this.progress = progress;
            var ticker = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(TickSeconds));
                    lock (gate) try { Tick(); } catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }) { IsBackground = true };
            ticker.Start();
        }

        /// <summary>The socket: its first text names the ticket, then messages go both ways until either side ends.</summary>
        public async Task Accept(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            Link link = null;
            try
            {
                using (var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    (byte[] bytes, WebSocketMessageType type) = await Receive(socket, handshake.Token);
                    if (type == WebSocketMessageType.Text) lock (gate) link = Open(bytes);
                }
                if (link == null) { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "ticket", CancellationToken.None); return; }
                Task sending = Pump(socket, link);
                while (socket.State == WebSocketState.Open)
                {
                    (byte[] bytes, WebSocketMessageType type) = await Receive(socket, CancellationToken.None);
                    if (type == WebSocketMessageType.Close) break;
                    lock (gate) if (!Handle(link, bytes, type)) break;
                }
                link.Out.Writer.TryComplete();
                await sending;
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is FormatException || e is JsonException) { }
            finally
            {
                // A dropped socket is a disconnect only: the player may come back with a new ticket.
                if (link != null) lock (gate) { links.Remove(link); link.Room.Match.Disconnect(link.Recipient); link.Out.Writer.TryComplete(); }
            }
        }

        static async Task<(byte[], WebSocketMessageType)> Receive(WebSocket socket, CancellationToken token)
        {
            var buffer = new byte[65536];
            int total = 0;
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total), token);
                total += result.Count;
                if (result.EndOfMessage || result.MessageType == WebSocketMessageType.Close) return (buffer.AsSpan(0, total).ToArray(), result.MessageType);
                if (total == buffer.Length) throw new FormatException();
            }
        }

        static async Task Pump(WebSocket socket, Link link)
        {
            try
            {
                await foreach ((byte[] bytes, WebSocketMessageType type) in link.Out.Reader.ReadAllAsync())
                    await socket.SendAsync(bytes, type, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
        }

        /// <summary>Takes the ticket (one use), connects its owner to the room's host and sends the bootstrap.</summary>
        Link Open(byte[] first)
        {
            string token;
            using (JsonDocument doc = JsonDocument.Parse(first))
                token = doc.RootElement.TryGetProperty("ticket", out JsonElement t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            if (token == null) return null;
            Room room = party.Rooms.Values.FirstOrDefault(r => r.Tickets.ContainsKey(token));
            if (room == null) return null;
            Ticket ticket = room.Tickets[token];
            room.Tickets.Remove(token);
            if (ticket.Expires <= DateTimeOffset.UtcNow || room.Match == null || room.Match.Retired) return null;
            MultiplayerMatchHost match = room.Match;
            MultiplayerRecipient recipient = match.ConnectHuman(ticket.Owner);
            if (recipient == null) return null;
            MapBlueprint blueprint = match.Blueprint;
            var binding = new RecipientBinding(match.Stamp, blueprint.ContentRevision, blueprint.RulesRevision, recipient.Team, recipient.SessionId, recipient.SessionGeneration);
            var link = new Link { Room = room, Recipient = recipient, Sender = new TransportSender(binding), Binding = binding };
            links.RemoveAll(l => l.Recipient.Owner == recipient.Owner && l.Room == room);
            links.Add(link);
            // The match starts once every human of the roster is connected.
            if (match.Phase == MatchPhase.Lobby) { match.SetReady(recipient, true); match.Start(); }
            link.Send(new
            {
                type = "bootstrap", protocolVersion = 1, matchReady = match.Phase != MatchPhase.Lobby,
                channels = new[] { "recipient-snapshot", "recipient-private" }, limitations = Array.Empty<string>(),
                privateApplyPolicy = "stage-until-matching-snapshot-commit", inputPolicy = "frozen-until-authoritative-snapshot-ack",
                payload = new { descriptor = room.Descriptor, binding, ownOwner = recipient.Owner, blueprint }
            });
            return link;
        }

        /// <summary>One message from the player; false ends the link.</summary>
        bool Handle(Link link, byte[] bytes, WebSocketMessageType type)
        {
            MultiplayerMatchHost match = link.Room.Match;
            double now = clock.Elapsed.TotalSeconds;
            if (type == WebSocketMessageType.Text)
            {
                CommandRequest request;
                using (JsonDocument doc = JsonDocument.Parse(bytes))
                {
                    JsonElement root = doc.RootElement;
                    if (!root.TryGetProperty("type", out JsonElement kind) || kind.GetString() != "command" || !root.TryGetProperty("frame", out JsonElement frame)
                        || !CommandIngress.TryDecode(Convert.FromBase64String(frame.GetString()), out request)) return false;
                }
                // A command the host queues gets its final receipt in a later private; any other answer is final now.
                CommandResult result = match.Submit(link.Recipient, request);
                if (result.Status != CommandStatus.Queued) link.Send(new { type = "command", receipt = Receipt(request.Sequence, result.Status, result.Reason) });
                return true;
            }
            if (PossessionIngress.IsFrame(bytes))
            {
                if (!PossessionIngress.TryDecode(bytes, out PossessionMessage message) || message.MatchUid != match.Stamp.MatchUid || message.Epoch != match.Stamp.Epoch) return true;
                if (message.Kind == PossessionMessageKind.Enter) match.TryBeginPossession(link.Recipient, message.UnitId, out _);
                else if (message.Kind == PossessionMessageKind.Exit) match.TryEndPossession(link.Recipient);
                else match.SubmitPossessionInput(link.Recipient, message.Seq, message.MoveX, message.MoveZ, message.YawRadians, message.PitchRadians, message.Fire, message.SemiAuto);
                return true;
            }
            // A snapshot frame of the player (its kind follows the magic and the version): an ack or a recovery request.
            if (bytes.Length > 5 && bytes[5] == (byte)TransportFrameKind.Ack)
            {
                if (link.Sender.ReceiveAck(bytes, now, out bool accepted) && accepted)
                {
                    link.Results.RemoveRange(0, link.SentResults);
                    link.Accepted.RemoveRange(0, link.SentAccepted);
                    link.SentResults = link.SentAccepted = 0;
                }
            }
            else if (bytes.Length > 5 && bytes[5] == (byte)TransportFrameKind.RecoveryRequest) link.Sender.ReceiveRecoveryRequest(bytes, now, out _);
            return true;
        }

        /// <summary>Advances every started host by the wall clock, settles ended matches, and feeds each link.</summary>
        void Tick()
        {
            double now = clock.Elapsed.TotalSeconds, elapsed = now - last;
            last = now;
            foreach (Room room in party.Rooms.Values)
            {
                MultiplayerMatchHost match = room.Match;
                if (match == null || match.Retired) continue;
                if (match.Phase == MatchPhase.Running) match.Advance(elapsed);
                progress.Settle(room);
            }
            foreach (Link link in links) Feed(link, now);
        }

        /// <summary>
        /// Once the last snapshot is acked: the private of the next revision, then its frames. Its
        /// receipts stay with the link until the ack of that revision is accepted.
        /// </summary>
        void Feed(Link link, double now)
        {
            MultiplayerMatchHost match = link.Room.Match;
            while (match.TryPollCommandResult(link.Recipient, out CommandResult result)) link.Results.Add(result);
            while (match.TryPollAcceptedCommand(link.Recipient, out HostAcceptedCommand command))
            {
                link.Accepted.Add(command);
                if (OnlineRewardRules.CountsAsAction(command.Kind)) link.Room.Actions[link.Recipient.Owner] = link.Room.Actions.GetValueOrDefault(link.Recipient.Owner) + 1;
            }
            link.Sender.Poll(now);
            if (link.Sender.AwaitingAck) return;
            ViewProjection view = match.CreateView(link.Recipient);
            if (view == null) { link.Out.Writer.TryComplete(); return; }
            long revision = link.Sender.NextWireRevision;
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(Private(link, view, revision), Web);
            if (!link.Sender.TrySend(view, now, out List<byte[]> frames)) return;
            link.Send(json, WebSocketMessageType.Text);
            foreach (byte[] frame in frames) link.Send(frame, WebSocketMessageType.Binary);
        }

        object Private(Link link, ViewProjection view, long revision)
        {
            MultiplayerMatchHost match = link.Room.Match;
            MultiplayerRecipient recipient = link.Recipient;
            var harvesters = new List<HarvesterSnapshot>();
            foreach (ViewEntityDto entity in view.Entities)
                if (entity.Owner == recipient.Owner && match.TryGetOwnHarvester(recipient, entity.Key, out HarvesterSnapshot harvester)) harvesters.Add(harvester);
            // Only the cells this revision's fog shows.
            var visible = new HashSet<int>(view.Fog.VisibleCells);
            int width = match.Blueprint.GridWidth;
            var resources = match.GetResourceCells(recipient).Where(c => view.Fog.RevealAll || visible.Contains(c.CellZ * width + c.CellX));
            link.SentResults = Math.Min(RecoveryChannel.MaxReceipts, link.Results.Count);
            link.SentAccepted = Math.Min(RecoveryChannel.MaxReceipts, link.Accepted.Count);
            PossessionReadout possession = match.GetPossession(recipient);
            return new
            {
                type = "private", wireRevision = revision, deliveryId = ++link.Delivery, binding = link.Binding,
                economy = match.GetEconomy(recipient), buildings = match.GetOwnBuildings(recipient), queues = match.GetProductionQueues(recipient),
                harvesters, resources, resourcePolicy = "visible-only-absence-is-unknown",
                results = link.Results.Take(link.SentResults).Select(r => Receipt(r.Sequence, r.Status, r.Reason)),
                accepted = link.Accepted.Take(link.SentAccepted).Select(a => new { sequence = a.Sequence, status = "accepted" }),
                winnerTeam = match.WinnerTeam, resultReason = string.IsNullOrEmpty(match.ResultReason) ? null : match.ResultReason,
                phase = match.Phase == MatchPhase.Running ? "running" : match.Phase == MatchPhase.Ended ? "ended" : "lobby",
                matchReady = match.Phase != MatchPhase.Lobby, gameplay = GameplayFeedCodec.Capture(view),
                possession = new
                {
                    unit = possession.UnitId > 0 ? possession.UnitId : (long?)null, hasTurret = possession.HasTurret,
                    turretYaw = possession.TurretYaw, turretPitch = possession.TurretPitch,
                    refusal = possession.Refusal == PossessionRefusal.None ? null : possession.Refusal.ToString(), refusalSerial = possession.RefusalSerial
                }
            };
        }

        static object Receipt(long sequence, CommandStatus status, SafeRefusal reason)
        {
            string text = status == CommandStatus.Queued ? "queued" : status == CommandStatus.Accepted ? "accepted" : status == CommandStatus.NoOp ? "noop"
                : status == CommandStatus.Refused ? "refused" : "rejected";
            return new { sequence, status = text, reason = status == CommandStatus.Refused && reason != SafeRefusal.None ? reason.ToString() : null };
        }
    }
}
