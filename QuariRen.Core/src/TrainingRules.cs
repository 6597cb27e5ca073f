/*
 * Runs a six-step training sequence for one human player against an AI-owned target unit and
 * outpost, checking each step against the live state of a MatchAuthority. After construction,
 * BindScenario must succeed once. Callers then report player actions through Observe and call Tick
 * with elapsed and current time. Resets go in a fixed order: RequestRetry or Tick queues one,
 * TryPlanReset describes it, and CommitReset or ReportResetFailed settles it. State-changing entry
 * points refuse once the match stamp changes, and most also need the current run id and attempt
 * number, so calls based on an older attempt are rejected. An identity change or attempt overflow
 * makes the instance permanently invalid.
 */
namespace QuariRen.Core
{
    public sealed class TrainingRules
    {
        public const int MaxStep = 6;
        public const int SquadSize = 3;
        public const int CreditFloor = 400;
        public const double OutpostHp = 160.0;
        /// <summary>
        /// After ReportResetFailed, Tick waits this long before it queues another TargetLost or
        /// Auto reset.
        /// </summary>
        public const double RetryBackoffSeconds = 3.0;
        /// <summary>
        /// How long the retrying hint stays set after an Auto reset is committed; Tick clears it
        /// once now passes the deadline.
        /// </summary>
        public const double RetryingHintSeconds = 4.0;
        public const double CompleteDelaySeconds = 2.5;
        public const string UnitMinigunner = "Minigunner";
        public const string BuildingBarracks = "Barracks";
        public const string BuildingRefinery = "Refinery";
        public const string BuildingPowerPlant = "PowerPlant";

        /// <summary>
        /// These four are fixed by the constructor and never change afterwards.
        /// </summary>
        private readonly MatchAuthority authority;
        private readonly long humanOwner;
        private readonly int humanTeam;
        private readonly MatchStamp initialStamp;

        /// <summary>
        /// Set only by BindScenario and never cleared, so an instance can be bound to a scenario
        /// only once.
        /// </summary>
        private bool bound;
        /// <summary>
        /// Together with attempt, this is the token callers must echo back. Attempt rises on every
        /// non-final advance, on barracks loss and on each committed Manual or Auto reset, so
        /// tokens from earlier attempts stop matching.
        /// </summary>
        private string runId;
        private int attempt;
        /// <summary>
        /// Number of completed steps, from 0 to MaxStep; CurrentStep is this plus one, capped at
        /// MaxStep.
        /// </summary>
        private int step;
        private TrainingScenario scenario;
        /// <summary>
        /// Owners recorded at bind time. Later checks compare against these rather than the live
        /// scenario, so a replacement target or outpost must keep the same owner.
        /// </summary>
        private long scenarioTargetOwner;
        private long outpostOwner;
        /// <summary>
        /// Set when step 2's attack proof is accepted; Tick then treats the target's loss as
        /// success instead of as a TargetLost reset.
        /// </summary>
        private bool attackOrdered;
        private bool needAttack;
        private bool retrying;
        private double retryingUntil;
        private bool resetFailed;
        /// <summary>
        /// Tick time before which Tick queues no automatic TargetLost or Auto reset; set by
        /// ReportResetFailed.
        /// </summary>
        private double retryBlockedUntil;
        /// <summary>
        /// While set, Observe and RequestRetry refuse, so no progress counts until the reset is
        /// committed or reported failed.
        /// </summary>
        private bool hasPendingReset;
        private TrainingResetReason pendingReset;
        private EntityKey barracks;
        private bool hasBarracks;
        /// <summary>
        /// Highest unit id present when step 5 began; only units with a larger id count as newly
        /// produced.
        /// </summary>
        private long unitIdFloor;
        private bool valid = true;
        /// <summary>
        /// Re-entrancy guard: every public entry point except Snapshot and Invalidate does nothing
        /// while another call is partway through changing state.
        /// </summary>
        private bool mutating;
        /// <summary>
        /// Latest now accepted by Tick. Reset deadlines are computed from it because CommitReset
        /// and ReportResetFailed take no time argument, and it stays 0 until Tick first runs.
        /// </summary>
        private double lastNow;

