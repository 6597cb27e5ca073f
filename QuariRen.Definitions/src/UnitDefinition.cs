using System;
using System.Collections.Generic;

namespace QuariRen.Definitions
{
    /// <summary>
    /// Unit category.
    /// </summary>
    public enum UnitCategory
    {
        /// <summary>
        /// Infantry unit.
        /// </summary>
        Infantry,
        /// <summary>
        /// Vehicle unit.
        /// </summary>
        Vehicle,
    }

    /// <summary>
    /// Weapon type of a combat unit.
    /// </summary>
    public enum WeaponType
    {
        /// <summary>
        /// Machine guns.
        /// </summary>
        Bullets,
        /// <summary>
        /// Tank cannon.
        /// </summary>
        Cannon,
        /// <summary>
        /// Rockets.
        /// </summary>
        Rockets,
        /// <summary>
        /// Anti-aircraft rockets.
        /// </summary>
        AARockets,
        /// <summary>
        /// Close-range claws.
        /// </summary>
        Claws,
        /// <summary>
        /// Sniper rifle.
        /// </summary>
        Sniper,
        /// <summary>
        /// Flamethrower.
        /// </summary>
        Flame,
        /// <summary>
        /// Grenade launcher.
        /// </summary>
        Grenade,
        /// <summary>
        /// Aerial bombs.
        /// </summary>
        Bomb,
        /// <summary>
        /// Unarmed.
        /// </summary>
        None,
    }

    /// <summary>
    /// Armor type used for the damage multiplier matrix.
    /// </summary>
    public enum ArmorType
    {
        /// <summary>
        /// Unarmored infantry armor.
        /// </summary>
        Infantry,
        /// <summary>
        /// Light vehicle armor.
        /// </summary>
        LightVehicle,
        /// <summary>
        /// Heavy vehicle armor.
        /// </summary>
        HeavyVehicle,
        /// <summary>
        /// Aircraft armor.
        /// </summary>
        Air,
        /// <summary>
        /// Building armor.
        /// </summary>
        Building,
    }

    /// <summary>
    /// Kind of a unit's quick ability.
    /// </summary>
    public enum UnitAbilityKind
    {
        /// <summary>
        /// Short sprint.
        /// </summary>
        Sprint,
        /// <summary>
        /// Turbo escape.
        /// </summary>
        TurboEscape,
    }

    /// <summary>
    /// An immutable, validated unit definition. Validation covers IDs, display names, categories,
    /// armor/weapon symbols, finite bounds, harvester fields, minimum range, target restriction,
    /// transport capacity, and prerequisites.
    /// </summary>
    public sealed class UnitDefinition
    {
        /// <summary>Unit ID.</summary>
        public string Id { get; }

        /// <summary>Display name.</summary>
        public string DisplayName { get; }

        /// <summary>Category.</summary>
        public UnitCategory Category { get; }

        /// <summary>ID of the producing building.</summary>
        public string ProducedAt { get; }

        /// <summary>Movement speed (a finite positive number).</summary>
        public double Speed { get; }

        /// <summary>Maximum HP (a finite positive number).</summary>
        public double Hp { get; }

        /// <summary>Damage per attack (a finite number that may be zero for unarmed units).</summary>
        public double Damage { get; }

        /// <summary>Seconds between attacks (a finite non-negative number).</summary>
        public double AttackRate { get; }

        /// <summary>Maximum range in tiles (a finite number that may be zero for unarmed units).</summary>
        public double Range { get; }

        /// <summary>Production cost in credits.</summary>
        public double Cost { get; }

        /// <summary>Production build duration in seconds.</summary>
        public double BuildTime { get; }

        /// <summary>Weapon type.</summary>
        public WeaponType WeaponType { get; }

        /// <summary>Armor type.</summary>
        public ArmorType ArmorType { get; }

        /// <summary>Whether this unit is a Harvester.</summary>
        public bool IsHarvester { get; }

