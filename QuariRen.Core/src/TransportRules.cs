using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Transport rules: load/unload. Loaded passengers are remembered per
    /// transport and respawned around it on unload. Selected units outside
    /// the load radius become pending approaches that Tick resolves once they
    /// are close enough. State is bound to one match generation and is
    /// cleared when that generation's identity is invalidated.
    /// </summary>
    public sealed class TransportRules : ICommandHandler
    {
        /// <summary>One stored passenger: enough to recreate it on unload.</summary>
        private sealed class PassengerRecord
        {
            /// <summary>Locked unit definition id.</summary>
            public string DefinitionId { get; }
            /// <summary>Remembered hit points; never regenerates.</summary>
            public double HitPoints { get; }
            /// <summary>Remembered maximum hit points.</summary>
            public double MaxHitPoints { get; }

            public PassengerRecord(string definitionId, double hitPoints, double maxHp)
            {
                DefinitionId = definitionId;
                HitPoints = hitPoints;
                MaxHitPoints = maxHp;
            }
        }

        /// <summary>A pending load approach: a unit walking toward its transport.</summary>
        private sealed class PendingApproach
        {
            /// <summary>Transport the unit is approaching.</summary>
            public EntityKey Target { get; }
            /// <summary>
            /// Issuing actor; the approach is dropped once this actor is no
            /// longer admitted to the match.
            /// </summary>
            public ActorContext Actor { get; }

            public PendingApproach(EntityKey target, ActorContext actor)
            {
                Target = target;
                Actor = actor;
            }
        }

        /// <summary>Running match generation this rules object is bound to.</summary>
        private readonly MatchAuthority authority;
        /// <summary>Occupancy grid for cell-valid spawn points.</summary>
        private readonly OccupancyGrid occupancy;
        /// <summary>Match stamp captured at construction.</summary>
        private readonly MatchStamp initialStamp;
        /// <summary>Whether the identity-invalidation handler has been detached.</summary>
        private bool unsubscribed;

        /// <summary>
        /// Transport entity key -> ORDERED passengers: oldest first, fully
        /// unloaded in REVERSE (newest-loaded) order.
        /// </summary>
        private readonly Dictionary<EntityKey, List<PassengerRecord>> transports =
            new Dictionary<EntityKey, List<PassengerRecord>>();

        /// <summary>
        /// Pending load approaches keyed by the approaching UNIT's key: one
        /// load per unit; re-ordering replaces it. Resolved by Tick.
        /// </summary>
        private readonly Dictionary<EntityKey, PendingApproach> pendingApproaches =
            new Dictionary<EntityKey, PendingApproach>();

        /// <summary>External revocation flag.</summary>
        private bool isValid = true;

        /// <summary>Simulation time of the last processed tick; time never runs backward.</summary>
        private double lastTickTime = double.NegativeInfinity;

        /// <summary>Running match generation this rules object was bound to.</summary>
        public MatchStamp Stamp => initialStamp;
        /// <summary>Authoritative match owner.</summary>
        public MatchAuthority Authority => authority;
        /// <summary>Occupancy grid used for spawn legality.</summary>
        public OccupancyGrid Occupancy => occupancy;

        /// <summary>Validity flag plus the bound generation identity as observed live.</summary>
        public bool IsValid => isValid && occupancy.IsValid &&
                               authority.State.Stamp.Equals(initialStamp) &&
                               occupancy.Stamp.Equals(initialStamp) &&
                               authority.State.Phase != MatchPhase.Ended;

        public TransportRules(MatchAuthority authority, OccupancyGrid occupancy)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.occupancy = occupancy ?? throw new ArgumentNullException("occupancy");
            // Both inputs must belong to the same match generation, or spawn checks would read a
            // different map than the rules act on.
            if (!authority.State.Stamp.Equals(occupancy.Stamp))
                throw new ArgumentException("OccupancyGrid stamp must match MatchAuthority stamp.", "occupancy");
            initialStamp = authority.State.Stamp;
            authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        /// <summary>Revokes this rules object and drops all transport bookkeeping.</summary>
        public void Invalidate()
        {
            // Safe to call again: after the first call the flag is false and the handler is
            // detached, so the method returns at once.
            if (!isValid && unsubscribed) return;
            isValid = false;
            if (!unsubscribed)
            {
                unsubscribed = true;
                // Detaching the handler keeps the authority from holding this object alive and
                // calling it after it is revoked.
                authority.IdentityInvalidated -= OnIdentityInvalidated;
            }
            pendingApproaches.Clear();
            transports.Clear();
        }

        /// <summary>Transport a unit is currently approaching to load into, if any.</summary>
        public bool TryGetLoadTarget(EntityKey unit, out EntityKey transport)
        {
            if (!IsValid)
            {
                transport = default(EntityKey);
                return false;
            }
            PendingApproach pending;
            if (pendingApproaches.TryGetValue(unit, out pending))
            {
                transport = pending.Target;
                return true;
            }
            transport = default(EntityKey);
            return false;
        }

        /// <summary>Drops a unit's pending load approach.</summary>
        public void CancelLoad(EntityKey unit)
        {
            pendingApproaches.Remove(unit);
        }

        /// <summary>Removed entity: a dead unit cannot load, a dead transport loses its passengers.</summary>
        public void OnEntityRemoved(EntityKey key)
        {
            // A pending approach of the dead unit: drop silently.
            pendingApproaches.Remove(key);

            // An approach TOWARD this transport that has not resolved is cleared.
            Dictionary<EntityKey, PendingApproach>.Enumerator it = pendingApproaches.GetEnumerator();
            // Keys are gathered into a list first because removing from the dictionary during
            // enumeration would throw.
            List<EntityKey> toClear = new List<EntityKey>();
            while (it.MoveNext())
                if (it.Current.Value.Target.Equals(key)) toClear.Add(it.Current.Key);
            for (int ix = 0; ix < toClear.Count; ix++) pendingApproaches.Remove(toClear[ix]);

            // A transport that dies loses its ENTIRE ORDERED queue immediately.
            if (transports.ContainsKey(key)) transports.Remove(key);
        }

        /// <summary>Passengers carried by a player's living transports, capped at 16,384.</summary>
        public int PassengerCount(long owner)
        {
            // Only an ACTIVE generation's transport bookkeeping counts.
            if (!IsValid || authority.State.Phase == MatchPhase.Ended || !authority.IsCurrent(initialStamp)) return 0;
            int n = 0;
            var d = transports.GetEnumerator();
            while (d.MoveNext())
            {
                // Destroyed or foreign transports do not count.
                EntityState tr;
                if (!authority.State.TryGetEntity(d.Current.Key, out tr)) continue;
                if (tr.Owner != owner || tr.HitPoints <= 0) continue;
                List<PassengerRecord> p = d.Current.Value;
                n += p.Count;
            }
            // Example: transports holding 10,000 and 8,000 passengers report 16,384.
            return Math.Min(n, 16384);
        }

        /// <summary>
        /// Host-internal READBACK: a detached snapshot of every living
        /// transport's passengers, ordered by transport id.
        /// </summary>
        public ReadOnlyCollection<TransportSnapshot> SnapshotTransports()
        {
            if (!IsValid || authority.State.Phase == MatchPhase.Ended || !authority.IsCurrent(initialStamp)) return new ReadOnlyCollection<TransportSnapshot>(new List<TransportSnapshot>());
            List<TransportSnapshot> result = new List<TransportSnapshot>();
            MatchStamp current = authority.State.Stamp;
            var it = transports.GetEnumerator();
            while (it.MoveNext())
            {
                EntityKey transKey = it.Current.Key;
                EntityState transport;
                if (!authority.State.TryGetEntity(transKey, out transport) || transport.HitPoints <= 0) continue;

                // Capacity from the definition; 0 when unknown.
                int cap = 0;
                UnitDefinition daoDef;
                if (UnitDefinitions.TryGet(transport.DefinitionId, out daoDef) && daoDef.Capacity != null) cap = daoDef.Capacity.Value;

                List<PassengerSnapshot> ordered = new List<PassengerSnapshot>();
                List<PassengerRecord> aq = it.Current.Value;
                for (int i = 0; i < aq.Count; i++)
                {
                    PassengerRecord rec = aq[i];
                    ordered.Add(new PassengerSnapshot(rec.DefinitionId, rec.HitPoints, rec.MaxHitPoints));
                }
                result.Add(new TransportSnapshot(current, transKey,
                    transport.Owner, cap, ordered));
            }
            // Deterministic ascending transport key order for the readback.
            result.Sort(delegate(TransportSnapshot a, TransportSnapshot b)
                        { return a.Transport.Id.CompareTo(b.Transport.Id); });
            return new ReadOnlyCollection<TransportSnapshot>(result);
        }

        /// <summary>Locked load radius; constant fallback on malformed definitions.</summary>
        private double GetLoadRadius()
        {
            // A null default definition or a throw while reading it both fall back to 12.
            try { return GameDefinition.Default != null ? GameDefinition.Default.LoadRadius : 12.0; }
            catch { return 12.0; }
        }

        /// <summary>Inspect payload and state without mutation.</summary>
        public SafeRefusal Validate(CommandExecution execution)
        {
            // A revoked/ended generation cannot plan or mutate transport bookkeeping.
            if (!IsValid || authority.State.Phase != MatchPhase.Running || !authority.IsCurrent(initialStamp)) return SafeRefusal.ProducerUnavailable;

            if (execution == null || execution.Actor == null ||
                execution.Request == null || execution.Request.Payload == null)
                return SafeRefusal.ProducerUnavailable;

            if (!authority.Admitted(execution.Actor)) return SafeRefusal.ProducerUnavailable;
            double now;
            if (!authority.TryNow(out now)) return SafeRefusal.ProducerUnavailable;
            if (authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value)
                return SafeRefusal.ProducerUnavailable;

            switch (execution.Request.Kind)
            {

                case CommandKind.LoadTransport:
                {
                    EntityKey transKey = execution.Request.Payload.Target;
                    if (!transKey.IsValid || transKey.Kind != EntityKind.Unit)
                        return SafeRefusal.ProducerUnavailable;

                    EntityState tst;
                    if (!authority.State.TryGetEntity(transKey, out tst))
                        return SafeRefusal.ProducerUnavailable;
                    if (tst.Owner != execution.Actor.Owner || tst.HitPoints <= 0)
                        return SafeRefusal.ProducerUnavailable;
                    UnitDefinition daoDef;
                    if (!UnitDefinitions.TryGet(tst.DefinitionId, out daoDef) ||
                        !(daoDef.IsTransport ?? false) ||
                        (daoDef.Capacity ?? 0) <= 0)
                        return SafeRefusal.ProducerUnavailable;

                    int cap = daoDef.Capacity.Value;
                    List<PassengerRecord> aq;
                    int cur = transports.TryGetValue(transKey, out aq) ? aq.Count : 0;
                    // A full transport is refused with UnitLimit, not the generic refusal.
                    if (cur >= cap) return SafeRefusal.UnitLimit;

                    ReadOnlyCollection<EntityKey> owned = execution.OwnedSelection;
                    if (owned == null || owned.Count == 0) return SafeRefusal.ProducerUnavailable;

                    // At least one owned, living, non-transport infantry unit
                    // must be selected; distance is not required here, since a
                    // distant unit may approach.
                    bool anyEligiblePassenger = false;
                    for (int i = 0; i < owned.Count; i++)
                    {
                        EntityKey k = owned[i];
                        // The transport may be in the selection too, but it is never counted as
                        // its own passenger.
                        if (k.Equals(transKey)) continue;   // a transport is not its own passenger
                        if (k.Kind != EntityKind.Unit) continue;
                        EntityState st;
                        if (!authority.State.TryGetEntity(k, out st) ||
                            st.HitPoints <= 0) continue;
                        if (st.Owner != execution.Actor.Owner) continue;
                        UnitDefinition dp;
                        if (!UnitDefinitions.TryGet(st.DefinitionId, out dp) ||
                            dp.Category != UnitCategory.Infantry ||
                            (dp.IsTransport ?? false))
                            continue;
                        anyEligiblePassenger = true;
                        break;
                    }
                    return anyEligiblePassenger
                           ? SafeRefusal.None
                           : SafeRefusal.ProducerUnavailable;
                }

                case CommandKind.UnloadTransport:
                {
                    EntityKey transKey = execution.Request.Payload.Target;
                    if (!transKey.IsValid || transKey.Kind != EntityKind.Unit)
                        return SafeRefusal.ProducerUnavailable;

                    EntityState tst;
                    if (!authority.State.TryGetEntity(transKey, out tst))
                        return SafeRefusal.ProducerUnavailable;
                    if (tst.Owner != execution.Actor.Owner || tst.HitPoints <= 0)
                        return SafeRefusal.ProducerUnavailable;
                    UnitDefinition daoDef;
                    if (!UnitDefinitions.TryGet(tst.DefinitionId, out daoDef) ||
                        !(daoDef.IsTransport ?? false))
                        return SafeRefusal.ProducerUnavailable;

                    List<PassengerRecord> aq;
                    int cur = transports.TryGetValue(transKey, out aq) ? aq.Count : 0;
                    // Unload is refused when nothing is aboard, including for a transport that has
                    // never loaded.
                    if (cur == 0) return SafeRefusal.ProducerUnavailable;
                    return SafeRefusal.None;
                }


                default: return SafeRefusal.ProducerUnavailable;
            }
        }

        /// <summary>Applies a validated load or unload.</summary>
        public void Commit(CommandExecution execution)
        {
            if (Validate(execution) != SafeRefusal.None) return;
            double forwardNow;
            // Commit repeats the full Validate because state may have changed since the command
            // was checked; a passed deadline also stops it here.
            if (authority.TryNow(out forwardNow) && !authority.CheckDeadline(forwardNow)) return;
            if (execution.Request.Kind == CommandKind.LoadTransport)
            {
                EntityKey transKey = execution.Request.Payload.Target;
                EntityState transport;
                if (!authority.State.TryGetEntity(transKey, out transport)) return;
                UnitDefinition dao;
                if (!UnitDefinitions.TryGet(transport.DefinitionId, out dao) ||
                    (dao.Capacity ?? 0) <= 0)
                    return;
                int cap = dao.Capacity.Value;
                List<PassengerRecord> aq;
                // The passenger list is created on the first load, so a transport has an entry
                // only after something loads or approaches through Tick.
                if (!transports.TryGetValue(transKey, out aq)) { aq = new List<PassengerRecord>(); transports[transKey] = aq; }

                // Eligible units inside the load radius board at once while
                // free slots remain; eligible units outside it start a pending
                // approach.
                double loadRadius = GetLoadRadius();
                // Distances are compared squared to avoid a square root; only X and Z count, so
                // height is ignored.
                double radiusSq = loadRadius * loadRadius;
                ReadOnlyCollection<EntityKey> owned = execution.OwnedSelection;
                for (int i = 0; i < owned.Count; i++)
                {
                    EntityKey key = owned[i];
                    if (key.Equals(transKey)) continue;
                    if (key.Kind != EntityKind.Unit) continue;
                    EntityState passenger;
                    if (!authority.State.TryGetEntity(key, out passenger) ||
                        passenger.HitPoints <= 0) continue;
                    if (passenger.Owner != execution.Actor.Owner) continue;
                    UnitDefinition dp;
                    if (!UnitDefinitions.TryGet(passenger.DefinitionId, out dp) ||
                        dp.Category != UnitCategory.Infantry ||
                        (dp.IsTransport ?? false)) continue;

                    double dx = passenger.Position.X - transport.Position.X;
                    double dz = passenger.Position.Z - transport.Position.Z;
                    // Only units inside the radius board at once; the capacity check runs per
                    // unit, so the selection is taken in order until the transport is full.
                    if (aq.Count < cap && dx * dx + dz * dz <= radiusSq)
                    {
                        aq.Add(new PassengerRecord(passenger.DefinitionId,
                                                   passenger.HitPoints, passenger.MaxHitPoints));
                        // The record is added before the unit is removed, and removed again if
                        // removal fails, so a passenger is never both on the map and aboard.
                        if (!authority.RemoveEntity(key))
                        {
                            // Undo the record if the unit could not be removed.
                            aq.RemoveAt(aq.Count - 1);
                        }
                        else
                        {
                            // A unit that boarded cannot keep an older approach to another
                            // transport.
                            pendingApproaches.Remove(key);
                        }
                    }
                    else if (aq.Count < cap)
                    {
                        pendingApproaches[key] = new PendingApproach(transKey, execution.Actor);
                    }
                }
            }
            else if (execution.Request.Kind == CommandKind.UnloadTransport)
            {
                EntityKey transKey = execution.Request.Payload.Target;
                if (!transports.TryGetValue(transKey, out List<PassengerRecord> unloadQueue)) return;
                if (unloadQueue.Count == 0) return;
                EntityState transport;
                if (!authority.State.TryGetEntity(transKey, out transport)) return;

                // The whole ORDERED queue spawns in REVERSE order, each on a
                // legal cell. A passenger that cannot be placed legally
                // remains aboard and remembered.
                int total = unloadQueue.Count;
                // Walking from the back lets RemoveAt(i) drop a placed passenger without shifting
                // the indices still to visit, and spawns the newest passenger first.
                for (int i = total - 1; i >= 0; i--)
                {
                    PassengerRecord rec = unloadQueue[i];
                    UnitDefinition def;
                    if (!UnitDefinitions.TryGet(rec.DefinitionId, out def)) continue;

                    // Deterministic distinct slots around the transport:
                    // slot k at angle 2*pi*k/total, radius 10.
                    double angle = (double)(i + 1) / Math.Max(1, total) * Math.PI * 2;
                    // Slots are evenly spaced by the queue size at the start of the unload, so
                    // skipped passengers leave their slots empty rather than shifting the others.
                    // Example: with total 4, index 3 sits at angle 2*pi, index 0 at pi/2.
                    const double radius = 10.0;
                    double x = transport.Position.X + Math.Cos(angle) * radius;
                    double z = transport.Position.Z + Math.Sin(angle) * radius;
                    var slot = new WorldPosition(x, 0, z);
                    if (!IsSpawnPositionLegal(slot, def, transKey)) continue;

                    // Remembered HP capped at the definition's max.
                    double max = def.Hp;
                    // The remembered value is capped by the current definition's Hp, so a
                    // definition lowered since loading limits the spawn. Example: remembered 120
                    // with Hp 100 spawns at 100.
                    double newHp = Math.Min(max, rec.HitPoints);
                    // A stored record at zero or negative hit points still comes back with 1 HP,
                    // so a passenger is never spawned dead.
                    if (newHp <= 0) newHp = 1;   // never spawn a corpse
                    EntityKey unloaded;
                    if (!authority.TryAddEntity(EntityKind.Unit, rec.DefinitionId, transport.Owner,
                        slot, newHp, max, 0, out unloaded)) continue;
                    unloadQueue.RemoveAt(i);
                }
                // The entry is only removed once every passenger is placed; anyone left stays
                // aboard for a later unload.
                if (unloadQueue.Count == 0) transports.Remove(transKey);
            }
        }

        /// <summary>
        /// Whether a spawn of def at pos succeeds: on a walkable in-world
        /// cell; when def.Footprint > 0 every cell under the footprint must
        /// be walkable too; and it must not overlap any living ground unit
        /// (circle approximation).
        /// </summary>
        private bool IsSpawnPositionLegal(WorldPosition pos, UnitDefinition def, EntityKey transportKey)
        {
            if (!pos.IsFinite || pos.X < 0 || pos.Z < 0 ||
                pos.X > authority.State.MapWidth || pos.Z > authority.State.MapHeight)
                return false;
            int sx, sz;
            if (!occupancy.WorldToCell(pos.X, pos.Z, out sx, out sz)) return false;
            if (!occupancy.IsInBounds(sx, sz) || !occupancy.IsWalkable(sx, sz)) return false;
            // Even a zero footprint still needs its centre cell walkable; a positive footprint
            // checks every cell in the square of side Footprint around pos.
            if (def.Footprint > 0)
            {
                // Cells under the footprint must also be walkable & in bounds.
                double hs = def.Footprint * 0.5;
                int minX, minZ, maxX, maxZ;
                if (!occupancy.WorldToCell(pos.X - hs, pos.Z - hs, out minX, out minZ) ||
                    !occupancy.WorldToCell(pos.X + hs, pos.Z + hs, out maxX, out maxZ))
                    return false;
                for (int gx = minX; gx <= maxX; gx++)
                    for (int gz = minZ; gz <= maxZ; gz++)
                        if (!occupancy.IsInBounds(gx, gz) || !occupancy.IsWalkable(gx, gz)) return false;
            }
            // No overlap with living ground units (circle approximation).
            ReadOnlyCollection<EntityState> all = authority.State.SnapshotEntities();
            for (int i = 0; i < all.Count; i++)
            {
                EntityState other = all[i];
                if (other.Key.Kind != EntityKind.Unit || other.HitPoints <= 0) continue;
                UnitDefinition odef;
                // Air units never block a ground spawn.
                if (UnitDefinitions.TryGet(other.DefinitionId, out odef) && (odef.IsAir ?? false)) continue;
                double dx = other.Position.X - pos.X, dz = other.Position.Z - pos.Z;
                double dist2 = dx * dx + dz * dz;
                // Other units with no definition or no footprint count as size 1.
                double otherRad = odef != null && odef.Footprint > 0 ? odef.Footprint : 1.0;
                double myRad = def.Footprint > 0 ? def.Footprint : 1.0;
                // The two sizes act as diameters, so the clearance is their mean with a floor of
                // 1. Example: footprints 2 and 4 need a distance of at least 3.
                double minDist = (myRad + otherRad) * 0.5;
                if (minDist < 1.0) minDist = 1.0;
                if (dist2 < minDist * minDist) return false;
            }
            return true;
        }

        /// <summary>Drops destroyed transports and resolves pending load approaches.</summary>
        public void Tick(double dt, double now)
        {
            if (double.IsNaN(dt) || double.IsInfinity(dt) || dt < 0 ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0 ||
                !IsValid || authority.State.Phase != MatchPhase.Running || !authority.IsCurrent(initialStamp)) return;
            double currentSimulationTime;
            if (!authority.TryNow(out currentSimulationTime) ||
                Math.Abs(now - currentSimulationTime) > 0.001d) return;
            // A clock that went backward skips the whole tick, and lastTickTime keeps the higher
            // value.
            if (currentSimulationTime < lastTickTime) return;   // time reverse: no-op this tick
            lastTickTime = currentSimulationTime;
            if (!authority.CheckDeadline(currentSimulationTime)) return;

            // Stale transports (destroyed since last tick) hold nothing.
            List<EntityKey> stale = new List<EntityKey>();
            var it0 = transports.GetEnumerator();
            while (it0.MoveNext())
            {
                EntityState t;
                if (!authority.State.TryGetEntity(it0.Current.Key, out t) || t.HitPoints <= 0) stale.Add(it0.Current.Key);
            }
            int si = 0;
            while (si < stale.Count) { transports.Remove(stale[si]); si++; }

            if (pendingApproaches.Count == 0) return;            // nothing pending this tick

            // The pending approaches are copied first because the loop removes entries, and
            // removing from a dictionary while enumerating it would throw.
            List<KeyValuePair<EntityKey, PendingApproach>> tick =
                new List<KeyValuePair<EntityKey, PendingApproach>>(pendingApproaches);
            double radius = GetLoadRadius();
            double radiusSq = radius * radius;
            for (int i = 0; i < tick.Count; i++)
            {
                EntityKey unitKey = tick[i].Key;
                PendingApproach p = tick[i].Value;
                EntityKey transKey = p.Target;
                EntityState passenger, transport;
                UnitDefinition daoDef;
                // Each check that fails drops the approach for good, because the unit, transport,
                // owner or definition can no longer make the load valid.
                if (!authority.Admitted(p.Actor))
                {
                    // Actor left the match: drop.
                    pendingApproaches.Remove(unitKey);
                    continue;
                }
                if (!authority.State.TryGetEntity(unitKey, out passenger) || passenger.HitPoints <= 0)
                {
                    pendingApproaches.Remove(unitKey);
                    continue;
                }

                if (!authority.State.TryGetEntity(transKey, out transport) || transport.HitPoints <= 0)
                {
                    pendingApproaches.Remove(unitKey);
                    continue;
                }

                if (transport.Owner != p.Actor.Owner || passenger.Owner != p.Actor.Owner)
                {
                    pendingApproaches.Remove(unitKey);
                    continue;
                }

                if (!UnitDefinitions.TryGet(transport.DefinitionId, out daoDef) ||
                    !(daoDef.IsTransport ?? false) || (daoDef.Capacity ?? 0) <= 0)
                {
                    pendingApproaches.Remove(unitKey);
                    continue;
                }

                int cap = daoDef.Capacity.Value;
                List<PassengerRecord> aq;
                if (!transports.TryGetValue(transKey, out aq)) { aq = new List<PassengerRecord>(); transports[transKey] = aq; }
                // A full transport ends the approach rather than keeping it waiting for a free
                // slot.
                if (aq.Count >= cap) { pendingApproaches.Remove(unitKey); continue; }

                UnitDefinition dp;
                if (!UnitDefinitions.TryGet(passenger.DefinitionId, out dp) ||
                    dp.Category != UnitCategory.Infantry || (dp.IsTransport ?? false))
                {
                    pendingApproaches.Remove(unitKey);
                    continue;
                }

                double dx = passenger.Position.X - transport.Position.X;
                double dz = passenger.Position.Z - transport.Position.Z;
                // A unit still outside the radius keeps its approach and is checked again on the
                // next tick.
                if (dx * dx + dz * dz <= radiusSq)
                {
                    aq.Add(new PassengerRecord(passenger.DefinitionId,
                                               passenger.HitPoints, passenger.MaxHitPoints));
                    if (!authority.RemoveEntity(unitKey))
                    {
                        // Unit could not be removed: roll back the record.
                        aq.RemoveAt(aq.Count - 1);
                    }
                    else
                    {
                        pendingApproaches.Remove(unitKey);
                    }
                }
            }
        }
    }
}
