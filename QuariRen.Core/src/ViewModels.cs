/*
 * Defines immutable display objects that carry game state to a view: support, capture, transport,
 * unit ability, ability status, supply truck, fog and storm readouts. Each one takes its values
 * through its constructor and exposes them as read-only properties, normalizing null collections
 * and strings so readers need no null checks for those members. ViewFeedSources is the exception:
 * it gathers the raw snapshot sources and lookup delegates that these readouts are built from, and
 * some of its members are settable after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>Snapshot-safe support display data.</summary>
    public sealed class ViewSupportDto
    {
        public EntityKey Recipient { get; }
        /// <summary>
        /// Nullable: a recipient can be listed without any provider, and the value is stored
        /// exactly as given.
        /// </summary>
        public EntityKey? Provider { get; }
        public bool IsRepairing { get; }
        public bool IsHealing { get; }
        public double RemainingSeconds { get; }

        public ViewSupportDto(EntityKey recipient, EntityKey? provider, bool isRepairing, bool isHealing, double remainingSeconds)
        {
            Recipient = recipient;
            Provider = provider;
            IsRepairing = isRepairing;
            IsHealing = isHealing;
            RemainingSeconds = remainingSeconds;
        }
    }

    /// <summary>Snapshot-safe Engineer capture display data.</summary>
    public sealed class ViewCaptureDto
    {
        public EntityKey Engineer { get; }
        public EntityKey Target { get; }
        public double Progress { get; }

        public ViewCaptureDto(EntityKey engineer, EntityKey target, double progress)
        {
            Engineer = engineer;
            Target = target;
            Progress = progress;
        }
    }

    /// <summary>Snapshot-safe transport and passenger display data.</summary>
    public sealed class ViewTransportDto
    {
        public EntityKey Transport { get; }
        public int Capacity { get; }
        public ReadOnlyCollection<PassengerSnapshot> Passengers { get; }

        public ViewTransportDto(EntityKey transport, int capacity, IList<PassengerSnapshot> passengers)
        {
            Transport = transport;
            Capacity = capacity;
            // The passengers are copied into a new list before being wrapped, so later edits to
            // the caller's list do not show here; a null argument yields an empty collection
            // instead of null.
            Passengers = new ReadOnlyCollection<PassengerSnapshot>(passengers != null ? new List<PassengerSnapshot>(passengers) : new List<PassengerSnapshot>());
        }
    }

    /// <summary>Snapshot-safe display readout for one unit ability state.</summary>
    public sealed class ViewUnitAbilityDto
    {
        public EntityKey Unit { get; }
        public QuariRen.Definitions.UnitAbilityKind Kind { get; }
        public double ActiveUntil { get; }
        public double ReadyAt { get; }
        public double SpeedMultiplier { get; }
        /// <summary>
        /// Derived only from SpeedMultiplier and strictly greater than 1.0, so 1.0 reads as
        /// inactive and 1.5 as active; ActiveUntil is not consulted.
        /// </summary>
        public bool IsActive { get { return SpeedMultiplier > 1.0; } }

        public ViewUnitAbilityDto(EntityKey unit, QuariRen.Definitions.UnitAbilityKind kind, double activeUntil, double readyAt, double speedMultiplier)
        {
            Unit = unit;
            Kind = kind;
            ActiveUntil = activeUntil;
            ReadyAt = readyAt;
            SpeedMultiplier = speedMultiplier;
        }
    }

    /// <summary>Snapshot-safe ability status display data.</summary>
    public sealed class ViewAbilityStatusDto
    {
        public CommandKind Kind { get; }
        public string Ability { get; }
        public double ReadyAt { get; }
        public bool Available { get; }
        public SafeRefusal Reason { get; }
        public bool Initialized { get; }
        public bool Unlocked { get; }
        public ViewAbilityStatusDto(CommandKind kind, string ability, double readyAt, bool available, SafeRefusal reason, bool initialized, bool unlocked)
        {
            Kind = kind;
            // A null ability name is stored as an empty string, so Ability is never null.
            Ability = ability ?? string.Empty;
            ReadyAt = readyAt;
            Available = available;
            Reason = reason;
            Initialized = initialized;
            Unlocked = unlocked;
        }
    }

    /// <summary>
    /// Bundles the inputs for building view readouts for one viewer. Get-only members are fixed by
    /// the constructor, where every optional source defaults to null. Members with setters are
    /// filled in afterwards by whoever builds the bundle. Any source, collection or delegate here
    /// may therefore be null and must be checked before use.
    /// </summary>
    public sealed class ViewFeedSources
    {
        public long ViewerOwner { get; }
        public IEnumerable<AbilityReadout> AbilityReadouts { get; }
        public IEnumerable<WreckSnapshot> Wrecks { get; set; }
        public IEnumerable<GarrisonStructureSnapshot> Garrisons { get; set; }
        public IReadOnlyList<ControlPointSnapshot> ControlPoints { get; set; }
        public IReadOnlyList<BridgeSnapshot> Bridges { get; set; }
        public IReadOnlyList<OwnOrderSnapshot> OwnOrders { get; set; }
        /// <summary>
        /// Never assigned by the constructor, so both lookup delegates stay null until set, and
        /// callers must check them before invoking.
        /// </summary>
        public Func<EntityKey, bool> IsReversing { get; set; }
        public Func<EntityKey, bool> IsGarrisoned { get; set; }
        public IReadOnlyList<SupplyTruckSnapshot> SupplyTrucks { get; set; }
        /// <summary>
        /// Holds raw unit id numbers, not EntityKey values like the other members.
        /// </summary>
        public IReadOnlyCollection<long> ReclaimArmedUnitIds { get; set; }
        public IEnumerable<CrateSnapshot> Crates { get; }
        public IEnumerable<SupportSnapshot> Support { get; }
        public IEnumerable<NeutralCaptureSnapshot> Captures { get; }
        public IEnumerable<TransportSnapshot> Transports { get; }
        public IEnumerable<UnitAbilitySnapshot> UnitAbilities { get; }
        public IEnumerable<AbilitySnapshot> Abilities { get; }

        public ViewFeedSources(long viewerOwner, IEnumerable<AbilityReadout> abilityReadouts = null, IEnumerable<CrateSnapshot> crates = null, IEnumerable<SupportSnapshot> support = null, IEnumerable<NeutralCaptureSnapshot> captures = null, IEnumerable<TransportSnapshot> transports = null, IEnumerable<UnitAbilitySnapshot> unitAbilities = null, IEnumerable<AbilitySnapshot> abilities = null, IonStormSnapshot storm = null)
        {
            // Every value is stored as passed with no null replacement, unlike the collection
            // handling in the display objects above.
            ViewerOwner = viewerOwner; AbilityReadouts = abilityReadouts; Crates = crates; Support = support; Captures = captures; Transports = transports;
            UnitAbilities = unitAbilities; Abilities = abilities; Storm = storm;
        }
        /// <summary>
        /// Declared after the constructor but still get-only, so it can only be set through the
        /// storm constructor argument.
        /// </summary>
        public IonStormSnapshot Storm { get; }
    }

    /// <summary>Snapshot-safe supply truck display data.</summary>
    public sealed class ViewSupplyTruckDto
    {
        public EntityKey Truck { get; }
        public bool IsOwn { get; }
        public SupplyDeployState State { get; }
        public double TransitionEndsAt { get; }
        public double Radius { get; }
        public double PoolFraction { get; }
        public int Cargo { get; }
        /// <summary>
        /// Always returns 3, whatever the truck's state. Cargo is stored as given and is not
        /// checked or clamped against this count.
        /// </summary>
        public int CargoSlots { get { return 3; } }
        /// <summary>
        /// Null stands for a truck with no charge end time; otherwise this is a time value on the
        /// same clock as TransitionEndsAt.
        /// </summary>
        public double? ChargeEndsAt { get; }

        public ViewSupplyTruckDto(EntityKey truck, bool isOwn, SupplyDeployState state, double transitionEndsAt, double radius, double poolFraction, int cargo, double? chargeEndsAt)
        { Truck = truck; IsOwn = isOwn; State = state; TransitionEndsAt = transitionEndsAt; Radius = radius; PoolFraction = poolFraction; Cargo = cargo; ChargeEndsAt = chargeEndsAt; }
    }

    /// <summary>
    /// Fog readout for one viewer team. It carries the grid size together with lists of visible and
    /// explored cells given as integers, plus a flag that reveals everything.
    /// </summary>
    public sealed class ViewFogDto
    {
        public long Revision { get; }
        public int ViewerTeam { get; }
        public int GridWidth { get; }
        public int GridHeight { get; }
        public ReadOnlyCollection<int> VisibleCells { get; }
        public ReadOnlyCollection<int> ExploredCells { get; }
        public bool RevealAll { get; }

        public ViewFogDto(long revision, int viewerTeam, int gridWidth, int gridHeight, IList<int> visibleCells, IList<int> exploredCells, bool revealAll = false)
        {
            RevealAll = revealAll;
            Revision = revision;
            ViewerTeam = viewerTeam;
            GridWidth = gridWidth;
            GridHeight = gridHeight;
            // ReadOnlyCollection wraps the given list without copying it, so later changes to the
            // caller's list show through here, unlike Passengers. A null argument becomes an empty
            // array.
            VisibleCells = new ReadOnlyCollection<int>(visibleCells ?? Array.Empty<int>());
            ExploredCells = new ReadOnlyCollection<int>(exploredCells ?? Array.Empty<int>());
        }
    }

    /// <summary>Display-only global storm readout.</summary>
    public sealed class ViewStormDto
    {
        public bool Active { get; }
        public double StartedAt { get; }
        public double EndsAt { get; }

        /// <summary>
        /// All three values are stored unchanged. Nothing here checks Active against the two times,
        /// or checks that EndsAt falls after StartedAt.
        /// </summary>
        public ViewStormDto(bool active, double startedAt, double endsAt)
        {
            Active = active;
            StartedAt = startedAt;
            EndsAt = endsAt;
        }
    }
}