        /// <summary>Ore capacity of a Harvester.</summary>
        public double? HarvestCapacity { get; }

        /// <summary>Harvest rate of a Harvester.</summary>
        public double? HarvestRate { get; }

        /// <summary>Overall model scale (a finite positive number).</summary>
        public double ModelScale { get; }

        /// <summary>Logical footprint in tiles (a finite positive number).</summary>
        public double Footprint { get; }

        /// <summary>Optional finite minimum range in tiles.</summary>
        public double? MinRange { get; }

        /// <summary>Optional finite splash radius in tiles.</summary>
        public double? Splash { get; }

        /// <summary>Whether the unit is an aircraft. Null means ordinary ground unit.</summary>
        public bool? IsAir { get; }

        /// <summary>Antiair target capability. Null means false.</summary>
        public bool? CanHitAir { get; }

        /// <summary>Validated optional target restriction.</summary>
        public ArmorType? TargetsOnly { get; }

        /// <summary>Healing capability.</summary>
        public bool? Heals { get; }

        /// <summary>Repair capability.</summary>
        public bool? Repairs { get; }

        /// <summary>Transport capability.</summary>
        public bool? IsTransport { get; }

        /// <summary>Positive transport capacity. Required when IsTransport is true.</summary>
        public int? Capacity { get; }

        /// <summary>Unit quick ability definition, or null when the unit has no active ability.</summary>
        public UnitAbilityDefinition Ability { get; }

        /// <summary>Structural prerequisites; empty means always available. Multiple entries are OR.</summary>
        public IReadOnlyList<string> Prerequisites { get; }

        /// <summary>Single prerequisite or null. Other cardinalities are absent from this legacy scalar.</summary>
        public string Prerequisite => PrerequisiteApi.SingleOrNull(Prerequisites);