        public MatchStamp Stamp { get { return initialStamp; } }
        /// <summary>
        /// Becomes false on Invalidate, on any change of the authority's stamp, or once the match
        /// phase is Ended.
        /// </summary>
        public bool IsValid { get { return valid && authority.State.Stamp.Equals(initialStamp) && authority.State.Phase != MatchPhase.Ended; } }
        /// <summary>
        /// Training never allows victory and never grants rewards; both values are fixed.
        /// </summary>
        public bool AllowsVictory { get { return false; } }
        public bool GrantsRewards { get { return false; } }
        /// <summary>
        /// One-based step the player is on: step 0 gives 1, step 5 gives 6, and step 6 stays at 6
        /// with Completed true.
        /// </summary>
        public int CurrentStep { get { return step < MaxStep ? step + 1 : MaxStep; } }
        public bool Completed { get { return step >= MaxStep; } }

        /// <summary>
        /// Requires a Training match whose roster has exactly one participating Human entry, and
        /// that entry must belong to humanOwner; otherwise it throws. It records that entry's team
        /// and the current stamp, then subscribes so that an identity change invalidates this
        /// instance.
        /// </summary>
        public TrainingRules(MatchAuthority authority, long humanOwner)
        {
            this.authority = authority ?? throw new System.ArgumentNullException("authority");
            if (authority.State.Kind != MatchKind.Training)
            {
                throw new System.ArgumentException("MatchKind must be Training.", "authority");
            }

            System.Collections.ObjectModel.ReadOnlyCollection<RosterEntry> roster = authority.State.SnapshotRoster();
            int participatingHumanCount = 0;
            RosterEntry humanEntry = null;
            for (int i = 0; i < roster.Count; i++)
            {
                RosterEntry entry = roster[i];
                if (entry != null && entry.Participating && entry.Namespace == ActorNamespace.Human)
                {
                    participatingHumanCount++;
                    if (entry.Owner == humanOwner)
                    {
                        humanEntry = entry;
                    }
                }
            }

            if (humanEntry == null)
            {
                throw new System.ArgumentException("humanOwner must be an admitted participating Human roster member.", "humanOwner");
            }
            if (participatingHumanCount != 1)
            {
                throw new System.ArgumentException("Training requires exactly one participating Human roster member.", "authority");
            }
            this.humanOwner = humanOwner;
            humanTeam = humanEntry.Team;
            // Later calls are accepted only while the authority still reports this stamp.
            initialStamp = authority.State.Stamp;
            this.authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        /// <summary>
        /// Accepts the scenario only if all three references belong to this match and currently
        /// qualify: a live human-owned Minigunner, a live unit owned by an AI roster member, and a
        /// live PowerPlant with that same owner. Any failure returns false with nothing changed. On
        /// success a fresh run starts at attempt 1, step 0.
        /// </summary>
        public bool BindScenario(MatchStamp expected, TrainingScenario scenario)
        {
            if (mutating)
            {
                return false;
            }
            if (!IsValid || bound)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }

            // Atomic validation: do not bind if any of the three entities mismatches.
            if (!scenario.MarkedUnit.IsValid || scenario.MarkedUnit.MatchUid != authority.State.MatchUid)
            {
                return false;
            }
            if (!scenario.Target.IsValid || scenario.Target.MatchUid != authority.State.MatchUid)
            {
                return false;
            }
            if (!scenario.Outpost.IsValid || scenario.Outpost.MatchUid != authority.State.MatchUid)
            {
                return false;
            }

            if (!authority.State.TryGetEntity(scenario.MarkedUnit, out EntityState markedState)
                || markedState.Key.Kind != EntityKind.Unit
                || markedState.DefinitionId != UnitMinigunner
                || markedState.Owner != humanOwner
                || markedState.HitPoints <= 0.0)
            {
                return false;
            }

            if (!authority.State.TryGetEntity(scenario.Target, out EntityState targetState)
                || targetState.Key.Kind != EntityKind.Unit
                || targetState.HitPoints <= 0.0
                || targetState.Owner == humanOwner
                || targetState.Owner == 0L)
            {
                return false;
            }
            // A target owner that is neither the human nor 0 must still be an AI roster member.
            if (!authority.State.TryGetPlayer(targetState.Owner, out RosterEntry targetRoster)
                || targetRoster.Namespace != ActorNamespace.Ai)
            {
                return false;
            }

            if (!authority.State.TryGetEntity(scenario.Outpost, out EntityState outpostState)
                || outpostState.Key.Kind != EntityKind.Building
                || outpostState.DefinitionId != BuildingPowerPlant
                || outpostState.HitPoints <= 0.0
                || outpostState.Owner != targetState.Owner)
            {
                return false;
            }

            mutating = true;
            try
            {
                bound = true;
                this.scenario = scenario;
                scenarioTargetOwner = targetState.Owner;
                outpostOwner = outpostState.Owner;
                // A new random run id for each bind; callers read it from Snapshot to make token
                // calls.
                runId = System.Guid.NewGuid().ToString("N");
                attempt = 1;
                step = 0;
                attackOrdered = false;
                needAttack = false;
                retrying = false;
                retryingUntil = 0.0;
                resetFailed = false;
                retryBlockedUntil = 0.0;
                hasPendingReset = false;
                barracks = default;
                hasBarracks = false;
                unitIdFloor = 0;
                return true;
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Maps each one-based step to the only proof Observe accepts for it.
        /// </summary>
        private static TrainingProof ExpectedProof(int currentStep)
        {
            switch (currentStep)
            {
                case 1: return TrainingProof.Selection;
                case 2: return TrainingProof.Attack;
                case 3: return TrainingProof.BuildingCompleted;
                case 4: return TrainingProof.Economy;
                case 5: return TrainingProof.UnitProduced;
                case 6: return TrainingProof.OutpostResolved;
                default: throw new System.ArgumentOutOfRangeException("currentStep");
            }
        }

        /// <summary>
        /// True only while the barracks remembered in step 3 still exists, is owned by the human
        /// and has health left.
        /// </summary>
        private bool BarracksAlive()
        {
            return hasBarracks
                && barracks.IsValid
                && authority.State.TryGetEntity(barracks, out EntityState state)
                && state.Owner == humanOwner
                && state.HitPoints > 0.0;
        }

        /// <summary>
        /// Scans every entity and returns the largest unit id, or 0 when there are no units.
        /// </summary>
        private long GetMaxUnitId()
        {
            long maxId = 0;
            System.Collections.ObjectModel.ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                EntityState state = entities[i];
                if (state.Key.Kind == EntityKind.Unit && state.Key.Id > maxId)
                {
                    maxId = state.Key.Id;
                }
            }
            return maxId;
        }

        /// <summary>
        /// Moves past the current step. Reaching MaxStep only clamps and returns, leaving attempt
        /// and flags untouched. Otherwise it bumps attempt, clears step-local flags, and queues a
        /// Prerequisite reset when entering step 3 or 5, which blocks Observe until that reset is
        /// committed or fails.
        /// </summary>
        private void Advance()
        {
            int advancedStep = step;
            step++;
            if (step >= MaxStep)
            {
                step = MaxStep;
                return;
            }
            if (attempt >= int.MaxValue)
            {
                Invalidate();
                return;
            }
            attempt++;
            needAttack = false;
            retrying = false;
            resetFailed = false;
            // advancedStep is the zero-based index just finished; 1 means the attack step ended,
            // so its order flag is cleared.
            if (advancedStep == 1)
            {
                attackOrdered = false;
            }
            // Entering step 5 records the highest unit id so existing Minigunners cannot satisfy
            // the production proof; with units 7, 12 and 30 the floor is 30, and only id 31 or
            // above counts.
            if (CurrentStep == 5)
            {
                unitIdFloor = GetMaxUnitId();
            }
            if (CurrentStep == 3 || CurrentStep == 5)
            {
                hasPendingReset = true;
                pendingReset = TrainingResetReason.Prerequisite;
            }
        }

        /// <summary>
        /// Applies one proof of a player action. The call must carry the initial stamp, the current
        /// run id and attempt, the proof expected at CurrentStep and a subject from this match, and
        /// no reset may be pending. Each step then checks the subject against live entity state
        /// before advancing, and any rejection leaves state untouched.
        /// </summary>
        public bool Observe(MatchStamp expected, string runId, int attempt, TrainingProof proof, EntityKey subject)
        {
            if (mutating)
            {
                return false;
            }
            if (!IsValid || !bound || Completed)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (runId == null || !string.Equals(runId, this.runId, System.StringComparison.Ordinal))
            {
                return false;
            }
            if (attempt != this.attempt)
            {
                return false;
            }
            // Numeric values outside the enum are refused before the step comparison.
            if (!System.Enum.IsDefined(typeof(TrainingProof), proof))
            {
                return false;
            }
            if (proof != ExpectedProof(CurrentStep))
            {
                return false;
            }
            if (!subject.IsValid || subject.MatchUid != authority.State.MatchUid)
            {
                return false;
            }
            if (hasPendingReset)
            {
                return false;
            }

            mutating = true;
            try
            {
                int currentStep = CurrentStep;
                switch (currentStep)
                {
                    case 1:
                        if (!subject.Equals(scenario.MarkedUnit))
                        {
                            return false;
                        }
                        if (!authority.State.TryGetEntity(subject, out EntityState state1)
                            || state1.Key.Kind != EntityKind.Unit
                            || state1.Owner != humanOwner
                            || state1.HitPoints <= 0.0)
                        {
                            return false;
                        }
                        Advance();
                        return true;
                    // Step 2 never advances here. It records the attack order once, and Tick
                    // advances later when the target is found missing, dead or under another
                    // owner.
                    case 2:
                        if (!subject.Equals(scenario.Target))
                        {
                            return false;
                        }
                        if (!authority.State.TryGetEntity(subject, out EntityState state2)
                            || state2.Owner != scenarioTargetOwner
                            || state2.HitPoints <= 0.0)
                        {
                            return false;
                        }
                        if (attackOrdered)
                        {
                            return false;
                        }
                        attackOrdered = true;
                        needAttack = false;
                        return true;
                    // Any live human-owned Barracks counts; it is remembered so steps 4 and 5 and
                    // Tick can detect its loss.
                    case 3:
                        if (subject.Kind != EntityKind.Building)
                        {
                            return false;
                        }
                        if (!authority.State.TryGetEntity(subject, out EntityState state3)
                            || state3.DefinitionId != BuildingBarracks
                            || state3.Owner != humanOwner
                            || state3.HitPoints <= 0.0)
                        {
                            return false;
                        }
                        barracks = subject;
                        hasBarracks = true;
                        Advance();
                        return true;
                    case 4:
                        if (subject.Kind != EntityKind.Building)
                        {
                            return false;
                        }
                        if (!authority.State.TryGetEntity(subject, out EntityState state4)
                            || state4.DefinitionId != BuildingRefinery
                            || state4.Owner != humanOwner
                            || state4.HitPoints <= 0.0)
                        {
                            return false;
                        }
                        if (!BarracksAlive())
                        {
                            return false;
                        }
                        Advance();
                        return true;
                    case 5:
                        if (subject.Kind != EntityKind.Unit)
                        {
                            return false;
                        }
                        if (!authority.State.TryGetEntity(subject, out EntityState state5)
                            || state5.DefinitionId != UnitMinigunner
                            || state5.Owner != humanOwner
                            || state5.HitPoints <= 0.0)
                        {
                            return false;
                        }
                        // Ids at or below the floor already existed when step 5 began.
                        if (subject.Id <= unitIdFloor)
                        {
                            return false;
                        }
                        if (!BarracksAlive())
                        {
                            return false;
                        }
                        Advance();
                        return true;
                    // The outpost counts as resolved when it is gone, at zero health, or held by
                    // someone other than its bind-time owner; this last Advance completes the run.
                    case 6:
                        if (!subject.Equals(scenario.Outpost))
                        {
                            return false;
                        }
                        if (authority.State.TryGetEntity(subject, out EntityState state6)
                            && state6.HitPoints > 0.0
                            && state6.Owner == outpostOwner)
                        {
                            return false;
                        }
                        Advance();
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Counts live human units whose definition deals damage and is not a harvester; units
        /// without a known definition are skipped.
        /// </summary>
        private int CountLiveHumanCombatUnits()
        {
            int count = 0;
            System.Collections.ObjectModel.ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                EntityState state = entities[i];
                if (state.Key.Kind == EntityKind.Unit
                    && state.Owner == humanOwner
                    && state.HitPoints > 0.0
                    && QuariRen.Definitions.UnitDefinitions.TryGet(state.DefinitionId, out QuariRen.Definitions.UnitDefinition def)
                    && def != null
                    && def.Damage > 0.0
                    && !def.IsHarvester)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Runs the time-driven checks for the current step, ignoring negative or non-finite input
        /// and any call while unbound, complete, invalid or superseded. In step 2 a lost target
        /// becomes success or a TargetLost reset. In steps 4 and 5 a lost barracks rolls back to
        /// step 3. In steps 2 and 6, having no combat units left queues an Auto reset.
        /// </summary>
        public void Tick(double dt, double now)
        {
            if (!CoreLimits.Finite(dt) || dt < 0.0)
            {
                return;
            }
            if (!CoreLimits.Finite(now))
            {
                return;
            }
            if (mutating || !IsValid || !bound || Completed || !authority.IsCurrent(initialStamp))
            {
                return;
            }
            lastNow = now;

            // The retrying hint expires only when Tick runs past its deadline.
            if (retrying && now >= retryingUntil)
            {
                retrying = false;
            }

            mutating = true;
            try
            {
                // Checks run in order against the step as it stands after the earlier ones; an
                // advance out of step 2 here leads to step 3, which none of the later checks
                // handle.
                if (CurrentStep == 2)
                {
                    if (!authority.State.TryGetEntity(scenario.Target, out EntityState ts)
                        || ts.HitPoints <= 0.0
                        || ts.Owner != scenarioTargetOwner)
                    {
                        if (attackOrdered)
                        {
                            Advance();
                        }
                        else if (!hasPendingReset && now >= retryBlockedUntil)
                        {
                            needAttack = true;
                            hasPendingReset = true;
                            pendingReset = TrainingResetReason.TargetLost;
                        }
                    }
                }

                if (CurrentStep == 4 || CurrentStep == 5)
                {
                    if (!BarracksAlive())
                    {
                        if (attempt >= int.MaxValue)
                        {
                            Invalidate();
                            return;
                        }
                        // Step 2 makes CurrentStep 3, so the barracks must be built again. Attempt
                        // is bumped to outdate older tokens, and this Prerequisite reset replaces
                        // any reset already pending.
                        step = 2;
                        attempt++;
                        hasBarracks = false;
                        needAttack = false;
                        retrying = false;
                        resetFailed = false;
                        hasPendingReset = true;
                        pendingReset = TrainingResetReason.Prerequisite;
                        return;
                    }
                }

                if (CurrentStep == 2 || CurrentStep == 6)
                {
                    if (!hasPendingReset && now >= retryBlockedUntil && CountLiveHumanCombatUnits() == 0)
                    {
                        hasPendingReset = true;
                        pendingReset = TrainingResetReason.Auto;
                    }
                }
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Queues a Manual reset for the current attempt; it refuses if any reset is already
        /// pending, so it never replaces a queued reason.
        /// </summary>
        public bool RequestRetry(MatchStamp expected, string runId, int attempt)
        {
            if (mutating)
            {
                return false;
            }
            if (!IsValid || !bound || Completed)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (runId == null || !string.Equals(runId, this.runId, System.StringComparison.Ordinal))
            {
                return false;
            }
            if (attempt != this.attempt)
            {
                return false;
            }
            if (hasPendingReset)
            {
                return false;
            }

            mutating = true;
            try
            {
                hasPendingReset = true;
                pendingReset = TrainingResetReason.Manual;
                return true;
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Describes what the host must do to carry out the pending reset without changing any
        /// state here. The plan carries the current run id and attempt so that CommitReset can
        /// match it.
        /// </summary>
        public bool TryPlanReset(MatchStamp expected, string runId, int attempt, out TrainingResetPlan plan)
        {
            plan = null;
            if (mutating)
            {
                return false;
            }
            if (!IsValid || !bound || Completed)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (runId == null || !string.Equals(runId, this.runId, System.StringComparison.Ordinal))
            {
                return false;
            }
            if (attempt != this.attempt)
            {
                return false;
            }
            if (!hasPendingReset)
            {
                return false;
            }

            int currentStep = CurrentStep;
            TrainingResetReason reason = pendingReset;
            // Every branch below keeps ensureBase set.
            bool ensureBase = true;
            bool removeCombatUnits = false;
            int spawnSquad = 0;
            bool respawnTarget = false;
            bool restoreTargetHp = false;
            bool recreateOutpost = false;
            bool restoreOutpostHp = false;
            int resumeStep = currentStep;

            // Prerequisite and TargetLost both resume at the current step; only TargetLost asks
            // for a new target.
            if (reason == TrainingResetReason.Prerequisite)
            {
                resumeStep = currentStep;
            }
            else if (reason == TrainingResetReason.TargetLost)
            {
                respawnTarget = true;
                resumeStep = currentStep;
            }
            else if (reason == TrainingResetReason.Manual || reason == TrainingResetReason.Auto)
            {
                // For steps 1 and 2 the combat units give way to a new squad of 3; a live original
                // target is restored to full health, otherwise it is respawned.
                if (currentStep <= 2)
                {
                    removeCombatUnits = true;
                    spawnSquad = 3;
                    if (authority.State.TryGetEntity(scenario.Target, out EntityState targetState)
                        && targetState.HitPoints > 0.0
                        && targetState.Owner == scenarioTargetOwner)
                    {
                        restoreTargetHp = true;
                    }
                    else
                    {
                        respawnTarget = true;
                    }
                    resumeStep = currentStep;
                }
                else if (currentStep == 5 && !BarracksAlive())
                {
                    resumeStep = 3;
                }
                else if (currentStep == 6)
                {
                    int liveUnits = CountLiveHumanCombatUnits();
                    // Tops the squad up to three: one live combat unit gives two spawns, three or
                    // more give none.
                    spawnSquad = System.Math.Max(0, 3 - liveUnits);
                    if (authority.State.TryGetEntity(scenario.Outpost, out EntityState outpostState)
                        && outpostState.HitPoints > 0.0
                        && outpostState.Owner == outpostOwner)
                    {
                        restoreOutpostHp = true;
                    }
                    else
                    {
                        recreateOutpost = true;
                    }
                    resumeStep = 6;
                }
                else
                {
                    resumeStep = currentStep;
                }
            }

            plan = new TrainingResetPlan(
                reason,
                this.runId,
                this.attempt,
                currentStep,
                resumeStep,
                ensureBase,
                removeCombatUnits,
                spawnSquad,
                respawnTarget,
                restoreTargetHp,
                recreateOutpost,
                restoreOutpostHp);
            return true;
        }

        /// <summary>
        /// Applies a plan from TryPlanReset after the host has carried it out, together with the
        /// scenario references now in play. The plan must match the current run id, attempt and
        /// pending reason. Each reference must be either the one already bound or, where the plan
        /// allowed a replacement, a live entity meeting the same rules; otherwise nothing changes.
        /// </summary>
        public bool CommitReset(MatchStamp expected, TrainingResetPlan plan, TrainingScenario scenario)
        {
            if (mutating)
            {
                return false;
            }
            if (plan == null)
            {
                return false;
            }
            if (!IsValid || !bound || Completed)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (plan.RunId == null || !string.Equals(plan.RunId, runId, System.StringComparison.Ordinal))
            {
                return false;
            }
            if (plan.Attempt != attempt)
            {
                return false;
            }
            if (!hasPendingReset || pendingReset != plan.Reason)
            {
                return false;
            }

            // Validate new refs
            if (!scenario.MarkedUnit.IsValid || scenario.MarkedUnit.MatchUid != authority.State.MatchUid)
            {
                return false;
            }
            if (!scenario.Target.IsValid || scenario.Target.MatchUid != authority.State.MatchUid)
            {
                return false;
            }
            if (!scenario.Outpost.IsValid || scenario.Outpost.MatchUid != authority.State.MatchUid)
            {
                return false;
            }

            bool markedOk = scenario.MarkedUnit.Equals(this.scenario.MarkedUnit);
            // A different marked unit is accepted only when a squad was spawned and plan.RetryStep
            // is at most 2, and it must be a live human-owned Minigunner.
            if (!markedOk && plan.SpawnSquad > 0 && plan.RetryStep <= 2)
            {
                markedOk = authority.State.TryGetEntity(scenario.MarkedUnit, out EntityState ms)
                    && ms.Key.Kind == EntityKind.Unit
                    && ms.DefinitionId == UnitMinigunner
                    && ms.Owner == humanOwner
                    && ms.HitPoints > 0.0;
            }
            if (!markedOk)
            {
                return false;
            }

            bool targetOk = scenario.Target.Equals(this.scenario.Target);
            // A replacement target is accepted only when the plan respawned it, and it must be a
            // live unit of the bind-time target owner.
            if (!targetOk && plan.RespawnTarget)
            {
                targetOk = authority.State.TryGetEntity(scenario.Target, out EntityState ts)
                    && ts.Key.Kind == EntityKind.Unit
                    && ts.Owner == scenarioTargetOwner
                    && ts.HitPoints > 0.0;
            }
            if (!targetOk)
            {
                return false;
            }

            bool outpostOk = scenario.Outpost.Equals(this.scenario.Outpost);
            if (!outpostOk && plan.RecreateOutpost)
            {
                outpostOk = authority.State.TryGetEntity(scenario.Outpost, out EntityState os)
                    && os.Key.Kind == EntityKind.Building
                    && os.DefinitionId == BuildingPowerPlant
                    && os.Owner == outpostOwner
                    && os.HitPoints > 0.0;
            }
            if (!outpostOk)
            {
                return false;
            }

            // Only Manual and Auto commits bump attempt, so only they need the overflow guard.
            if (plan.Reason != TrainingResetReason.Prerequisite && plan.Reason != TrainingResetReason.TargetLost)
            {
                if (attempt >= int.MaxValue)
                {
                    Invalidate();
                    return false;
                }
            }

            mutating = true;
            try
            {
                this.scenario = scenario;
                hasPendingReset = false;
                resetFailed = false;

                // Prerequisite and TargetLost keep step and attempt, so the same tokens stay
                // usable after commit; TargetLost also asks the player to attack again.
                if (plan.Reason == TrainingResetReason.Prerequisite || plan.Reason == TrainingResetReason.TargetLost)
                {
                    if (plan.Reason == TrainingResetReason.TargetLost)
                    {
                        needAttack = true;
                        attackOrdered = false;
                    }
                }
                else
                {
                    // Setting step to ResumeStep minus one makes CurrentStep equal ResumeStep; for
                    // example, ResumeStep 3 gives step 2.
                    step = plan.ResumeStep - 1;
                    attempt++;
                    if (plan.RetryStep <= 2)
                    {
                        attackOrdered = false;
                        needAttack = false;
                    }
                    // Going back to step 3 forgets the old barracks, so a new one must be proven.
                    if (plan.ResumeStep == 3)
                    {
                        hasBarracks = false;
                    }
                    if (plan.ResumeStep == 5)
                    {
                        unitIdFloor = GetMaxUnitId();
                    }
                    // Only Auto resets show the retrying hint, which lasts until lastNow plus
                    // RetryingHintSeconds; with lastNow 20 it ends at 24.
                    retrying = plan.Reason == TrainingResetReason.Auto;
                    retryingUntil = lastNow + RetryingHintSeconds;
                }
                return true;
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Reports that the host could not carry out the pending reset. The reset is dropped,
        /// resetFailed is raised, and Tick may not queue a TargetLost or Auto reset until
        /// RetryBackoffSeconds after the last Tick time; with lastNow 10 that is 13. RequestRetry
        /// is not held back by this backoff.
        /// </summary>
        public bool ReportResetFailed(MatchStamp expected, string runId, int attempt)
        {
            if (mutating)
            {
                return false;
            }
            if (!IsValid || !bound || Completed)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (runId == null || !string.Equals(runId, this.runId, System.StringComparison.Ordinal))
            {
                return false;
            }
            if (attempt != this.attempt)
            {
                return false;
            }
            if (!hasPendingReset)
            {
                return false;
            }

            mutating = true;
            try
            {
                resetFailed = true;
                hasPendingReset = false;
                retryBlockedUntil = lastNow + RetryBackoffSeconds;
                return true;
            }
            finally
            {
                mutating = false;
            }
        }

        /// <summary>
        /// Copies current state into a TrainingSnapshot, including the run id and attempt that
        /// token calls must echo. It has no guard or stamp check. If any read throws, it returns a
        /// fallback marked invalid and incomplete, with empty references and all flags off.
        /// </summary>
        public TrainingSnapshot Snapshot()
        {
            try
            {
                bool valid = IsValid;
                bool complete = step >= MaxStep;
                int currentStep = complete ? MaxStep : step + 1;
                return new TrainingSnapshot(
                    initialStamp,
                    runId,
                    attempt,
                    step,
                    complete,
                    valid,
                    bound,
                    currentStep,
                    needAttack,
                    retrying,
                    resetFailed,
                    hasPendingReset,
                    pendingReset,
                    scenario.MarkedUnit,
                    scenario.Target,
                    scenario.Outpost);
            }
            catch
            {
                return new TrainingSnapshot(
                    initialStamp,
                    runId,
                    attempt,
                    step,
                    false,
                    false,
                    bound,
                    step >= MaxStep ? MaxStep : step + 1,
                    false,
                    false,
                    false,
                    false,
                    TrainingResetReason.Manual,
                    default,
                    default,
                    default);
            }
        }

        /// <summary>
        /// Permanently disables the instance, so every entry point that checks IsValid refuses.
        /// Unsubscribing is best effort with errors swallowed, so it can be called more than once.
        /// </summary>
        public void Invalidate()
        {
            valid = false;
            try { authority.IdentityInvalidated -= OnIdentityInvalidated; } catch { }
        }
    }
}
