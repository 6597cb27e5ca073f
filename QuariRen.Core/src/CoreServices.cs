/*
 * Holds the authoritative state of one match and the rules for changing it. MatchAuthority
 * validates its configuration, owns a MatchState (roster, entities, per-kind id counters, and the
 * uid/epoch/generation identity), and checks inputs before calling MatchState's internal mutators,
 * which do few checks of their own. Actors are admitted through IssueActor, which keeps one live
 * ActorContext per owner. Time comes from an injected clock read through TryNow. Scheduled work
 * sits in a deadline-ordered list and is tied to the MatchStamp current when it was queued, so a
 * restart or epoch reset makes older work stale.
 */
using QuariRen.Definitions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>
    /// Immutable admission record for one player. The constructor rejects out-of-range values, so
    /// every instance has passed these checks.
    /// </summary>
    public sealed class RosterEntry
    {
        public long Owner { get; }
        public int Team { get; }
        public ActorNamespace Namespace { get; }
        public bool Participating { get; }
        public Faction Faction { get; }
        public RosterEntry(long owner, int team, ActorNamespace actorNamespace,
                           bool participating = true,
                           Faction faction = Faction.Vanguard)
        {
            // Faction is checked first, so an undefined faction throws naming "faction" even when
            // other arguments are also bad. Every later failure names "owner", whichever argument
            // is at fault.
            if (!FactionIds.IsDefined(faction)) throw new ArgumentOutOfRangeException("faction");
            Faction = faction;
            // Owner must be non-zero and within ±9007199254740991. Team must be 0 to 64, and 0 is
            // allowed only for a non-participating entry. For example, team 0 with participating
            // true throws, while team 0 with participating false is accepted.
            if (owner == 0 || owner < -9007199254740991L ||
                owner > 9007199254740991L || team < 0 ||
                (participating && team == 0) ||
                team > 64 ||
                !Enum.IsDefined(typeof(ActorNamespace), actorNamespace))
                throw new ArgumentOutOfRangeException("owner");
            Owner = owner; Team = team; Namespace = actorNamespace;
            Participating = participating;
        }
    }

    /// <summary>
    /// Session handle returned by IssueActor. It copies owner, team, namespace and faction from the
    /// roster entry at issue time, and Admitted later compares team and namespace against the
    /// current roster.
    /// </summary>
    public sealed class ActorContext
    {
        /// <summary>
        /// Identity of the issuing authority's private token object. Admitted and RevokeActor
        /// ignore contexts whose issuer differs, so a context from another authority is never
        /// accepted.
        /// </summary>
        internal readonly object Issuer;
        public long Owner { get; } public int Team { get; }
        public ActorNamespace Namespace { get; }
        public string SessionId { get; }
        public Faction Faction { get; }
        /// <summary>
        /// Cleared when a newer context is issued for the same owner or when this one is revoked;
        /// nothing sets it back to true.
        /// </summary>
        internal bool Active = true;
        internal ActorContext(object issuer, RosterEntry entry)
        {
            Issuer = issuer; Owner = entry.Owner; Team = entry.Team;
            Faction = entry.Faction;
            Namespace = entry.Namespace;
            // A fresh 32-hex-digit id is made on each issue, so reissuing to the same owner gives
            // a distinguishable session.
            SessionId = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Identity of a match view: two stamps are equal only if uid, epoch and generation all match.
    /// The default value has a null uid and zero counters.
    /// </summary>
    public readonly struct MatchStamp : IEquatable<MatchStamp>
    {
        public string MatchUid { get; } public long Epoch { get; } public long Generation { get; }
        /// <summary>
        /// This internal constructor skips validation; MatchState.Stamp uses it to build stamps
        /// from live state.
        /// </summary>
        internal MatchStamp(string uid, long epoch, long generation)
        { MatchUid = uid; Epoch = epoch; Generation = generation; }

        /// <summary>
        /// Returns false and leaves stamp as default when the uid or either counter fails the
        /// CoreLimits checks.
        /// </summary>
        public static bool TryCreate(string uid, long epoch, long generation,
                                     out MatchStamp stamp)
        {
            stamp = default(MatchStamp);
            if (!CoreLimits.MatchUid(uid) || !CoreLimits.PositiveId(epoch) ||
                !CoreLimits.PositiveId(generation)) return false;
            stamp = new MatchStamp(uid, epoch, generation); return true;
        }

        /// <summary>
        /// The string comparison is ordinal, and a null uid equals only another null uid.
        /// </summary>
        public bool Equals(MatchStamp other) => MatchUid == other.MatchUid &&
            Epoch == other.Epoch && Generation == other.Generation;
        public override bool Equals(object obj) => obj is MatchStamp s && Equals(s);
        public override int GetHashCode() =>
            (MatchUid?.GetHashCode() ?? 0) ^ Epoch.GetHashCode() ^
            Generation.GetHashCode();
    }

    /// <summary>
    /// Mutable match data owned by a MatchAuthority. The roster is filled only in the constructor;
    /// entities, counters, phase, deadline and identity are changed through internal members.
    /// </summary>
    public sealed class MatchState
    {
        private readonly Dictionary<EntityKey, EntityState> entities =
            new Dictionary<EntityKey, EntityState>();
        private readonly Dictionary<long, RosterEntry> roster =
            new Dictionary<long, RosterEntry>();
        /// <summary>
        /// Next id for each entity kind, indexed by kind value minus one, so kinds 1 to 3 each have
        /// their own sequence starting at 1.
        /// </summary>
        private readonly long[] nextIds = { 1, 1, 1 };

        public string MatchUid { get; internal set; }
        public long Epoch { get; internal set; } = 1;
        public long Generation { get; internal set; } = 1;
        public MatchPhase Phase { get; internal set; }
        public MatchKind Kind { get; }
        public string ContentRevision { get; }
        public string RulesRevision { get; }
        public double MapWidth { get; }
        public double MapHeight { get; }
        public int GridWidth { get; }
        public int GridHeight { get; }
        public int EntityCount => entities.Count;
        public double? Deadline { get; internal set; }
        /// <summary>
        /// Built fresh on each read, so a stamp captured earlier stops matching once the uid, epoch
        /// or generation changes.
        /// </summary>
        public MatchStamp Stamp => new MatchStamp(MatchUid, Epoch, Generation);

        internal MatchState(RosterEntry[] entries, MatchKind kind, string content,
                            string rules, double width, double height, double grid)
        {
            MatchUid = Guid.NewGuid().ToString("N");
            Kind = kind; ContentRevision = content; RulesRevision = rules;
            MapWidth = width; MapHeight = height;
            // Cell counts are rounded down: a width of 770 with grid 8 gives 96 columns, and the
            // 2-unit remainder lies outside the grid.
            GridWidth = (int)Math.Floor(width / grid);
            GridHeight = (int)Math.Floor(height / grid);
            foreach (RosterEntry e in entries) {
                // A null entry or a repeated owner aborts construction, so owners in the roster
                // are unique.
                if (e == null || roster.ContainsKey(e.Owner)) throw new ArgumentException("Invalid roster.");
                roster.Add(e.Owner, e);
            }
        }

        public bool TryGetEntity(EntityKey key, out EntityState entity) =>
            entities.TryGetValue(key, out entity);
        public bool TryGetPlayer(long owner, out RosterEntry entry) =>
            roster.TryGetValue(owner, out entry);

        /// <summary>
        /// Returns a new list sorted by kind, then id, so the order does not depend on dictionary
        /// order. Callers can iterate it while the state changes.
        /// </summary>
        public ReadOnlyCollection<EntityState> SnapshotEntities()
        {
            var list = new List<EntityState>(entities.Values);
            list.Sort((a, b) => a.Key.Kind == b.Key.Kind ?
                a.Key.Id.CompareTo(b.Key.Id) : a.Key.Kind.CompareTo(b.Key.Kind));
            return list.AsReadOnly();
        }

        public ReadOnlyCollection<RosterEntry> SnapshotRoster() =>
            new List<RosterEntry>(roster.Values).AsReadOnly();

        internal bool Add(EntityKind kind, string definition, long owner,
                          WorldPosition position, double hp, double maxHp,
                          double amount, out EntityKey key)
        {
            // The kind is mapped to its counter index; a kind outside 1 to 3 gives an index
            // outside 0 to 2 and is refused.
            key = default(EntityKey); int i = (int)kind - 1;
            // Refuses once 16384 entities exist, or when this kind's counter no longer passes
            // PositiveId.
            if (entities.Count >= 16384 || i < 0 || i >= 3 ||
                !CoreLimits.PositiveId(nextIds[i])) return false;
            // The key embeds the current MatchUid, and the counter is post-incremented: the first
            // unit gets id 1 and the next id 2. Ids are not reused after Remove.
            key = new EntityKey(MatchUid, kind, nextIds[i]++);
            entities.Add(key, new EntityState(key, definition, owner, position, 0, hp, maxHp, amount));
            return true;
        }

        /// <summary>
        /// Replaces only an existing key; it never inserts.
        /// </summary>
        internal bool Replace(EntityState value)
        {
            if (!entities.ContainsKey(value.Key)) return false;
            entities[value.Key] = value; return true;
        }
        internal bool Remove(EntityKey key) => entities.Remove(key);
        internal void Clear()
        {
            // Resets entities, every id counter and the deadline but keeps the roster; the
            // identity is changed separately by RestartToLobby.
            entities.Clear(); for (int i=0;i<3;i++) nextIds[i]=1; Deadline=null;
        }
    }

    /// <summary>
    /// Handle for one queued piece of work, returned by TrySchedule and consumed at most once by
    /// TryExecuteScheduled.
    /// </summary>
    public sealed class ScheduledEvent
    {
        internal readonly MatchAuthority Owner;
        internal readonly IMatchScheduledWork Work;
        /// <summary>
        /// Set just before the work runs, so a token cannot run twice, including from within its
        /// own work.
        /// </summary>
        internal bool Consumed;
        /// <summary>
        /// The stamp is captured at scheduling time, so the event becomes stale after an epoch
        /// reset or restart.
        /// </summary>
        public MatchStamp Stamp { get; } public double Deadline { get; }
        public long Ordinal { get; }
        internal ScheduledEvent(MatchAuthority owner, MatchStamp stamp, double deadline,
                                long ordinal, IMatchScheduledWork work)
        { Owner=owner; Stamp=stamp; Deadline=deadline; Ordinal=ordinal; Work=work; }
    }

    /// <summary>
    /// Validates each change before passing it to MatchState, and owns the sessions, the clock
    /// readings and the schedule.
    /// </summary>
    public sealed class MatchAuthority
    {
        private readonly IMonotonicClock clock;
        private readonly object issuer = new object();
        private readonly Dictionary<long, ActorContext> sessions = new Dictionary<long, ActorContext>();
        private readonly List<ScheduledEvent> scheduled = new List<ScheduledEvent>();
        /// <summary>
        /// lastNow starts at -1, so the first valid reading of 0 or more is accepted; ordinals
        /// start at 1.
        /// </summary>
        private double lastNow = -1; private long nextOrdinal = 1;
        /// <summary>
        /// Raised after RestartToLobby or ResetViewEpoch has changed the match identity.
        /// </summary>
        internal event Action IdentityInvalidated;
        public MatchState State { get; }
        public int PendingEvents => scheduled.Count;

        public MatchAuthority(IMonotonicClock clock, RosterEntry[] roster,
                              MatchKind kind, string contentRevision,
                              string rulesRevision, double mapWidth=768,
                              double mapHeight=768, double gridSize=8)
        {
            if (clock == null || roster == null || roster.Length == 0 ||
                roster.Length > 64) throw new ArgumentException("Clock and bounded roster required.");
            // Revisions must be 1 to 128 characters. Each map side must be positive, at most
            // 1000000, and span 1 to 1000000 grid cells. For example, width 768 with grid 8 gives
            // 96 cells and passes, while width 4 gives 0.5 and is refused.
            if (string.IsNullOrEmpty(contentRevision) || contentRevision.Length > 128 ||
                string.IsNullOrEmpty(rulesRevision) || rulesRevision.Length > 128 ||
                !Enum.IsDefined(typeof(MatchKind), kind) ||
                !CoreLimits.Finite(mapWidth) || !CoreLimits.Finite(mapHeight) ||
                !CoreLimits.Finite(gridSize) || mapWidth <= 0 || mapHeight <= 0 ||
                mapWidth > 1000000 || mapHeight > 1000000 || gridSize <= 0 ||
                mapWidth / gridSize < 1 || mapHeight / gridSize < 1 ||
                mapWidth / gridSize > 1000000 || mapHeight / gridSize > 1000000)
                throw new ArgumentException("Invalid effective match configuration.");
            // The roster array is cloned, so later changes to the caller's array do not reach the
            // state; the entries themselves are immutable.
            this.clock = clock; State = new MatchState(
                (RosterEntry[])roster.Clone(), kind, contentRevision,
                rulesRevision, mapWidth, mapHeight, gridSize);
        }

        /// <summary>
        /// Issues a session only for a participating owner whose namespace matches. Any previous
        /// session for that owner is deactivated, so each owner has at most one live context.
        /// </summary>
        public ActorContext IssueActor(long owner, ActorNamespace actorNamespace)
        {
            RosterEntry entry; if (!State.TryGetPlayer(owner, out entry) ||
                entry.Namespace != actorNamespace || !entry.Participating)
                throw new ArgumentException("Owner not admitted.");
            if (sessions.TryGetValue(owner, out ActorContext old)) old.Active = false;
            var actor = new ActorContext(issuer, entry); sessions[owner] = actor; return actor;
        }

        /// <summary>
        /// Drops the context from the session table only if it is still current, so revoking a
        /// superseded context leaves the newer session intact. Null or foreign contexts are
        /// ignored.
        /// </summary>
        public void RevokeActor(ActorContext actor)
        {
            if (actor != null && actor.Issuer == issuer) {
                actor.Active = false;
                if (sessions.TryGetValue(actor.Owner, out ActorContext current) &&
                    ReferenceEquals(current, actor)) sessions.Remove(actor.Owner);
            }
        }

        /// <summary>
        /// A context is admitted only while it is active, was issued here, is still the owner's
        /// current session, and matches a participating roster entry's team and namespace.
        /// </summary>
        internal bool Admitted(ActorContext actor) => actor != null && actor.Active &&
            actor.Issuer == issuer && sessions.TryGetValue(actor.Owner, out var current) &&
            ReferenceEquals(current, actor) && State.TryGetPlayer(actor.Owner, out var e) &&
            e.Participating && e.Team == actor.Team && e.Namespace == actor.Namespace;

        /// <summary>
        /// Fails on a clock exception, a non-finite or negative value, or a reading below the last
        /// accepted one; equal readings pass. For example, after 5.0 is accepted, 4.9 fails and
        /// lastNow stays 5.0.
        /// </summary>
        internal bool TryNow(out double now)
        {
            try { now = clock.NowSeconds; } catch { now = 0; return false; }
            if (!CoreLimits.Finite(now) || now < 0 || now < lastNow) return false;
            lastNow = now; return true;
        }

        /// <summary>
        /// Moves the match from Lobby to Running. The deadline is optional, but if given it must be
        /// finite and not earlier than the current reading.
        /// </summary>
        public bool Start(double? deadline=null)
        {
            if (State.Phase != MatchPhase.Lobby || !TryNow(out var now) ||
                (deadline.HasValue && (!CoreLimits.Finite(deadline.Value) ||
                deadline.Value < now))) return false;
            State.Deadline = deadline; State.Phase = MatchPhase.Running; return true;
        }
        /// <summary>
        /// Ends only a running match and drops queued work; tokens already handed out then fail
        /// IsCurrent because the phase is no longer Running.
        /// </summary>
        public void End() { if (State.Phase == MatchPhase.Running){ State.Phase=MatchPhase.Ended; scheduled.Clear(); } }
        public void RestartToLobby()
        {
            // This guard runs before any mutation, so an exhausted generation throws with the
            // state unchanged.
            if (State.Generation >= 9007199254740991L) throw new InvalidOperationException("Generation exhausted.");
            // Works from any phase. It bumps the generation, resets the epoch to 1 and draws a new
            // uid, so earlier stamps and entity keys belong to the old identity.
            State.Clear(); scheduled.Clear(); State.Generation++; State.Epoch = 1;
            State.MatchUid = Guid.NewGuid().ToString("N"); State.Phase = MatchPhase.Lobby;
            IdentityInvalidated?.Invoke();
        }
        public void ResetViewEpoch()
        {
            if (State.Epoch >= 9007199254740991L || State.Generation >= 9007199254740991L)
                throw new InvalidOperationException("Identity exhausted.");
            // Keeps entities and phase, but advances both counters so that earlier stamps no
            // longer match.
            State.Epoch++; State.Generation++; scheduled.Clear();
            IdentityInvalidated?.Invoke();
        }

        /// <summary>
        /// Has a side effect: once now reaches the deadline, it ends the match. It then reports
        /// whether the match is still running.
        /// </summary>
        internal bool CheckDeadline(double now)
        {
            if (State.Phase == MatchPhase.Running && State.Deadline.HasValue && now >= State.Deadline.Value) End();
            return State.Phase == MatchPhase.Running;
        }
        public bool IsCurrent(MatchStamp stamp) => stamp.Equals(State.Stamp) && State.Phase == MatchPhase.Running;

        /// <summary>
        /// Both axes are bounded inclusively: X from 0 to MapWidth, Z from 0 to MapHeight.
        /// </summary>
        private bool ValidPosition(WorldPosition position) => position.IsFinite &&
            position.X >= 0 && position.Z >= 0 && position.X <= State.MapWidth && position.Z <= State.MapHeight;
        /// <summary>
        /// Owner 0 is accepted without a roster entry; any other owner must be in the roster.
        /// </summary>
        private bool ValidOwner(long owner) => owner == 0 || State.TryGetPlayer(owner, out _);

        public bool TryAddEntity(EntityKind kind, string definitionId, long owner,
                                 WorldPosition position, double hp, double maxHp,
                                 double resourceAmount, out EntityKey key)
        {
            key = default(EntityKey);
            // Allowed in Lobby and Running. Hit points must lie between 0 and maxHp, and maxHp
            // must be positive except for resources. The resource amount must be finite and
            // non-negative.
            if (State.Phase == MatchPhase.Ended || !CoreLimits.DefinitionId(definitionId) ||
                !ValidOwner(owner) || !ValidPosition(position) || !CoreLimits.Finite(hp) ||
                !CoreLimits.Finite(maxHp) || hp < 0 || maxHp < 0 || hp > maxHp ||
                (kind != EntityKind.Resource && maxHp <= 0) ||
                (!CoreLimits.Finite(resourceAmount) || resourceAmount < 0)) return false;
            return State.Add(kind, definitionId, owner, position, hp, maxHp, resourceAmount, out key);
        }

        public bool TryUpdateEntity(EntityKey key, long owner, WorldPosition position,
                                    double headingRadians, double hp,
                                    double resourceAmount)
        {
            // Maximum hit points come from the existing entity and cannot change here, so hp is
            // bounded by old.MaxHitPoints.
            if (State.Phase == MatchPhase.Ended || !State.TryGetEntity(key, out EntityState old) ||
                !ValidOwner(owner) || !ValidPosition(position) || !CoreLimits.Finite(headingRadians) ||
                !CoreLimits.Finite(hp) || hp < 0 || hp > old.MaxHitPoints ||
                !CoreLimits.Finite(resourceAmount) || resourceAmount < 0) return false;
            return State.Replace(old.With(owner, position, headingRadians, hp, resourceAmount));
        }
        public bool RemoveEntity(EntityKey key) => State.Phase != MatchPhase.Ended && State.Remove(key);

        public bool TrySchedule(double deadline, IMatchScheduledWork work, out ScheduledEvent token)
        {
            token = null;
            // Needs the Running phase, fewer than 1024 queued events, a usable ordinal, a clock
            // reading, and a deadline that is not in the past. CheckDeadline runs last and may end
            // the match, in which case nothing is queued.
            if (work == null || State.Phase != MatchPhase.Running ||
                scheduled.Count >= 1024 ||
                nextOrdinal > 9007199254740991L ||
                !CoreLimits.Finite(deadline) || !TryNow(out double now) ||
                deadline < now || !CheckDeadline(now)) return false;
            token = new ScheduledEvent(this, State.Stamp, deadline, nextOrdinal++, work);
            // Scans back past later deadlines, so the list stays sorted and equal deadlines keep
            // insertion order. With deadlines 2, 5, 5, 9, a new 5 skips the 9 and goes in at index
            // 3.
            int i = scheduled.Count;
            while (i > 0 && scheduled[i - 1].Deadline > deadline) i--;
            scheduled.Insert(i, token); return true;
        }
        public bool TryExecuteScheduled(ScheduledEvent token)
        {
            // Runs only a token of this authority that is unconsumed, whose stamp is still current
            // after the deadline check, and whose deadline has arrived.
            if (token == null || !ReferenceEquals(token.Owner, this) || token.Consumed ||
                !TryNow(out double now) || !CheckDeadline(now) || !IsCurrent(token.Stamp) ||
                now < token.Deadline) return false;
            // The token is consumed and dequeued before the work runs; if the work throws, the
            // result is false and the token stays consumed.
            token.Consumed = true; scheduled.Remove(token);
            try { token.Work.Execute(this); } catch { return false; }
            return true;
        }
        /// <summary>
        /// Runs due events from the head of the queue, at most budget of them (1 to 64).
        /// </summary>
        public int DrainScheduled(int budget=64)
        {
            if (budget < 1 || budget > 64) throw new ArgumentOutOfRangeException("budget");
            int executed=0;
            while (executed < budget && scheduled.Count > 0) {
                // Stops when the clock fails, the match stops running, or the head is not yet due.
                // Because the list is sorted, no later event can be due either.
                if (!TryNow(out double now) || !CheckDeadline(now) || scheduled[0].Deadline > now) break;
                // The head is removed and counted before execution, so the result includes events
                // that were stale or whose work failed. TryExecuteScheduled's own removal then
                // finds nothing.
                ScheduledEvent token=scheduled[0]; scheduled.RemoveAt(0); executed++;
                TryExecuteScheduled(token);
            }
            return executed;
        }
    }
}
