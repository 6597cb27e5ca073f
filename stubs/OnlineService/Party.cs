// Part of the online service stand-in (stubs/OnlineService; the game's online service is not in the
// repository), written from the client's calls (Networking's PartyCoordinator): rooms joined by invite code,
// ready with a faction, started by the host over the project's own MultiplayerMatchHost on a map from
// Core's MapGenerator, and one-use tickets for the match socket. Every call runs under the service's
// one lock, as every call on a room's host must (the match code takes no locks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Networking;

namespace QuariRen.OnlineService
{
    public sealed class RoomPlayer
    {
        public long Owner;
        public string Name;
        public bool Ready, Left;
        /// <summary>The match time at which the player left a running match.</summary>
        public double LeftAt;
        public Faction Faction = Faction.Vanguard;
    }

    public sealed class Ticket
    {
        public long Owner;
        public DateTimeOffset Expires;
    }

    /// <summary>
    /// One room: its players in join order, then, once started, its match host (with the blueprint and
    /// roster it was made from), the descriptor every ticket repeats, and the tickets not yet used.
    /// </summary>
    public sealed class Room
    {
        public string Id, Mode, Invite, Phase = "lobby";
        public long Host;
        public readonly List<RoomPlayer> Players = new List<RoomPlayer>();
        public MultiplayerMatchHost Match;
        public object Descriptor;
        public readonly Dictionary<string, Ticket> Tickets = new Dictionary<string, Ticket>(StringComparer.Ordinal);
        /// <summary>Each player's accepted commands that count as actions, counted as the host accepts them; the award reads them.</summary>
        public readonly Dictionary<long, long> Actions = new Dictionary<long, long>();
        public bool Settled;
    }

    public sealed record ModeBody(string Mode);
    public sealed record InviteBody(string InviteCode);
    public sealed record ReadyBody(bool? Ready, string Faction);

    public sealed class Party
    {
        public const string Biome = "temperate";
        const int GenerationAttempts = 4;
        static readonly TimeSpan TicketLife = TimeSpan.FromSeconds(30);

        /// <summary>This service process, as a descriptor names it.</summary>
        public readonly string ProcessId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        public readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>(StringComparer.Ordinal);
        readonly Dictionary<string, Room> invites = new Dictionary<string, Room>(StringComparer.Ordinal);
        readonly Dictionary<long, Room> member = new Dictionary<long, Room>();
        readonly Progress progress;

        public Party(Progress progress) { this.progress = progress; }

        public IResult Create(Account account, ModeBody body)
        {
            if (body == null || body.Mode != "pvp" && body.Mode != "coop") return Results.StatusCode(400);
            Leave(account.Owner);
            var room = new Room { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Mode = body.Mode, Invite = Identity.Token(), Host = account.Owner };
            Rooms.Add(room.Id, room);
            invites.Add(room.Invite, room);
            Add(room, account);
            return Results.Json(new { room = Json(room), inviteCode = room.Invite }, statusCode: 201);
        }

        public IResult Join(Account account, InviteBody body)
        {
            Room room;
            if (body == null || body.InviteCode == null) return Results.StatusCode(400);
            if (!invites.TryGetValue(body.InviteCode, out room)) return Results.StatusCode(404);
            if (member.GetValueOrDefault(account.Owner) == room) return Results.Json(Json(room));
            if (room.Players.Count >= MultiplayerMatchHost.MaxHumans) return Results.StatusCode(409);
            Leave(account.Owner);
            Add(room, account);
            return Results.Json(Json(room));
        }

        public IResult Get(Account account)
        {
            Room room = member.GetValueOrDefault(account.Owner);
            return room == null ? Results.StatusCode(404) : Results.Json(Json(room));
        }

        public IResult Ready(Account account, ReadyBody body)
        {
            Room room = member.GetValueOrDefault(account.Owner);
            Faction faction = Faction.Vanguard;
            if (room == null) return Results.StatusCode(404);
            if (body == null || body.Ready == null || body.Faction != null && !FactionIds.TryParse(body.Faction, out faction)) return Results.StatusCode(400);
            if (room.Phase != "lobby") return Results.StatusCode(409);
            RoomPlayer player = room.Players.Find(p => p.Owner == account.Owner);
            player.Ready = body.Ready.Value;
            if (body.Faction != null) player.Faction = faction;
            return Results.Json(Json(room));
        }

