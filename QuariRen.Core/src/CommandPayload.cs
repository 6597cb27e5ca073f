/*
 * Accepts player commands, checks them against the current match, and runs them later in arrival
 * order through handlers registered per command kind. CommandPayload carries the arguments in one
 * of twelve shapes chosen by its factory methods. Submit validates a CommandRequest, rate-limits
 * it per session, normalizes the payload, matches repeats by sequence number and a text digest,
 * checks ownership, and enqueues it with an ordinal. Drain later pops up to a budget of queued
 * items and passes each to Execute, which repeats the checks before the handler's Validate and
 * again before Commit. Each session's cache keeps the latest result per sequence, so a repeated
 * submission gets the stored answer.
 */
using System;

namespace QuariRen.Core
{
    /// <summary>
    /// Immutable argument bag whose Shape number, set only by the factories below, tells which
    /// fields are meaningful; the router rejects a payload whose shape differs from the one its
    /// command kind expects.
    /// </summary>
    public sealed class CommandPayload
    {
        /// <summary>
        /// Ids is the payload's own copy of the selected entity ids; Shape runs from 1 to 12 across
        /// the factories, with At and StrikeAt both using 11.
        /// </summary>
        internal readonly long[] Ids; internal readonly int Shape;
        /// <summary>
        /// Wraps the internal array read-only on every call, so callers cannot alter the stored ids
        /// through it.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<long> Selection { get { return Array.AsReadOnly(Ids); } }
        public WorldPosition Position { get; }
        public EntityKey Target { get; }
        public string Definition { get; }
        public int GridX { get; }
        public int GridZ { get; }
        public int? QueueIndex { get; }
        public UnitStance Stance { get; }
        public string Ability { get; }
        public long? KnownRevision { get; }
        public int ShapeDiscriminator { get { return Shape; } }
        /// <summary>
        /// Every parameter defaults to empty or zero so each factory passes only what its shape
        /// uses; Stance defaults to Aggressive even for shapes that ignore it.
        /// </summary>
        private CommandPayload(int shape, long[] ids = null, WorldPosition position = default(WorldPosition), EntityKey target = default(EntityKey),
            string definition = null, int gridX = 0, int gridZ = 0, int? queueIndex = null, UnitStance stance = UnitStance.Aggressive,
            string ability = null, long? knownRevision = null)
        {
            // More than 30 ids throws here; the router checks the same limit again on the payload
            // it receives.
            if (ids != null && ids.Length > 30) throw new ArgumentOutOfRangeException("ids");
            // Null ids become an empty array and any other array is cloned, so later changes to
            // the caller's array do not reach the payload.
            Shape = shape; Ids = ids == null ? Array.Empty<long>() : (long[])ids.Clone(); Position = position; Target = target;
            Definition = definition; GridX = gridX; GridZ = gridZ; QueueIndex = queueIndex; Stance = stance; Ability = ability;
            KnownRevision = knownRevision;
        }
        public static CommandPayload Units(long[] ids) { return new CommandPayload(1, ids); }
        public static CommandPayload UnitsAt(long[] ids, WorldPosition position) { return new CommandPayload(2, ids, position); }
        public static CommandPayload UnitsTarget(long[] ids, EntityKey target) { return new CommandPayload(3, ids, target: target); }
        public static CommandPayload UnitsStance(long[] ids, UnitStance stance) { return new CommandPayload(4, ids, stance: stance); }
        public static CommandPayload UnitsAbility(long[] ids, string ability = null) { return new CommandPayload(5, ids, ability: ability); }
        public static CommandPayload Entity(EntityKey key) { return new CommandPayload(6, null, target: key); }
        public static CommandPayload BuildingAt(EntityKey key, WorldPosition position) { return new CommandPayload(7, null, position, key); }
        public static CommandPayload Production(EntityKey building, string unitType) { return new CommandPayload(8, null, target: building, definition: unitType); }
        public static CommandPayload Cancellation(EntityKey building, int? index = null, string unitType = null) { return new CommandPayload(9, null, target: building, definition: unitType, queueIndex: index); }
        public static CommandPayload Placement(string buildingType, int gridX, int gridZ) { return new CommandPayload(10, null, definition: buildingType, gridX: gridX, gridZ: gridZ); }
        public static CommandPayload At(WorldPosition position) { return new CommandPayload(11, null, position: position); }
        /// <summary>
        /// Same shape as At; the router rebuilds IonStrike payloads through this factory, so the
        /// strike kind travels in Ability.
        /// </summary>
        public static CommandPayload StrikeAt(WorldPosition position, string kind) { return new CommandPayload(11, null, position: position, ability: kind); }
        public static CommandPayload Snapshot(long? knownRevision = null) { return new CommandPayload(12, knownRevision: knownRevision); }
        /// <summary>
        /// Returns a copy identical except for Position, which the router uses to store the clamped
        /// position; the constructor clones the id array again.
        /// </summary>
        internal CommandPayload Normalize(WorldPosition position)
        {
            return new CommandPayload(Shape, Ids, position, Target, Definition, GridX, GridZ, QueueIndex, Stance, Ability, KnownRevision);
        }
    }

