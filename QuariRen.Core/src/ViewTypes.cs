/*
 * Read-only data carriers for presentation: a per-entity view, a combat readout, an ability cue
 * readout and a crate view. Each is a sealed class whose get-only properties are set once in its
 * constructor, so an instance does not change after it is built. Nullable members mark optional
 * data, and the Has properties report whether a value was supplied. The constructors do almost no
 * normalisation: the entity view clamps rank to at least 0, and the ability readout turns a null
 * cue id into an empty string.
 */
using System;

namespace QuariRen.Core
{
    /// <summary>Read-only per-entity view for presentation.</summary>
    public sealed class ViewEntityDto
    {
        public EntityKey Key { get; }
        public long Owner { get; }
        public int Team { get; }
        public EntityKind Kind { get; }
        public string DefinitionId { get; }
        public WorldPosition Position { get; }
        public double SelectionRadius { get; }
        public bool IsAlive { get; }
        public double HealthFraction { get; }
        public bool IsBuilt { get; }
        public double BuildProgress { get; }
        public EntityKey? TargetKey { get; }
        public WorldPosition? AimPosition { get; }
        public double? AimYaw { get; }
        /// <summary>Current rank (floor 0).</summary>
        public int Rank { get; }
        public bool IsReversing { get; }
        public bool IsGarrisoned { get; }
        public Faction Faction { get; }

        /// <summary>
        /// The optional parameters default to a built, non-reversing, ungarrisoned entity with no
        /// target or aim, rank 0 and the Vanguard faction; for example, leaving out buildProgress
        /// gives 1. Health fraction, build progress and the other values are stored exactly as
        /// passed, with no range checks.
        /// </summary>
        public ViewEntityDto(EntityKey key, long owner, int team, EntityKind kind, string definitionId,
                             WorldPosition position, double selectionRadius, bool isAlive, double healthFraction,
                             bool isBuilt = true,
                             double buildProgress = 1,
                             EntityKey? targetKey = null, WorldPosition? aimPosition = null, double? aimYaw = null,
                             int rank = 0, bool isReversing = false,
                             bool isGarrisoned = false,
                             Faction faction = Faction.Vanguard)
        {
            Faction = faction;
            IsReversing = isReversing;
            IsGarrisoned = isGarrisoned;
            Key = key; Owner = owner; Team = team; Kind = kind;
            DefinitionId = definitionId;
            Position = position; SelectionRadius = selectionRadius; IsAlive = isAlive;
            HealthFraction = healthFraction;
            IsBuilt = isBuilt;
            BuildProgress = buildProgress;
            // Math.Max clamps the rank, so a rank of -2 is stored as 0 and a rank of 3 stays 3.
            TargetKey = targetKey; AimPosition = aimPosition; AimYaw = aimYaw; Rank = Math.Max(0, rank);
        }
    }

    public sealed class ProjectedReadoutDto
    {
        public CombatReadoutKind Kind { get; }
        public EntityKey? Attacker { get; }
        public EntityKey? Target { get; }
        public WorldPosition? Origin { get; }
        public WorldPosition? Position { get; }
        public string Weapon { get; }
        public double Damage { get; }
        public double? ImpactAt { get; }

        /// <summary>
        /// Each Has flag only tests whether its nullable holds a value; it does not check whether
        /// that key or position is itself valid.
        /// </summary>
        public bool HasAttacker => Attacker != null;
        public bool HasTarget { get { return Target != null; } }
        public bool HasOrigin { get { return Origin != null; } }
        public bool HasPosition { get { return Position != null; } }

        public ProjectedReadoutDto(CombatReadoutKind kind, EntityKey? attacker, EntityKey? target, WorldPosition? origin, WorldPosition? position, string weapon, double damage, double? impactAt)
        {
            Kind = kind; Attacker = attacker; Target = target; Origin = origin; Position = position; Weapon = weapon; Damage = damage; ImpactAt = impactAt;
        }
    }

    public sealed class ProjectedAbilityReadoutDto
    {
        public CommandKind Kind { get; }
        public string CueId { get; }
        public bool IsOwn { get; }
        public WorldPosition Position { get; }
        public WorldPosition? LaunchOrigin { get; }
        public double StartedAt { get; }
        public double ImpactAt { get; }
        public bool HasLaunchOrigin => LaunchOrigin != null;

        public ProjectedAbilityReadoutDto(CommandKind kind, string cueId, bool isOwn, WorldPosition position,
                                          WorldPosition? launchOrigin, double startedAt, double impactAt)
        {
            // A null cue id becomes string.Empty, so readers can compare CueId without checking
            // for null; the other values are kept exactly as passed.
            Kind = kind; CueId = cueId ?? string.Empty; IsOwn = isOwn; Position = position;
            LaunchOrigin = launchOrigin; StartedAt = startedAt; ImpactAt = impactAt;
        }
    }

    public sealed class ViewCrateDto
    {
        public long Id { get; }
        public CrateKind Kind { get; }
        public WorldPosition Position { get; }
        public ViewCrateDto(long id, CrateKind kind, WorldPosition position)
        { Id = id; Kind = kind; Position = position; }
    }
}