        /// <summary>
        /// The host starts a lobby whose two to four players are all ready: the match host is made
        /// here (so the reply carries its stamp) and kept with the room until the match is played.
        /// </summary>
        public IResult Start(Account account)
        {
            Room room = member.GetValueOrDefault(account.Owner);
            if (room == null) return Results.StatusCode(404);
            if (room.Host != account.Owner) return Results.StatusCode(403);
            if (room.Phase != "lobby" || room.Players.Count < MultiplayerMatchHost.MinHumans || room.Players.Any(p => !p.Ready)) return Results.StatusCode(409);
            bool coop = room.Mode == "coop";
            var roster = new List<RosterEntry>();
            for (int i = 0; i < room.Players.Count; i++)
                roster.Add(new RosterEntry(room.Players[i].Owner, coop ? 1 : i % 2 + 1, ActorNamespace.Human, true, room.Players[i].Faction));
            if (coop) roster.Add(new RosterEntry(-1, 2, ActorNamespace.Ai));
            // Map generation may fail on a seed: a few fresh seeds are tried, as the local match
            // factory does.
            for (int attempt = 0; attempt < GenerationAttempts && room.Match == null; attempt++)
            {
                int seed = RandomNumberGenerator.GetInt32(1, int.MaxValue);
                try
                {
                    room.Match = MultiplayerMatchHost.Create(MapGenerator.Generate(Biome, (uint)seed), roster,
                        new LocalMatchOptions(deadlineSeconds: PartyCoordinator.PilotDeadlineSeconds, seed: seed,
                            aiFactory: coop ? HostAiDrivers.BasicCommander : null));
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            if (room.Match == null) return Results.StatusCode(503);
            room.Phase = "running";
            invites.Remove(room.Invite);
            room.Descriptor = Descriptor(room);
            return Results.Json(room.Descriptor);
        }

        public IResult Leave(Account account)
        {
            if (!member.ContainsKey(account.Owner)) return Results.StatusCode(404);
            Leave(account.Owner);
            return Results.NoContent();
        }

        /// <summary>A one-use ticket for the match socket, for a player of a running room.</summary>
        public IResult Ticket(Account account)
        {
            Room room = member.GetValueOrDefault(account.Owner);
            if (room == null) return Results.StatusCode(404);
            if (room.Phase != "running") return Results.StatusCode(409);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (string old in room.Tickets.Where(t => t.Value.Expires <= now).Select(t => t.Key).ToList()) room.Tickets.Remove(old);
            // Whole seconds, so the expiry written is the one kept.
            var ticket = new Ticket { Owner = account.Owner, Expires = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds()) + TicketLife };
            string token = Identity.Token();
            room.Tickets.Add(token, ticket);
            return Results.Json(new { ticket = token, expiresAt = Identity.Time(ticket.Expires), descriptor = room.Descriptor });
        }

        /// <summary>
        /// Takes an owner out of its room. A lobby forgets the player (the host passes to the next one,
        /// an empty room goes); a running room keeps its roster, the player forfeits, and the room and
        /// its match go, settled, with the last player.
        /// </summary>
        public void Leave(long owner)
        {
            Room room;
            if (!member.Remove(owner, out room)) return;
            if (room.Phase == "lobby")
            {
                room.Players.RemoveAll(p => p.Owner == owner);
                if (room.Players.Count > 0) { if (room.Host == owner) room.Host = room.Players[0].Owner; return; }
                invites.Remove(room.Invite);
            }
            else
            {
                RoomPlayer player = room.Players.Find(p => p.Owner == owner);
                player.Left = true;
                player.LeftAt = room.Match.ServerTime;
                room.Match.ForfeitOwner(owner);
                foreach (string token in room.Tickets.Where(t => t.Value.Owner == owner).Select(t => t.Key).ToList()) room.Tickets.Remove(token);
                if (room.Players.Any(p => !p.Left)) return;
                // The last forfeit ends the match: it is settled before the room goes.
                progress.Settle(room);
                room.Match.Retire();
            }
            Rooms.Remove(room.Id);
        }

        void Add(Room room, Account account)
        {
            room.Players.Add(new RoomPlayer { Owner = account.Owner, Name = account.Name });
            member.Add(account.Owner, room);
        }

        static object Json(Room room)
        {
            return new
            {
                roomId = room.Id, mode = room.Mode, hostOwner = room.Host, phase = room.Phase,
                players = room.Players.Select(p => new { owner = p.Owner, name = p.Name, ready = p.Ready, faction = FactionIds.ToWire(p.Faction) }),
                descriptor = room.Descriptor
            };
        }

        /// <summary>The match as the client checks it: the host's stamp, the blueprint's identity, the roster in room order.</summary>
        object Descriptor(Room room)
        {
            MultiplayerMatchHost match = room.Match;
            MatchStamp stamp = match.Stamp;
            MapBlueprint blueprint = match.Blueprint;
            return new
            {
                processId = ProcessId,
                stamp = new { matchUid = stamp.MatchUid, epoch = stamp.Epoch, generation = stamp.Generation },
                mode = room.Mode, biome = blueprint.Biome, contentIdentity = blueprint.ContentRevision,
                rulesVersion = blueprint.RulesRevision, blueprintHash = blueprint.BlueprintHash,
                applicationProtocol = 1, commandFramingVersion = CommandIngress.FramingVersion,
                snapshotFramingVersion = TransportProbe.ProtocolVersion, deadlineSeconds = PartyCoordinator.PilotDeadlineSeconds,
                roster = match.Roster.Select(e => new
                {
                    owner = e.Owner, team = e.Team, role = e.Namespace == ActorNamespace.Human ? "human" : "ai",
                    name = e.Namespace == ActorNamespace.Human ? room.Players.Find(p => p.Owner == e.Owner).Name : "Computer",
                    faction = FactionIds.ToWire(e.Faction)
                })
            };
        }
    }
}
