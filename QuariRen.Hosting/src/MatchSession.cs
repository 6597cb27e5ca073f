/*
 * Runs one local match on the host. The constructor builds the match authority, the occupancy grid
 * and every rule subsystem in dependency order, links them through delegates, registers command
 * handlers on the router, lays out starting bases, oil derricks and control points, and creates AI
 * drivers. Each Advance call moves the clock, drains queued commands, steps possession drivers,
 * and runs the scheduler, which calls back into Run once per job; it then settles the result and
 * republishes the readout feeds. Human commands are tracked by receive ordinal, so accepted
 * receipts and refusals can be polled later. Training and Sandbox add their own scenario setup,
 * reset and spawn paths, and Retire tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuariRen.Definitions;
using QuariRen.Core;
using QuariRen.Core.AI;

namespace QuariRen.Hosting;

/// <summary>
/// Hands itself to ProductionRules, CombatRules, SuperweaponRules, AirdropRules, CommandRouter and
/// the scheduler as their host callback object. Those subsystems call back into it for spawns,
/// visibility, destruction, area damage and job execution.
/// </summary>
internal sealed class MatchSession : ISimulationJobs, ICombatPolicy, IProductionSpawnSink, ICommandPolicy, IAbilityHostEffects
{
    /// <summary>
    /// Size of the refusal queue; when it is full, the oldest entry is dropped, so the newest 32
    /// are kept.
    /// </summary>
    private const int MaxRefusals = 32;
    /// <summary>
    /// Cap on the number of human commands tracked while queued. Once 512 are pending, further
    /// queued human commands get no receipt and no refusal report.
    /// </summary>
    private const int MaxTrackedKinds = 512;
    /// <summary>
    /// Round limit shared by DrainCommands and the combat drain in PublishFeeds. Each round takes
    /// 64 items, so at most 256 are processed per Advance.
    /// </summary>
    private const int MaxDrainRounds = 4;
    /// <summary>
    /// The training layout places the squad, the target and the outpost along one direction from
    /// the construction yard centre, at 36, 96 and 165 world units respectively.
    /// </summary>
    private const double TrainingSquadDistance = 36;
    private const double TrainingTargetDistance = 96;
    private const double TrainingOutpostDistance = 165;
    /// <summary>
    /// Training searches run in square rings of up to 8 cells around each guessed cell; base
    /// rebuilds during a reset search up to 6 cells around the recorded site.
    /// </summary>
    private const int TrainingSearchRadius = 8;
    private const int TrainingBaseSiteRadius = 6;
    /// <summary>
    /// The training target must lie at least 32 units from the squad and within 120 units of some
    /// human building. The outpost centre must lie at least 40 units beyond the target, measured
    /// along the chosen direction.
    /// </summary>
    private const double TrainingMinSquadTarget = 32;
    private const double TrainingMaxTargetFromBuilding = 120;
    private const double TrainingMinOutpostBeyond = 40;
    /// <summary>
    /// Sideways offset between training squad members, applied along the line perpendicular to the
    /// training direction.
    /// </summary>
    private const double TrainingSquadSpread = 4;

    /// <summary>
    /// Shared empty feeds, used before the first publish and after invalidation so that cleared
    /// state allocates nothing.
    /// </summary>
    private static readonly ReadOnlyCollection<CombatReadout> EmptyCombatFeed = new List<CombatReadout>().AsReadOnly();
    private static readonly ReadOnlyCollection<AbilityReadout> EmptyAbilityFeed = new List<AbilityReadout>().AsReadOnly();
    /// <summary>
    /// Rotations in degrees applied to the yard-to-centre direction, tried in this order until one
    /// layout succeeds.
    /// </summary>
    private static readonly double[] TrainingRotations = { 0, 25, -25 };
    /// <summary>
    /// Building kinds recorded as training base sites, so that a reset can rebuild whichever of
    /// them is missing.
    /// </summary>
    private static readonly string[] TrainingBaseKinds = { "ConstructionYard", "PowerPlant", "Refinery" };

    /// <summary>
    /// Match parameters fixed at construction. deadlineSeconds is set only for Normal matches.
    /// </summary>
    private readonly MapBlueprint blueprint; private readonly MatchKind kind; private readonly LocalMatchOptions options; private readonly long humanOwner; private readonly ActorContext humanActor; private readonly PossessionCollision possessionCollision; private readonly double? deadlineSeconds;
    /// <summary>
    /// Public subsystems, all assigned once in the constructor. Their construction order matters
    /// because later ones receive earlier ones as arguments.
    /// </summary>
    public readonly MatchAuthority Authority; public readonly OccupancyGrid Grid; public readonly Navigation Navigation; public readonly BuildingRules Buildings; public readonly EconomyRules Economy;
    public readonly HarvesterRules Harvesters; public readonly ProductionRules Production; public readonly CombatRules Combat; public readonly TeamVisibility Visibility; public readonly CommandRouter Router; public readonly CoreSimulationScheduler Scheduler; public readonly UnitOrderSystem Orders;
    public readonly TransportRules Transport;
    public readonly NeutralRules Neutral;
    public readonly CrateRules Crates;
    public readonly SupportRules Support;
    public readonly SuperweaponRules Superweapons;
    public readonly AirdropRules Airdrops; public readonly UnitAbilityRules UnitAbilities; public readonly SupplyRules Supply; public readonly AirRules Air; public readonly HazardRules Hazards; public readonly WreckRules Wrecks;
    public readonly McvRules Mcv;
    public readonly ScudRules Scud;
    public readonly GarrisonRules Garrison;
    public readonly BridgeRules Bridges;
    public readonly ControlPointRules ControlPoints;
    public readonly SellRules Sell;
    /// <summary>
    /// Exactly one of these three mode rule sets is created, chosen by the match kind; the others
    /// stay null, and null checks on them stand in for checks of the match kind.
    /// </summary>
    public readonly TrainingRules? Training;
    public readonly SandboxRules? SandboxMode;
    public readonly BlitzRules? Blitz;
    public readonly LocalCommandIngress Ingress;
    /// <summary>
    /// Single time source for the session. Many lambdas read NowSeconds at call time rather than
    /// capturing a value.
    /// </summary>
    public readonly HostClock Clock = new();
    /// <summary>
    /// Hands out one credited salvage amount per call, oldest first. The queue is filled in the
    /// Combat job from human recycles and holds at most 8 entries.
    /// </summary>
    public bool TryPollSalvage(out double credits)
    {
        credits = 0;
        if (salvages.Count == 0) return false;
        credits = salvages.Dequeue(); return true;
    }

    /// <summary>
    /// Bumped once per PublishFeeds, so a viewer can tell whether the feeds changed; it stops at a
    /// fixed cap instead of overflowing.
    /// </summary>
    public long FeedSequence { get; private set; }
    public bool Retired { get; private set; }
    public int WinnerTeam { get; private set; }
    public string ResultReason { get; private set; } = string.Empty;

    /// <summary>
    /// One possession registry shared by every owner's driver, by Orders (through the immobile and
    /// passive predicates) and by Air.
    /// </summary>
    public readonly PossessionRules Possession = new();
    public readonly PossessionDriver PossessionDriver;
    /// <summary>
    /// Drivers for owners other than the human, created on demand by PossessionDriverFor and kept
    /// for the life of the session.
    /// </summary>
    private readonly Dictionary<long, PossessionDriver> extraPossessionDrivers = new();
    /// <summary>
    /// The property pattern tolerates a null Economy: this delegate is passed to BuildingRules
    /// before Economy is assigned, so any call during that window reports no resource.
    /// </summary>
    private bool IsLiveResourceCell(int cellX, int cellZ) => Economy is { } e && e.TryGetResource(cellX, cellZ, out var cell) && cell.Amount > 0;

    private readonly List<IHostAiDriver> aiDrivers = new();
    private readonly List<ActorContext> aiActors = new();
    /// <summary>
    /// Both dictionaries are keyed by the router's receive ordinal and are filled together in
    /// SubmitHuman and emptied together in DrainCommands.
    /// </summary>
    private readonly Dictionary<long, CommandKind> pendingKinds = new();
    private readonly Dictionary<long, CommandRequest> pendingHumanRequests = new();
    /// <summary>
    /// Receipts for accepted human commands, capped at 64; when full, the oldest is dropped.
    /// </summary>
    private readonly Queue<HostAcceptedCommand> acceptedCommands = new();
    private readonly Queue<HostRefusal> refusals = new();
    private readonly Queue<double> salvages = new();
    /// <summary>
    /// Teams that participated and owned a construction yard at Start. Only these teams can count
    /// as alive when the winner is decided.
    /// </summary>
    private readonly HashSet<int> startedTeams = new();
    /// <summary>
    /// Engineers currently capturing, rebuilt from Neutral's snapshot on every SyncCaptures and
    /// pruned in NotifyUnitRemoved.
    /// </summary>
    private readonly HashSet<EntityKey> activeCaptures = new();
    /// <summary>
    /// Grid positions of the human's starting base buildings, recorded when the training scenario
    /// is seeded and used by resets to rebuild them.
    /// </summary>
    private readonly List<BaseSiteCell> trainingSites = new();
    private ReadOnlyCollection<CombatReadout> combatFeed = EmptyCombatFeed;
    private ReadOnlyCollection<AbilityReadout> abilityFeed = EmptyAbilityFeed;
    /// <summary>
    /// Fault counts seen at the last CheckLifecycle; the reconcile pass runs only when either
    /// counter has moved since then.
    /// </summary>
    private long lastCombatFaults, lastHostFaults;
    /// <summary>
    /// inDestroyed blocks re-entry into OnDestroyed from inside its own calls; decided makes the
    /// first result final.
    /// </summary>
    private bool inDestroyed, decided;
    /// <summary>
    /// The previous human projection, handed back to ViewProjection so it can reuse its buffers.
    /// </summary>
    private ViewProjection? lastView;
    private bool rulesInvalidated;
    /// <summary>
    /// Resolver delegates for view projection, created on first use and then reused by every later
    /// projection.
    /// </summary>
    private Func<EntityKey, EntityKey?>? targetResolver;
    private Func<EntityKey, BuildingSnapshot>? buildingResolver;
    private Func<EntityKey, int>? rankResolver;
    private Func<EntityKey, bool>? reversingResolver;
    private Func<EntityKey, bool>? garrisonedResolver;
    /// <summary>
    /// Public counters. HostFaults counts every exception swallowed by the session's try/catch
    /// guards.
    /// </summary>
    public long HostFaults, FailedJobs, AiTicks;
    /// <summary>
    /// Optional observer invoked for every drained command result, human or AI. Its exceptions are
    /// counted and ignored.
    /// </summary>
    internal Action<CommandResult>? CommandDrained;

    public long BlitzDecisions;
    public long Decisions;
    public double? StartedAt;
    public double? EndedAt;
    public bool HumanActed;
    public bool Forfeited;
    public bool TrainingSetupFailed;
    public bool SandboxRetireRequired;
    private LocalTrainingControl? trainingControl;
    private LocalSandboxControl? sandboxControl;
    private bool trainingDepositSeen;
    private double? trainingCompletedAt;
    private bool trainingCompletionTaken;
    private long trainingAiOwner;
    private WorldPosition trainingSquadPos;
    private WorldPosition trainingTargetPos;
    private WorldPosition trainingOutpostPos;
    private WorldPosition trainingDir;
    private int trainingOutpostX;
    private int trainingOutpostZ;

    /// <summary>
    /// Lets BuildingRules be built before EconomyRules exists. The constructor sets Target to the
    /// economy right after creating it; until then every credit check and reservation fails.
    /// </summary>
    sealed class BudgetForwarder : IBuildingBudget
    {
        public IBuildingBudget? Target;
        public bool HasCredits(long owner, double amount) => Target != null && Target.HasCredits(owner, amount);
        /// <summary>
        /// With no target, the expression sets reservation to null, and the comparison is true, but
        /// &amp;&amp; false makes the result false; otherwise it delegates to the target.
        /// </summary>
        public bool TryReserve(MatchStamp stamp, long owner, double amount, out IBuildingReservation? reservation)
            => Target == null ? (reservation = null) == null && false : Target.TryReserve(stamp, owner, amount, out reservation);
    }

    /// <summary>
    /// The assignment order below matters: several lambdas read fields such as Garrison, Bridges,
    /// Neutral and humanActor that are assigned further down, so they rely on being invoked only
    /// after construction finishes.
    /// </summary>
    public MatchSession(MapBlueprint blueprint, RosterEntry[] roster, MatchKind kind, LocalMatchOptions options, long humanOwner)
    {
        this.blueprint = blueprint; this.kind = kind; this.options = options; this.humanOwner = humanOwner;
        Authority = new MatchAuthority(Clock, roster, kind, blueprint.ContentRevision, blueprint.RulesRevision, blueprint.MapWidth, blueprint.MapHeight, blueprint.GridSize);
        var stamp = Authority.State.Stamp;
        Grid = new OccupancyGrid(stamp, blueprint);
        // Only Sandbox passes the human as the player owner into the building, economy and
        // production option presets.
        long? playerOwner = kind == MatchKind.Sandbox ? humanOwner : null;
        var budgets = BuildingRulesOptions.FromMode(kind, playerOwner);
        var budgetBridge = new BudgetForwarder();
        Buildings = new BuildingRules(Authority, Grid, budgetBridge, budgets, IsLiveResourceCell);
        Economy = new EconomyRules(Authority, Grid, Buildings, EconomyRulesOptions.FromMode(kind, options.AiDifficulty, options.Seed, playerOwner));
        // From this point, building budget calls reach the real economy.
        budgetBridge.Target = Economy;
        Visibility = new TeamVisibility(blueprint.MapWidth, blueprint.MapHeight, blueprint.GridSize); Visibility.Reset(Authority.State.Stamp);
        Navigation = new Navigation(Grid);
        // Orders reads time through the clock instead of keeping its own copy, so wall-clock jumps
        // in Advance reach movement timing.
        Orders = new UnitOrderSystem(Authority, Grid, Navigation, () => Clock.NowSeconds);
        var ordersForMcv = Orders;
        Mcv = new McvRules(Authority, Buildings, Grid, key => ordersForMcv.HasMoveTarget(key));
        Harvesters = new HarvesterRules(Authority, Grid, Buildings, Economy, Orders);
        Transport = new TransportRules(Authority, Grid);
        var transport = Transport;
        // Production gets each owner's passenger count so that units inside transports can be
        // counted against limits.
        Production = new ProductionRules(Authority, Grid, Buildings, Economy, this, ProductionRulesOptions.FromMode(kind, options.AiDifficulty, playerOwner),
            owner => transport.PassengerCount(owner));
        Combat = new CombatRules(Authority, this, blueprint.AirCruiseHeight);
        Orders.Bind(Combat, Harvesters);
        Neutral = new NeutralRules(Authority, Buildings, Economy, Visibility, Production);
        // The last argument is false for Training and Sandbox and true for every other kind. The
        // seed salt keeps the crate stream separate from the other derived seeds.
        Crates = new CrateRules(Authority, Economy, Grid, DeriveSeed(blueprint, options, 0x43524154),
            kind != MatchKind.Training && kind != MatchKind.Sandbox);
        Support = new SupportRules(Authority, Buildings, Economy, Combat, CanProvideSupport);
        // Heal targeting asks the possession driver of the damaged unit's owner for its focus;
        // this can create that owner's driver. A missing entity gives no preference.
        Support.PreferredHealTarget = key => Authority.State.TryGetEntity(key, out var victim)
            ? PossessionDriverFor(victim.Owner).HealFocusFor(key) : null;
        Superweapons = new SuperweaponRules(Authority, Buildings, Economy, Visibility, this);
        Airdrops = new AirdropRules(Authority, Buildings, Economy, Visibility, this);
        UnitAbilities = new UnitAbilityRules(Authority, Harvesters);
        // One supply store, one shared money→ammo conversion, all in the single simulation.
        var economyForSupply = Economy; var buildingsForSupply = Buildings;
        // The spend delegate checks credits before removing them, so a short balance makes the
        // spend fail instead of being partly taken.
        Supply = new SupplyRules(Authority, (o, a) => economyForSupply.HasCredits(o, a),
            (o, a) => economyForSupply.HasCredits(o, a) && economyForSupply.RemoveCredits(o, a),
            () => buildingsForSupply.SnapshotBuildings());
        var supply = Supply;
        // Supply drives combat fire rate and is told about every shot, which is how ammunition use
        // is tracked.
        Combat.FireIntervalMultiplier = key => supply.FireIntervalMultiplier(key);
        Combat.ShotsFired = (key, shots) => supply.OnShotsFired(key, shots);
        Combat.HarmlessAttacker = SupplyRules.IsHarmless;
        // A unit that supply marks immobile, or that a player possesses, is frozen for the order
        // system.
        Orders.BindImmobile(key => supply.IsImmobile(key) || Possession.IsPossessed(key));
        // Garrison is null at this point; the lambda checks it at call time so early calls report
        // not garrisoned.
        possessionCollision = new PossessionCollision(Authority, Grid, Buildings, Orders,
            key => Garrison is not null && Garrison.IsGarrisoned(key));
        PossessionDriver = new PossessionDriver(Authority, Orders, Combat, Possession, humanOwner, possessionCollision);
        // Captures started from the human's possessed engineer use humanActor, which is only
        // assigned near the end of the constructor.
        PossessionDriver.BindCapture((engineer, building) =>
            Neutral is not null && Neutral.TryBeginCapture(humanActor, Authority.State.Stamp, engineer, building));
        Air = new AirRules(Authority, Combat, blueprint);
        Air.BindPossession(key => Possession.IsPossessed(key));
        var hazardBlueTiberium = BlueTiberium.Select(blueprint);
        // Storm rolls are off in Training and Sandbox; otherwise the IonStorms option decides,
        // falling back to the default for the match kind when it is unset.
        bool stormRolls = kind != MatchKind.Training && kind != MatchKind.Sandbox && (options.IonStorms ?? HazardConfig.StormDefaultEnabled(kind));
        var hazardsEconomy = Economy;
        Hazards = new HazardRules(Authority, Combat, (cx, cz) => hazardsEconomy.TryGetResource(cx, cz, out var cell) && cell.Amount > 0,
            (cx, cz) => hazardsEconomy.TryRemoveResourceCell(cx, cz), hazardBlueTiberium,
            new HazardRulesOptions(stormRolls, kind == MatchKind.Blitz,
                DeriveSeed(blueprint, options, 0x494F4E53)));
        // Harvest value per cell and explosion side effects are routed through Hazards, so
        // tiberium changes feed back into harvesting.
        Harvesters.CellValueMultiplier = (cx, cz) => Hazards.CellValueMultiplier(cx, cz);
        Combat.ExplosiveImpact = (center, weapon, splash) => Hazards.OnExplosiveImpact(center, weapon, splash, Clock.NowSeconds);
        // Hazards can move idle AI units: a unit is idle when it has neither a move target nor an
        // attack target.
        Hazards.IsAiOwner = owner => Authority.State.TryGetPlayer(owner, out var who) && who.Namespace == ActorNamespace.Ai;
        Hazards.IsIdle = key => !Orders.HasMoveTarget(key) && !Orders.GetTarget(key).HasValue;
        Hazards.RequestMove = (key, pos) => Orders.RequestMove(key, pos);
        var economyForWrecks = Economy;
        // Wreck recycling credits the owner directly. TrySpawn returns a default key when the
        // spawn fails, and the bridge deck check tolerates Bridges not yet existing.
        Wrecks = new WreckRules(Authority, (owner, amount) => economyForWrecks.AddCredits(owner, amount), new()
        {
            Grid = Grid,
            IsBridgeDeck = p => Bridges is not null && Bridges.IsOnDeck(p),
            HasCredits = (owner, amount) => economyForWrecks.HasCredits(owner, amount),
            TrySpend = (owner, amount) => economyForWrecks.RemoveCredits(owner, amount),
            TrySpawn = (owner, id, p) => TrySpawnUnit(Authority.State.Stamp, owner, id, p, out var k) ? k : default,
        });
        var wrecks = Wrecks;
        // Harvesters are held in place while they stand near salvage.
        Harvesters.HoldForSalvage = p => wrecks.IsNearSalvage(p);
        Scud = new ScudRules(Authority, Combat);
        var ordersForGarrison = Orders;
        // Garrison sanitizes exit positions as ground positions, with the same flags Orders uses
        // for spawns.
        Garrison = new GarrisonRules(Authority, blueprint, p => ordersForGarrison.Sanitize(p, false, true));
        var garrison = Garrison;
        Garrison.Evicted = units => ordersForGarrison.OnEvicted(units);
        Orders.BindGarrison(Garrison);
        // Both wreck cover and garrison cover are defender-side taxes.
        Combat.DamageModifier = (attacker, victim, weapon) =>
            garrison.DamageMultiplier(attacker, victim, weapon) * wrecks.CoverMultiplier(attacker, victim, weapon);
        // The range multiplier composes by product, like the damage modifier just above it: a
        // possessed ground vehicle outside any garrison fires at 1 × 1.2 = 1.2 times range.
        var possessionForRange = Possession;
        var authorityForRange = Authority;
        Combat.RangeMultiplier = key => garrison.RangeMultiplier(key) * PossessedVehicleRangeBonus(possessionForRange, authorityForRange, key);
        Bridges = new BridgeRules(Authority, blueprint, Grid);
        var bridges = Bridges;
        var combatForBridges = Combat;
        var authorityForBridges = Authority;
        // A collapsing bridge kills units on it by applying 1e9 hazard damage, far above any
        // hit-point value.
        Bridges.KillUnit = (key, origin) => combatForBridges.TryApplyHazardDamageHost(
            authorityForBridges.State.Stamp, key, 1e9, "BridgeCollapse", origin);
        Orders.BindBridges(Bridges);
        // Every impact is reported to garrisons first and then to bridges, so both can react to
        // the same blast.
        Combat.ImpactObserved = (center, weapon, splash, raw, target) =>
        {
            garrison.OnImpact(center, weapon, splash, raw, target);
            bridges.OnImpact(center, weapon, splash, raw);
        };
        // The speed multiplier lambda always passes the stamp captured here, not the current one,
        // together with the live clock.
        var abilities = UnitAbilities; var clock = Clock; var stampAtCreate = Authority.State.Stamp;
        Orders.BindRules(Neutral, Transport, key => abilities.GetSpeedMultiplier(stampAtCreate, key, clock.NowSeconds));
        // Each command kind gets exactly one handler. Kinds that are never registered cannot be
        // executed by the router.
        Router = new CommandRouter(Authority, this);
        Router.RegisterHandler(CommandKind.PlaceBuilding, new PlacementHandler(Buildings, Economy));
        Router.RegisterHandler(CommandKind.ProduceUnit, Production); Router.RegisterHandler(CommandKind.CancelProduction, Production); Router.RegisterHandler(CommandKind.SetRallyPoint, Production);
        // All ordinary movement and combat orders go to the unit order system.
        foreach (var orderKind in new[] { CommandKind.Move, CommandKind.AttackMove, CommandKind.AttackTarget, CommandKind.Stop, CommandKind.Scatter, CommandKind.QueueMove,
            CommandKind.SetStance, CommandKind.ReverseMove, CommandKind.EnterStructure, CommandKind.ExitStructure, CommandKind.AttackStructure })
            Router.RegisterHandler(orderKind, Orders);
        // Load and unload share one handler, which sends supply unloads to SupplyRules and
        // everything else to TransportRules.
        var transportHandler = new TransportHandler(this);
        Router.RegisterHandler(CommandKind.LoadTransport, transportHandler); Router.RegisterHandler(CommandKind.UnloadTransport, transportHandler);
        Router.RegisterHandler(CommandKind.RepairBuilding, Support);
        Router.RegisterHandler(CommandKind.IonStrike, Superweapons);
        Router.RegisterHandler(CommandKind.Airdrop, Airdrops);
        var abilityHandler = new AbilityHandler(this);
        Router.RegisterHandler(CommandKind.UseUnitAbility, abilityHandler);
        Sell = new SellRules(Authority, Buildings, Economy, Production);
        Router.RegisterHandler(CommandKind.SellBuilding, new SellHandler(this));
        // The scheduler calls back into Run for each job kind; the numeric arguments are passed as
        // given.
        Scheduler = new CoreSimulationScheduler(Authority, Router, this, 0.1, 0.5, 0.5, 1, 1, 0.1);
        // When the Sandbox definition asks for it, fog is lifted for the human's team.
        if (kind == MatchKind.Sandbox && QuariRen.Definitions.ModeDefinitions.Sandbox.Options.RevealFog && Authority.State.TryGetPlayer(humanOwner, out var human))
            Visibility.SetSandboxReveal(human.Team, true);
        // Only Normal matches use the configured deadline; Blitz computes its own in Start, and
        // the other kinds have none.
        deadlineSeconds = kind == MatchKind.Normal ? options.DeadlineSeconds : null;
        switch (kind)
        {
            // Training listens for harvester deposits to detect the economy step of the tutorial.
            case MatchKind.Training: Training = new TrainingRules(Authority, humanOwner); Harvesters.DepositHook = (owner, amount) => OnTrainingDeposit(owner, amount); break;
            case MatchKind.Sandbox: SandboxMode = new SandboxRules(Authority, humanOwner, Buildings, Production, Economy, Visibility, Transport); break;
            case MatchKind.Blitz:
                // Construction aborts if the preset Blitz options differ from the generated Blitz
                // definition.
                if (!BlitzRules.OptionsMatchDefinition(Economy.Options, Production.Options, Buildings.Options))
                    throw new InvalidOperationException("Blitz rule options diverge from the generated Blitz definition.");
                Blitz = new BlitzRules(Authority, humanOwner);
                break;
        }
        var sandboxForPassive = SandboxMode; var possessionForPassive = Possession;
        // Sandbox passive targets and possessed units are held passive by the order system.
        Orders.BindPassive(key => (sandboxForPassive is not null && sandboxForPassive.IsPassive(key)) || possessionForPassive.IsPossessed(key));
        // Bases are placed before the control points, whose placement rejects occupied cells, so
        // those points keep clear of the new buildings.
        PlaceStartingBases(roster);
        if (options.NeutralDerricks && kind != MatchKind.Training)
            PlaceNeutralDerricks(DeriveSeed(blueprint, options, 0x4F494C44)); // "OILD": neutral oil derricks.
        var economyForPoints = Economy; var garrisonForPoints = Garrison;
        // Training gets no control point placements at all; the other kinds get whatever
        // PlaceControlPoints manages to reserve.
        ControlPoints = new ControlPointRules(Authority, kind == MatchKind.Training ? null : PlaceControlPoints(),
            (owner, amount) => economyForPoints.AddCredits(owner, amount), key => garrisonForPoints.IsGarrisoned(key));
        var pointsForVision = ControlPoints;
        Visibility.ExtraVisionSources = () => pointsForVision.VisionSources();

        // The human actor is issued only after every subsystem exists, so lambdas that read it
        // never see it before construction finishes.
        humanActor = Authority.IssueActor(humanOwner, ActorNamespace.Human);
        Ingress = new LocalCommandIngress(this, humanActor);
        // AI drivers are created only when a factory is supplied and the opponent is not scripted;
        // Training always runs without them.
        if (options.AiFactory is not null && !IsScriptedOpponent)
            foreach (var member in roster.Where(entry => entry.Namespace == ActorNamespace.Ai && entry.Participating))
            {
                var actor = Authority.IssueActor(member.Owner, ActorNamespace.Ai); aiActors.Add(actor);
                var supplyForAi = Supply;
                var view = new AiWorldView(Authority.State, new RulesAiReader(Buildings, Economy, Production, Harvesters, Visibility), blueprint)
                { SupplyLookup = key => supplyForAi.TryGet(key, out var truck) ? truck : null };
                // Each AI owner's personality seed is salted with its owner number, so opponents
                // in one match differ; Training fixes the personality at Balanced.
                var personality = kind == MatchKind.Training ? AiPersonality.Balanced : AiPersonalityProfile.FromSeed(DeriveSeed(blueprint, options, 0x50455253u ^ (uint)member.Owner));
                // The AI gets only Submit on the router through SubmitOnlyIngress, plus a
                // read-only world view.
                var context = new HostAiContext(actor, new SubmitOnlyIngress(Router), view, blueprint, options.AiDifficulty, personality);
                // A factory that throws leaves that member without a driver. The match still runs,
                // and the fault is counted.
                IHostAiDriver? driver = null; try { driver = options.AiFactory(context); } catch { HostFaults++; }
                if (driver is not null) aiDrivers.Add(driver);
            }
    }

    /// <summary>
    /// True for Training, and for Sandbox when the options ask for a scripted opponent.
    /// </summary>
    bool IsScriptedOpponent => kind == MatchKind.Training || (kind == MatchKind.Sandbox && options.ScriptedSandboxOpponent);

    /// <summary>Starting base: construction yard, power plant and refinery, plus a harvester at the plan's exit.</summary>
    private void PlaceStartingBases(RosterEntry[] roster)
    {
        // Each plan creates a construction yard, a power plant and a refinery, then a harvester at
        // the plan's exit. Any rejection throws, so a half-built base never reaches play.
        IReadOnlyList<RosterEntry> playingRoster = roster;
        // With a scripted opponent, only human roster entries get starting bases; the opponent's
        // structures come from the training or sandbox setup instead.
        if (IsScriptedOpponent)
        {
            var scripted = new List<RosterEntry>();
            foreach (var entry in roster)
                if (entry.Namespace == ActorNamespace.Human) scripted.Add(entry);
            playingRoster = scripted;
        }
        var plans = StartingBasePlanner.Plan(blueprint, Grid, playingRoster) ?? throw new InvalidOperationException("No legal starting base layout for this blueprint and roster.");
        foreach (var plan in plans)
        {
            if (!Buildings.TryCreateStartingBuilding(plan.Owner, "ConstructionYard", plan.CyX, plan.CyZ, out _) ||
                !Buildings.TryCreateStartingBuilding(plan.Owner, "PowerPlant", plan.PowerX, plan.PowerZ, out _) ||
                !Buildings.TryCreateStartingBuilding(plan.Owner, "Refinery", plan.RefineryX, plan.RefineryZ, out _))
                throw new InvalidOperationException("Starting base placement was rejected by BuildingRules.");
            // The harvester comes from the owner's faction catalog and starts with full hit
            // points.
            var harvester = FactionCatalog.Unit(FactionCatalog.FactionOf(Authority.State, plan.Owner), "Harvester");
            if (!Authority.TryAddEntity(EntityKind.Unit, harvester.Id, plan.Owner, plan.Exit, harvester.Hp,
                harvester.Hp, 0, out _)) throw new InvalidOperationException("Starting harvester rejected by authority.");
        }
    }

    /// <summary>
    /// Folds the 64-bit seed (the options seed, else the blueprint's) into 32 bits by XORing its
    /// halves, XORs in the salt and multiplies by a fixed constant with wrap-around. A zero result
    /// is replaced by the salt, so each salt yields its own repeatable stream.
    /// </summary>
    private static int DeriveSeed(MapBlueprint blueprint, LocalMatchOptions options, uint salt)
    {
        long seed = options.Seed ?? blueprint.Provenance.SeedOrCursor;
        uint value = unchecked((uint)seed ^ (uint)(seed >> 32) ^ salt);
        value = unchecked(value * 2654435761u);
        return unchecked((int)(value == 0 ? salt : value));
    }

    /// <summary>Up to three neutral oil derricks on walkable, base-reachable ground at least 160 units from every
    /// base site, owned by the neutral owner.</summary>
    private void PlaceNeutralDerricks(int seed)
    {
        // Candidates are sampled between 90 units from the low edges and 90 units from the high
        // edges; for a 400-wide map, x lies in 90..310.
        var random = new MapRandomStream(unchecked((uint)seed));
        const int minimumFromBase = 90;
        int maximumXExclusive = (int)Math.Floor(blueprint.MapWidth - (double)minimumFromBase);
        int maximumZExclusive = (int)Math.Floor(blueprint.MapHeight - (double)minimumFromBase);
        int placed = 0;
        var reachable = BaseReachableCells();
        // The outer loop counts derrick rounds: 60 rounds in Sandbox and Blitz, 3 otherwise,
        // ending early once 3 derricks stand. Each round tries up to 80 random points.
        int rejectLimit = kind == MatchKind.Sandbox || kind == MatchKind.Blitz ? 60 : 3;
        for (int index = 0; index < rejectLimit && placed < 3; index++)
        {
            // A map too small to keep the 90-unit margin on both sides yields no derricks.
            if (maximumXExclusive < minimumFromBase || maximumZExclusive < minimumFromBase) break;
            for (int attempt = 0; attempt < 80; attempt++)
            {
                double x = random.Inclusive(minimumFromBase, maximumXExclusive), z = random.Inclusive(minimumFromBase, maximumZExclusive);
                if (!Grid.WorldToCell(x, z, out int cellX, out int cellZ) || !Grid.IsWalkable(cellX, cellZ) || !DerrickFootprintClear(cellX, cellZ, reachable)) continue;
                bool separated = true;
                foreach (var site in blueprint.BaseSites)
                {
                    double dx = x - site.Position.X, dz = z - site.Position.Z;
                    // Compares squared distances, so a candidate closer than 160 units to any base
                    // site is skipped without a square root.
                    if (dx * dx + dz * dz < 160.0 * 160.0) { separated = false; break; }
                }
                if (!separated) continue;
                // A placement rejected by BuildingRules ends the current round without a derrick;
                // the next round starts fresh.
                if (!Buildings.TryCreateStartingBuilding(0, "OilDerrick", cellX, cellZ, out _)) break;
                placed++;
                break;
            }
        }
        // Sandbox requires all three derricks and aborts construction otherwise; other kinds
        // accept fewer.
        if (kind == MatchKind.Sandbox && placed != 3) throw new InvalidOperationException("Neutral practice layout rejected.");
    }

    /// <summary>Reserves a 2x2 footprint for each planned control point on clear, base-reachable land away from
    /// base sites and lakes.</summary>
    private List<ControlPointPlacement> PlaceControlPoints()
    {
        // A cell is valid when it is walkable, unoccupied, reachable from a base, free of live
        // resources, at least 120 units from every base site, and outside every river's box
        // widened by 16 units on each side.
        var result = new List<ControlPointPlacement>();
        var reachable = BaseReachableCells();
        int gridWidth = blueprint.GridWidth; double cell = blueprint.GridSize;
        bool valid(int x, int z)
        {
            if (!Grid.IsWalkable(x, z) || Grid.TryGetOccupant(x, z, out _)) return false;
            // When no base site is reachable, reachable is null and the reachability test is
            // skipped.
            if (reachable is not null && !reachable[z * gridWidth + x]) return false;
            if (Economy.TryGetResource(x, z, out var resource) && resource.Amount > 0) return false;
            double px = (x + 0.5) * cell, pz = (z + 0.5) * cell;
            foreach (var site in blueprint.BaseSites)
            {
                double dx = px - site.Position.X, dz = pz - site.Position.Z;
                if (dx * dx + dz * dz < 120.0 * 120.0) return false;
            }
            foreach (var obstacle in blueprint.Obstacles)
                if (obstacle.Kind == ObstacleKind.River && Math.Abs(px - obstacle.CenterX) <= obstacle.SizeX * .5 + 16 &&
                    Math.Abs(pz - obstacle.CenterZ) <= obstacle.SizeZ * .5 + 16) return false;
            return true;
        }
        List<ControlPointPlacement> plans;
        // If the layout planner throws, the match gets no control points at all.
        try { plans = ControlPointLayout.Plan(blueprint, valid); }
        catch { HostFaults++; return result; }
        var stamp = Authority.State.Stamp;
        foreach (var plan in plans)
        {
            // Each point reserves its footprint under its own occupant id, counting up from a
            // fixed base value.
            long occupant = 9007199254739967L + result.Count;
            // A plan whose 2×2 footprint cannot be reserved is dropped, and later plans still get
            // their chance.
            if (Grid.TryReserveFootprint(stamp, plan.CellX, plan.CellZ, 2, 2, occupant)) result.Add(plan);
        }
        return result;
    }

    private bool DerrickFootprintClear(int cx, int cz, bool[]? reachable)
    {
        // Checks a square of side 2r+1 around the cell, where r is the larger derrick footprint
        // side and at least 1; it is 2 when the definition is missing. A 2×2 footprint therefore
        // checks 5×5 cells.
        int radius = 2; if (BuildingDefinitions.TryGet("OilDerrick", out var def)) radius = Math.Max(1, Math.Max(def.FootprintX, def.FootprintZ));
        int gridWidth = blueprint.GridWidth;
        for (int z = cz - radius; z <= cz + radius; z++)
        for (int x = cx - radius; x <= cx + radius; x++)
        {
            if (!Grid.IsStaticWalkable(x, z)) return false;
            if (reachable is not null && !reachable[z * gridWidth + x]) return false;
        }
        return true;
    }

    /// <summary>Cells 4-connected over static walkable terrain to any base site, or <c>null</c> when no base
    /// site lies on walkable ground.</summary>
    private bool[]? BaseReachableCells()
    {
        // Breadth-first search from every base site that lies on static walkable ground; each cell
        // is marked when it is enqueued, so no cell is queued twice.
        int gw = blueprint.GridWidth, gh = blueprint.GridHeight;
        var reachable = new bool[gw * gh];
        var queue = new Queue<int>();
        foreach (var site in blueprint.BaseSites)
        {
            // Base sites off the grid or on unwalkable ground do not seed the search.
            if (!Grid.WorldToCell(site.Position.X, site.Position.Z, out int cx, out int cz) || !Grid.IsStaticWalkable(cx, cz)) continue;
            int id = cz * gw + cx;
            if (reachable[id]) continue;
            reachable[id] = true;
            queue.Enqueue(id);
        }
        if (queue.Count == 0) return null;
        while (queue.Count > 0)
        {
            int id = queue.Dequeue(), x = id % gw, z = id / gw;
            for (int direction = 0; direction < 4; direction++)
            {
                // Directions 0 to 3 step +x, −x, +z and −z; diagonal moves are never taken.
                int nxt = x + (direction == 0 ? 1 : direction == 1 ? -1 : 0), nz = z + (direction == 2 ? 1 : direction == 3 ? -1 : 0);
                if (nxt < 0 || nz < 0 || nxt >= gw || nz >= gh) continue;
                int neighbor = nz * gw + nxt;
                if (!reachable[neighbor] && Grid.IsStaticWalkable(nxt, nz)) { reachable[neighbor] = true; queue.Enqueue(neighbor); }
            }
        }
        return reachable;
    }

    /// <summary>
    /// The human always gets the session's own driver. Any other owner gets a driver created on
    /// first request and reused on later calls.
    /// </summary>
    internal PossessionDriver PossessionDriverFor(long owner)
    {
        if (owner == humanOwner) return PossessionDriver;
        if (!extraPossessionDrivers.TryGetValue(owner, out var driver))
            extraPossessionDrivers[owner] = driver = new PossessionDriver(Authority, Orders, Combat, Possession, owner, possessionCollision);
        return driver;
    }

    /// <summary>
    /// Binds engineer captures for a non-human owner's driver to that owner's actor; a null actor
    /// leaves the driver unbound.
    /// </summary>
    internal void BindPossessionCapture(long owner, ActorContext actor)
    {
        if (actor is null) return;
        PossessionDriverFor(owner).BindCapture((engineer, building) =>
            Neutral is not null && Neutral.TryBeginCapture(actor, Authority.State.Stamp, engineer, building));
    }

    internal bool BeginPossession(long owner, EntityKey unitKey, out PossessionRefusal refusal)
    {
        // The registry decides acceptance, taking garrison status into account. On success,
        // aircraft are lifted and any standing order is cancelled.
        if (!Authority.State.TryGetEntity(unitKey, out var unit))
        {
            refusal = PossessionRefusal.InvalidEntity;
            return false;
        }
        bool garrisoned = Garrison is not null && Garrison.IsGarrisoned(unitKey);
        var accepted = Possession.TryBeginPossession(owner, unitKey, unit, Clock.NowSeconds, out refusal, isGarrisoned: garrisoned);
        if (accepted)
        {
            // Only units whose faction definition is marked as air are lifted; ground units keep
            // their position.
            if (FactionCatalog.TryUnitFor(Authority.State, unit.Owner, unit.DefinitionId, out var unitDefinition)
                && unitDefinition.IsAir == true)
            {
                // A possessed aircraft is lifted to the combat aim height.
                var cruiseHeight = Combat.AirAimHeight;
                Authority.TryUpdateEntity(unitKey, unit.Owner,
                    new WorldPosition(unit.Position.X, cruiseHeight, unit.Position.Z),
                    unit.HeadingRadians, unit.HitPoints, unit.ResourceAmount);
            }
            // A possessed unit must not keep executing its previous order.
            try { Orders.Stop(unitKey); } catch { HostFaults++; }
        }
        return accepted;
    }

    internal bool EndPossession(long owner, out EntityKey releasedUnit)
    {
        // The owner's driver is cleared even when no possession ended, so stale input state never
        // survives a failed release.
        bool ended = Possession.TryEndPossession(owner, Clock.NowSeconds, out releasedUnit);
        if (ended)
        {
            // The released unit may stand inside a footprint; move it to a walkable cell first.
            try { Orders.NudgeToWalkable(releasedUnit); } catch { HostFaults++; }
            try { Orders.Stop(releasedUnit); } catch { HostFaults++; }
        }
        try { PossessionDriverFor(owner).Clear(); } catch { HostFaults++; }
        return ended;
    }

    /// <summary>A possessed, non-ballistic ground vehicle gets a 1.2x range bonus; everything else keeps 1.0.</summary>
    private static double PossessedVehicleRangeBonus(PossessionRules possession, MatchAuthority authority, EntityKey key)
    {
        // Returns 1.0 for anything that is not a possessed unit, that is missing or unknown to the
        // catalog, that is not a ground vehicle, or that is ballistic.
        if (key.Kind != EntityKind.Unit || !possession.IsPossessed(key)
            || !authority.State.TryGetEntity(key, out var attacker)) return 1.0;
        if (!FactionCatalog.TryUnitFor(authority.State, attacker.Owner, attacker.DefinitionId, out var unit)
            || !PossessionVehicleConfig.IsGroundVehicle(unit) || PossessionVehicleConfig.IsBallistic(unit)) return 1.0;
        return 1.2;
    }

    /// <summary>
    /// Outside Sandbox every provider may support. In Sandbox the sandbox rules decide, and an
    /// exception counts as a no.
    /// </summary>
    private bool CanProvideSupport(EntityKey provider)
    {
        if (SandboxMode is null) return true;
        try { return SandboxMode.CanProvideSupport(provider); }
        catch { return false; }
    }

    /// <summary>Host-only start: mode deadline + derived team participation for single or multi-opponent teams.</summary>
    public bool Start()
    {
        // Start works once, from the Lobby phase of a session that is not retired; a second call,
        // or a refused authority start, returns false.
        if (Retired || Authority.State.Phase != MatchPhase.Lobby) return false;
        // Blitz takes its deadline from its own rules; Normal adds the configured span to the
        // current clock; other modes run without a deadline.
        double? gameplayDeadline = kind switch
        {
            MatchKind.Blitz => BlitzRules.DeadlineFor(Clock.NowSeconds),
            _ => deadlineSeconds is null ? null : Clock.NowSeconds + deadlineSeconds.Value,
        };
        // The authority must accept the start before any session-side start state is touched.
        if (!Authority.Start(gameplayDeadline)) return false;
        StartedAt = Clock.NowSeconds;
        Hazards.Start(Clock.NowSeconds);
        startedTeams.Clear();
        // Only participating teams numbered above zero that own a construction yard at this moment
        // count as started, and only started teams can win by bases.
        foreach (var entry in Authority.State.SnapshotRoster())
            if (entry.Participating && entry.Team > 0 && HasConstructionYard(entry.Owner)) startedTeams.Add(entry.Team);
        Visibility.Update(Authority.State);
        try { Crates.SpawnInitial(); } catch { HostFaults++; }
        // The training scenario is seeded after crates and visibility, once the match runs; a
        // failure sets TrainingSetupFailed instead of throwing.
        if (Training is not null) SeedTrainingScenario();
        return true;
    }

    /// <summary>
    /// Two timing modes: with dedicatedWallClock the clock jumps by requested while the scheduler
    /// steps dt; otherwise the clock simply adds dt. A retired session reports Disposed and does
    /// nothing.
    /// </summary>
    public AdvanceReport Advance(double requested, double dt, bool dedicatedWallClock = false)
    {
        if (Retired) return new AdvanceReport(FrameStatus.Disposed, requested, 0, 0, 0);
        if (dedicatedWallClock)
        {
            // Wall-clock input must be finite and nonnegative, dt may not exceed it, and a positive
            // interval must strictly advance the clock.
            double candidate = Clock.NowSeconds + requested;
            // Any non-finite, negative or non-advancing value is refused as an invalid elapsed time
            // without moving the clock. dt > requested is rejected so the simulation never runs
            // ahead of the wall clock.
            if (!CoreLimits.Finite(requested) || requested < 0 || !CoreLimits.Finite(dt) || dt < 0 || dt > requested ||
                !CoreLimits.Finite(Clock.NowSeconds) || Clock.NowSeconds < 0 || !CoreLimits.Finite(candidate) ||
                candidate < Clock.NowSeconds || (requested > 0 && candidate <= Clock.NowSeconds))
                return new AdvanceReport(FrameStatus.InvalidElapsedTime, requested, 0, 0, 0);
            // Example: clock 10.0, requested 0.05 and dt 0.02 give clock 10.05 and a scheduler
            // step of 0.02. Crossing the deadline here ends the running match at once.
            Clock.NowSeconds = candidate;
            if (Authority.State.Phase == MatchPhase.Running && Authority.State.Deadline is { } deadline && candidate >= deadline)
                Authority.End();
        }
        else Clock.NowSeconds += dt;
        // The Blitz deadline is checked before commands drain, so commands arriving after the
        // deadline run against an already decided match.
        EvaluateBlitzDeadline();
        int drained = DrainCommands();
        // Possession input is applied before the scheduler, so possessed units move and fire
        // within the same frame's jobs.
        try { PossessionDriver.Step(dt); } catch { HostFaults++; }
        foreach (var driver in extraPossessionDrivers.Values)
        {
            try { driver.Step(dt); } catch { HostFaults++; }
        }
        var result = Scheduler.Step(dt);
        FailedJobs += result.FailedJobs.Count;
        // Settles a match the authority ended during this frame, such as by deadline, before the
        // feeds are published.
        DecideIfEnded();
        PublishFeeds();
        return new AdvanceReport(result.Status, requested, dt, result.FailedJobs.Count, drained);
    }

    /// <summary>
    /// Rebuilds both feeds from scratch each Advance. Readouts not drained this frame, beyond 256
    /// combat entries, stay in Combat for the next publish.
    /// </summary>
    private void PublishFeeds()
    {
        var combat = new List<CombatReadout>();
        try
        {
            for (int round = 0; round < MaxDrainRounds; round++)
            {
                var batch = Combat.DrainReadouts(64);
                combat.AddRange(batch);
                // A batch shorter than 64 means the combat queue is empty, so the loop stops
                // early.
                if (batch.Count < 64) break;
            }
        }
        catch { HostFaults++; }
        var abilities = new List<AbilityReadout>();
        try { abilities.AddRange(Superweapons.DrainReadouts(256)); } catch { HostFaults++; }
        try { abilities.AddRange(Airdrops.DrainReadouts(256)); } catch { HostFaults++; }
        combatFeed = combat.AsReadOnly(); abilityFeed = abilities.AsReadOnly();
        // The bump happens even when both feeds are empty, so the sequence counts publishes rather
        // than content.
        if (FeedSequence < 9007199254740991L) FeedSequence++;
    }

    /// <summary>
    /// Idempotent. Clears tracked commands and drivers, revokes every actor, invalidates the rules,
    /// returns the authority to the lobby and then disposes combat and the navigation state; each
    /// step is guarded so one failure does not stop the rest.
    /// </summary>
    public void Retire()
    {
        if (Retired) return;
        Retired = true; lastView = null; aiDrivers.Clear(); refusals.Clear(); pendingKinds.Clear(); pendingHumanRequests.Clear(); acceptedCommands.Clear();
        try { PossessionDriver.Clear(); } catch { HostFaults++; }
        foreach (var driver in extraPossessionDrivers.Values)
        {
            try { driver.Clear(); } catch { HostFaults++; }
        }
        // Dropping the observer keeps results from being reported after retirement.
        CommandDrained = null;
        try { Authority.RevokeActor(humanActor); } catch { HostFaults++; }
        foreach (var actor in aiActors) { try { Authority.RevokeActor(actor); } catch { HostFaults++; } }
        aiActors.Clear(); InvalidateRules();
        try { Authority.RestartToLobby(); } catch { HostFaults++; }
        try { Combat.Dispose(); } catch { HostFaults++; }
        try { Orders.Clear(); } catch { HostFaults++; }
        try { Navigation.Invalidate(); } catch { HostFaults++; }
        try { Grid.Invalidate(); } catch { HostFaults++; }
    }

    /// <summary>
    /// Runs at most once per session; every invalidation is guarded on its own so one failing
    /// subsystem does not skip the others.
    /// </summary>
    private void InvalidateRules()
    {
        if (rulesInvalidated) return;
        rulesInvalidated = true;
        void Safe(Action action) { try { action.Invoke(); } catch { HostFaults++; } }
        Safe(Neutral.Invalidate); Safe(Crates.Invalidate); Safe(Transport.Invalidate); Safe(Support.Invalidate);
        Safe(Superweapons.Invalidate); Safe(Airdrops.Invalidate); Safe(UnitAbilities.Invalidate); Safe(Air.Invalidate); Safe(Sell.Invalidate);
        Safe(Hazards.Invalidate); Safe(Wrecks.Invalidate); Safe(Garrison.Invalidate); Safe(Scud.Invalidate); Safe(Bridges.Invalidate); Safe(ControlPoints.Invalidate);
        // Storm effects are re-applied from the hazards' current state after they are invalidated,
        // resetting the sight multiplier and the grounding flag to match.
        Safe(ApplyStormEffects);
        if (Training is not null) Safe(Training.Invalidate);
        if (SandboxMode is not null) Safe(SandboxMode.Invalidate);
        if (Blitz is not null) Safe(Blitz.Invalidate);
        InvalidateModeState(); activeCaptures.Clear();
        combatFeed = EmptyCombatFeed; abilityFeed = EmptyAbilityFeed;
    }

    /// <summary>
    /// Only queued results are tracked, and only while fewer than 512 are pending; results refused
    /// at submission come straight back to the caller and are not tracked.
    /// </summary>
    public CommandResult SubmitHuman(ActorContext actor, CommandRequest request)
    {
        var result = Router.Submit(actor, request);
        if (!Retired && result.Status == CommandStatus.Queued && pendingKinds.Count < MaxTrackedKinds)
        {
            pendingKinds[result.ReceiveOrdinal] = request.Kind;
            pendingHumanRequests[result.ReceiveOrdinal] = request;
        }
        return result;
    }

    /// <summary>
    /// Drains up to 64 results per round, for at most 4 rounds, and stops as soon as the router is
    /// empty. Results for tracked human ordinals turn into receipts or refusals here.
    /// </summary>
    private int DrainCommands()
    {
        int total = 0;
        for (int round = 0; round < MaxDrainRounds && Router.PendingCount > 0; round++)
        {
            var results = Router.Drain(64); total += results.Count;
            foreach (var result in results)
            {
                if (CommandDrained is not null) { try { CommandDrained(result); } catch { HostFaults++; } }
                // An ordinal of 0 and ordinals not tracked in SubmitHuman, such as AI commands,
                // skip the bookkeeping.
                if (result.ReceiveOrdinal != 0 && pendingKinds.TryGetValue(result.ReceiveOrdinal, out var kind))
                {
                    pendingKinds.Remove(result.ReceiveOrdinal);
                    pendingHumanRequests.TryGetValue(result.ReceiveOrdinal, out var request);
                    pendingHumanRequests.Remove(result.ReceiveOrdinal);
                    if (result.Status == CommandStatus.Accepted)
                    {
                        if (!Retired && request is not null)
                        {
                            // Keeps the newest 64 receipts; a receipt is only stored while the
                            // session is live and the original request is known.
                            if (acceptedCommands.Count >= 64) acceptedCommands.Dequeue();
                            acceptedCommands.Enqueue(new HostAcceptedCommand(Authority.State.Stamp, request, result.ReceiveOrdinal));
                        }
                        // Any accepted human command goes through this check, even after
                        // retirement, so HumanActed and training observations still update.
                        OnHumanCommandAccepted(kind);
                    }
                    // Only handler refusals with a reason are reported, and the queue keeps the
                    // newest 32.
                    if (result.Status == CommandStatus.Refused && result.Reason != SafeRefusal.None)
                    {
                        if (refusals.Count >= MaxRefusals) refusals.Dequeue();
                        refusals.Enqueue(new(result.Reason, kind));
                    }
                }
            }
        }
        return total;
    }


    /// <summary>Only a live, not-yet-consumed human receipt. Retirement intentionally never republishes it.</summary>
    public bool TryPollAcceptedCommand(out HostAcceptedCommand command)
    {
        // Receipts are consumed once, oldest first; after retirement nothing is returned, because
        // Retire clears the queue.
        command = default;
        if (Retired || acceptedCommands.Count == 0) return false;
        command = acceptedCommands.Dequeue(); return true;
    }

    /// <summary>
    /// Refusals are consumed once, oldest first; this queue holds both command refusals and
    /// automatic reclaim refusals.
    /// </summary>
    public bool TryPollRefusal(out SafeRefusal refusal, out CommandKind commandKind)
    {
        refusal = SafeRefusal.None;
        // Move is a placeholder value; callers should read it only when the method returns true.
        commandKind = CommandKind.Move;
        if (refusals.Count == 0) return false;
        var value = refusals.Dequeue(); refusal = value.Reason; commandKind = value.Kind;
        return true;
    }

    /// <summary>
    /// Looks the id up in the global unit or building definitions; any other entity kind has none.
    /// </summary>
    public bool HasDefinition(EntityKind entityKind, string definitionId) => entityKind switch
    {
        EntityKind.Unit => UnitDefinitions.TryGet(definitionId, out _),
        EntityKind.Building => BuildingDefinitions.TryGet(definitionId, out _),
        _ => false,
    };

    // Target visibility is team-shared fog of war.
    public bool IsTargetVisible(ActorContext actor, EntityState target) => actor is not null && Visibility.IsVisible(actor.Team, target);

    /// <summary>
    /// The team-based overload skips the actor null check made by IsTargetVisible.
    /// </summary>
    public bool IsVisible(int team, EntityState target) => Visibility.IsVisible(team, target);
    /// <summary>
    /// Units always get a full operation at factor 1. For a built building the factor is its
    /// owner's energy multiplier clamped to 0..1: 1.3 gives 1, 0.4 gives 0.4, and a non-finite
    /// value means no operation.
    /// </summary>
    public bool TryGetOperation(EntityState attacker, out CombatOperation operation)
    {
        operation = default;
        if (attacker is null) return false;
        if (attacker.Key.Kind == EntityKind.Unit) { operation = new(true, 1); return true; }
        // A building fires only when built, scaled by its owner's energy multiplier.
        if (attacker.Key.Kind != EntityKind.Building || !Buildings.TryGetBuildingSnapshot(attacker.Key, out var building) ||
            !building.IsBuilt) return false;
        double energyMultiplier = Economy.GetEnergyMultiplier(attacker.Owner);
        if (!CoreLimits.Finite(energyMultiplier)) return false;
        operation = new(true, Math.Max(0, Math.Min(1, energyMultiplier)));
        return true;
    }
    /// <summary>
    /// Re-entry or a null entity is counted as a fault and ignored. The flag is reset in finally,
    /// so a throwing step never leaves the guard stuck.
    /// </summary>
    public void OnDestroyed(EntityState destroyed, EntityKey attacker)
    {
        if (inDestroyed || destroyed is null) { HostFaults++; return; }
        inDestroyed = true;
        try
        {
            if (destroyed.Key.Kind == EntityKind.Building)
            {
                // If BuildingRules did not commit the destruction, a reconcile brings its building
                // state back in line with the authority.
                bool destructionCommitted = false; try { destructionCommitted = Buildings.DestroyBuilding(destroyed.Key); } catch { HostFaults++; }
                if (!destructionCommitted) { try { Buildings.Reconcile(); } catch { HostFaults++; } }
                // A destroyed building's production queue is dropped whether or not the
                // destruction was committed.
                try { Production.ClearQueue(destroyed.Key); } catch { HostFaults++; }
            }
            else if (destroyed.Key.Kind == EntityKind.Unit)
            {
                try { Possession.OnEntityDestroyed(destroyed.Key, Clock.NowSeconds, out _); } catch { HostFaults++; }
                try { Orders.NotifyDestroyed(destroyed.Key); } catch { HostFaults++; }
                try { Supply.OnUnitDestroyed(destroyed); } catch { HostFaults++; }
                // Decoys leave no wreck.
                if (!SupplyConfig.IsDecoy(destroyed.DefinitionId))
                    try { Wrecks.OnUnitDestroyed(destroyed, Clock.NowSeconds); } catch { HostFaults++; }
                NotifyUnitRemoved(destroyed.Key);
            }
        }
        finally { inDestroyed = false; }
    }

    /// <summary>Fans a unit removal out to every subsystem cache that may still hold the unit.</summary>
    private void NotifyUnitRemoved(EntityKey key)
    {
        // Each cache is cleared under its own guard, so a failure in one still lets the others
        // drop the unit.
        try { Transport.OnEntityRemoved(key); } catch { HostFaults++; }
        try { Possession.OnEntityDestroyed(key, Clock.NowSeconds, out _); } catch { HostFaults++; }
        try { Neutral.CancelCapture(key); } catch { HostFaults++; }
        try { Garrison.OnUnitRemoved(key); } catch { HostFaults++; }
        try { Supply.OnUnitRemoved(key); } catch { HostFaults++; }
        activeCaptures.Remove(key);
    }

    /// <summary>Reconciles order/capture caches that may have outlived their unit. Returns how many disappeared.</summary>
    private int ReconcileRemovals()
    {
        // Orders reports every unit it still held that no longer exists, calling NotifyUnitRemoved
        // for each one; visibility is refreshed only when at least one was found.
        int removed = 0;
        try { removed = Orders.ReconcileMissing(NotifyUnitRemoved); } catch { HostFaults++; }
        if (removed > 0) try { Visibility.Update(Authority.State); } catch { HostFaults++; }
        return removed;
    }

    /// <summary>
    /// Scans every entity for the largest unit id; CommitTransport treats units with higher ids
    /// after the commit as newly created.
    /// </summary>
    private static long MaxUnitId(MatchState state)
    {
        long maximum = 0;
        foreach (var entity in state.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Unit && entity.Key.Id > maximum) maximum = entity.Key.Id;
        return maximum;
    }

    /// <summary>
    /// Supply time advances before its queued blasts are applied, so blasts produced this tick land
    /// in the same tick.
    /// </summary>
    private void SupplyTick(double elapsedSeconds)
    {
        try { Supply.Tick(elapsedSeconds, Clock.NowSeconds); } catch { HostFaults++; }
        FlushSupplyEvents();
    }

    /// <summary>Applies queued supply blasts as area damage, at most 64 per flush; the rest wait for the next tick.</summary>
    internal void FlushSupplyEvents()
    {
        // Draining stops after 64 blasts or when the queue is empty; each blast is applied under
        // its own guard, so one failure does not drop the rest.
        var stamp = Authority.State.Stamp;
        const int drainCount = 64;
        for (int drained = 0; drained < drainCount && Supply.TryDequeueBlast(out var blast); drained++)
        {
            try { Combat.ApplySupplyBlastHost(stamp, blast.Owner, blast.Center, blast.Radius, blast.Damage, 0.25); }
            catch { HostFaults++; }
        }
    }

    /// <summary>A decoy may spawn only inside the map with every cell under its footprint in bounds and walkable.</summary>
    internal bool DecoySpawnLegal(WorldPosition pos)
    {
        // Checks that the position is finite and inside the map, then every cell under a square of
        // half-width radius, which is half the decoy footprint, or 3 when the definition is
        // missing.
        if (!pos.IsFinite || pos.X < 0 || pos.Z < 0 || pos.X > Authority.State.MapWidth || pos.Z > Authority.State.MapHeight) return false;
        double radius = UnitDefinitions.TryGet("Decoy", out var def) && def is not null ? def.Footprint * 0.5 : 3;
        if (!Grid.WorldToCell(pos.X - radius, pos.Z - radius, out int minX, out int minZ) ||
            !Grid.WorldToCell(pos.X + radius, pos.Z + radius, out int maxX, out int maxZ)) return false;
        for (int cellX = minX; cellX <= maxX; cellX++)
            for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
                if (!Grid.IsInBounds(cellX, cellZ) || !Grid.IsWalkable(cellX, cellZ)) return false;
        return true;
    }

    /// <summary>Commits a supply unload. If the unload lost the cap race its units are torn down again;
    /// otherwise each is registered as a spawned unit.</summary>
    internal void CommitSupplyUnload(CommandExecution execution)
    {
        // On an exception nothing is committed on the session side. When the unload lost the cap
        // race, every returned unit is torn down through the same path as a destroyed unit.
        List<EntityKey> spawned;
        bool loserRecorded;
        try { spawned = Supply.CommitUnload(execution, DecoySpawnLegal, out loserRecorded); }
        catch { HostFaults++; return; }
        if (spawned.Count == 0) return;
        foreach (var key in spawned)
        {
            if (loserRecorded) { try { Orders.NotifyDestroyed(key); } catch { HostFaults++; } NotifyUnitRemoved(key); }
            else OnUnitSpawned(key, default, null);
        }
        try { Visibility.Update(Authority.State); } catch { HostFaults++; }
    }

    /// <summary>
    /// For unloads, the largest unit id is taken before the commit, so units created by it can be
    /// found afterwards.
    /// </summary>
    internal void CommitTransport(CommandExecution execution)
    {
        var kind = execution.Request.Kind; long newestBefore = kind == CommandKind.UnloadTransport ? MaxUnitId(Authority.State) : 0;
        Transport.Commit(execution);
        if (kind == CommandKind.LoadTransport)
        {
            // Cargo that still exists is sent towards its transport.
            bool destroyed = false;
            // Cargo gone after the commit is treated as removed; cargo still present with a load
            // target is sent to approach its transport.
            foreach (var cargo in execution.OwnedSelection)
            {
                if (!Authority.State.TryGetEntity(cargo, out _)) { try { Orders.NotifyDestroyed(cargo); } catch { HostFaults++; } NotifyUnitRemoved(cargo); destroyed = true; continue; }
                if (Transport.TryGetLoadTarget(cargo, out var transport))
                    try { Orders.IssueLoadApproach(cargo, transport); }
                    catch { HostFaults++; }
            }
            if (destroyed) { try { Visibility.Update(Authority.State); } catch { HostFaults++; } }
            return;
        }

        // Every unit whose id exceeds the pre-commit maximum is registered as spawned; visibility
        // is refreshed only if there was at least one.
        bool anySpawned = false;
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Unit && entity.Key.Id > newestBefore)
            { OnUnitSpawned(entity.Key, default, null); anySpawned = true; }
        if (anySpawned) { try { Visibility.Update(Authority.State); } catch { HostFaults++; } }
    }

    public bool TryApplyAreaDamage(MatchStamp expected, long owner, WorldPosition center, double radius, double rawDamage, string weapon)
    {
        // Stale stamps and retired sessions are refused before any damage; exceptions from combat
        // turn into false.
        if (Retired || !Authority.IsCurrent(expected)) return false;
        try { return Combat.TryApplyAreaDamageHost(expected, owner, center, radius, rawDamage, weapon); }
        catch { HostFaults++; return false; }
    }

    public bool TryAddToxicZone(MatchStamp expected, long owner, WorldPosition center, double radius)
    {
        if (Retired || !Authority.IsCurrent(expected)) return false;
        try { return Scud.AddZone(owner, center, radius, Clock.NowSeconds); }
        catch { HostFaults++; return false; }
    }

    // Live units plus transported passengers must stay within the production unit limit, if there is one.
    private bool UnitCapAllows(int count)
    {
        // Counts living units across all owners plus the passengers of every participating player.
        // With a limit of 200, 190 live and 8 carried, spawning 1 gives 199 and is allowed; a
        // passenger count outside 0..16384 refuses.
        if (Production.Options.UnitLimit is not { } limit) return true;
        int live = 0;
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Unit && entity.HitPoints > 0) live++;
        foreach (var player in Authority.State.SnapshotRoster())
            if (player.Participating)
            {
                int passengers = Transport.PassengerCount(player.Owner);
                if (passengers < 0 || passengers > 16384) return false;
                live += passengers;
            }
        return live + count <= limit;
    }

    public bool TrySpawnUnit(MatchStamp expected, long owner, string definitionId, WorldPosition position,
        out EntityKey key)
    {
        key = default;
        // Requires a live session, the current stamp, a finite position and a participating owner
        // whose faction defines the unit.
        if (Retired || !Authority.IsCurrent(expected) || !position.IsFinite) return false;
        if (!Authority.State.TryGetPlayer(owner, out var player) || !player.Participating) return false;
        if (definitionId is null || !FactionCatalog.TryUnit(player.Faction, definitionId, out var definition)) return false;
        try
        {
            if (!UnitCapAllows(1)) return false;
            bool air = definition.IsAir is true;
            // The position is sanitized first; ground units must then land on a walkable cell, and
            // the unit is created at height 0.
            var safePos = Orders.Sanitize(position, air, true);
            if (!air && (!Grid.WorldToCell(safePos.X, safePos.Z, out int sx, out int sz) || !Grid.IsWalkable(sx, sz))) return false;
            if (!Authority.TryAddEntity(EntityKind.Unit, definition.Id, owner, new WorldPosition(safePos.X, 0, safePos.Z),
                definition.Hp, definition.Hp, 0, out key)) return false;
        }
        catch { HostFaults++; key = default; return false; }
        OnUnitSpawned(key, default, null);
        return true;
    }

    /// <summary>Render height of an aircraft, only for an existing unit that is replicated to <paramref name="team"/>.</summary>
    public bool TryGetRenderHeight(int team, EntityKey key, out double height)
    {
        // Fails for a missing unit or one not replicated to the team; the height itself comes from
        // the air rules.
        height = 0;
        if (Retired || !Authority.State.TryGetEntity(key, out var unit) || !Visibility.IsReplicatedTo(team, unit)) return false;
        try { height = Air.RenderHeight(key); }
        catch { HostFaults++; return false; }
        return true;
    }

    /// <summary>Initializes Host-local order state for a new unit. A failed observer cannot roll back the committed spawn.</summary>
    public void OnUnitSpawned(EntityKey unit, EntityKey producer, WorldPosition? rally)
    {
        // Harvesters are registered before the order system sees the unit; failures are counted,
        // since the entity already exists and cannot be undone here.
        try
        {
            if (Authority.State.TryGetEntity(unit, out var unitState) &&
                UnitDefinitions.TryGet(unitState.DefinitionId, out var unitDefinition) && unitDefinition.IsHarvester)
                Harvesters.TryRegisterHarvester(unit);
            Orders.OnSpawned(unit, rally);
        }
        catch { HostFaults++; }
        // Only produced units, those with a valid producer, are reported to the training steps.
        if (Training is not null && producer.IsValid)
            OnTrainingProduced(unit, producer);
    }

    /// <summary>
    /// The scheduler calls this once per job. The order of calls inside a case matters: removals
    /// are reconciled after steps that can kill units and before later steps use the order caches.
    /// </summary>
    public void Run(SimulationJob job, double elapsedSeconds)
    {
        switch (job)
        {
            case SimulationJob.Navigation: Navigation.ProcessWork(options.NavigationWorkPerFrame); break;
            // Movement runs before hazard crush and blasts, and ReconcileRemovals then drops units
            // those hazards killed before air units tick.
            case SimulationJob.Movement: Orders.MovementTick(elapsedSeconds); Transport.Tick(elapsedSeconds, Clock.NowSeconds); try { Hazards.CrushTick(); Hazards.BlastTick(Clock.NowSeconds); } catch { HostFaults++; } ReconcileRemovals();
                Air.Tick(elapsedSeconds, Clock.NowSeconds); break;
            case SimulationJob.Construction: Buildings.ConstructionTick(elapsedSeconds); break;
            // Neutral captures advance first, dead units are dropped, capture state is synced into
            // Orders, and only then does combat targeting run against the current building
            // snapshot.
            case SimulationJob.Combat: Neutral.Tick(elapsedSeconds, Clock.NowSeconds); ReconcileRemovals(); SyncCaptures(); Orders.CombatTick(Buildings.SnapshotBuildings());
                SupplyTick(elapsedSeconds);
                try { Hazards.ToxicityTick(elapsedSeconds, Clock.NowSeconds); Scud.Tick(elapsedSeconds, Clock.NowSeconds); if (Hazards.StormTick(Clock.NowSeconds)) ApplyStormEffects(); } catch { HostFaults++; }
                try { Garrison.Tick(); Wrecks.Tick(elapsedSeconds, Clock.NowSeconds); } catch { HostFaults++; }
                try
                {
                    // Recycles by a harvester release its manual hold; the human's positive
                    // credits are queued for TryPollSalvage, keeping the newest 8.
                    foreach (var recycle in Wrecks.LastRecycles)
                    {
                        if (recycle.ByHarvester) Harvesters.ReleaseManualHold(recycle.Recycler);
                        if (recycle.Owner == humanOwner && recycle.Credits > 0)
                        {
                            if (salvages.Count >= 8) salvages.Dequeue();
                            salvages.Enqueue(recycle.Credits);
                        }
                    }
                    // Only failed human reclaims that carry a reason become refusals, sharing the
                    // 32-entry refusal queue with command refusals.
                    foreach (var reclaim in Wrecks.LastReclaims)
                    {
                        if (!reclaim.Succeeded && reclaim.Owner == humanOwner && reclaim.Reason != SafeRefusal.None)
                        {
                            if (refusals.Count >= MaxRefusals) refusals.Dequeue();
                            // Presentation attributes every autonomous per-wreck refusal to its ability lane.
                            refusals.Enqueue(new(reclaim.Reason, CommandKind.UseUnitAbility));
                        }
                    }
                }
                catch { HostFaults++; }
                try { Bridges.Tick(); ControlPoints.Tick(elapsedSeconds); } catch { HostFaults++; }
                ReconcileRemovals();
                // After all combat-side steps a final reconcile runs, then lifecycle integrity is
                // checked.
                CheckLifecycle(); break;
            case SimulationJob.Support: Support.Tick(elapsedSeconds, Clock.NowSeconds); CheckLifecycle(); break;
            case SimulationJob.Training: TrainingTick(elapsedSeconds); break;
            case SimulationJob.Sandbox: SandboxTick(elapsedSeconds); break;
            case SimulationJob.Crates: Crates.Tick(elapsedSeconds, Clock.NowSeconds); break;
            case SimulationJob.SuperweaponStatus: Superweapons.Tick(elapsedSeconds, Clock.NowSeconds); Airdrops.Tick(elapsedSeconds, Clock.NowSeconds); UnitAbilities.Tick(elapsedSeconds, Clock.NowSeconds); break;
            case SimulationJob.Fog: ApplyNightVision(); Visibility.Update(Authority.State); break;
            case SimulationJob.Harvester: Harvesters.Tick(elapsedSeconds); break;
            case SimulationJob.EconomyIncludingProduction: Economy.EconomyTick(elapsedSeconds); Production.Tick(elapsedSeconds); break;
            // AI drivers tick in roster order; each driver's exception is counted and does not
            // stop the next driver.
            case SimulationJob.Ai:
                foreach (var driver in aiDrivers)
                {
                    // Remaining AI drivers are skipped once the match leaves the Running phase.
                    if (Authority.State.Phase != MatchPhase.Running) break;
                    try { driver.Tick(elapsedSeconds, Clock.NowSeconds); AiTicks++; }
                    catch { HostFaults++; }
                }
                break;
            case SimulationJob.GameFlow: GameFlowTick(); break;
        }
    }



    /// <summary>Day/night sight scaling for units; off in Training and Sandbox.</summary>
    public bool NightVisionEnabled { get; set; } = true;
    /// <summary>
    /// The night multiplier applies only when enabled and outside Training and Sandbox; otherwise
    /// unit sight stays at 1.
    /// </summary>
    private void ApplyNightVision()
    {
        bool nighttime = NightVisionEnabled && kind != MatchKind.Training && kind != MatchKind.Sandbox;
        Visibility.UnitVisionMultiplier = nighttime ? DayNightCycle.UnitSightMultiplier(Clock.NowSeconds) : 1;
    }

    /// <summary>While an ion storm is active, sight is cut to 0.6x and aircraft are grounded.</summary>
    private void ApplyStormEffects()
    {
        // Sight and grounding follow the storm flag directly, so they are set back to 1 and false
        // when the storm ends.
        bool active = Hazards.StormActive;
        Visibility.VisionMultiplier = active ? 0.6 : 1;
        Orders.AirGrounded = active;
    }

    /// <summary>
    /// Clears first, so on an exception Orders may not have been synced, but no stale engineers
    /// remain in the set.
    /// </summary>
    private void SyncCaptures()
    {
        activeCaptures.Clear();
        try
        {
            foreach (var snapshot in Neutral.SnapshotCaptures()) activeCaptures.Add(snapshot.Engineer);
            Orders.SyncCaptures(activeCaptures);
        }
        catch { HostFaults++; }
    }

    /// <summary>
    /// Example: Combat.LifecycleFaults still 0 and HostFaults still 3 since the last check means an
    /// immediate return. If reconciling throws during a running match, the match ends as a draw
    /// with reason "integrity".
    /// </summary>
    private void CheckLifecycle()
    {
        if (Combat.LifecycleFaults == lastCombatFaults && HostFaults == lastHostFaults) return;
        lastCombatFaults = Combat.LifecycleFaults; lastHostFaults = HostFaults;
        try { Buildings.Reconcile(); Production.Reconcile(); }
        catch
        {
            HostFaults++; lastHostFaults = HostFaults;
            if (Authority.State.Phase == MatchPhase.Running) { Authority.End(); DecideByHost(0, "integrity"); }
        }
    }

    /// <summary>
    /// Scans every entity for a living construction yard of that owner.
    /// </summary>
    private bool HasConstructionYard(long owner)
    {
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Building && entity.Owner == owner && entity.HitPoints > 0 &&
                entity.DefinitionId == "ConstructionYard") return true;
        return false;
    }

    /// <summary>
    /// A team is alive when it started and any of its participating members still has a yard or an
    /// MCV. The list holds each team once, in ascending order.
    /// </summary>
    private List<int> AliveTeams()
    {
        var teams = new List<int>();
        var entities = Authority.State.SnapshotEntities();
        foreach (var player in Authority.State.SnapshotRoster())
            if (player.Participating && startedTeams.Contains(player.Team) && !teams.Contains(player.Team) &&
                McvConfig.HasYardOrMcv(entities, player.Owner)) teams.Add(player.Team);
        teams.Sort(); return teams;
    }

    /// <summary>
    /// Only Normal and Blitz reach the base check. With started teams {1, 2} and only team 2 alive,
    /// team 2 wins by "bases"; with none alive the result is a draw.
    /// </summary>
    private void GameFlowTick()
    {
        if (decided) return;
        if (Authority.State.Phase == MatchPhase.Ended) { DecideIfEnded(); return; }
        if (Authority.State.Phase != MatchPhase.Running || kind == MatchKind.Training || kind == MatchKind.Sandbox) return;
        var alive = AliveTeams();
        // A match that started with fewer than two teams is never ended by eliminating bases.
        if (startedTeams.Count >= 2 && alive.Count <= 1)
        {
            Authority.End(); DecideByHost(alive.Count == 1 ? alive[0] : 0, "bases");
        }
    }

    /// <summary>
    /// Blitz gets the first say. Otherwise one alive team wins by "bases", and zero or several
    /// alive teams give a draw with reason "timeout".
    /// </summary>
    private void DecideIfEnded()
    {
        if (decided || Retired || Authority.State.Phase != MatchPhase.Ended) return;
        if (Blitz is not null && TryDecideBlitzDeadline()) return;
        var alive = AliveTeams(); DecideByHost(alive.Count == 1 ? alive[0] : 0, alive.Count == 1 ? "bases" : "timeout");
    }

    // Blitz decides itself at the first clock observation at or after its deadline.
    private void EvaluateBlitzDeadline()
    {
        if (Blitz is null || decided || Retired) return;
        TryDecideBlitzDeadline();
    }

    /// <summary>
    /// A throwing Blitz evaluation counts a fault and leaves the match undecided, to be tried again
    /// on a later call.
    /// </summary>
    private bool TryDecideBlitzDeadline()
    {
        bool showdown;
        int deadlineWinner;
        bool draw;
        try { showdown = Blitz!.TryEvaluate(Clock.NowSeconds, out deadlineWinner, out draw); }
        catch { HostFaults++; return false; }
        if (!showdown) return false;
        BlitzDecisions++;
        Decide(draw ? 0 : deadlineWinner, Blitz.ResultReason);
        return true;
    }

    /// <summary>
    /// Tells Blitz the host settled the match, so Blitz does not decide it again; the first
    /// decision still wins.
    /// </summary>
    private void DecideByHost(int winnerTeam, string reason)
    {
        if (decided) return;
        if (Blitz is not null) { try { Blitz.MarkDecidedByHost(); } catch { HostFaults++; } }
        Decide(winnerTeam, reason);
    }

    /// <summary>
    /// Only the first call takes effect; it records the winner, the reason and the end time.
    /// </summary>
    private void Decide(int winnerTeam, string reason)
    {
        if (decided) return;
        decided = true; WinnerTeam = winnerTeam; ResultReason = reason;
        EndedAt = Clock.NowSeconds; if (Decisions < long.MaxValue) Decisions++;
    }

    public bool Decided => decided;
    /// <summary>
    /// Training and Sandbox always give None, as does an undecided match; team 0 as winner means a
    /// draw for every team.
    /// </summary>
    public LocalMatchOutcome OutcomeFor(int team)
    {
        if (decided && kind != MatchKind.Training && kind != MatchKind.Sandbox)
            return WinnerTeam == 0 ? LocalMatchOutcome.Draw : WinnerTeam == team ? LocalMatchOutcome.Victory : LocalMatchOutcome.Defeat;
        return LocalMatchOutcome.None;
    }

    /// <summary>Host-local render/input projection without retaining credits, bindings or AI policy objects.</summary>
    public ViewProjection? CreateView(int team, bool includeReadouts)
    {
        // Only a successful projection replaces lastView, so a failed frame keeps the previous
        // buffers for reuse.
        var projection = CreateViewFor(humanOwner, team, includeReadouts, lastView);
        if (projection is not null) lastView = projection;
        return projection;
    }

    /// <summary>Projects one viewer's fog-filtered feeds on demand; nothing viewer-specific is stored on the session.</summary>
    internal ViewProjection? CreateViewFor(long viewerOwner, int team, bool includeReadouts, ViewProjection? previous)
    {
        // Any failure while gathering snapshots yields a feed set with only the viewer filled in,
        // so the view still renders units without the extra overlays.
        if (Retired) return null;
        var state = Authority.State;
        var readouts = includeReadouts ? combatFeed : null;
        ViewFeedSources? feeds = null;
        try
        {
            feeds = new(viewerOwner,
            includeReadouts ? abilityFeed : null, Crates.SnapshotCrates(), Support.SnapshotSupport(), Neutral.SnapshotCaptures(), Transport.SnapshotTransports(),
            UnitAbilities.SnapshotAbilities(), Combine(Superweapons.SnapshotAbilities(), Airdrops.SnapshotAbilities()), Hazards.SnapshotStorm())
            {
            Wrecks = Wrecks.Snapshot(), Garrisons = Garrison.Snapshot(), ControlPoints = ControlPoints.Snapshot(), Bridges = Bridges.Snapshot(),
            OwnOrders = Orders.SnapshotOwnOrders(viewerOwner), IsReversing = reversingResolver ??= key => Orders.IsReversing(key), IsGarrisoned = garrisonedResolver ??= key => Garrison.IsGarrisoned(key),
            SupplyTrucks = Supply.Snapshot(),
            ReclaimArmedUnitIds = new List<long>(Wrecks.ArmedUnitIds),
        };
        }
        catch { HostFaults++; feeds = new(viewerOwner, null, null, null, null, null, null, null, null); }
        // The resolvers are created on first projection and reused afterwards, avoiding a new
        // delegate each frame.
        targetResolver ??= key => Orders.GetTarget(key);
        buildingResolver ??= key => Buildings.TryGetBuildingSnapshot(key, out var building) ? building : null;
        rankResolver ??= key => Combat is null ? 0 : Combat.Rank(key);
        ViewProjection projection;
        if (ViewProjection.TryCreateReusing(state, Visibility, team, Clock.NowSeconds, previous,
            out projection, state.Stamp, readouts, targetResolver, buildingResolver, feeds, rankResolver)) return projection;
        return null;
    }

    /// <summary>
    /// Superweapon entries come first, followed by airdrop entries.
    /// </summary>
    private static List<AbilitySnapshot> Combine(IReadOnlyList<AbilitySnapshot> first, IReadOnlyList<AbilitySnapshot> second)
    { var result = new List<AbilitySnapshot>(first); result.AddRange(second); return result; }

    /// <summary>
    /// Counts reserved cells by scanning the whole grid, which costs width × height calls, and
    /// counts building entities from the authority separately from BuildingRules' own count.
    /// </summary>
    public HostDiagnostics Diagnostics(long generation)
    {
        int reservedCells = 0;
        if (Grid.IsValid)
            for (int z = 0; z < Grid.GridHeight; z++)
                for (int x = 0; x < Grid.GridWidth; x++)
                    if (Grid.TryGetOccupant(x, z, out _)) reservedCells++;
        int buildings = 0;
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Building) buildings++;
        var navigation = Navigation.Metrics;
        return new HostDiagnostics(generation, Clock.NowSeconds, Combat.LifecycleFaults, HostFaults, FailedJobs,
            Buildings.BuildingCount, buildings, reservedCells, Orders.OrderCount, navigation.Pending,
            navigation.RetainedResults, Orders.DiscardedNavigationResults,
            Scheduler.MovementDroppedSeconds, AiTicks);
    }

    /// <summary>
    /// The stamp captured by the human ingress; all training and sandbox calls use it as their
    /// expected stamp.
    /// </summary>
    public MatchStamp InitialStamp => Ingress.Stamp;

    /// <summary>
    /// Zero before Start; after the end it stays frozen at EndedAt − StartedAt, and it is never
    /// negative.
    /// </summary>
    public double ElapsedSeconds => StartedAt is null ? 0 : Math.Max(0, (EndedAt ?? Clock.NowSeconds) - StartedAt.Value);

    public LocalTrainingControl? TrainingControl => Training is not null ? trainingControl : null;

    public LocalSandboxControl? SandboxControl => SandboxMode is not null ? sandboxControl : null;

    /// <summary>
    /// Controls are created only for the active mode; the accessors above hide them otherwise.
    /// </summary>
    internal void BindControls(LocalMatchHost host)
    {
        if (Training is not null) trainingControl = new LocalTrainingControl(host, this);
        if (SandboxMode is not null) sandboxControl = new LocalSandboxControl(host, this);
    }

    /// <summary>
    /// Resets the deposit flag and detaches the training deposit hook.
    /// </summary>
    private void InvalidateModeState()
    {
        trainingDepositSeen = false;
        if (Harvesters is not null)
        {
            try { Harvesters.DepositHook = null; } catch { HostFaults++; }
        }
    }

    /// <summary>
    /// Only the listed kinds mark the human as having acted; transport, repair, sell, superweapon,
    /// airdrop and ability commands do not.
    /// </summary>
    private void OnHumanCommandAccepted(CommandKind commandKind)
    {
        switch (commandKind)
        {
            case CommandKind.Move:
            case CommandKind.AttackTarget:
            case CommandKind.Stop:
            case CommandKind.SetStance:
            case CommandKind.AttackMove:
            case CommandKind.PlaceBuilding:
            case CommandKind.ProduceUnit:
            case CommandKind.Scatter:
            case CommandKind.QueueMove:
            case CommandKind.ReverseMove:
            case CommandKind.EnterStructure:
            case CommandKind.ExitStructure:
            case CommandKind.AttackStructure:
                HumanActed = true;
                break;
        }
        // An accepted Move or AttackTarget during step 2 proves the attack step against the
        // scenario's target.
        if (Training is not null && (commandKind == CommandKind.AttackTarget || commandKind == CommandKind.Move))
        {
            try
            {
                var snapshot = Training.Snapshot();
                if (snapshot.HasScenario && snapshot.CurrentStep == 2)
                    Training.Observe(InitialStamp, snapshot.RunId, snapshot.Attempt, TrainingProof.Attack, snapshot.Target);
            }
            catch { HostFaults++; }
        }
    }

    /// <summary>
    /// Cleanup runs only when the sold building is really gone: its queue, orders aimed at it,
    /// capture state and visibility.
    /// </summary>
    internal void CommitSell(CommandExecution execution)
    {
        var target = execution.Request.Payload.Target;
        Sell.Commit(execution);
        if (Authority.State.TryGetEntity(target, out _)) return;
        try { Production.ClearQueue(target); } catch { HostFaults++; }
        try { Orders.DropOrdersTargeting(target); } catch { HostFaults++; }
        try { SyncCaptures(); } catch { HostFaults++; }
        try { Visibility.Update(Authority.State); } catch { HostFaults++; }
    }

    // Forfeit hands the win to the lowest-numbered opposing team.
    public bool Forfeit(int humanTeam)
    {
        // Example: started teams {3, 1, 2} and human team 1 give winner 2. When no other team
        // started, the winner stays 0 and the result is a draw.
        if (Retired || decided || (kind != MatchKind.Normal && kind != MatchKind.Blitz) || Authority.State.Phase != MatchPhase.Running) return false;
        int winner = 0;
        foreach (int team in startedTeams)
            if (team != humanTeam && (winner == 0 || team < winner)) winner = team;
        Authority.End();
        Forfeited = true;
        DecideByHost(winner, "abandon");
        return true;
    }

    /// <summary>
    /// Returns the first participating AI on a team other than the human's, in roster order, or 0
    /// when there is none.
    /// </summary>
    private long FirstOpponentAi()
    {
        int humanTeam = Authority.State.TryGetPlayer(humanOwner, out var human) ? human.Team : 0;
        foreach (var entry in Authority.State.SnapshotRoster())
            if (entry.Participating && entry.Namespace == ActorNamespace.Ai && entry.Team != humanTeam) return entry.Owner;
        return 0;
    }

    /// <summary>
    /// Rotates in the XZ plane: (1, 0, 0) rotated by 90° becomes (0, 0, 1), and by 25° becomes
    /// about (0.906, 0, 0.423).
    /// </summary>
    private static WorldPosition Rotate(WorldPosition d, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new WorldPosition(d.X * cos - d.Z * sin, 0, d.X * sin + d.Z * cos);
    }

    private static double Flat(WorldPosition a, WorldPosition b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    private WorldPosition CellCenter(int x, int z) => new((x + 0.5) * Grid.GridSize, 0, (z + 0.5) * Grid.GridSize);

    /// <summary>
    /// Centre of an fx × fz footprint anchored at its low cell: with gx = 10, fx = 2 and a cell
    /// size of 8, X = 11 × 8 = 88.
    /// </summary>
    private WorldPosition FootprintCenter(int gx, int gz, int fx, int fz) => new((gx + fx * 0.5) * Grid.GridSize, 0, (gz + fz * 0.5) * Grid.GridSize);

    /// <summary>
    /// A cell is free when it is in bounds, walkable, unreserved and holds no live resource.
    /// </summary>
    private bool CellFree(int x, int z) => Grid.IsInBounds(x, z) && Grid.IsWalkable(x, z) && !Grid.TryGetOccupant(x, z, out _) && !IsLiveResourceCell(x, z);

    /// <summary>
    /// Walks square rings outwards from the centre, ring 0 being the centre itself, and returns the
    /// first cell the predicate accepts. Radius 8 visits at most 17 × 17 = 289 cells, and the
    /// predicate may have side effects.
    /// </summary>
    private static bool Spiral(int cx, int cz, int radius, Func<int, int, bool> predicate, out int fx, out int fz)
    {
        for (int ring = 0; ring <= radius; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Abs(dx) != ring && Math.Abs(dz) != ring) continue;
                    if (predicate(cx + dx, cz + dz)) { fx = cx + dx; fz = cz + dz; return true; }
                }
        fx = fz = 0;
        return false;
    }

    /// <summary>
    /// Flood-fills free cells with 4-way steps, starting from the nearest free cell within 8 cells
    /// of the start; if there is none, the result marks nothing.
    /// </summary>
    private bool[] Flood(int sx, int sz)
    {
        int w = Grid.GridWidth, h = Grid.GridHeight;
        var seen = new bool[w * h];
        if (!Spiral(sx, sz, TrainingSearchRadius, CellFree, out int startX, out int startZ)) return seen;
        var queue = new Queue<int>();
        void Visit(int nx, int nz)
        {
            if (nx < 0 || nz < 0 || nx >= w || nz >= h) return;
            int id = nz * w + nx;
            if (seen[id] || !CellFree(nx, nz)) return;
            seen[id] = true;
            queue.Enqueue(id);
        }
        seen[startZ * w + startX] = true;
        queue.Enqueue(startZ * w + startX);
        while (queue.Count > 0)
        {
            int id = queue.Dequeue(), x = id % w, z = id / w;
            Visit(x + 1, z); Visit(x - 1, z); Visit(x, z + 1); Visit(x, z - 1);
        }
        return seen;
    }

    private bool Reached(bool[] comp, int x, int z) => Grid.IsInBounds(x, z) && comp[z * Grid.GridWidth + x];

    private bool FootprintFree(int gx, int gz, int fx, int fz)
    {
        for (int x = gx; x < gx + fx; x++)
            for (int z = gz; z < gz + fz; z++)
                if (!CellFree(x, z)) return false;
        return true;
    }

    /// <summary>
    /// True when any cell of the one-cell ring around the footprint lies in the flooded component,
    /// so units can walk up to the building.
    /// </summary>
    private bool ApproachCell(bool[] comp, int gx, int gz, int fx, int fz)
    {
        for (int x = gx - 1; x <= gx + fx; x++)
            for (int z = gz - 1; z <= gz + fz; z++)
                if ((x == gx - 1 || x == gx + fx || z == gz - 1 || z == gz + fz) && Reached(comp, x, z)) return true;
        return false;
    }

    private List<WorldPosition> HumanBuildingAnchors()
    {
        var anchors = new List<WorldPosition>();
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Building && entity.Owner == humanOwner && entity.HitPoints > 0) anchors.Add(entity.Position);
        return anchors;
    }

    /// <summary>
    /// Uses the first human harvester found as the base exit, falling back to the given position.
    /// </summary>
    private WorldPosition ExitPosition(WorldPosition fallback)
    {
        foreach (var entity in Authority.State.SnapshotEntities())
            if (entity.Key.Kind == EntityKind.Unit && entity.Owner == humanOwner && entity.DefinitionId == "Harvester") return entity.Position;
        return fallback;
    }

    /// <summary>
    /// Unlike TrySpawnUnit, this checks no stamp, unit limit or walkability, and looks the unit up
    /// in the global definitions rather than the faction catalog.
    /// </summary>
    private bool SpawnUnitAt(long owner, string definition, WorldPosition position, out EntityKey key)
    {
        key = default;
        if (!UnitDefinitions.TryGet(definition, out var unit)) return false;
        var safePos = Orders.Sanitize(position, unit.IsAir == true, true);
        if (!Authority.TryAddEntity(EntityKind.Unit, unit.Id, owner, new WorldPosition(safePos.X, 0, safePos.Z), unit.Hp, unit.Hp, 0, out key)) return false;
        OnUnitSpawned(key, default, null);
        return true;
    }

    /// <summary>
    /// Fails for missing or dead entities; the requested value is capped at the entity's maximum
    /// hit points.
    /// </summary>
    private bool SetHp(EntityKey key, double hp)
    {
        if (!Authority.State.TryGetEntity(key, out var entity) || entity.HitPoints <= 0) return false;
        double clamped = Math.Min(hp, entity.MaxHitPoints);
        return Authority.TryUpdateEntity(key, entity.Owner, entity.Position, entity.HeadingRadians, clamped, entity.ResourceAmount);
    }

    /// <summary>
    /// The target belongs to the training AI and holds position.
    /// </summary>
    private bool SpawnTrainingTarget(WorldPosition position, out EntityKey key)
    {
        if (!SpawnUnitAt(trainingAiOwner, "Minigunner", position, out key)) return false;
        Orders.SetHostStance(key, UnitStance.Hold);
        return true;
    }

    /// <summary>
    /// Offsets go 0, +4, −4 and repeat +4 and −4 along the side vector; a member whose offset cell
    /// is not free falls back to the squad centre.
    /// </summary>
    private List<EntityKey> SpawnSquad(int count)
    {
        var squad = new List<EntityKey>();
        var side = new WorldPosition(-trainingDir.Z, 0, trainingDir.X);
        for (int index = 0; index < count; index++)
        {
            double offset = index == 0 ? 0 : index % 2 == 1 ? TrainingSquadSpread : -TrainingSquadSpread;
            var position = new WorldPosition(trainingSquadPos.X + side.X * offset, 0, trainingSquadPos.Z + side.Z * offset);
            if (!Grid.WorldToCell(position.X, position.Z, out int cx, out int cz) || !CellFree(cx, cz)) position = trainingSquadPos;
            if (SpawnUnitAt(humanOwner, "Minigunner", position, out var key)) squad.Add(key);
        }
        return squad;
    }

    /// <summary>
    /// A failed or throwing setup marks the training as failed and invalidates the training rules.
    /// </summary>
    private void SeedTrainingScenario()
    {
        try { if (!TrySeedTrainingScenario()) TrainingSetupFailed = true; }
        catch { HostFaults++; TrainingSetupFailed = true; }
        if (TrainingSetupFailed)
        {
            try { Training!.Invalidate(); } catch { HostFaults++; }
        }
    }

    /// <summary>Lays out the tutorial: a squad in front of the construction yard, a passive target further out and an
    /// enemy power plant beyond it, trying a few rotations of the direction towards the map centre.</summary>
    private bool TrySeedTrainingScenario()
    {
        // Needs an AI opponent and a human construction yard; the human's base buildings are
        // recorded as reset sites along the way.
        trainingAiOwner = FirstOpponentAi();
        if (trainingAiOwner == 0) return false;
        BuildingSnapshot? yard = null;
        trainingSites.Clear();
        foreach (var building in Buildings.SnapshotBuildings())
        {
            if (building.Owner != humanOwner) continue;
            foreach (var baseKind in TrainingBaseKinds)
                if (building.DefinitionId == baseKind) trainingSites.Add(new BaseSiteCell { Kind = baseKind, X = building.GridX, Z = building.GridZ });
            if (building.DefinitionId == "ConstructionYard" && yard is null) yard = building;
        }
        if (yard is null) return false;
        var center = FootprintCenter(yard.GridX, yard.GridZ, yard.FootprintX, yard.FootprintZ);
        double towardX = blueprint.MapWidth / 2.0 - center.X, towardZ = blueprint.MapHeight / 2.0 - center.Z;
        double length = Math.Sqrt(towardX * towardX + towardZ * towardZ);
        // When the yard sits within 1 unit of the map centre, +X is used as the direction.
        var direction = length > 1 ? new WorldPosition(towardX / length, 0, towardZ / length) : new WorldPosition(1, 0, 0);
        var exit = ExitPosition(center);
        if (!Grid.WorldToCell(exit.X, exit.Z, out int exitX, out int exitZ)) return false;
        var pp = BuildingDefinitions.Get("PowerPlant");
        foreach (double degrees in TrainingRotations)
        {
            var d = Rotate(direction, degrees);
            // The flood is recomputed for every rotation, since the cells that are free change as
            // outposts are placed and removed.
            bool[] comp = Flood(exitX, exitZ);
            var anchors = HumanBuildingAnchors();
            var squadGuess = new WorldPosition(center.X + d.X * TrainingSquadDistance, 0, center.Z + d.Z * TrainingSquadDistance);
            if (!Grid.WorldToCell(squadGuess.X, squadGuess.Z, out int squadGuessX, out int squadGuessZ) ||
                !Spiral(squadGuessX, squadGuessZ, TrainingSearchRadius, (x, z) => Reached(comp, x, z) && CellFree(x, z), out int squadX, out int squadZ)) continue;
            var squadPos = CellCenter(squadX, squadZ);
            var targetGuess = new WorldPosition(center.X + d.X * TrainingTargetDistance, 0, center.Z + d.Z * TrainingTargetDistance);
            if (!Grid.WorldToCell(targetGuess.X, targetGuess.Z, out int targetGuessX, out int targetGuessZ) ||
                !Spiral(targetGuessX, targetGuessZ, TrainingSearchRadius, (x, z) =>
                {
                    if (!Reached(comp, x, z) || !CellFree(x, z)) return false;
                    var cell = CellCenter(x, z);
                    if (Flat(cell, squadPos) < TrainingMinSquadTarget) return false;
                    foreach (var anchor in anchors)
                        if (Flat(cell, anchor) <= TrainingMaxTargetFromBuilding) return true;
                    return false;
                }, out int targetX, out int targetZ)) continue;
            var targetPos = CellCenter(targetX, targetZ);
            var outpostGuess = new WorldPosition(center.X + d.X * TrainingOutpostDistance, 0, center.Z + d.Z * TrainingOutpostDistance);
            if (!Grid.WorldToCell(outpostGuess.X, outpostGuess.Z, out int outpostGuessX, out int outpostGuessZ) ||
                !Spiral(outpostGuessX - pp.FootprintX / 2, outpostGuessZ - pp.FootprintZ / 2, TrainingSearchRadius, (gx, gz) =>
                {
                    // A candidate anchor needs a free power-plant footprint with a reachable
                    // approach cell, and its centre at least 40 units beyond the target along d.
                    if (!FootprintFree(gx, gz, pp.FootprintX, pp.FootprintZ) || !ApproachCell(comp, gx, gz, pp.FootprintX, pp.FootprintZ)) return false;
                    var footprint = FootprintCenter(gx, gz, pp.FootprintX, pp.FootprintZ);
                    return (footprint.X - targetPos.X) * d.X + (footprint.Z - targetPos.Z) * d.Z >= TrainingMinOutpostBeyond;
                }, out int outpostX, out int outpostZ) ||
                !Buildings.TryCreateStartingBuilding(trainingAiOwner, "PowerPlant", outpostX, outpostZ, out EntityKey outpost)) continue;
            // The second flood checks that the new outpost did not cut the squad, the target or
            // its own approach off from the exit; if it did, the outpost is destroyed and the next
            // rotation is tried.
            bool[] after = Flood(exitX, exitZ);
            if (!Reached(after, squadX, squadZ) || !Reached(after, targetX, targetZ) || !ApproachCell(after, outpostX, outpostZ, pp.FootprintX, pp.FootprintZ))
            {
                Buildings.DestroyBuilding(outpost);
                continue;
            }
            trainingDir = d;
            trainingSquadPos = squadPos;
            trainingTargetPos = targetPos;
            trainingOutpostX = outpostX;
            trainingOutpostZ = outpostZ;
            trainingOutpostPos = FootprintCenter(outpostX, outpostZ, pp.FootprintX, pp.FootprintZ);
            var squad = SpawnSquad(3);
            if (squad.Count == 0 || !SpawnTrainingTarget(targetPos, out var target)) return false;
            // The outpost starts at 160 hit points, or at its maximum if that is lower.
            SetHp(outpost, 160);
            try { Visibility.Update(Authority.State); } catch { HostFaults++; }
            return Training!.BindScenario(InitialStamp, new TrainingScenario(squad[0], target, outpost));
        }
        return false;
    }

    public TrainingAnchors TrainingAnchors() => new TrainingAnchors(InitialStamp, trainingSquadPos, trainingTargetPos, trainingOutpostPos);

    public bool ReportTrainingSelection(string runId, int attempt, EntityKey unit)
    {
        if (Training is null || Retired) return false;
        if (!Authority.State.TryGetEntity(unit, out var entity) || entity.Key.Kind != EntityKind.Unit || entity.Owner != humanOwner || entity.HitPoints <= 0) return false;
        if (!Authority.State.TryGetPlayer(humanOwner, out var human) || !Visibility.IsVisible(human.Team, entity)) return false;
        try { return Training.Observe(InitialStamp, runId, attempt, TrainingProof.Selection, unit); }
        catch { HostFaults++; return false; }
    }

    public bool RequestTrainingRetry(string runId, int attempt)
    {
        if (Training is null || Retired) return false;
        try { return Training.RequestRetry(InitialStamp, runId, attempt); }
        catch { HostFaults++; return false; }
    }

    /// <summary>
    /// Becomes true 2.5 seconds after the tutorial completed.
    /// </summary>
    public bool TrainingRetireDue => trainingCompletedAt.HasValue && Clock.NowSeconds >= trainingCompletedAt.Value + 2.5;

    /// <summary>
    /// Returns true once, on the first call after completion, and false from then on.
    /// </summary>
    public bool TryTakeTrainingCompletion()
    {
        if (Training is null || !Training.Completed || trainingCompletionTaken) return false;
        trainingCompletionTaken = true;
        return true;
    }

    /// <summary>
    /// Only positive human deposits during steps 3 and 4 set the flag that step 4 waits for.
    /// </summary>
    private void OnTrainingDeposit(long owner, double amount)
    {
        if (Training is null || owner != humanOwner || !(amount > 0)) return;
        try
        {
            int step = Training.CurrentStep;
            if (step == 3 || step == 4) trainingDepositSeen = true;
        }
        catch { HostFaults++; }
    }

    /// <summary>
    /// Step 5 is proven by a Minigunner the human produced from one of their own Barracks.
    /// </summary>
    private void OnTrainingProduced(EntityKey unit, EntityKey producer)
    {
        try
        {
            if (!Authority.State.TryGetEntity(unit, out var entity) || entity.DefinitionId != "Minigunner" || entity.Owner != humanOwner) return;
            if (!Buildings.TryGetBuildingSnapshot(producer, out var building) || building.DefinitionId != "Barracks" || building.Owner != humanOwner) return;
            var snapshot = Training!.Snapshot();
            if (snapshot.HasScenario && snapshot.CurrentStep == 5)
                Training.Observe(InitialStamp, snapshot.RunId, snapshot.Attempt, TrainingProof.UnitProduced, unit);
        }
        catch { HostFaults++; }
    }

    /// <summary>
    /// Feeds host-observed proofs: a built Barracks for step 3, a deposit plus a Refinery for step
    /// 4, and in step 6 an outpost that is gone, dead or now owned by someone else.
    /// </summary>
    private void FeedTrainingState()
    {
        var snapshot = Training!.Snapshot();
        if (!snapshot.HasScenario || snapshot.Completed || snapshot.HasPendingReset) return;
        switch (snapshot.CurrentStep)
        {
            case 3:
                foreach (var building in Buildings.SnapshotBuildings())
                    if (building.Owner == humanOwner && building.DefinitionId == "Barracks" && building.IsBuilt)
                    {
                        Training.Observe(InitialStamp, snapshot.RunId, snapshot.Attempt, TrainingProof.BuildingCompleted, building.Key);
                        return;
                    }
                break;
            case 4:
                if (!trainingDepositSeen) break;
                foreach (var building in Buildings.SnapshotBuildings())
                    if (building.Owner == humanOwner && building.DefinitionId == "Refinery")
                    {
                        Training.Observe(InitialStamp, snapshot.RunId, snapshot.Attempt, TrainingProof.Economy, building.Key);
                        return;
                    }
                break;
            case 6:
                if (!Authority.State.TryGetEntity(snapshot.Outpost, out var outpost) || outpost.HitPoints <= 0 || outpost.Owner != trainingAiOwner)
                    Training.Observe(InitialStamp, snapshot.RunId, snapshot.Attempt, TrainingProof.OutpostResolved, snapshot.Outpost);
                break;
        }
    }

    /// <summary>
    /// Loops so several steps can resolve in one tick, for at most 8 rounds, stopping when the step
    /// and attempt stay unchanged or the tutorial completes.
    /// </summary>
    private void TrainingTick(double dt)
    {
        if (Training is null || TrainingSetupFailed || Retired) return;
        try
        {
            double now = Clock.NowSeconds;
            for (int round = 0; round < 8; round++)
            {
                var before = Training.Snapshot();
                FeedTrainingState();
                Training.Tick(dt, now);
                ProcessTrainingReset();
                var after = Training.Snapshot();
                if (after.Completed || (after.CurrentStep == before.CurrentStep && after.Attempt == before.Attempt)) break;
            }
            if (Training.Completed && !trainingCompletedAt.HasValue) trainingCompletedAt = now;
        }
        catch { HostFaults++; }
    }

    /// <summary>
    /// Runs only with a pending reset and a plan; a failed application or a refused commit is
    /// reported back as a failed reset.
    /// </summary>
    private void ProcessTrainingReset()
    {
        var snapshot = Training!.Snapshot();
        if (!snapshot.HasPendingReset) return;
        if (!Training.TryPlanReset(InitialStamp, snapshot.RunId, snapshot.Attempt, out var plan)) return;
        bool applied = false;
        TrainingScenario scenario = default;
        try { applied = ApplyTrainingReset(plan, snapshot, out scenario); }
        catch { HostFaults++; }
        if (!applied || !Training.CommitReset(InitialStamp, plan, scenario))
            Training.ReportResetFailed(InitialStamp, snapshot.RunId, snapshot.Attempt);
        try { Visibility.Update(Authority.State); } catch { HostFaults++; }
    }

    private bool HasHumanBuilding(string definition)
    {
        foreach (var building in Buildings.SnapshotBuildings())
            if (building.Owner == humanOwner && building.DefinitionId == definition) return true;
        return false;
    }

    /// <summary>
    /// Living human units that deal damage and are not harvesters; a reset removes these.
    /// </summary>
    private bool IsTrainingCombatUnit(EntityState e) =>
        e.Key.Kind == EntityKind.Unit && e.Owner == humanOwner && e.HitPoints > 0 &&
        UnitDefinitions.TryGet(e.DefinitionId, out var unit) && unit.Damage > 0 && !unit.IsHarvester;

    /// <summary>
    /// The predicate creates the building as a side effect, so the spiral stops at the first anchor
    /// where creation succeeds.
    /// </summary>
    private bool CreateNear(long owner, string definition, int siteX, int siteZ, int radius, out EntityKey key)
    {
        var def = BuildingDefinitions.Get(definition);
        EntityKey created = default;
        bool found = Spiral(siteX, siteZ, radius, (x, z) => FootprintFree(x, z, def.FootprintX, def.FootprintZ) &&
            Buildings.TryCreateStartingBuilding(owner, definition, x, z, out created), out _, out _);
        key = created;
        return found;
    }

    /// <summary>
    /// Applies the plan in order: base, outpost, removal of combat units, squad, target. Any
    /// failing step returns false, leaving the changes made so far in place.
    /// </summary>
    private bool ApplyTrainingReset(TrainingResetPlan plan, TrainingSnapshot snap, out TrainingScenario scenario)
    {
        scenario = new TrainingScenario(snap.MarkedUnit, snap.Target, snap.Outpost);
        EntityKey marked = snap.MarkedUnit, target = snap.Target, outpost = snap.Outpost;
        if (plan.EnsureBase)
        {
            foreach (var site in trainingSites)
                if (!HasHumanBuilding(site.Kind) && !CreateNear(humanOwner, site.Kind, site.X, site.Z, TrainingBaseSiteRadius, out _)) return false;
            bool hasHarvester = false;
            foreach (var entity in Authority.State.SnapshotEntities())
                if (entity.Key.Kind == EntityKind.Unit && entity.Owner == humanOwner && entity.HitPoints > 0 &&
                    UnitDefinitions.TryGet(entity.DefinitionId, out var unit) && unit.IsHarvester) hasHarvester = true;
            if (!hasHarvester)
            {
                BuildingSnapshot? refinery = null;
                foreach (var building in Buildings.SnapshotBuildings())
                    if (building.Owner == humanOwner && building.DefinitionId == "Refinery") { refinery = building; break; }
                if (refinery is null) return false;
                var refineryCenter = FootprintCenter(refinery.GridX, refinery.GridZ, refinery.FootprintX, refinery.FootprintZ);
                // The replacement harvester spawns at the refinery's docking point, asked relative
                // to a point one footprint width east of its centre.
                var dock = Harvesters.GetDockingPoint(refinery, new WorldPosition(refineryCenter.X + refinery.FootprintX * Grid.GridSize, 0, refineryCenter.Z));
                if (!SpawnUnitAt(humanOwner, "Harvester", dock, out _)) return false;
            }
            double credits = Economy.GetCredits(humanOwner);
            // Tops human credits up to 400: 150 gains 250, while 500 is left unchanged.
            if (CoreLimits.Finite(credits) && credits < 400) Economy.AddCredits(humanOwner, 400 - credits);
        }
        if (plan.RecreateOutpost)
        {
            // A recreated outpost may land elsewhere within 8 cells, so the stored anchor and
            // centre follow the rebuilt footprint.
            if (!CreateNear(trainingAiOwner, "PowerPlant", trainingOutpostX, trainingOutpostZ, TrainingSearchRadius, out outpost)) return false;
            SetHp(outpost, 160);
            if (Buildings.TryGetBuildingSnapshot(outpost, out var rebuilt))
            {
                trainingOutpostX = rebuilt.GridX;
                trainingOutpostZ = rebuilt.GridZ;
                trainingOutpostPos = FootprintCenter(rebuilt.GridX, rebuilt.GridZ, rebuilt.FootprintX, rebuilt.FootprintZ);
            }
        }
        else if (plan.RestoreOutpostHp && !SetHp(outpost, 160)) return false;
        if (plan.RemoveCombatUnits)
        {
            var doomed = new List<EntityKey>();
            foreach (var entity in Authority.State.SnapshotEntities())
                if (IsTrainingCombatUnit(entity)) doomed.Add(entity.Key);
            foreach (var key in doomed)
            {
                // Only units the authority actually removed are cleaned from orders and caches.
                if (!Authority.RemoveEntity(key)) continue;
                try { Orders.NotifyDestroyed(key); } catch { HostFaults++; }
                NotifyUnitRemoved(key);
            }
        }
        if (plan.SpawnSquad > 0)
        {
            var squad = SpawnSquad(plan.SpawnSquad);
            if (squad.Count == 0) return false;
            // The marked unit moves to the new squad only when retrying step 2 or earlier.
            if (plan.RetryStep <= 2) marked = squad[0];
        }
        if (plan.RespawnTarget)
        {
            if (!SpawnTrainingTarget(trainingTargetPos, out target)) return false;
        }
        else if (plan.RestoreTargetHp && Authority.State.TryGetEntity(target, out var targetState) && !SetHp(target, targetState.MaxHitPoints)) return false;
        scenario = new TrainingScenario(marked, target, outpost);
        return true;
    }

    /// <summary>
    /// A broken solo presence asks the host to retire the sandbox instead of ticking it.
    /// </summary>
    private void SandboxTick(double dt)
    {
        if (SandboxMode is null || Retired) return;
        try
        {
            if (!SandboxMode.IsSoloPresenceValid()) { SandboxRetireRequired = true; return; }
            SandboxMode.Tick(dt, Clock.NowSeconds);
        }
        catch { HostFaults++; }
    }

    /// <summary>
    /// On success, visibility is refreshed at once so option changes such as reveal show up without
    /// waiting for the Fog job.
    /// </summary>
    public bool TrySetSandboxOptions(SandboxOptionsDefinition options)
    {
        if (SandboxMode is null || Retired || options is null) return false;
        bool applied;
        try { applied = SandboxMode.TrySetOptions(humanActor, InitialStamp, options); }
        catch { HostFaults++; return false; }
        if (applied)
        {
            try { Visibility.Update(Authority.State); } catch { HostFaults++; }
        }
        return applied;
    }

    /// <summary>
    /// A unit marked passive is also set to hold stance, so it neither chases nor retaliates
    /// through normal orders.
    /// </summary>
    public bool TryMarkSandboxPassive(EntityKey unit)
    {
        if (SandboxMode is null || Retired) return false;
        try
        {
            if (!SandboxMode.TryMarkPassive(InitialStamp, unit)) return false;
            Orders.SetHostStance(unit, UnitStance.Hold);
            return true;
        }
        catch { HostFaults++; return false; }
    }

    /// <summary>
    /// Hull radius: 5 for aircraft, 4 for vehicles and harvesters, 2 for everything else.
    /// </summary>
    private static double HullRadius(UnitDefinition def) =>
        def.IsAir == true ? 5 : def.ArmorType == ArmorType.HeavyVehicle || def.ArmorType == ArmorType.LightVehicle || def.IsHarvester ? 4 : 2;

    /// <summary>
    /// Requires the hull to fit inside the map. Ground units also need 9 sample points at offsets
    /// of ±radius to be walkable and unreserved. Units in the same layer, air or ground, must not
    /// overlap: a radius-2 unit must sit at least 6 units from a radius-4 one.
    /// </summary>
    private bool SandboxFree(WorldPosition pos, UnitDefinition def)
    {
        double radius = HullRadius(def);
        bool air = def.IsAir == true;
        if (pos.X < radius || pos.Z < radius || pos.X > blueprint.MapWidth - radius || pos.Z > blueprint.MapHeight - radius) return false;
        if (!air)
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (!Grid.WorldToCell(pos.X + dx * radius, pos.Z + dz * radius, out int cx, out int cz) || !Grid.IsWalkable(cx, cz) || Grid.TryGetOccupant(cx, cz, out _))
                        return false;
        foreach (var entity in Authority.State.SnapshotEntities())
        {
            if (entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0 || !UnitDefinitions.TryGet(entity.DefinitionId, out var other)) continue;
            if ((other.IsAir == true) != air) continue;
            double reach = radius + HullRadius(other);
            double ex = entity.Position.X - pos.X, ez = entity.Position.Z - pos.Z;
            if (ex * ex + ez * ez < reach * reach) return false;
        }
        return true;
    }

    /// <summary>
    /// Tries the position itself, then 6 rings of 12 points at 30° steps, 8 units apart per ring,
    /// out to 48 units: 73 checks at most.
    /// </summary>
    private bool SandboxFindPosition(WorldPosition pos, UnitDefinition def, out WorldPosition found)
    {
        found = pos;
        if (SandboxFree(pos, def)) return true;
        for (int ring = 1; ring <= 6; ring++)
            for (int step = 0; step < 12; step++)
            {
                double angle = step * Math.PI / 6;
                var candidate = new WorldPosition(pos.X + Math.Cos(angle) * ring * 8, 0, pos.Z + Math.Sin(angle) * ring * 8);
                if (SandboxFree(candidate, def)) { found = candidate; return true; }
            }
        return false;
    }

    /// <summary>
    /// Accepts only counts of 1 or 5, a known unit type and a finite in-map position. It stops at
    /// the first unit that fails and reports how many were spawned along with the reason.
    /// </summary>
    public SandboxSpawnResult TrySandboxSpawn(string unitType, SandboxSpawnSide side, int count, WorldPosition position)
    {
        if (SandboxMode is null || Retired || !SandboxMode.IsSoloPresenceValid() || !Authority.IsCurrent(InitialStamp))
            return new SandboxSpawnResult(0, "unavailable");
        if (unitType is null || !UnitDefinitions.TryGet(unitType, out var definition) || (count != 1 && count != 5) ||
            (side != SandboxSpawnSide.Own && side != SandboxSpawnSide.Target) ||
            !position.IsFinite || position.X < 0 || position.X > blueprint.MapWidth || position.Z < 0 || position.Z > blueprint.MapHeight)
            return new SandboxSpawnResult(0, "unavailable");
        // Target-side units go to the first opposing AI; without one the request is refused.
        long owner = side == SandboxSpawnSide.Own ? humanOwner : FirstOpponentAi();
        if (owner == 0) return new SandboxSpawnResult(0, "unavailable");
        int spawned = 0;
        string? reason = null;
        try
        {
            for (int index = 0; index < count; index++)
            {
                if (!SandboxMode.CanCreateUnit(owner)) { reason = "unitLimit"; break; }
                if (!SandboxFindPosition(new WorldPosition(position.X, 0, position.Z), definition, out var spot)) { reason = "noSpace"; break; }
                if (!Authority.TryAddEntity(EntityKind.Unit, definition.Id, owner, spot, definition.Hp, definition.Hp, 0, out var key)) { reason = "unitLimit"; break; }
                OnUnitSpawned(key, default, null);
                if (side == SandboxSpawnSide.Target)
                {
                    SandboxMode.TryMarkPassive(InitialStamp, key);
                    Orders.SetHostStance(key, UnitStance.Hold);
                }
                spawned++;
            }
        }
        catch { HostFaults++; reason ??= "unavailable"; }
        try { Visibility.Update(Authority.State); } catch { HostFaults++; }
        return new SandboxSpawnResult(spawned, reason);
    }

    /// <summary>
    /// True while either the combat or ability feed holds entries from the last publish.
    /// </summary>
    internal bool HasTransientReadouts => combatFeed.Count != 0 || abilityFeed.Count != 0;

    /// <summary>
    /// Runs the destroyed path for every entity of the owner, removes them, reconciles buildings
    /// and production, then lets the game flow check decide the match at once.
    /// </summary>
    internal void EliminateOwner(long owner)
    {
        foreach (var entity in Authority.State.SnapshotEntities())
        {
            if (entity.Owner != owner) continue;
            OnDestroyed(entity, default);
            Authority.RemoveEntity(entity.Key);
            Orders.DropOrdersTargeting(entity.Key);
        }
        Buildings.Reconcile();
        Production.Reconcile();
        Visibility.Update(Authority.State);
        GameFlowTick();
    }

    /// <summary>
    /// After a committed placement, any resources under the new footprint are removed.
    /// </summary>
    private sealed class PlacementHandler : ICommandHandler
    {
        private readonly BuildingRules buildings;
        private readonly EconomyRules economy;
        public PlacementHandler(BuildingRules buildings, EconomyRules economy) { this.buildings = buildings; this.economy = economy; }
        public SafeRefusal Validate(CommandExecution execution) => buildings.Validate(execution);
        public void Commit(CommandExecution execution)
        {
            buildings.Commit(execution);
            var payload = execution.Request.Payload;
            if (BuildingDefinitions.TryGet(payload.Definition, out var def))
                economy.RemoveResourcesInFootprint(payload.GridX, payload.GridZ, def.FootprintX, def.FootprintZ);
        }
    }

    /// <summary>
    /// Gives AI drivers only the Submit method of the router.
    /// </summary>
    private sealed class SubmitOnlyIngress : ICommandIngress
    {
        private readonly CommandRouter router;
        public SubmitOnlyIngress(CommandRouter router) { this.router = router; }
        public CommandResult Submit(ActorContext actor, CommandRequest request) => router.Submit(actor, request);
    }

    /// <summary>
    /// An unload that supply handles goes to the supply path for both validation and commit; every
    /// other load or unload goes to the transport rules.
    /// </summary>
    private sealed class TransportHandler : ICommandHandler
    {
        private readonly MatchSession session;
        public TransportHandler(MatchSession session) { this.session = session; }
        public SafeRefusal Validate(CommandExecution execution)
        {
            if (execution.Request.Kind != CommandKind.UnloadTransport || !session.Supply.HandlesUnload(execution))
                return session.Transport.Validate(execution);
            return session.Supply.ValidateUnload(execution, session.DecoySpawnLegal);
        }
        public void Commit(CommandExecution execution)
        {
            if (execution.Request.Kind == CommandKind.UnloadTransport && session.Supply.HandlesUnload(execution))
            {
                session.CommitSupplyUnload(execution);
                return;
            }
            session.CommitTransport(execution);
        }
    }

    private sealed class AbilityHandler : ICommandHandler
    {
        private readonly MatchSession session;
        public AbilityHandler(MatchSession session) { this.session = session; }
        /// <summary>
        /// Reclaim and deploy have their own validators. Otherwise a passing unit-ability check
        /// wins. For supply abilities, a supply pass wins, and when both fail the unit-ability
        /// refusal is reported unless it was MissingPrerequisites.
        /// </summary>
        public SafeRefusal Validate(CommandExecution execution)
        {
            string? ability = execution?.Request.Payload.Ability;
            if (ability == "Reclaim") return session.Wrecks.ValidateReclaim(execution!.Actor.Owner, execution.Request.Payload.Selection);
            if (McvRules.IsDeployAbility(ability)) return session.Mcv.Validate(execution!);
            var abilityRefusal = session.UnitAbilities.Validate(execution!);
            if (abilityRefusal == SafeRefusal.None) return abilityRefusal;
            if (!SupplyRules.IsSupplyAbility(execution!.Request.Payload.Ability)) return abilityRefusal;
            var supplyRefusal = session.Supply.ValidateAbility(execution);
            if (supplyRefusal != SafeRefusal.None && abilityRefusal != SafeRefusal.MissingPrerequisites) return abilityRefusal;
            return supplyRefusal;
        }
        /// <summary>
        /// Validation is repeated here, and both the unit ability and the supply ability commit
        /// when each validates, so one command may do both; supply-affected units have their orders
        /// stopped.
        /// </summary>
        public void Commit(CommandExecution execution)
        {
            if (execution.Request.Payload.Ability == "Reclaim")
            {
                session.Wrecks.ToggleReclaim(execution.Actor.Owner, execution.Request.Payload.Selection);
                return;
            }
            if (McvRules.IsDeployAbility(execution.Request.Payload.Ability))
            {
                if (session.Mcv.Commit(execution).IsValid)
                {
                    try { session.Visibility.Update(session.Authority.State); } catch { session.HostFaults++; }
                }
                return;
            }
            if (session.UnitAbilities.Validate(execution) == SafeRefusal.None) session.UnitAbilities.Commit(execution);
            if (SupplyRules.IsSupplyAbility(execution.Request.Payload.Ability) && session.Supply.ValidateAbility(execution) == SafeRefusal.None)
                foreach (var key in session.Supply.CommitAbility(execution))
                {
                    try { session.Orders.Stop(key); } catch { session.HostFaults++; }
                }
        }
    }

    private sealed class SellHandler : ICommandHandler
    {
        private readonly MatchSession session;
        public SellHandler(MatchSession session) { this.session = session; }
        public SafeRefusal Validate(CommandExecution execution) => session.Sell.Validate(execution);
        public void Commit(CommandExecution execution) => session.CommitSell(execution);
    }

    /// <summary>
    /// Grid anchor of one human base building, recorded for rebuilding during training resets.
    /// </summary>
    private struct BaseSiteCell
    {
        public string Kind;
        public int X;
        public int Z;
    }
}
