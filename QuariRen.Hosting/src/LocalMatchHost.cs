/*
 * Runs an in-process match for one local human against a fixed roster and blueprint. Create
 * validates the inputs and chooses the human entry, then the host wraps a MatchSession and
 * forwards queries, polls, possession and combat actions to it, filtering results to the human's
 * owner or team. Advance drives time, refuses re-entry and defers any Restart requested while a
 * frame is running. Restart swaps in a fresh session built from the same inputs, bumps Generation
 * and raises Rebound so holders of objects taken from the old session can fetch new ones.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Core.AI;
using QuariRen.Definitions;

namespace QuariRen.Hosting
{
    /// <summary>
    /// Outcome of one Advance call; the host's own refusals (re-entry, bad dt) report zero accepted
    /// seconds and zero counts, while other values come from the session.
    /// </summary>
    public readonly struct AdvanceReport
    {
        public FrameStatus Status { get; }
        public double RequestedSeconds { get; }
        public double AcceptedSeconds { get; }
        public int FailedJobs { get; }
        public int DrainedCommands { get; }
        internal AdvanceReport(FrameStatus status, double requested, double accepted, int failed, int drained)
        { Status = status; RequestedSeconds = requested; AcceptedSeconds = accepted; FailedJobs = failed; DrainedCommands = drained; }
    }

    /// <summary>
    /// Diagnostic snapshot assembled by the session; Generation is the host's restart counter,
    /// passed in by GetDiagnostics.
    /// </summary>
    public readonly struct HostDiagnostics
    {
        public long Generation { get; }
        public double ServerTime { get; }
        public long CombatLifecycleFaults { get; }
        public long HostFaults { get; }
        public long FailedJobs { get; }
        public int TrackedBuildings { get; }
        public int AuthorityBuildings { get; }
        public int OccupiedCells { get; }
        public int UnitOrders { get; }
        public int NavigationPending { get; }
        public int NavigationRetained { get; }
        public long DiscardedNavigationResults { get; }
        public double MovementDroppedSeconds { get; }
        public long AiTicks { get; }

        internal HostDiagnostics(long generation, double time, long combatFaults, long hostFaults, long failedJobs, int tracked, int authorityBuildings, int occupied,
            int orders, int navPending, int navRetained, long discarded, double dropped, long aiTicks)
        {
            Generation = generation; ServerTime = time; CombatLifecycleFaults = combatFaults; HostFaults = hostFaults; FailedJobs = failedJobs;
            TrackedBuildings = tracked; AuthorityBuildings = authorityBuildings; OccupiedCells = occupied; UnitOrders = orders; NavigationPending = navPending;
            NavigationRetained = navRetained; DiscardedNavigationResults = discarded; MovementDroppedSeconds = dropped; AiTicks = aiTicks;
        }
    }

    /// <summary>
    /// In-process authoritative local host.
    /// </summary>
    public sealed class LocalMatchHost
    {
        /// <summary>
        /// Create also uses this as the roster limit: 64 entries are allowed, and a 65th throws.
        /// </summary>
        public const int MaxAcceptedCommands = 64;

        private readonly MapBlueprint blueprint;
        private readonly RosterEntry[] roster;
        private readonly MatchKind kind;
        private readonly LocalMatchOptions options;
        private readonly long humanOwner;
        private readonly int humanTeam;
        /// <summary>
        /// Replaced wholesale by Restart; every forwarding member reads through this field, so
        /// objects fetched earlier, such as Ingress or the control objects, belong to the old
        /// session after a restart.
        /// </summary>
        private MatchSession session;
        /// <summary>
        /// True only while session.Advance runs; during that time Advance and Start refuse, Forfeit
        /// returns false and Restart is deferred.
        /// </summary>
        private bool advancing;
        /// <summary>
        /// Set when Restart is called mid-advance; Advance then runs the restart with the saved
        /// autoStart flag once the frame has finished.
        /// </summary>
        private bool restartDeferred;
        private bool restartAutoStart;
        /// <summary>
        /// Sum of accepted seconds across every session; Restart never resets it, so the sandbox
        /// reset cooldown spans restarts.
        /// </summary>
        private double hostTime;
        /// <summary>
        /// Starting at negative infinity lets the first sandbox reset pass the cooldown check
        /// whatever hostTime is.
        /// </summary>
        private double lastSandboxReset = double.NegativeInfinity;

        /// <summary>
        /// Starts at 1 and grows by one for each completed Restart, wrapping silently on overflow.
        /// </summary>
        public long Generation { get; private set; } = 1L;
        public MapBlueprint Blueprint => blueprint;
        public MatchKind Kind => kind;
        public long HumanOwner => humanOwner;
        public int HumanTeam => humanTeam;
        /// <summary>
        /// Looked up from the current session's state on each read, so the value can change after a
        /// restart.
        /// </summary>
        public Faction HumanFaction => FactionCatalog.FactionOf(session.Authority.State, humanOwner);
        public Faction FactionOf(long owner) => FactionCatalog.FactionOf(session.Authority.State, owner);
        public MatchStamp Stamp => session.Authority.State.Stamp;
        public MatchPhase Phase => session.Authority.State.Phase;
        public double ServerTime => session.Clock.NowSeconds;
        /// <summary>
        /// Outcome is judged from the human team's side.
        /// </summary>
        public LocalMatchOutcome Outcome => session.OutcomeFor(humanTeam);
        public int WinnerTeam => session.WinnerTeam;
        public string ResultReason => session.ResultReason;
        /// <summary>
        /// Reports only whether the phase has ended; Restart itself does not check the phase, while
        /// RequestRestart does.
        /// </summary>
        public bool CanRestart => Phase == MatchPhase.Ended;
        /// <summary>
        /// A new ingress, with its sequence starting again from zero, comes with each session.
        /// </summary>
        public LocalCommandIngress Ingress => session.Ingress;

        /// <summary>
        /// Raised after a restart has swapped in the new session; exceptions from handlers are
        /// counted, not propagated.
        /// </summary>
        public event Action Rebound;

        private LocalMatchHost(MapBlueprint blueprint, RosterEntry[] roster, MatchKind kind, LocalMatchOptions options, long human, int team)
        {
            this.blueprint = blueprint;
            this.roster = roster;
            this.kind = kind;
            this.options = options;
            humanOwner = human;
            humanTeam = team;
            // BindControls hands the session this host; Restart repeats the same two steps for
            // every replacement session.
            session = new MatchSession(blueprint, roster, kind, options, human);
            session.BindControls(this);
        }

        public static LocalMatchHost Create(MapBlueprint blueprint, IEnumerable<RosterEntry> roster, MatchKind kind, LocalMatchOptions options = null)
        {
            // Defaults are applied first, so validation and later code never see null options.
            options = options ?? LocalMatchOptions.Default;
            if (blueprint == null) throw new ArgumentNullException(nameof(blueprint));
            if (roster == null) throw new ArgumentNullException(nameof(roster));
            if (!Enum.IsDefined(typeof(MatchKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            double gridSize = blueprint.GridSize;
            // The blueprint's grid size must equal the pinned definition's grid size exactly.
            if (!gridSize.Equals((double)QuariRen.Definitions.GameDefinition.Default.GridSize))
                throw new ArgumentException("Blueprint grid size must match pinned GameDefinition grid (combat reach/footprints).", nameof(blueprint));
            // Revision strings are compared ordinally, so only an exact match passes.
            if (!string.Equals(blueprint.RulesRevision, "1.1.0", StringComparison.Ordinal))
                throw new ArgumentException("Blueprint rules revision is incompatible with pinned definitions.", nameof(blueprint));
            // The long cast keeps the product from overflowing int; the budget is 262144 cells, so
            // 512 by 512 passes and 513 by 512 throws.
            if ((long)blueprint.GridWidth * blueprint.GridHeight > 65536L * 4L)
                throw new ArgumentException("Blueprint exceeds the navigation cell budget.", nameof(blueprint));
            var list = new List<RosterEntry>();
            foreach (var entry in roster)
            {
                if (entry == null) throw new ArgumentException("Null roster entry.", nameof(roster));
                // The check runs before adding, so the 65th entry throws and the caller's sequence
                // is only partly read.
                if (list.Count >= MaxAcceptedCommands) throw new ArgumentException("Roster too large.", nameof(roster));
                list.Add(entry);
            }

            // With LocalHumanOwner set, the last participating human entry with that owner is
            // taken and duplicates are not flagged; without it, a second participating human
            // throws, for example two participating human entries and no owner option.
            RosterEntry human = null;
            foreach (var entry in list)
            {
                if (entry.Namespace == ActorNamespace.Human && entry.Participating)
                {
                    if (options.LocalHumanOwner.HasValue)
                    {
                        if (entry.Owner == options.LocalHumanOwner.Value) human = entry;
                    }
                    else if (human == null)
                    {
                        human = entry;
                    }
                    else
                    {
                        throw new ArgumentException("Ambiguous local human; set LocalHumanOwner.", nameof(roster));
                    }
                }
            }

            // This also throws when LocalHumanOwner is set but no participating human has that
            // owner.
            if (human == null) throw new ArgumentException("A participating local human is required.", nameof(roster));
            foreach (var entry in list)
            {
                // Only participating entries need a base site, and a site counts when its TeamId
                // equals the entry's team.
                if (!entry.Participating) continue;
                bool hasSite = false;
                foreach (var site in blueprint.BaseSites) if (site.TeamId == entry.Team) hasSite = true;
                if (!hasSite) throw new ArgumentException("Every participating team needs a blueprint base site.", nameof(roster));
            }
            // The validated list is copied into an array, and every later session, including those
            // from Restart, is built from that array.
            return new LocalMatchHost(blueprint, list.ToArray(), kind, options, human.Owner, human.Team);
        }

        /// <summary>
        /// Clearing the deferred flag keeps a pending restart from running after retirement; from
        /// then on Restart returns false.
        /// </summary>
        public void Retire()
        {
            restartDeferred = false;
            session.Retire();
        }

        public bool Start()
        {
            // Start is refused while a frame is advancing.
            if (advancing) return false;
            return session.Start();
        }

        public AdvanceReport Advance(double dt)
        {
            // Both refusals return before the session is touched, with zero accepted seconds;
            // negative, NaN and infinite dt are rejected.
            if (advancing) return new AdvanceReport(FrameStatus.Reentrant, dt, 0d, 0, 0);
            if (!CoreLimits.Finite(dt) || dt < 0d) return new AdvanceReport(FrameStatus.InvalidElapsedTime, dt, 0d, 0, 0);
            // Frame time is clamped to the option cap, so dt 0.5 with the default 0.2 cap requests
            // 0.2; the session receives both the raw and clamped values.
            double request = Math.Min(dt, options.MaxFrameSeconds);
            // The flag is cleared in finally, so an exception from the session does not leave the
            // host stuck refusing every later Advance.
            advancing = true;
            AdvanceReport report;
            try
            {
                report = session.Advance(dt, request, false);
            }
            finally
            {
                advancing = false;
            }
            // Only accepted time feeds hostTime, which the sandbox cooldown measures.
            if (report.AcceptedSeconds > 0d) hostTime += report.AcceptedSeconds;
            // The deferred restart runs after advancing is cleared, so Restart takes its immediate
            // path and the report still describes the frame of the old session.
            if (restartDeferred)
            {
                restartDeferred = false;
                Restart(restartAutoStart);
            }
            return report;
        }

        public bool Restart(bool autoStart = false)
        {
            // A retired session never restarts, whether retired by Retire or by being replaced.
            if (session.Retired) return false;
            // Mid-advance the call only records the request and returns true before anything
            // happens; if called twice, the last autoStart wins.
            if (advancing)
            {
                restartDeferred = true;
                restartAutoStart = autoStart;
                return true;
            }
            // The replacement is built and bound before the old session is retired, and only then
            // is the field swapped.
            var old = session;
            var replacement = new MatchSession(blueprint, roster, kind, options, humanOwner);
            replacement.BindControls(this);
            old.Retire();
            session = replacement;
            // unchecked makes Generation wrap instead of throwing if it ever reaches
            // long.MaxValue.
            Generation = unchecked(Generation + 1);
            // The result of Start is ignored here.
            if (autoStart) session.Start();
            // The delegate is copied and each handler called separately, so one throwing handler
            // does not stop the others; each failure increments HostFaults on the new session.
            var rebound = Rebound;
            if (rebound != null)
                foreach (Action h in rebound.GetInvocationList())
                    try { h(); } catch { session.HostFaults++; }
            return true;
        }

        internal bool TrySandboxReset()
        {
            // Only sandbox matches can be reset this way.
            if (kind != MatchKind.Sandbox) return false;
            // Elapsed host time since the last reset must reach the sandbox cooldown; during
            // Advance, hostTime does not yet include the current frame.
            if (hostTime - lastSandboxReset < ModeDefinitions.Sandbox.ResetCooldown) return false;
            // The reset time is recorded before Restart, so a deferred restart still starts the
            // cooldown.
            lastSandboxReset = hostTime;
            return Restart(autoStart: true);
        }

        /// <summary>Requests a fresh match once the current one is finished. Rejected while not terminal.</summary>
        public bool RequestRestart() => Phase == MatchPhase.Ended && Restart(autoStart: true);

        /// <summary>
        /// The view is projected for the human's team.
        /// </summary>
        public ViewProjection CreateView(bool includeCombatReadouts = true) => session.CreateView(humanTeam, includeCombatReadouts);
        public PlayerEconomySnapshot GetEconomy() => session.Economy.GetSnapshot(humanOwner);
        public System.Collections.ObjectModel.ReadOnlyCollection<BuildingSnapshot> GetOwnBuildings()
        {
            var list = new List<BuildingSnapshot>();
            // Only buildings owned by the local human are returned.
            foreach (var building in session.Buildings.SnapshotBuildings()) if (building.Owner == humanOwner) list.Add(building);
            return list.AsReadOnly();
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<ProductionQueueSnapshot> GetProductionQueues()
        {
            var list = new List<ProductionQueueSnapshot>();
            // A queue is kept only when its building snapshot is found and that building belongs
            // to the human; queues whose building lookup fails are dropped.
            foreach (var queue in session.Production.SnapshotAll())
            {
                BuildingSnapshot building;
                if (session.Buildings.TryGetBuildingSnapshot(queue.BuildingKey, out building) && building.Owner == humanOwner)
                    list.Add(queue);
            }
            return list.AsReadOnly();
        }

        public bool CanPlaceBuilding(string buildingType, int gridX, int gridZ, out SafeRefusal refusal)
        {
            refusal = SafeRefusal.InvalidPlacement;
            // Outside Running, with a null type, or with an unknown type the answer is InvalidPlacement
            // without asking the building layer.
            if (Phase != MatchPhase.Running || buildingType == null || !BuildingDefinitions.TryGet(buildingType, out _)) return false;
            return session.Buildings.CanPlaceAt(humanOwner, buildingType, gridX, gridZ, out refusal);
        }

        public bool TryGetHarvester(EntityKey unit, out HarvesterSnapshot snapshot)
        {
            // The out value is null on every false return; TryGetHarvester does not filter by
            // owner, TryGetOwnHarvester does.
            snapshot = null;
            if (!session.Harvesters.TryGetSnapshot(unit, out var s)) return false;
            snapshot = s;
            return true;
        }
        public bool TryGetOwnHarvester(EntityKey unit, out HarvesterSnapshot snapshot)
        {
            snapshot = null;
            // The owner check is applied to the snapshot from TryGetHarvester, so another player's
            // harvester returns false with a null snapshot.
            if (!TryGetHarvester(unit, out var s) || s.Owner != humanOwner) return false;
            snapshot = s;
            return true;
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<ResourceCellSnapshot> GetResourceCells() => session.Economy.SnapshotResources();

        public bool TryPollRefusal(out SafeRefusal refusal, out CommandKind commandKind) => session.TryPollRefusal(out refusal, out commandKind);
        public bool TryPollSalvage(out double credits) => session.TryPollSalvage(out credits);
        public bool TryPollAcceptedCommand(out HostAcceptedCommand command) => session.TryPollAcceptedCommand(out command);
        public PossessionRules Possession => session.Possession;
        public AirRules Air => session.Air;
        public MatchState State => session.Authority.State;
        public IMonotonicClock Clock => session.Clock;

        public bool TryBeginPossession(EntityKey unitKey, out PossessionRefusal refusal) =>
            session.BeginPossession(humanOwner, unitKey, out refusal);

        public bool TryEndPossession(out EntityKey releasedUnit) =>
            session.EndPossession(humanOwner, out releasedUnit);

        /// <summary>Submit the possessed commander's authored unit ability through the normal command ingress.</summary>
        public bool TryUsePossessedAbility()
        {
            // Using the ability needs a live session, a unit possessed by the human that the human
            // still owns and that has hit points above zero, and a definition with an ability.
            if (session == null || session.Retired) return false;
            EntityKey commander = default;
            if (!session.Possession.TryGetPossessed(humanOwner, out commander)) return false;
            if (!session.Authority.State.TryGetEntity(commander, out var state) ||
                state.Owner != humanOwner || state.HitPoints <= 0.0)
                return false;
            if (!UnitDefinitions.TryGet(state.DefinitionId, out var def) || def.Ability == null) return false;
            // The ability goes through Ingress like any other human command, so it is stamped with
            // the ingress sequence.
            var result = session.Ingress.Submit(CommandKind.UseUnitAbility,
                CommandPayload.UnitsAbility(new[] { commander.Id }, def.Ability.Name.ToString()));
            // A queued command counts as success as well as an accepted one.
            return result.Status == CommandStatus.Accepted || result.Status == CommandStatus.Queued;
        }

        public bool TryGetPossessedAbility(out UnitAbilityKind kind, out double activeSeconds, out double cooldownSeconds)
        {
            // Out values start at zero, so failures and units with no matching ability snapshot
            // report zero times.
            kind = default;
            activeSeconds = 0.0;
            cooldownSeconds = 0.0;
            if (session == null || session.Retired) return false;
            EntityKey commander = default;
            if (!session.Possession.TryGetPossessed(humanOwner, out commander)) return false;
            if (!session.Authority.State.TryGetEntity(commander, out var state) ||
                !UnitDefinitions.TryGet(state.DefinitionId, out var def) || def.Ability == null)
                return false;
            kind = def.Ability.Name;
            double now = session.Clock.NowSeconds;
            // Times are relative to the session clock and floored at zero; ReadyAt 12.5 at now 10
            // gives a cooldown of 2.5, and a past ReadyAt gives 0.
            foreach (var snap in session.UnitAbilities.SnapshotAbilities())
            {
                if (!snap.Unit.Equals(commander)) continue;
                activeSeconds = Math.Max(0.0, snap.ActiveUntil - now);
                cooldownSeconds = Math.Max(0.0, snap.ReadyAt - now);
            }
            // True as soon as the possessed unit has an ability, even if no ability snapshot was
            // found; unlike TryUsePossessedAbility, neither owner nor hit points are checked.
            return true;
        }

        public bool TryGetEntityState(EntityKey key, out EntityState state) => session.Authority.State.TryGetEntity(key, out state);

        public bool SubmitPossessionInput(PossessionInput input)
        {
            // Input is refused once the session is retired.
            if (session == null || session.Retired) return false;
            return session.PossessionDriver.Submit(input);
        }

        public bool TryGetPossessedTurret(out EntityKey unit, out double yawRadians, out double pitchRadians)
        {
            unit = default;
            yawRadians = 0.0;
            pitchRadians = 0.0;
            if (session == null || session.Retired) return false;
            return session.PossessionDriver.TryGetTurret(out unit, out yawRadians, out pitchRadians);
        }

        public double AirRenderHeight => session.Combat.AirAimHeight;

        public long PossessionLunges => session.PossessionDriver.Lunges;
        public EntityKey? PossessionHealFocus
        {
            get
            {
                // Null when the human possesses no unit.
                if (!session.Possession.TryGetPossessed(humanOwner, out var commander)) return null;
                return session.PossessionDriver.HealFocusFor(commander);
            }
        }
        public long PossessionShotsFired => session.PossessionDriver.ShotsFired;

        /// <summary>Authoritative direct fire for the locally possessed unit.</summary>
        public bool TryDirectFire(EntityKey attacker, EntityKey target, out int shots)
        {
            shots = 0;
            if (session == null || session.Retired) return false;
            // The attacker must exist and belong to the human, and must also be the unit the human
            // currently possesses.
            if (!session.Authority.State.TryGetEntity(attacker, out var atk) || atk.Owner != humanOwner) return false;
            if (!session.Possession.TryGetPossessed(humanOwner, out var commander) || !commander.Equals(attacker)) return false;
            bool ok = session.Combat.TryFireHost(session.Authority.State.Stamp, attacker, target, out var receipt);
            // A null receipt reports zero shots, whatever TryFireHost returned.
            shots = receipt?.Shots ?? 0;
            return ok;
        }

        public HostDiagnostics GetDiagnostics() => session.Diagnostics(Generation);
        public System.Collections.ObjectModel.ReadOnlyCollection<EntityState> GetEntitiesForDiagnostics() => session.Authority.State.SnapshotEntities();
        public System.Collections.ObjectModel.ReadOnlyCollection<BuildingSnapshot> GetAllBuildingsForDiagnostics() => session.Buildings.SnapshotBuildings();
        /// <summary>
        /// Neutral buildings are those with owner 0 that still have hit points.
        /// </summary>
        public IReadOnlyList<(EntityKey Key, WorldPosition Position, string DefinitionId)> GetNeutralBuildingsForDiagnostics()
        {
            var result = new List<(EntityKey, WorldPosition, string)>();
            foreach (var e in session.Authority.State.SnapshotEntities())
                if (e.Key.Kind == EntityKind.Building && e.Owner == 0 && e.HitPoints > 0d) result.Add((e.Key, e.Position, e.DefinitionId));
            return result;
        }

        public long FeedSequence => session.FeedSequence;
        public bool TryGetRenderHeight(EntityKey key, out double height) => session.TryGetRenderHeight(humanTeam, key, out height);
        /// <summary>True while this host still owns the given match session.</summary>
        internal bool IsSession(MatchSession candidate) => ReferenceEquals(session, candidate);

        public LocalTrainingControl Training => session.TrainingControl;

        public LocalSandboxControl Sandbox => session.SandboxControl;

        /// <summary>
        /// Zero when the match has no Blitz rules.
        /// </summary>
        public double BlitzRemainingSeconds => session.Blitz == null ? 0.0 : session.Blitz.RemainingSeconds(session.Clock.NowSeconds);

        /// <summary>
        /// Empty until the match has an outcome.
        /// </summary>
        public string ResultCode => Outcome != LocalMatchOutcome.None
            ? BlitzRules.ResultCode(WinnerTeam, humanTeam, ResultReason)
            : string.Empty;

        /// <summary>
        /// Null when the match has no Blitz rules.
        /// </summary>
        public BlitzReplayMetadata CaptureBlitzReplay() => session.Blitz?.CaptureReplay(blueprint.Biome, options.Seed, options.AiDifficulty);

        public long BlitzDeadlineDecisions => session.BlitzDecisions;

        public long ResultDecisions => session.Decisions;

        public bool HumanActed => session.HumanActed;

        public bool Forfeited => session.Forfeited;

        public double ElapsedSeconds => session.ElapsedSeconds;

        /// <summary>
        /// The key is the current match uid, so it changes with each restart.
        /// </summary>
        public string MatchKey => "local:" + Stamp.MatchUid;

        /// <summary>
        /// Resigns the local human's team. Returns false while advancing or when the forfeit is refused.
        /// </summary>
        public bool Forfeit() => !advancing && session.Forfeit(humanTeam);

        /// <summary>
        /// Maps the terminal outcome to a local award result.
        /// Integrity ended matches are ineligible and return false.
        /// </summary>
        public bool TryCreateAwardResult(long utcDay, out LocalMatchResult result)
        {
            result = null;
            // Only Normal and Blitz matches can earn awards.
            if (kind != MatchKind.Normal && kind != MatchKind.Blitz) return false;
            // Matches ended for the reason integrity are never eligible.
            if (string.Equals(ResultReason, "integrity", StringComparison.Ordinal)) return false;
            LocalAwardOutcome outcome;
            // Forfeit is checked first, so a forfeited match maps to Forfeit whatever the outcome
            // says.
            if (session.Forfeited) outcome = LocalAwardOutcome.Forfeit;
            else switch (Outcome)
            {
                case LocalMatchOutcome.Victory: outcome = LocalAwardOutcome.Win; break;
                case LocalMatchOutcome.Defeat: outcome = LocalAwardOutcome.Loss; break;
                case LocalMatchOutcome.Draw: outcome = LocalAwardOutcome.Draw; break;
                // An outcome of None, such as a match still running, yields no result.
                default: return false;
            }
            // The completed flag is whether the phase is Ended at the moment of the call.
            result = new LocalMatchResult(MatchKey, kind, options.AiDifficulty, outcome,
                Phase == MatchPhase.Ended, session.HumanActed, session.ElapsedSeconds, utcDay);
            return true;
        }
    }

    /// <summary>
    /// A clock whose time is just a settable value; whoever holds it moves time by assigning
    /// NowSeconds.
    /// </summary>
    internal sealed class HostClock : IMonotonicClock
    {
        public double NowSeconds { get; set; }
    }
}
