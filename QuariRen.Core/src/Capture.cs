/*
 * Runs engineer captures of buildings held by another player and team. A capture is registered per
 * engineer after validation. Each Tick re-validates every capture in engineer-id order and, once
 * the engineer is in range, hands the building to the engineer's owner, clears its production
 * queue, pays any capture bonus, consumes the engineer and refreshes economy and visibility. The
 * constructor demands that all rule objects share one authority, building registry and occupancy
 * grid, and that visibility carries the same stamp. An identity invalidation from the authority
 * makes the rules permanently inactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Immutable view of one pending capture; Owner is the engineer's owner, and SnapshotCaptures
    /// always fills Progress with 0.
    /// </summary>
    public sealed class NeutralCaptureSnapshot { public MatchStamp Stamp { get; } public EntityKey Engineer { get; } public EntityKey Target { get; } public double Progress { get; } public long Owner { get; } public NeutralCaptureSnapshot(MatchStamp stamp, EntityKey engineer, EntityKey target, double progress, long owner) { Stamp = stamp; Engineer = engineer; Target = target; Progress = progress; Owner = owner; } }
    public sealed class NeutralRules
    {
        /// <summary>
        /// TargetOwner is the building's owner when the capture began; if the building changes
        /// hands first, Eligible fails and the capture is dropped.
        /// </summary>
        private sealed class Capture { internal ActorContext Actor; internal EntityKey Engineer, Target; internal long TargetOwner; }
        /// <summary>
        /// Keyed by engineer, so one engineer holds at most one capture; lastNow keeps accepted
        /// Tick times non-decreasing; invalid is a one-way latch.
        /// </summary>
        private readonly MatchAuthority authority; private readonly BuildingRules buildings; private readonly EconomyRules economy; private readonly TeamVisibility visibility; private readonly ProductionRules production; private readonly MatchStamp stamp; private readonly Dictionary<EntityKey, Capture> captures = new Dictionary<EntityKey, Capture>(); private double lastNow = -1; private bool invalid;
        /// <summary>
        /// The stamp is taken once here, so these rules serve only the match current at
        /// construction; Invalidate later removes the subscription.
        /// </summary>
        public NeutralRules(MatchAuthority authority, BuildingRules buildings, EconomyRules economy, TeamVisibility visibility, ProductionRules production) { this.authority = authority ?? throw new ArgumentNullException("authority"); this.buildings = buildings ?? throw new ArgumentNullException("buildings"); this.economy = economy ?? throw new ArgumentNullException("economy"); this.visibility = visibility ?? throw new ArgumentNullException("visibility"); this.production = production ?? throw new ArgumentNullException("production"); stamp = authority.State.Stamp; if (!ReferenceEquals(buildings.Authority, authority) || !ReferenceEquals(economy.Authority, authority) || !ReferenceEquals(production.Authority, authority) || !ReferenceEquals(economy.Buildings, buildings) || !ReferenceEquals(production.Buildings, buildings) || !ReferenceEquals(production.Economy, economy) || !ReferenceEquals(economy.Occupancy, buildings.Occupancy) || !ReferenceEquals(production.Occupancy, buildings.Occupancy) || !visibility.Stamp.Equals(stamp)) throw new ArgumentException("Rules must share a match graph."); authority.IdentityInvalidated += Invalidate; }
        /// <summary>
        /// Gate for all work: fails after invalidation, when the stamp is no longer current, when
        /// any subsystem is invalid, when the clock cannot be read, or once the clock reaches the
        /// deadline.
        /// </summary>
        private bool Active() { double now; return !invalid && authority.IsCurrent(stamp) && buildings.IsValid && economy.IsValid && production.IsValid && visibility.Stamp.Equals(stamp) && authority.TryNow(out now) && (!authority.State.Deadline.HasValue || now < authority.State.Deadline.Value); }
        private bool Eligible(Capture capture, out EntityState engineer, out EntityState target)
        {
            engineer = null; target = null; BuildingDefinition d; RosterEntry owner; BuildingSnapshot snapshot;
            // Requires an admitted actor, a live unit of definition Engineer owned by the actor,
            // and a live building still held by the recorded owner, different from the engineer's
            // owner, known to the registry and not a mine.
            if (!authority.Admitted(capture.Actor) || !authority.State.TryGetEntity(capture.Engineer, out engineer) || engineer.Key.Kind != EntityKind.Unit || engineer.DefinitionId != "Engineer" || engineer.HitPoints <= 0 || engineer.Owner != capture.Actor.Owner || !authority.State.TryGetEntity(capture.Target, out target) || target.Key.Kind != EntityKind.Building || target.HitPoints <= 0 || target.Owner != capture.TargetOwner || target.Owner == engineer.Owner || !buildings.TryGetBuildingSnapshot(target.Key, out snapshot) || !BuildingDefinitions.TryGet(target.DefinitionId, out d) || d.IsMine == true) return false;
            // Owners without a roster entry pass this team check.
            if (authority.State.TryGetPlayer(target.Owner, out owner) && owner.Team == capture.Actor.Team) return false;
            return visibility.IsVisible(stamp, capture.Actor.Team, target);
        }
        /// <summary>
        /// The owner is recorded from the current target before Eligible runs, so the
        /// recorded-owner check passes here. Repeating a call for an engineer replaces its capture;
        /// new engineers are refused at 16384 captures.
        /// </summary>
        public bool TryBeginCapture(ActorContext actor, MatchStamp expected, EntityKey engineer, EntityKey target) { EntityState t; if (!stamp.Equals(expected) || !Active() || !authority.State.TryGetEntity(target, out t)) return false; Capture capture = new Capture { Actor = actor, Engineer = engineer, Target = target, TargetOwner = t.Owner }; EntityState e, tt; if (!Eligible(capture, out e, out tt) || (!captures.ContainsKey(engineer) && captures.Count >= 16384)) return false; captures[engineer] = capture; return true; }
        public void CancelCapture(EntityKey engineer) => captures.Remove(engineer);
        public void Tick(double dt, double now)
        {
            // Rejects non-finite or negative input, times before the last accepted tick and times
            // at or past the deadline; equal times are accepted.
            if (!CoreLimits.Finite(dt) || dt < 0 || !CoreLimits.Finite(now) || now < 0 || now < lastNow || !Active() || authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value) return; lastNow = now;
            // A copy of the keys is iterated because entries are removed inside the loop.
            List<EntityKey> engineers = new List<EntityKey>(captures.Keys);
            // Id order makes results deterministic: if two engineers finish on one building in a
            // tick, the second sees a changed owner and is dropped.
            engineers.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (EntityKey key in engineers)
            {
                Capture capture = captures[key]; EntityState engineer, target;
                if (!Eligible(capture, out engineer, out target)) { captures.Remove(key); continue; }
                BuildingDefinition d = BuildingDefinitions.Get(target.DefinitionId);
                // A 3 by 2 footprint on grid size 8 gives 10 + 3*8/2 = 22 world units.
                double range = 10 + Math.Max(d.FootprintX, d.FootprintZ) * buildings.Occupancy.GridSize / 2.0;
                double dx = engineer.Position.X - target.Position.X, dz = engineer.Position.Z - target.Position.Z;
                // Squared X/Z distance, no root; engineers still out of range keep their capture.
                if (dx * dx + dz * dz > range * range) continue;
                // A refused transfer abandons the capture instead of retrying it.
                if (!buildings.TryTransferOwnership(stamp, target.Key, capture.TargetOwner, engineer.Owner)) { captures.Remove(key); continue; }
                production.ClearQueue(target.Key);
                if (d.CaptureBonus.HasValue) economy.AddCredits(engineer.Owner, d.CaptureBonus.Value);
                // Economy and visibility are refreshed inside the loop, so later captures in the
                // same tick see the new owner.
                authority.RemoveEntity(engineer.Key); captures.Remove(key); economy.EconomyTick(0); visibility.Update(authority.State, null);
            }
        }
        /// <summary>
        /// Ineligible captures are left out but kept; only Tick removes them.
        /// </summary>
        public ReadOnlyCollection<NeutralCaptureSnapshot> SnapshotCaptures() { List<NeutralCaptureSnapshot> result = new List<NeutralCaptureSnapshot>(); if (Active()) foreach (Capture c in captures.Values) { EntityState e, t; if (Eligible(c, out e, out t)) result.Add(new NeutralCaptureSnapshot(stamp, c.Engineer, c.Target, 0, e.Owner)); } result.Sort((a, b) => a.Engineer.Id.CompareTo(b.Engineer.Id)); return result.AsReadOnly(); }
        /// <summary>
        /// Repeated calls do nothing after the first.
        /// </summary>
        public void Invalidate() { if (invalid) return; invalid = true; captures.Clear(); authority.IdentityInvalidated -= Invalidate; }
    }
}