        /// <summary>Initializes a validated definition.</summary>
        /// <param name="minRange">Finite, non-negative, and not above Range.</param>
        /// <param name="splash">Finite and non-negative.</param>
        /// <param name="targetsOnly">Only the Infantry symbol when supplied.</param>
        /// <param name="isTransport">When true, requires capacity.</param>
        /// <param name="capacity">Positive when supplied.</param>
        /// <param name="ability">Unit quick ability, or null.</param>
        /// <param name="prerequisites">Structural OR list.</param>
        /// <param name="hp">Finite and positive.</param>
        /// <param name="damage">Finite and non-negative.</param>
        /// <param name="attackRate">Finite and non-negative.</param>
        /// <param name="range">Finite and non-negative.</param>
        /// <param name="cost">Finite and non-negative credits.</param>
        /// <param name="buildTime">Finite and non-negative seconds.</param>
        /// <param name="modelScale">Finite and positive.</param>
        /// <param name="footprint">Finite and positive in tiles.</param>
        public UnitDefinition(
            string id,
            string displayName,
            UnitCategory category,
            string producedAt,
            double speed,
            double hp,
            double damage,
            double attackRate,
            double range,
            double cost,
            double buildTime,
            WeaponType weaponType,
            ArmorType armorType,
            bool isHarvester,
            double? harvestCapacity,
            double? harvestRate,
            double modelScale,
            double footprint,
            double? minRange,
            double? splash,
            bool? isAir,
            bool? canHitAir,
            ArmorType? targetsOnly,
            bool? heals,
            bool? repairs,
            bool? isTransport,
            int? capacity,
            UnitAbilityDefinition ability,
            IReadOnlyList<string> prerequisites = null)
        {
            EntityValidationHelper.ValidateId("id", id, false);
            EntityValidationHelper.ValidateDisplayName("displayName", displayName);
            EntityValidationHelper.ValidateEnum("category", category);
            EntityValidationHelper.ValidateId("producedAt", producedAt, false);
            // Speed, hp, modelScale and footprint pass true for the last argument, while damage,
            // range, cost and similar values pass false and may be zero, as the unarmed entries in
            // the registry are.
            EntityValidationHelper.ValidateDouble("speed", speed, 0, 1e9, true);
            EntityValidationHelper.ValidateDouble("hp", hp, 0, 1e9, true);
            EntityValidationHelper.ValidateDouble("damage", damage, 0, 1e9, false);
            EntityValidationHelper.ValidateDouble("attackRate", attackRate, 0, 1e9, false);
            EntityValidationHelper.ValidateDouble("range", range, 0, 1e9, false);
            EntityValidationHelper.ValidateDouble("cost", cost, 0, 1e9, false);
            EntityValidationHelper.ValidateDouble("buildTime", buildTime, 0, 1e9, false);
            EntityValidationHelper.ValidateEnum("weaponType", weaponType);
            EntityValidationHelper.ValidateEnum("armorType", armorType);
            EntityValidationHelper.ValidateDoubleOpt("harvestCapacity", harvestCapacity, 0, 1e9, false);
            EntityValidationHelper.ValidateDoubleOpt("harvestRate", harvestRate, 0, 1e9, false);
            EntityValidationHelper.ValidateDouble("modelScale", modelScale, 0, 1e9, true);
            EntityValidationHelper.ValidateDouble("footprint", footprint, 0, 1e9, true);
            EntityValidationHelper.ValidateDoubleOpt("minRange", minRange, 0, 1e9, false);
            EntityValidationHelper.ValidateDoubleOpt("splash", splash, 0, 1e9, false);

            // Checked after the individual range checks so that both values are already finite;
            // minRange equal to range is allowed.
            if (minRange.HasValue && minRange.Value > range)
                throw new ArgumentException("minRange cannot exceed range", nameof(minRange));

            // Both harvest fields are required for a harvester, but a non-harvester may still
            // carry them, because nothing rejects them.
            if (isHarvester && (!harvestCapacity.HasValue || !harvestRate.HasValue))
                throw new ArgumentException("isHarvester requires harvestCapacity and harvestRate", nameof(isHarvester));

            // Infantry is the only restriction allowed; any other armor value throws even though
            // the property's type accepts every armor kind.
            if (targetsOnly.HasValue && targetsOnly.Value != ArmorType.Infantry)
                throw new ArgumentException("targetsOnly must be Infantry or null", nameof(targetsOnly));

            // Capacity is checked whenever it is supplied, so a value of 0 or less throws even
            // when the unit is not a transport.
            EntityValidationHelper.ValidateIntOpt("capacity", capacity, 1, int.MaxValue);
            // A null isTransport counts as false, so only an explicit true demands capacity.
            if ((isTransport ?? false) && !capacity.HasValue)
                throw new ArgumentException("isTransport requires capacity", nameof(isTransport));

            // Every property is assigned only after all checks succeed, so a definition that fails
            // validation is never half-built.
            Id = id;
            DisplayName = displayName;
            Category = category;
            ProducedAt = producedAt;
            Speed = speed;
            Hp = hp;
            Damage = damage;
            AttackRate = attackRate;
            Range = range;
            Cost = cost;
            BuildTime = buildTime;
            WeaponType = weaponType;
            ArmorType = armorType;
            IsHarvester = isHarvester;
            HarvestCapacity = harvestCapacity;
            HarvestRate = harvestRate;
            ModelScale = modelScale;
            Footprint = footprint;
            MinRange = minRange;
            Splash = splash;
            IsAir = isAir;
            CanHitAir = canHitAir;
            TargetsOnly = targetsOnly;
            Heals = heals;
            Repairs = repairs;
            IsTransport = isTransport;
            Capacity = capacity;
            Ability = ability;
            // Normalized last; an unknown, duplicate or null prerequisite, or more than 16
            // entries, throws here.
            Prerequisites = PrerequisiteApi.NormalizeUnit(prerequisites, nameof(prerequisites));
        }
    }
}