    /// <summary>
    /// The router requires ProtocolVersion 1, a positive Epoch and Sequence, and an Epoch and
    /// MatchUid equal to the current match before it acts on a request.
    /// </summary>
    public sealed class CommandRequest
    {
        public int ProtocolVersion { get; } public string MatchUid { get; } public long Epoch { get; } public long Sequence { get; }
        public CommandKind Kind { get; } public CommandPayload Payload { get; }
        public CommandRequest(string matchUid, long epoch, long sequence, CommandKind kind, CommandPayload payload, int protocolVersion = 1)
        {
            MatchUid = matchUid; Epoch = epoch; Sequence = sequence; Kind = kind; Payload = payload; ProtocolVersion = protocolVersion;
        }
    }

    public readonly struct CommandResult
    {
        public CommandStatus Status { get; } public SafeRefusal Reason { get; } public long Sequence { get; }
        public string MatchUid { get; } public long Epoch { get; } public long ReceiveOrdinal { get; }
        /// <summary>
        /// With a null request, as for a clock failure at the start of Drain, Sequence and Epoch
        /// are 0 and MatchUid is null; ReceiveOrdinal stays 0 for results refused before queuing.
        /// </summary>
        internal CommandResult(CommandRequest request, CommandStatus status, long ordinal = 0, SafeRefusal reason = SafeRefusal.None)
        {
            Status = status; Reason = reason; Sequence = request == null ? 0 : request.Sequence; MatchUid = request == null ? null : request.MatchUid;
            Epoch = request == null ? 0 : request.Epoch; ReceiveOrdinal = ordinal;
        }
    }

    /// <summary>
    /// Handed to a handler's Validate and Commit; OwnedSelection holds only the deduplicated living
    /// units the actor owns, not the raw ids of the request.
    /// </summary>
    public sealed class CommandExecution
    {
        public MatchState State { get; } public ActorContext Actor { get; }
        public CommandRequest Request { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<EntityKey> OwnedSelection { get; }
        internal CommandExecution(MatchState state, ActorContext actor, CommandRequest request,
            System.Collections.Generic.List<EntityKey> selection)
        { State = state; Actor = actor; Request = request; OwnedSelection = selection.AsReadOnly(); }
    }

