/*
 * Handles the paid RepairBuilding command and advances every support effect on each match tick.
 * Validate and Commit check match identity, phase, clock, deadline, ownership and credits before
 * charging for a repair. Commit then stores one job per damaged building, which heals it over a
 * fixed duration. Tick drives purchased jobs first, then healing and repairing by units and
 * buildings, then mine triggers, and it rebuilds a per-recipient snapshot table. SnapshotSupport
 * merges that table with live job state into a key-sorted list. Validate, Tick and SnapshotSupport
 * each check that the authority is still current for the captured stamp and that the building and
 * economy rules share that stamp and authority; Invalidate, also wired to the authority's identity
 * event, drops all state and turns later calls into refusals or no-ops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>
    /// Holds two mutable tables, the purchased jobs and this tick's snapshots, plus two clock
    /// samples. All are owned by this instance and are reset by Invalidate or, for snapshots, at
    /// the start of each tick.
    /// </summary>
    public sealed class SupportRules : ICommandHandler
    {
        private readonly MatchAuthority authority;
        private readonly BuildingRules buildings;
        private readonly EconomyRules economy;
        private readonly CombatRules combat;
        /// <summary>
        /// Optional filter for healing and repairing units. When it is null every such unit acts.
        /// An exception from it counts as false. Repair buildings in the third pass never consult
        /// it.
        /// </summary>
        private readonly Func<EntityKey, bool> canProvideSupport;
        /// <summary>
        /// Match identity captured at construction. Every later gate compares the authority and
        /// both rules dependencies against it, so one instance serves only the match epoch that was
        /// live when it was built.
        /// </summary>
        private readonly MatchStamp stamp;
        /// <summary>
        /// Keyed by target building, which is how Validate and Commit refuse a second purchase for
        /// the same building. Both also cap the table at 16384 entries.
        /// </summary>
        private readonly Dictionary<EntityKey, PurchasedRepairJob> purchasedRepairs = new Dictionary<EntityKey, PurchasedRepairJob>();
        /// <summary>
        /// Cleared at the start of each tick. Maps a recipient to the last support applied to it
        /// during that tick; later providers overwrite earlier ones.
        /// </summary>
        private readonly Dictionary<EntityKey, SupportSnapshot> currentSnapshots = new Dictionary<EntityKey, SupportSnapshot>();
        private bool isInvalidated;
        /// <summary>
        /// Re-entrancy guard: a Tick call made while a tick is running returns at once.
        /// </summary>
        private bool isTicking;
        /// <summary>
        /// -1 means no clock sample has been taken yet. The constructor seeds both values when the
        /// clock is readable, and Tick advances them only once every gate has passed.
        /// </summary>
        private double lastNow = -1.0;
        private double lastHostNow = -1.0;

        /// <summary>
        /// Paid repair state for one building. Rate is fixed when the job is accepted, so the job
        /// restores the HP that was missing at commit over the configured duration. RemainingToHeal
        /// counts that budget down to zero.
        /// </summary>
        private sealed class PurchasedRepairJob
        {
            public long Owner { get; }
            public EntityKey Target { get; }
            public double InitialMissing { get; }
            public double RemainingToHeal { get; set; }
            public double Rate { get; }
            public double AcceptedAt { get; } // Host timeline
            /// <summary>
            /// Each tick's progress is capped by the time since this sample, so no interval is
            /// counted twice.
            /// </summary>
            public double LastTickedAt { get; set; } // Host timeline

            public PurchasedRepairJob(long owner, EntityKey target, double initialMissing, double rate, double acceptedAt)
            {
                Owner = owner;
                Target = target;
                InitialMissing = initialMissing;
                RemainingToHeal = initialMissing;
                Rate = rate;
                AcceptedAt = acceptedAt;
                LastTickedAt = acceptedAt;
            }
        }

        /// <summary>
        /// Throws if any dependency is null, or if the building or economy rules are invalid, carry
        /// another stamp or belong to another authority. canProvideSupport may be null.
        /// </summary>
        public SupportRules(MatchAuthority authority, BuildingRules buildings, EconomyRules economy, CombatRules combat, Func<EntityKey, bool> canProvideSupport = null)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
            this.buildings = buildings ?? throw new ArgumentNullException(nameof(buildings));
            this.economy = economy ?? throw new ArgumentNullException(nameof(economy));
            this.combat = combat ?? throw new ArgumentNullException(nameof(combat));
            this.canProvideSupport = canProvideSupport;
            // The stamp is read from the authority's state at this moment, binding the instance to
            // the match identity that is current now.
            stamp = authority.State.Stamp;

            // Both rules objects must already be valid for this exact stamp and this exact
            // authority instance, not merely an equal one.
            if (!buildings.IsValid || !buildings.Stamp.Equals(stamp) || !ReferenceEquals(buildings.Authority, authority))
                throw new ArgumentException("Invalid buildings dependency.", nameof(buildings));
            if (!economy.IsValid || !economy.Stamp.Equals(stamp) || !ReferenceEquals(economy.Authority, authority))
                throw new ArgumentException("Invalid economy dependency.", nameof(economy));

            // If the clock cannot be read, both timelines stay at -1. The first Tick then measures
            // elapsed host time from -1, and effectiveDt still caps that at the caller's dt.
            if (authority.TryNow(out double startNow))
            {
                lastNow = startNow;
                lastHostNow = startNow;
            }

            // A change of identity clears this instance through Invalidate, which also removes
            // this handler.
            authority.IdentityInvalidated += Invalidate;
        }

        /// <summary>
        /// Returns None only when every gate passes. Most failures collapse to InvalidPlacement. A
        /// duplicate job gives ProducerUnavailable, the 16384-job cap gives BuildingLimit and a
        /// short balance gives InsufficientCredits. It reads state without changing it, and Commit
        /// calls it again.
        /// </summary>
        public SafeRefusal Validate(CommandExecution execution)
        {
            if (isInvalidated || execution == null || execution.Request == null || execution.Actor == null)
                return SafeRefusal.InvalidPlacement;

            // The execution must carry this authority's own state object.
            if (!ReferenceEquals(execution.State, authority.State))
                return SafeRefusal.InvalidPlacement;

            // The request must name this match uid (ordinal compare) and this epoch, so commands
            // built for an earlier identity are refused.
            if (!authority.IsCurrent(stamp) || !string.Equals(execution.Request.MatchUid, stamp.MatchUid, StringComparison.Ordinal) || execution.Request.Epoch != stamp.Epoch)
                return SafeRefusal.InvalidPlacement;

            if (authority.State.Phase != MatchPhase.Running)
                return SafeRefusal.InvalidPlacement;

            if (!buildings.IsValid || !buildings.Stamp.Equals(stamp) || !ReferenceEquals(buildings.Authority, authority))
                return SafeRefusal.InvalidPlacement;

            if (!economy.IsValid || !economy.Stamp.Equals(stamp) || !ReferenceEquals(economy.Authority, authority))
                return SafeRefusal.InvalidPlacement;

            if (!authority.TryNow(out double now))
                return SafeRefusal.InvalidPlacement;

            // The deadline is exclusive: a request made exactly at the deadline is refused.
            if (authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value)
                return SafeRefusal.InvalidPlacement;

            if (!authority.Admitted(execution.Actor))
                return SafeRefusal.InvalidPlacement;

            if (execution.Request.Kind != CommandKind.RepairBuilding)
                return SafeRefusal.InvalidPlacement;

            CommandPayload p = execution.Request.Payload;
            // Only a valid building key can be repaired; units and other kinds are refused here.
            if (p == null || !p.Target.IsValid || p.Target.Kind != EntityKind.Building)
                return SafeRefusal.InvalidPlacement;

            // Destroyed buildings, with HP at zero or below, cannot be repaired.
            if (!authority.State.TryGetEntity(p.Target, out var targetEntity) || targetEntity.HitPoints <= 0.0)
                return SafeRefusal.InvalidPlacement;

            if (targetEntity.Owner != execution.Actor.Owner)
                return SafeRefusal.InvalidPlacement;

            // Ownership in the entity state and in the building rules must both match the actor,
            // and the building must be finished.
            if (!buildings.TryGetBuildingSnapshot(p.Target, out var buildingSnap) || !buildingSnap.IsBuilt || buildingSnap.Owner != execution.Actor.Owner)
                return SafeRefusal.InvalidPlacement;

            if (targetEntity.HitPoints >= targetEntity.MaxHitPoints)
                return SafeRefusal.InvalidPlacement;

            // Checked before the cap, so a repeat purchase for the same building reports
            // ProducerUnavailable even when the table is full.
            if (purchasedRepairs.ContainsKey(p.Target))
                return SafeRefusal.ProducerUnavailable;

            if (purchasedRepairs.Count >= 16384)
                return SafeRefusal.BuildingLimit;

            // The definition is resolved through the owner's faction, and its Cost drives the
            // price.
            if (!FactionCatalog.TryBuildingFor(authority.State, targetEntity.Owner, targetEntity.DefinitionId, out var def))
                return SafeRefusal.InvalidPlacement;

            // Time for a whole repair. The rate below spreads the HP missing now over this
            // duration.
            double repairDuration = QuariRen.Definitions.GameDefinition.Default.BuildingRepairDuration;
            if (!CoreLimits.Finite(repairDuration) || repairDuration <= 0.0)
                return SafeRefusal.InvalidPlacement;

            double missing = targetEntity.MaxHitPoints - targetEntity.HitPoints;
            if (!CoreLimits.Finite(missing) || missing <= 0.0)
                return SafeRefusal.InvalidPlacement;

            // Example: MaxHitPoints 1000, HitPoints 400 and duration 20 give missing 600 and a
            // rate of 30 HP per second.
            double repairRate = missing / repairDuration;
            if (!CoreLimits.Finite(repairRate) || repairRate <= 0.0)
                return SafeRefusal.InvalidPlacement;

            if (!TryCalculateRepairCost(def.Cost, targetEntity.HitPoints, targetEntity.MaxHitPoints, out double cost))
                return SafeRefusal.InvalidPlacement;

            // Only the balance is checked here; credits are reserved and charged in Commit.
            if (!economy.HasCredits(execution.Actor.Owner, cost))
                return SafeRefusal.InsufficientCredits;

            return SafeRefusal.None;
        }

        /// <summary>
        /// A refusal from the repeated Validate becomes an InvalidOperationException. The
        /// HP-derived values are recomputed because Validate returns only a code.
        /// </summary>
        public void Commit(CommandExecution execution)
        {
            if (isInvalidated)
                throw new InvalidOperationException("SupportRules is invalidated.");

            SafeRefusal result = Validate(execution);
            if (result != SafeRefusal.None)
                throw new InvalidOperationException($"RepairBuilding validation failed: {result}");

            // The same now is passed to CheckDeadline and stamps the job's acceptance time.
            if (!authority.TryNow(out double now) || !authority.CheckDeadline(now))
                throw new InvalidOperationException("Match clock failure or deadline reached.");

            CommandPayload p = execution.Request.Payload;
            if (!authority.State.TryGetEntity(p.Target, out var targetEntity))
                throw new InvalidOperationException("Target building entity missing.");

            if (!FactionCatalog.TryBuildingFor(authority.State, targetEntity.Owner, targetEntity.DefinitionId, out var def))
                throw new InvalidOperationException("Building definition not found.");

            // Same derivation as in Validate, applied to the entity as read now, so the job's rate
            // and cost match the HP at commit.
            double repairDuration = QuariRen.Definitions.GameDefinition.Default.BuildingRepairDuration;
            if (!CoreLimits.Finite(repairDuration) || repairDuration <= 0.0)
                throw new InvalidOperationException("Invalid repair duration.");

            double missing = targetEntity.MaxHitPoints - targetEntity.HitPoints;
            if (!CoreLimits.Finite(missing) || missing <= 0.0)
                throw new InvalidOperationException("Invalid missing HP.");

            double repairRate = missing / repairDuration;
            if (!CoreLimits.Finite(repairRate) || repairRate <= 0.0)
                throw new InvalidOperationException("Invalid repair rate.");

            if (!TryCalculateRepairCost(def.Cost, targetEntity.HitPoints, targetEntity.MaxHitPoints, out double cost))
                throw new InvalidOperationException("Invalid repair cost.");

            // v1 non-refund: one build supplies one bounded repair job to completion at
            // full cost before state commit. Minimum purchase = 1 credit; fractional cost floored.
            if (!economy.TryReserve(stamp, execution.Actor.Owner, cost, out IBuildingReservation reservation))
                throw new InvalidOperationException("Failed to reserve building repair credits.");

            // Tells the catch block whether the reservation was already committed and must be
            // rolled back, or is only held and can be cancelled.
            bool committed = false;
            try
            {
                // Credits are charged before the job is recorded, so a job never exists without
                // payment.
                if (!reservation.TryCommit())
                    throw new InvalidOperationException("Failed to commit building repair reservation.");
                committed = true;

                // Checked again after charging, so a job that cannot be stored sends the charge
                // back through the catch block.
                if (purchasedRepairs.ContainsKey(p.Target) || purchasedRepairs.Count >= 16384)
                    throw new InvalidOperationException("Cannot record repair job.");

                // The job starts at the commit time, so its first advance is bounded by the host
                // time elapsed since commit.
                var job = new PurchasedRepairJob(execution.Actor.Owner, p.Target, missing, repairRate, now);
                purchasedRepairs.Add(p.Target, job);
            }
            catch
            {
                if (committed)
                    reservation.Rollback();
                else
                    reservation.Cancel();
                throw;
            }
            finally
            {
                // Dispose runs on every path, after Rollback or Cancel when an exception occurred.
                reservation.Dispose();
            }
        }

        /// <summary>
        /// Does nothing unless time has moved forward, the match is current and running, the
        /// dependencies are consistent, the caller's now matches the host clock within 0.0001 and
        /// the deadline allows it. A rejected call changes no state.
        /// </summary>
        public void Tick(double dt, double now)
        {
            if (isInvalidated || isTicking) return;
            if (!CoreLimits.Finite(dt) || dt <= 0.0 || !CoreLimits.Finite(now) || now < 0.0)
                return;

            // Backward times are ignored, and the epsilon treats a repeat of the last time as no
            // advance.
            if (now < lastNow) return;
            if (Math.Abs(now - lastNow) < 1e-9) return;

            if (!authority.IsCurrent(stamp) || authority.State.Phase != MatchPhase.Running)
                return;

            if (!buildings.IsValid || !buildings.Stamp.Equals(stamp) || !ReferenceEquals(buildings.Authority, authority))
                return;
            if (!economy.IsValid || !economy.Stamp.Equals(stamp) || !ReferenceEquals(economy.Authority, authority))
                return;

            // The host clock is read fresh, and the deadline is checked against the host time, not
            // the caller's time.
            if (!authority.TryNow(out double hostNow))
                return;

            // Caller now supplies the shared reconciled UTC-to-host timeline.
            if (Math.Abs(now - hostNow) > 0.0001)
                return;

            if (!authority.CheckDeadline(hostNow))
                return;

            // Host time elapsed since the last accepted tick. It is checked separately from the
            // caller's timeline so that a lagging host sample does no work.
            double jobDt = hostNow - lastHostNow;
            if (jobDt <= 0.0)
                return;

            // The clocks move only after every gate has passed, so a rejected call leaves them for
            // the next one.
            lastHostNow = hostNow;
            lastNow = now;
            // Progress is bounded by both clocks. Example: dt 0.1 with a host advance of 0.05
            // gives effectiveDt 0.05.
            double effectiveDt = Math.Min(dt, jobDt);

            // Purchased jobs run first, so automatic providers see HP that paid repair has already
            // raised. They can then overwrite or remove that recipient's snapshot for this tick,
            // which SnapshotSupport corrects from the jobs.
            isTicking = true;
            try
            {
                // Snapshots describe only this tick, so entries from earlier ticks never reach
                // SnapshotSupport.
                currentSnapshots.Clear();

                // 1. Process purchased repair jobs
                ProcessPurchasedRepairs(effectiveDt, hostNow);

                // 2. Process automatic healers and repairers
                ProcessAutomaticProviders(effectiveDt);

                // 3. Proximity mines via CombatRules
                ProcessMines();
            }
            finally
            {
                // Reset in finally, so an exception in any phase does not block later ticks.
                isTicking = false;
            }
        }

        /// <summary>
        /// Drops a job when its building is gone, destroyed, owned by someone else in the entity
        /// state or the building rules, unfinished, or already full. The rest advance by Rate times
        /// elapsed time, capped by the job's remaining budget and the HP missing now. Removal is
        /// deferred until after the loop because the dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        private void ProcessPurchasedRepairs(double effectiveDt, double hostNow)
        {
            if (purchasedRepairs.Count == 0) return;

            List<EntityKey> toRemove = new List<EntityKey>();
            foreach (var kvp in purchasedRepairs)
            {
                var job = kvp.Value;
                if (!authority.State.TryGetEntity(job.Target, out var target) || target.HitPoints <= 0.0)
                {
                    toRemove.Add(job.Target);
                    continue;
                }

                if (target.Owner != job.Owner)
                {
                    toRemove.Add(job.Target);
                    continue;
                }

                if (!buildings.TryGetBuildingSnapshot(job.Target, out var buildingSnap) || !buildingSnap.IsBuilt || buildingSnap.Owner != job.Owner)
                {
                    toRemove.Add(job.Target);
                    continue;
                }

                if (target.HitPoints >= target.MaxHitPoints)
                {
                    toRemove.Add(job.Target);
                    continue;
                }

                // A job started after the sampled effective timeline contributes zero
                // progress in that sample. The job's elapsed activation window is host-owned.
                double jobElapsed = Math.Max(0.0, hostNow - job.AcceptedAt);
                double sampleElapsedNow = Math.Max(0.0, hostNow - job.LastTickedAt);
                // Example: a job accepted at host time 10.00 and sampled at 10.03 with effectiveDt
                // 0.05 gets jobDt 0.03.
                double jobDt = Math.Min(effectiveDt, Math.Min(jobElapsed, sampleElapsedNow));
                // Advanced even when no heal is applied, so the same interval is never credited on
                // a later tick.
                job.LastTickedAt = hostNow;

                if (jobDt > 0.0 && job.RemainingToHeal > 0.0)
                {
                    double hpToHeal = job.Rate * jobDt;
                    double targetMissingNow = target.MaxHitPoints - target.HitPoints;
                    // Damage taken after purchase does not raise the budget. Healing stops once
                    // the HP missing at commit has been restored, even if the building is damaged
                    // again.
                    double appliedHeal = Math.Min(job.RemainingToHeal, Math.Min(hpToHeal, targetMissingNow));
                    if (appliedHeal > 0.0)
                    {
                        double newHp = Math.Min(target.MaxHitPoints, target.HitPoints + appliedHeal);
                        // RemainingToHeal drops only when the authority accepts the new HP. A
                        // refused update loses that interval's progress, because LastTickedAt has
                        // already moved.
                        if (authority.TryUpdateEntity(target.Key, target.Owner, target.Position, target.HeadingRadians, newHp, target.ResourceAmount))
                        {
                            job.RemainingToHeal -= appliedHeal;
                            var updatedTarget = target.With(target.Owner, target.Position, target.HeadingRadians, newHp, target.ResourceAmount);
                            target = updatedTarget; // Used below for completion check
                        }
                    }
                }

                // The 1e-9 margin absorbs rounding from the repeated subtraction.
                if (job.RemainingToHeal <= 1e-9 || target.HitPoints >= target.MaxHitPoints)
                {
                    toRemove.Add(job.Target);
                }
                else
                {
                    // ETA is the remaining budget divided by the fixed rate. Provider is null
                    // because the repair was bought, not supplied by an entity.
                    double eta = job.Rate > 0.0 ? Math.Max(0.0, job.RemainingToHeal / job.Rate) : 0.0;
                    currentSnapshots[job.Target] = new SupportSnapshot(stamp, job.Target, null, true, false, eta);
                }
            }

            for (int k = 0; k < toRemove.Count; k++)
            {
                purchasedRepairs.Remove(toRemove[k]);
            }
        }

        /// <summary>
        /// Optional per-healer override, consulted only by healing units, not by repairers. A null
        /// result or an exception keeps the computed target.
        /// </summary>
        public Func<EntityKey, EntityKey?> PreferredHealTarget { get; set; }

        /// <summary>
        /// Runs three passes over one entity snapshot capped at 16384 entries: healing units heal
        /// infantry, repairing units repair a vehicle or else a building, and repair buildings
        /// repair both a vehicle and a building. Each provider serves at most one target per kind
        /// per tick, chosen as the lowest HP ratio within its radius. Entries are re-read live
        /// because earlier heals in the same pass change HP, so a target one provider fills is
        /// skipped by the next.
        /// </summary>
        private void ProcessAutomaticProviders(double effectiveDt)
        {
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            int count = Math.Min(entities.Count, 16384);

            // Read once per tick from the default game definition. healRate and repairRate are
            // flat HP per second, while the vehicle fraction is scaled by each target's own max
            // HP.
            double healRadius = QuariRen.Definitions.GameDefinition.Default.HealRadius;
            double healRate = QuariRen.Definitions.GameDefinition.Default.HealRate;
            double repairRadius = QuariRen.Definitions.GameDefinition.Default.RepairRadius;
            double repairRate = QuariRen.Definitions.GameDefinition.Default.RepairRate;
            double repairVehicleFraction = QuariRen.Definitions.GameDefinition.Default.RepairVehicleFractionPerSecond;

            // 1. Healing units
            for (int i = 0; i < count; i++)
            {
                EntityState healerSnap = entities[i];
                if (healerSnap.Key.Kind != EntityKind.Unit) continue;
                if (!authority.State.TryGetEntity(healerSnap.Key, out var healer) || healer.HitPoints <= 0.0) continue;
                if (!QuariRen.Definitions.UnitDefinitions.TryGet(healer.DefinitionId, out var healerDef)) continue;
                if (!healerDef.Heals.GetValueOrDefault()) continue;

                if (canProvideSupport != null)
                {
                    bool provides = false;
                    // A throwing filter disables only this provider for this tick; the tick itself
                    // continues.
                    try { provides = canProvideSupport(healer.Key); } catch { provides = false; }
                    if (!provides) continue;
                }

                EntityState bestHealTarget = null;
                double minHealRatio = double.MaxValue;

                for (int j = 0; j < count; j++)
                {
                    EntityState targetSnap = entities[j];
                    if (targetSnap.Key.Kind != EntityKind.Unit) continue;
                    if (!authority.State.TryGetEntity(targetSnap.Key, out var target) || target.HitPoints <= 0.0) continue;
                    if (target.Key.Equals(healer.Key)) continue;
                    // Targets must be other living, damaged units of the healer's owner; a healer
                    // never heals itself.
                    if (target.Owner != healer.Owner || target.HitPoints >= target.MaxHitPoints) continue;

                    if (!QuariRen.Definitions.UnitDefinitions.TryGet(target.DefinitionId, out var targetDef)) continue;
                    if (targetDef.Category != QuariRen.Definitions.UnitCategory.Infantry) continue;
                    // Air infantry are excluded, and distance is measured on the ground plane
                    // against healRadius.
                    if (targetDef.IsAir.GetValueOrDefault()) continue;
                    if (Distance(healer.Position, target.Position) > healRadius) continue;

                    double ratio = target.HitPoints / target.MaxHitPoints;
                    // The lowest HP ratio wins. Ratios within 1e-9 go to the smaller key by
                    // CompareKeys, so the choice does not depend on snapshot order. Example:
                    // 30/100 (0.3) beats 40/50 (0.8).
                    if (bestHealTarget == null || ratio < minHealRatio || Math.Abs(ratio - minHealRatio) < 1e-9 && CompareKeys(target.Key, bestHealTarget.Key) < 0)
                    {
                        bestHealTarget = target;
                        minHealRatio = ratio;
                    }
                }

                // A valid preferred target replaces the computed best one. It must pass the same
                // checks as any candidate: a living, damaged, allied infantry unit, not air, and in
                // range.
                if (PreferredHealTarget != null)
                {
                    EntityKey? pref = null;
                    try { pref = PreferredHealTarget(healer.Key); } catch { pref = null; }
                    if (pref.HasValue && authority.State.TryGetEntity(pref.Value, out var prefTarget))
                    {
                        if (prefTarget.Key.Kind == EntityKind.Unit && prefTarget.HitPoints > 0.0)
                        {
                            if (!prefTarget.Key.Equals(healer.Key) && prefTarget.Owner == healer.Owner && prefTarget.HitPoints < prefTarget.MaxHitPoints)
                            {
                                if (QuariRen.Definitions.UnitDefinitions.TryGet(prefTarget.DefinitionId, out var prefTargetDef))
                                {
                                    if (prefTargetDef.Category == QuariRen.Definitions.UnitCategory.Infantry && !prefTargetDef.IsAir.GetValueOrDefault())
                                    {
                                        if (Distance(healer.Position, prefTarget.Position) <= healRadius)
                                        {
                                            bestHealTarget = prefTarget;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (bestHealTarget != null)
                {
                    // Re-read before healing because an earlier healer in this pass may already
                    // have topped the target up.
                    if (authority.State.TryGetEntity(bestHealTarget.Key, out var liveTarget) && liveTarget.HitPoints < liveTarget.MaxHitPoints)
                    {
                        double heal = Math.Min(healRate * effectiveDt, liveTarget.MaxHitPoints - liveTarget.HitPoints);
                        if (heal > 0.0)
                        {
                            double newHp = liveTarget.HitPoints + heal;
                            if (authority.TryUpdateEntity(liveTarget.Key, liveTarget.Owner, liveTarget.Position, liveTarget.HeadingRadians, newHp, liveTarget.ResourceAmount))
                            {
                                if (newHp < liveTarget.MaxHitPoints)
                                {
                                    // Example: healRate 5, MaxHitPoints 100 and newHp 80 give an
                                    // eta of 4 seconds.
                                    double eta = healRate > 0.0 ? (liveTarget.MaxHitPoints - newHp) / healRate : 0.0;
                                    // A later provider that helps the same recipient this tick
                                    // overwrites this entry. Reaching full HP removes the entry
                                    // instead.
                                    currentSnapshots[liveTarget.Key] = new SupportSnapshot(stamp, liveTarget.Key, healer.Key, false, true, eta);
                                }
                                else
                                {
                                    currentSnapshots.Remove(liveTarget.Key);
                                }
                            }
                        }
                    }
                }
            }

            // 2. Repairing units
            for (int i = 0; i < count; i++)
            {
                // Repairing units prefer vehicles. Buildings are scanned only when no vehicle
                // qualifies, so each repairer spends its tick on one target.
                EntityState repairerSnap = entities[i];
                if (repairerSnap.Key.Kind != EntityKind.Unit) continue;
                if (!authority.State.TryGetEntity(repairerSnap.Key, out var repairer) || repairer.HitPoints <= 0.0) continue;
                if (!QuariRen.Definitions.UnitDefinitions.TryGet(repairer.DefinitionId, out var repairerDef)) continue;
                if (!repairerDef.Repairs.GetValueOrDefault()) continue;

                if (canProvideSupport != null)
                {
                    bool provides = false;
                    try { provides = canProvideSupport(repairer.Key); } catch { provides = false; }
                    if (!provides) continue;
                }

                EntityState bestUnitTarget = null;
                double minUnitRatio = double.MaxValue;

                for (int j = 0; j < count; j++)
                {
                    EntityState targetSnap = entities[j];
                    if (targetSnap.Key.Kind != EntityKind.Unit) continue;
                    if (!authority.State.TryGetEntity(targetSnap.Key, out var target) || target.HitPoints <= 0.0) continue;
                    if (target.Key.Equals(repairer.Key)) continue;
                    if (target.Owner != repairer.Owner || target.HitPoints >= target.MaxHitPoints) continue;

                    if (!QuariRen.Definitions.UnitDefinitions.TryGet(target.DefinitionId, out var targetDef)) continue;
                    // Only non-air vehicles, within repairRadius, are repaired by units.
                    if (targetDef.Category != QuariRen.Definitions.UnitCategory.Vehicle) continue;
                    if (targetDef.IsAir.GetValueOrDefault()) continue;
                    if (Distance(repairer.Position, target.Position) > repairRadius) continue;

                    double ratio = target.HitPoints / target.MaxHitPoints;
                    if (bestUnitTarget == null || ratio < minUnitRatio || Math.Abs(ratio - minUnitRatio) < 1e-9 && CompareKeys(target.Key, bestUnitTarget.Key) < 0)
                    {
                        bestUnitTarget = target;
                        minUnitRatio = ratio;
                    }
                }

                EntityState bestBuildingTarget = null;
                if (bestUnitTarget == null)
                {
                    double minBuildingRatio = double.MaxValue;
                    for (int j = 0; j < count; j++)
                    {
                        EntityState targetSnap = entities[j];
                        if (targetSnap.Key.Kind != EntityKind.Building) continue;
                        if (!authority.State.TryGetEntity(targetSnap.Key, out var target) || target.HitPoints <= 0.0) continue;
                        if (target.Owner != repairer.Owner || target.HitPoints >= target.MaxHitPoints) continue;

                        // A building target must be finished and owned by the repairer's owner in
                        // the building rules as well.
                        if (!buildings.TryGetBuildingSnapshot(target.Key, out var buildingSnap) || !buildingSnap.IsBuilt || buildingSnap.Owner != repairer.Owner) continue;
                        if (Distance(repairer.Position, target.Position) > repairRadius) continue;

                        double ratio = target.HitPoints / target.MaxHitPoints;
                        if (bestBuildingTarget == null || ratio < minBuildingRatio || Math.Abs(ratio - minBuildingRatio) < 1e-9 && CompareKeys(target.Key, bestBuildingTarget.Key) < 0)
                        {
                            bestBuildingTarget = target;
                            minBuildingRatio = ratio;
                        }
                    }
                }

                if (bestUnitTarget != null)
                {
                    if (authority.State.TryGetEntity(bestUnitTarget.Key, out var liveTarget) && liveTarget.HitPoints < liveTarget.MaxHitPoints)
                    {
                        // Unit repairers restore a fraction of the target's own max HP per second,
                        // for buildings as well as vehicles. Example: fraction 0.02, MaxHitPoints
                        // 500 and effectiveDt 0.1 give 1 HP.
                        double heal = Math.Min(repairVehicleFraction * liveTarget.MaxHitPoints * effectiveDt, liveTarget.MaxHitPoints - liveTarget.HitPoints);
                        if (heal > 0.0)
                        {
                            double newHp = liveTarget.HitPoints + heal;
                            if (authority.TryUpdateEntity(liveTarget.Key, liveTarget.Owner, liveTarget.Position, liveTarget.HeadingRadians, newHp, liveTarget.ResourceAmount))
                            {
                                if (newHp < liveTarget.MaxHitPoints)
                                {
                                    // ETA uses that same size-scaled rate.
                                    double rate = repairVehicleFraction * liveTarget.MaxHitPoints;
                                    double eta = rate > 0.0 ? (liveTarget.MaxHitPoints - newHp) / rate : 0.0;
                                    currentSnapshots[liveTarget.Key] = new SupportSnapshot(stamp, liveTarget.Key, repairer.Key, true, false, eta);
                                }
                                else
                                {
                                    currentSnapshots.Remove(liveTarget.Key);
                                }
                            }
                        }
                    }
                }
                else if (bestBuildingTarget != null)
                {
                    if (authority.State.TryGetEntity(bestBuildingTarget.Key, out var liveTarget) && liveTarget.HitPoints < liveTarget.MaxHitPoints)
                    {
                        double heal = Math.Min(repairVehicleFraction * liveTarget.MaxHitPoints * effectiveDt, liveTarget.MaxHitPoints - liveTarget.HitPoints);
                        if (heal > 0.0)
                        {
                            double newHp = liveTarget.HitPoints + heal;
                            if (authority.TryUpdateEntity(liveTarget.Key, liveTarget.Owner, liveTarget.Position, liveTarget.HeadingRadians, newHp, liveTarget.ResourceAmount))
                            {
                                if (newHp < liveTarget.MaxHitPoints)
                                {
                                    double rate = repairVehicleFraction * liveTarget.MaxHitPoints;
                                    double eta = rate > 0.0 ? (liveTarget.MaxHitPoints - newHp) / rate : 0.0;
                                    currentSnapshots[liveTarget.Key] = new SupportSnapshot(stamp, liveTarget.Key, repairer.Key, true, false, eta);
                                }
                                else
                                {
                                    currentSnapshots.Remove(liveTarget.Key);
                                }
                            }
                        }
                    }
                }
            }

            // 3. Repairing buildings
            for (int i = 0; i < count; i++)
            {
                // A repair building must be alive, finished and owned consistently in the entity
                // state and the building rules. It is not passed through canProvideSupport. Unlike
                // a repairing unit, it serves one vehicle and one building in the same tick at the
                // flat repairRate.
                EntityState repairerSnap = entities[i];
                if (repairerSnap.Key.Kind != EntityKind.Building) continue;
                if (!authority.State.TryGetEntity(repairerSnap.Key, out var repairer) || repairer.HitPoints <= 0.0) continue;
                if (!buildings.TryGetBuildingSnapshot(repairer.Key, out var repairerSnapRules) || !repairerSnapRules.IsBuilt || repairerSnapRules.Owner != repairer.Owner)
                    continue;
                if (!QuariRen.Definitions.BuildingDefinitions.TryGet(repairer.DefinitionId, out var repairerDef)) continue;
                // The building definition's RepairsUnits flag enables both target kinds.
                if (!repairerDef.RepairsUnits.GetValueOrDefault()) continue;

                EntityState bestUnitTarget = null;
                double minUnitRatio = double.MaxValue;

                for (int j = 0; j < count; j++)
                {
                    EntityState targetSnap = entities[j];
                    if (targetSnap.Key.Kind != EntityKind.Unit) continue;
                    if (!authority.State.TryGetEntity(targetSnap.Key, out var target) || target.HitPoints <= 0.0) continue;
                    if (target.Owner != repairer.Owner || target.HitPoints >= target.MaxHitPoints) continue;

                    if (!QuariRen.Definitions.UnitDefinitions.TryGet(target.DefinitionId, out var targetDef)) continue;
                    if (targetDef.Category != QuariRen.Definitions.UnitCategory.Vehicle) continue;
                    if (targetDef.IsAir.GetValueOrDefault()) continue;
                    if (Distance(repairer.Position, target.Position) > repairRadius) continue;

                    double ratio = target.HitPoints / target.MaxHitPoints;
                    if (bestUnitTarget == null || ratio < minUnitRatio || Math.Abs(ratio - minUnitRatio) < 1e-9 && CompareKeys(target.Key, bestUnitTarget.Key) < 0)
                    {
                        bestUnitTarget = target;
                        minUnitRatio = ratio;
                    }
                }

                EntityState bestBuildingTarget = null;
                double minBuildingRatio = double.MaxValue;
                for (int j = 0; j < count; j++)
                {
                    EntityState targetSnap = entities[j];
                    if (targetSnap.Key.Kind != EntityKind.Building) continue;
                    if (!authority.State.TryGetEntity(targetSnap.Key, out var target) || target.HitPoints <= 0.0) continue;
                    // The repairer's own key is not skipped here, so a damaged repair building is
                    // a candidate for itself at distance zero.
                    if (target.Owner != repairer.Owner || target.HitPoints >= target.MaxHitPoints) continue;

                    if (!buildings.TryGetBuildingSnapshot(target.Key, out var buildingSnap) || !buildingSnap.IsBuilt || buildingSnap.Owner != repairer.Owner) continue;
                    if (Distance(repairer.Position, target.Position) > repairRadius) continue;

                    double ratio = target.HitPoints / target.MaxHitPoints;
                    if (bestBuildingTarget == null || ratio < minBuildingRatio || Math.Abs(ratio - minBuildingRatio) < 1e-9 && CompareKeys(target.Key, bestBuildingTarget.Key) < 0)
                    {
                        bestBuildingTarget = target;
                        minBuildingRatio = ratio;
                    }
                }

                if (bestUnitTarget != null)
                {
                    if (authority.State.TryGetEntity(bestUnitTarget.Key, out var liveTarget) && liveTarget.HitPoints < liveTarget.MaxHitPoints)
                    {
                        // Flat repairRate per second, independent of the target's size.
                        double heal = Math.Min(repairRate * effectiveDt, liveTarget.MaxHitPoints - liveTarget.HitPoints);
                        if (heal > 0.0)
                        {
                            double newHp = liveTarget.HitPoints + heal;
                            if (authority.TryUpdateEntity(liveTarget.Key, liveTarget.Owner, liveTarget.Position, liveTarget.HeadingRadians, newHp, liveTarget.ResourceAmount))
                            {
                                if (newHp < liveTarget.MaxHitPoints)
                                {
                                    double eta = repairRate > 0.0 ? (liveTarget.MaxHitPoints - newHp) / repairRate : 0.0;
                                    currentSnapshots[liveTarget.Key] = new SupportSnapshot(stamp, liveTarget.Key, repairer.Key, true, false, eta);
                                }
                                else
                                {
                                    currentSnapshots.Remove(liveTarget.Key);
                                }
                            }
                        }
                    }
                }

                // Runs independently of the vehicle branch above, so both targets can gain HP in
                // one tick.
                if (bestBuildingTarget != null)
                {
                    if (authority.State.TryGetEntity(bestBuildingTarget.Key, out var liveTarget) && liveTarget.HitPoints < liveTarget.MaxHitPoints)
                    {
                        double heal = Math.Min(repairRate * effectiveDt, liveTarget.MaxHitPoints - liveTarget.HitPoints);
                        if (heal > 0.0)
                        {
                            double newHp = liveTarget.HitPoints + heal;
                            if (authority.TryUpdateEntity(liveTarget.Key, liveTarget.Owner, liveTarget.Position, liveTarget.HeadingRadians, newHp, liveTarget.ResourceAmount))
                            {
                                if (newHp < liveTarget.MaxHitPoints)
                                {
                                    double eta = repairRate > 0.0 ? (liveTarget.MaxHitPoints - newHp) / repairRate : 0.0;
                                    currentSnapshots[liveTarget.Key] = new SupportSnapshot(stamp, liveTarget.Key, repairer.Key, true, false, eta);
                                }
                                else
                                {
                                    currentSnapshots.Remove(liveTarget.Key);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the combat rules to try to trigger every finished mine building in the building
        /// snapshot, capped at 16384. The result of each attempt is not used here.
        /// </summary>
        private void ProcessMines()
        {
            ReadOnlyCollection<BuildingSnapshot> buildingsSnap = buildings.SnapshotBuildings();
            int count = Math.Min(buildingsSnap.Count, 16384);
            for (int i = 0; i < count; i++)
            {
                BuildingSnapshot b = buildingsSnap[i];
                if (!b.IsBuilt || !QuariRen.Definitions.BuildingDefinitions.TryGet(b.DefinitionId, out var def)) continue;
                if (!def.IsMine.GetValueOrDefault()) continue;

                combat.TryTriggerMineHost(stamp, buildings, b.Key);
            }
        }

        /// <summary>
        /// Returns an empty list when the instance is invalidated, the match is not running, the
        /// dependencies are inconsistent, the clock cannot be read or the deadline has passed.
        /// Purchased jobs are rebuilt from live job state and take precedence. Tick snapshots that
        /// have a provider fill the remaining recipients once the recipient and provider are
        /// rechecked.
        /// </summary>
        public ReadOnlyCollection<SupportSnapshot> SnapshotSupport()
        {
            if (isInvalidated || !authority.IsCurrent(stamp) || authority.State.Phase != MatchPhase.Running)
                return new ReadOnlyCollection<SupportSnapshot>(new List<SupportSnapshot>());

            if (!buildings.IsValid || !buildings.Stamp.Equals(stamp) || !ReferenceEquals(buildings.Authority, authority))
                return new ReadOnlyCollection<SupportSnapshot>(new List<SupportSnapshot>());
            if (!economy.IsValid || !economy.Stamp.Equals(stamp) || !ReferenceEquals(economy.Authority, authority))
                return new ReadOnlyCollection<SupportSnapshot>(new List<SupportSnapshot>());

            if (!authority.TryNow(out double now)) return new ReadOnlyCollection<SupportSnapshot>(new List<SupportSnapshot>());

            if (authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value)
                return new ReadOnlyCollection<SupportSnapshot>(new List<SupportSnapshot>());

            Dictionary<EntityKey, SupportSnapshot> results = new Dictionary<EntityKey, SupportSnapshot>();

            // Job entries use the same drop rules as ProcessPurchasedRepairs, but nothing is
            // removed here.
            foreach (var kvp in purchasedRepairs)
            {
                var job = kvp.Value;
                if (!authority.State.TryGetEntity(job.Target, out var target) || target.HitPoints <= 0.0) continue;
                if (target.Owner != job.Owner) continue;
                if (!buildings.TryGetBuildingSnapshot(job.Target, out var buildingSnap) || !buildingSnap.IsBuilt || buildingSnap.Owner != job.Owner) continue;
                if (target.HitPoints >= target.MaxHitPoints) continue;

                double eta = job.Rate > 0.0 ? Math.Max(0.0, job.RemainingToHeal / job.Rate) : 0.0;
                results[job.Target] = new SupportSnapshot(stamp, job.Target, null, true, false, eta);
            }

            foreach (var kvp in currentSnapshots)
            {
                var snap = kvp.Value;
                // Provider-less entries are skipped because purchased repairs were recomputed
                // above from the jobs themselves.
                if (snap.Provider.HasValue && !results.ContainsKey(snap.Recipient))
                {
                    if (authority.State.TryGetEntity(snap.Recipient, out var target) && target.HitPoints > 0.0 && target.HitPoints < target.MaxHitPoints)
                    {
                        if (snap.Recipient.Kind == EntityKind.Building)
                        {
                            if (!buildings.TryGetBuildingSnapshot(snap.Recipient, out var bSnap) || !bSnap.IsBuilt || bSnap.Owner != target.Owner)
                                continue;
                        }
                        if (snap.Provider.HasValue)
                        {
                            EntityKey pk = snap.Provider.Value;
                            // A provider that has died or changed owner since the tick drops the
                            // entry, as does a provider building that is no longer finished.
                            if (!authority.State.TryGetEntity(pk, out var pr) || pr.HitPoints <= 0.0 || pr.Owner != target.Owner)
                                continue;
                            if (pk.Kind == EntityKind.Building && (!buildings.TryGetBuildingSnapshot(pk, out var pb) || !pb.IsBuilt || pb.Owner != pr.Owner))
                                continue;
                        }
                        results[snap.Recipient] = snap;
                    }
                }
            }

            List<SupportSnapshot> list = new List<SupportSnapshot>(results.Values);
            // Sorted by CompareKeys, so callers get a stable order regardless of dictionary
            // iteration.
            list.Sort((a, b) => CompareKeys(a.Recipient, b.Recipient));
            return list.AsReadOnly();
        }

        /// <summary>
        /// Idempotent. Clears the jobs and snapshots without touching credits already charged for
        /// unfinished jobs, and detaches from the identity event.
        /// </summary>
        public void Invalidate()
        {
            if (isInvalidated) return;
            isInvalidated = true;

            purchasedRepairs.Clear();
            currentSnapshots.Clear();

            authority.IdentityInvalidated -= Invalidate;
        }

        // --- Private static helpers ---

        private static bool TryCalculateRepairCost(double defCost, double hp, double maxHp, out double cost)
        {
            // Charges 45% of the definition cost scaled by the missing HP fraction, floored, with
            // a minimum of 1. Example: cost 1000 at HP 400 of 1000 gives 1000 × 0.45 × 0.6 = 270;
            // cost 2 at 90% HP gives 0.09, floored to 0 and raised to 1. Full HP or invalid input
            // returns false with cost 0.
            cost = 0.0;
            if (!CoreLimits.Finite(defCost) || defCost <= 0.0) return false;
            if (!CoreLimits.Finite(hp) || hp < 0.0) return false;
            if (!CoreLimits.Finite(maxHp) || maxHp <= 0.0 || hp >= maxHp) return false;

            double ratio = hp / maxHp;
            if (!CoreLimits.Finite(ratio) || ratio < 0.0 || ratio >= 1.0) return false;

            double missing = 1.0 - ratio;
            double raw = defCost * 0.45 * missing;
            if (!CoreLimits.Finite(raw) || raw <= 0.0) return false;

            cost = Math.Max(1.0, Math.Floor(raw));
            return CoreLimits.Finite(cost) && cost > 0.0;
        }

        /// <summary>
        /// Horizontal distance in the X-Z plane; height is ignored, so every radius is a circle on
        /// the ground.
        /// </summary>
        private static double Distance(WorldPosition a, WorldPosition b)
        {
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Orders by the kind's numeric value, then by Id. Tie-breaks and output ordering use it so
        /// results stay deterministic.
        /// </summary>
        private static int CompareKeys(EntityKey a, EntityKey b)
        {
            if (a.Kind != b.Kind) return ((int)a.Kind).CompareTo((int)b.Kind);
            return a.Id.CompareTo(b.Id);
        }
    }
}