    /// <summary>
    /// Nothing here takes a lock; the draining flag guards only against reentry from handlers
    /// during Drain, not against calls from other threads.
    /// </summary>
    public sealed class CommandRouter : ICommandIngress
    {
        private readonly MatchAuthority authority; private readonly ICommandPolicy policy;
        private readonly System.Collections.Generic.Dictionary<CommandKind, ICommandHandler> handlers =
            new System.Collections.Generic.Dictionary<CommandKind, ICommandHandler>();
        private readonly System.Collections.Generic.Dictionary<string, Session> sessions =
            new System.Collections.Generic.Dictionary<string, Session>();
        /// <summary>
        /// queue holds commands accepted by Submit in arrival order.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Pending> queue = new System.Collections.Generic.Queue<Pending>();
        /// <summary>
        /// ordinal is the last number handed out and only grows, giving each queued command a
        /// distinct ReceiveOrdinal.
        /// </summary>
        private long ordinal; private bool draining;
        public CommandRouter(MatchAuthority authority, ICommandPolicy policy)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.policy = policy ?? throw new ArgumentNullException("policy");
            // When the authority reports an identity change, Invalidate discards queued work and
            // per-session history.
            authority.IdentityInvalidated += Invalidate;
        }
        public int PendingCount { get { return queue.Count; } }
        public void RegisterHandler(CommandKind kind, ICommandHandler handler)
        {
            // Handlers can be added only before any session exists or any command is queued, so
            // the handler table never changes under commands already accepted.
            if (queue.Count != 0 || sessions.Count != 0) throw new InvalidOperationException("Register rules before ingress.");
            if (!Enum.IsDefined(typeof(CommandKind), kind) || handler == null || handlers.ContainsKey(kind))
                throw new ArgumentException("Invalid handler registration.");
            handlers.Add(kind, handler);
        }
        private void Invalidate()
        {
            // Queued commands are dropped without results and each session's cache and sequence
            // floor are reset, so sequence numbers can start over; sessions and their rate buckets
            // remain.
            queue.Clear();
            foreach (Session session in sessions.Values)
            {
                session.Cache.Clear(); session.TerminalOrder.Clear(); session.LastSequence = 0;
            }
        }
        internal bool BelongsTo(MatchAuthority value) { return authority == value; }
        /// <summary>
        /// Removes sessions whose stored actor the authority no longer admits, which frees room
        /// under the 64-session cap.
        /// </summary>
        private void PruneSessions()
        {
            var stale = new System.Collections.Generic.List<string>();
            foreach (var pair in sessions) if (!authority.Admitted(pair.Value.Actor)) stale.Add(pair.Key);
            foreach (string key in stale) sessions.Remove(key);
        }
        /// <summary>
        /// Drops the oldest finished entries while more than 128 remain or the oldest is over 60
        /// seconds old; only sequences that Drain placed in TerminalOrder are removed, so results
        /// still marked Queued stay cached until drained.
        /// </summary>
        private static void Trim(Session session, double now)
        {
            while (session.TerminalOrder.Count > 0)
            {
                long old = session.TerminalOrder.Peek();
                if (session.TerminalOrder.Count <= 128 && now - session.Cache[old].Time <= 60) break;
                session.TerminalOrder.Dequeue(); session.Cache.Remove(old);
            }
        }
        /// <summary>
        /// Tokens per second and bucket size by the numeric value of the kind: up to 9 gets 8 and
        /// 12, 10 to 15 gets 6 and 10, 16 and 17 get 1 and 2, anything higher gets 0.2 and 2, which
        /// refills one token every 5 seconds.
        /// </summary>
        private static void Rate(CommandKind kind, out double rate, out double burst)
        {
            if ((int)kind <= 9) { rate = 8; burst = 12; }
            else if ((int)kind <= 15) { rate = 6; burst = 10; }
            else if ((int)kind <= 17) { rate = 1; burst = 2; }
            else { rate = .2; burst = 2; }
        }
        private sealed class Session
        {
            /// <summary>
            /// Actor is the one seen on the first submission under this session id, and it is the
            /// one Execute checks later; LastSequence is the highest sequence queued, and new
            /// sequences at or below it are refused.
            /// </summary>
            public ActorContext Actor; public long LastSequence;
            public readonly System.Collections.Generic.Dictionary<long, CacheEntry> Cache =
                new System.Collections.Generic.Dictionary<long, CacheEntry>();
            public readonly System.Collections.Generic.Queue<long> TerminalOrder = new System.Collections.Generic.Queue<long>();
            public readonly System.Collections.Generic.Dictionary<CommandKind, Bucket> Buckets =
                new System.Collections.Generic.Dictionary<CommandKind, Bucket>();
        }
        private sealed class CacheEntry { public string Digest; public CommandResult Result; public double Time; }
        private sealed class Bucket { public double Tokens, Time; }
        private sealed class Pending { public Session Session; public CommandRequest Request; public MatchStamp Stamp; public long Ordinal; }
        /// <summary>
        /// Token bucket per session and kind: a new bucket starts full, and refill is rate times
        /// elapsed seconds, with elapsed capped at burst/rate. Example for rate 8, burst 12: an
        /// empty bucket after 0.5 seconds gains 4 tokens, the call spends one and 3 remain.
        /// </summary>
        private static bool Charge(Session session, CommandKind kind, double now)
        {
            double rate, burst; Rate(kind, out rate, out burst); Bucket bucket;
            if (!session.Buckets.TryGetValue(kind, out bucket)) { bucket = new Bucket { Tokens = burst, Time = now }; session.Buckets.Add(kind, bucket); }
            double elapsed = now - bucket.Time; bucket.Tokens = Math.Min(burst, bucket.Tokens + Math.Min(elapsed, burst / rate) * rate); bucket.Time = now;
            if (bucket.Tokens < 1) return false;
            bucket.Tokens -= 1; return true;
        }
        /// <summary>
        /// Checks only the request's own fields, before any match state is read.
        /// </summary>
        private bool Envelope(CommandRequest request)
        {
            return request != null && request.ProtocolVersion == 1 && CoreLimits.MatchUid(request.MatchUid) && CoreLimits.PositiveId(request.Epoch) &&
                CoreLimits.PositiveId(request.Sequence) && Enum.IsDefined(typeof(CommandKind), request.Kind) && request.Payload != null;
        }
        private bool Identity(CommandRequest request) { return request.MatchUid == authority.State.MatchUid && request.Epoch == authority.State.Epoch; }
        /// <summary>
        /// A full snapshot request is allowed in any phase; every other kind needs the match
        /// running.
        /// </summary>
        private bool Phase(CommandKind kind) { return kind == CommandKind.RequestFullSnapshot || authority.State.Phase == MatchPhase.Running; }
        /// <summary>
        /// Maps each command kind to the payload shape its factory must have used; any kind not
        /// listed, including RequestFullSnapshot, expects shape 12.
        /// </summary>
        private static int Shape(CommandKind kind)
        {
            switch (kind)
            {
                case CommandKind.Stop: case CommandKind.Scatter: case CommandKind.ExitStructure: return 1;
                case CommandKind.Move: case CommandKind.AttackMove: case CommandKind.QueueMove:
                case CommandKind.ReverseMove: case CommandKind.EnterStructure: case CommandKind.AttackStructure: return 2;
                case CommandKind.AttackTarget: case CommandKind.LoadTransport: return 3;
                case CommandKind.SetStance: return 4;
                case CommandKind.UseUnitAbility: return 5;
                case CommandKind.UnloadTransport: case CommandKind.SellBuilding: case CommandKind.RepairBuilding: return 6;
                case CommandKind.SetRallyPoint: return 7;
                case CommandKind.ProduceUnit: return 8;
                case CommandKind.CancelProduction: return 9;
                case CommandKind.PlaceBuilding: return 10;
                case CommandKind.IonStrike: case CommandKind.Airdrop: return 11;
                default: return 12;
            }
        }
        /// <summary>
        /// Validates the payload against its kind, the map and the policy, and returns a rebuilt
        /// request; the clamped or rewritten payload is what the digest, the ownership check and
        /// the handlers see. Execute calls it again against the state current at that time.
        /// </summary>
        private bool Normalize(CommandRequest raw, out CommandRequest normalized)
        {
            normalized = null; CommandPayload payload = raw.Payload; MatchState state = authority.State;
            // The shape must equal Shape(kind) exactly, so a Move built with Units (shape 1) is
            // Malformed.
            if (payload.Shape != Shape(raw.Kind) || payload.Ids.Length > 30) return false;
            foreach (long id in payload.Ids) if (!CoreLimits.PositiveId(id)) return false;
            // Shapes 1 to 5 act on selected units and need at least one id.
            if (payload.Shape <= 5 && payload.Ids.Length == 0) return false;
            if (payload.Shape == 2 || payload.Shape == 7 || payload.Shape == 11)
            {
                if (!payload.Position.IsFinite) return false;
                // X is clamped to 0..MapWidth, Z to 0..MapHeight and Y set to 0; with MapWidth
                // 200, X = -5 becomes 0 and X = 250 becomes 200.
                payload = payload.Normalize(new WorldPosition(Math.Max(0, Math.Min(state.MapWidth, payload.Position.X)), 0,
                    Math.Max(0, Math.Min(state.MapHeight, payload.Position.Z))));
            }
            if (payload.Shape == 3 || payload.Shape >= 6 && payload.Shape <= 9)
            {
                // The target must be valid, from this match and not a resource; shapes 7 to 9 plus
                // sell and repair need a building, and loading or unloading needs a unit.
                if (!payload.Target.IsValid || payload.Target.MatchUid != raw.MatchUid || payload.Target.Kind == EntityKind.Resource) return false;
                if (payload.Shape >= 7 || raw.Kind == CommandKind.SellBuilding || raw.Kind == CommandKind.RepairBuilding) { if (payload.Target.Kind != EntityKind.Building) return false; }
                if (raw.Kind == CommandKind.LoadTransport || raw.Kind == CommandKind.UnloadTransport) { if (payload.Target.Kind != EntityKind.Unit) return false; }
            }
            if (payload.Shape == 4 && !Enum.IsDefined(typeof(UnitStance), payload.Stance)) return false;
            if (raw.Kind == CommandKind.IonStrike)
            {
                // A missing strike kind defaults to ion, and the payload is rebuilt with StrikeAt
                // so the chosen kind is stored.
                string kind = payload.Ability ?? "ion";
                if (kind != "ion" && kind != "nuke") return false;
                payload = CommandPayload.StrikeAt(payload.Position, kind);
            }
            else if (raw.Kind == CommandKind.Airdrop) { if (payload.Ability != null) return false; }
            else if (raw.Kind != CommandKind.UseUnitAbility && payload.Ability != null) return false;
            // An empty ability becomes null, meaning no named ability; any other name must be one
            // of the four listed or a tactical ability per GameplayConfig.
            if (raw.Kind == CommandKind.UseUnitAbility)
            {
                if (payload.Ability == "") payload = CommandPayload.UnitsAbility(payload.Ids);
                else if (payload.Ability != null && payload.Ability != "Sprint" && payload.Ability != "TurboEscape"
                    && payload.Ability != "SupplyDeploy" && payload.Ability != "LoadDecoy" && !GameplayConfig.IsTacticalAbility(payload.Ability)) return false;
            }
            // Any remaining ability name must be 1 to 32 characters and pass the definition id
            // format.
            if (payload.Ability != null && (payload.Ability.Length == 0 || payload.Ability.Length > 32 || !CoreLimits.DefinitionId(payload.Ability))) return false;
            // Production and placement always need a definition the policy knows, a building for
            // placement and a unit otherwise; cancellation checks one only if given.
            if (payload.Shape == 8 || payload.Shape == 10 || (payload.Shape == 9 && payload.Definition != null))
            {
                if (!CoreLimits.DefinitionId(payload.Definition) || !policy.HasDefinition(payload.Shape == 10 ? EntityKind.Building : EntityKind.Unit, payload.Definition)) return false;
            }
            // A queue index, when present, must lie in 1..64.
            if (payload.Shape == 9 && payload.QueueIndex.HasValue && (payload.QueueIndex.Value < 1 || payload.QueueIndex.Value > 64)) return false;
            if (payload.Shape == 10 && (payload.GridX < 0 || payload.GridZ < 0 || payload.GridX >= state.GridWidth || payload.GridZ >= state.GridHeight)) return false;
            if (payload.KnownRevision.HasValue && (payload.KnownRevision.Value < 0 || payload.KnownRevision.Value > 9007199254740991L)) return false;
            // Built with the default protocol version 1, which Envelope already required.
            normalized = new CommandRequest(raw.MatchUid, raw.Epoch, raw.Sequence, raw.Kind, payload); return true;
        }
        /// <summary>
        /// Builds a text key from everything in the normalized request except Sequence, so
        /// resending a sequence with the same content matches and with different content conflicts.
        /// Doubles use round-trip invariant formatting so equal values print the same; null strings
        /// and empty nullables append nothing.
        /// </summary>
        private static string Digest(CommandRequest r)
        {
            CommandPayload p = r.Payload; var b = new System.Text.StringBuilder(1024);
            b.Append(r.MatchUid).Append('|').Append(r.Epoch).Append('|').Append((int)r.Kind).Append('|');
            foreach (long id in p.Ids) b.Append(id).Append(',');
            b.Append('|').Append(p.Position.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append('|').Append(p.Position.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append('|').Append(p.Target.MatchUid).Append('|').Append((int)p.Target.Kind).Append('|').Append(p.Target.Id).Append('|')
                .Append(p.Definition).Append('|').Append(p.GridX).Append('|').Append(p.GridZ).Append('|')
                .Append(p.QueueIndex).Append('|').Append((int)p.Stance).Append('|').Append(p.Ability).Append('|').Append(p.KnownRevision);
            return b.ToString();
        }
        /// <summary>
        /// Keeps distinct living units the actor owns and checks the target; dead, foreign or
        /// missing units are dropped silently, and a unit command fails only if none remain.
        /// </summary>
        private CommandStatus Ownership(ActorContext actor, CommandRequest request, out System.Collections.Generic.List<EntityKey> selection)
        {
            selection = new System.Collections.Generic.List<EntityKey>(); CommandPayload p = request.Payload; MatchState state = authority.State;
            var seen = new System.Collections.Generic.HashSet<long>();
            foreach (long id in p.Ids) { var key = new EntityKey(state.MatchUid, EntityKind.Unit, id); EntityState item; if (seen.Add(id) && state.TryGetEntity(key, out item) && item.Owner == actor.Owner && item.HitPoints > 0) selection.Add(key); }
            if (p.Shape <= 5 && selection.Count == 0) return CommandStatus.NoOp;
            if (p.Shape == 3 || p.Shape >= 6 && p.Shape <= 9)
            {
                EntityState target; if (!state.TryGetEntity(p.Target, out target) || target.HitPoints <= 0) return CommandStatus.NoOp;
                bool owned = target.Owner == actor.Owner; RosterEntry owner;
                bool allied = !owned && state.TryGetPlayer(target.Owner, out owner) && owner.Participating && owner.Team == actor.Team;
                // An unseen enemy target gives the same NoOp as a missing one.
                if (!owned && !allied && !policy.IsTargetVisible(actor, target)) return CommandStatus.NoOp;
                // AttackTarget needs a target neither owned nor allied; every other targeted kind
                // needs a target the actor owns.
                if (request.Kind == CommandKind.AttackTarget) { if (owned || allied) return CommandStatus.Unauthorized; }
                else if (!owned) return CommandStatus.Unauthorized;
            }
            return CommandStatus.Accepted;
        }
        /// <summary>
        /// The rate charge comes before the identity, phase and duplicate checks, so stale,
        /// malformed and repeated requests still spend tokens; nothing is stored or queued until
        /// every check has passed.
        /// </summary>
        public CommandResult Submit(ActorContext actor, CommandRequest request)
        {
            // While Drain runs, including calls made from handlers, new submissions are refused
            // with QueueFull.
            if (draining) return new CommandResult(request, CommandStatus.QueueFull);
            if (!Envelope(request)) return new CommandResult(request, CommandStatus.Malformed);
            double now; if (!authority.TryNow(out now)) return new CommandResult(request, CommandStatus.ClockFailure);
            authority.CheckDeadline(now); if (!authority.Admitted(actor)) return new CommandResult(request, CommandStatus.Unauthorized);
            PruneSessions();
            Session session; if (!sessions.TryGetValue(actor.SessionId, out session))
            { if (sessions.Count >= 64) return new CommandResult(request, CommandStatus.QueueFull); session = new Session { Actor = actor }; sessions.Add(actor.SessionId, session); }
            if (!Charge(session, request.Kind, now)) return new CommandResult(request, CommandStatus.RateLimited);
            if (!Identity(request)) return new CommandResult(request, CommandStatus.StaleMatch);
            if (!Phase(request.Kind)) return new CommandResult(request, CommandStatus.WrongPhase);
            // Exceptions from policy or configuration lookups during normalization are reported as
            // HandlerFailure instead of reaching the caller.
            CommandRequest normalized; try { if (!Normalize(request, out normalized)) return new CommandResult(request, CommandStatus.Malformed); }
            catch { return new CommandResult(request, CommandStatus.HandlerFailure); }
            string digest = Digest(normalized); Trim(session, now); CacheEntry old;
            // A sequence already in the cache returns its stored result, Queued or final, when the
            // digest matches, and SequenceConflict otherwise; this comes before the LastSequence
            // check so retries of recent commands still get an answer.
            if (session.Cache.TryGetValue(request.Sequence, out old)) return old.Digest == digest ? old.Result : new CommandResult(request, CommandStatus.SequenceConflict);
            // Sequences must rise: with LastSequence 7, a new sequence 7 or 5 that is not in the
            // cache is OldSequence.
            if (request.Sequence <= session.LastSequence) return new CommandResult(request, CommandStatus.OldSequence);
            if (!handlers.ContainsKey(request.Kind)) return new CommandResult(request, CommandStatus.Unregistered);
            // Caps the queue at 256, each session's cache at 384 entries and the ordinal counter
            // at its upper bound.
            if (queue.Count >= 256 || session.Cache.Count >= 384 || ordinal >= 9007199254740991L)
                return new CommandResult(request, CommandStatus.QueueFull);
            System.Collections.Generic.List<EntityKey> selection; CommandStatus ownership;
            try { ownership = Ownership(actor, normalized, out selection); } catch { return new CommandResult(request, CommandStatus.HandlerFailure); }
            if (ownership != CommandStatus.Accepted) return new CommandResult(request, ownership);
            // The ordinal is taken only after all checks pass, so refused requests use no numbers.
            long version = ++ordinal; var result = new CommandResult(request, CommandStatus.Queued, version);
            session.LastSequence = request.Sequence;
            session.Cache.Add(request.Sequence, new CacheEntry { Digest = digest, Result = result, Time = now });
            // The stamp is recorded so Execute can refuse the command if the match state's stamp
            // changed before it runs.
            queue.Enqueue(new Pending { Session = session, Request = normalized, Stamp = authority.State.Stamp, Ordinal = version });
            return result;
        }
        /// <summary>
        /// Runs up to budget queued commands, 1 to 64, in arrival order and returns one result
        /// each; commands left over stay queued for the next call.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<CommandResult> Drain(int budget = 64)
        {
            if (budget < 1 || budget > 64) throw new ArgumentOutOfRangeException("budget");
            if (draining) throw new InvalidOperationException("Command drain is not reentrant.");
            var results = new System.Collections.Generic.List<CommandResult>(); double now;
            // If the clock fails at the start, nothing is dequeued and a single ClockFailure
            // result with no request details is returned.
            if (!authority.TryNow(out now)) { results.Add(new CommandResult(null, CommandStatus.ClockFailure)); return results.AsReadOnly(); }
            authority.CheckDeadline(now); draining = true;
            try
            {
                while (results.Count < budget && queue.Count > 0)
                {
                    Pending pending = queue.Dequeue(); CommandRequest request = pending.Request; CommandResult result; double after;
                    if (!authority.TryNow(out after)) result = new CommandResult(request, CommandStatus.ClockFailure, pending.Ordinal);
                    else { authority.CheckDeadline(after); result = Execute(pending); }
                    // Replaces the cached Queued result with the final one and marks the sequence
                    // finished so Trim may drop it; entries cleared by Invalidate are skipped.
                    CacheEntry cached; if (pending.Session.Cache.TryGetValue(request.Sequence, out cached))
                    { cached.Result = result; cached.Time = after; pending.Session.TerminalOrder.Enqueue(request.Sequence); Trim(pending.Session, after); }
                    results.Add(result);
                }
            }
            finally { draining = false; }
            return results.AsReadOnly();
        }
        /// <summary>
        /// Repeats the identity, stamp, admission and phase checks, normalizes and checks ownership
        /// against current state, then asks the handler to Validate. It reads the clock and repeats
        /// all those checks once more before Commit, so the second round sees any change
        /// CheckDeadline made. Commit receives the selection from the second ownership check.
        /// </summary>
        private CommandResult Execute(Pending pending)
        {
            CommandRequest request = pending.Request; ActorContext actor = pending.Session.Actor;
            CommandResult Result(CommandStatus status, SafeRefusal refusal = SafeRefusal.None)
            { return new CommandResult(request, status, pending.Ordinal, refusal); }
            if (!Identity(request) || !pending.Stamp.Equals(authority.State.Stamp)) return Result(CommandStatus.StaleMatch);
            if (!authority.Admitted(actor)) return Result(CommandStatus.Unauthorized);
            if (!Phase(request.Kind)) return Result(CommandStatus.WrongPhase);
            try
            {
                CommandRequest normalized; if (!Normalize(request, out normalized)) return Result(CommandStatus.Malformed);
                System.Collections.Generic.List<EntityKey> initial; CommandStatus status = Ownership(actor, normalized, out initial);
                if (status != CommandStatus.Accepted) return Result(status);
                CommandExecution execution = new CommandExecution(authority.State, actor, normalized, initial);
                ICommandHandler handler = handlers[request.Kind]; SafeRefusal validation = handler.Validate(execution);
                // A refusal value outside the enum is treated as a handler failure, not passed on.
                if (!Enum.IsDefined(typeof(SafeRefusal), validation)) return Result(CommandStatus.HandlerFailure);
                if (validation != SafeRefusal.None) return Result(CommandStatus.Refused, validation);
                double final; if (!authority.TryNow(out final)) return Result(CommandStatus.ClockFailure);
                authority.CheckDeadline(final);
                if (!Identity(request) || !pending.Stamp.Equals(authority.State.Stamp)) return Result(CommandStatus.StaleMatch);
                if (!Phase(request.Kind)) return Result(CommandStatus.WrongPhase); if (!authority.Admitted(actor)) return Result(CommandStatus.Unauthorized);
                status = Ownership(actor, normalized, out initial); if (status != CommandStatus.Accepted) return Result(status);
                handler.Commit(new CommandExecution(authority.State, actor, normalized, initial));
                return Result(CommandStatus.Accepted);
            }
            catch { return Result(CommandStatus.HandlerFailure); }
        }
    }
}
