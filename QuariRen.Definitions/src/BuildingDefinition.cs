/*
 * Holds one building type's attributes as an immutable object whose constructor range-checks the
 * numeric fields and enforces cross-field rules before storing anything. Defense and mine values
 * are optional, but setting isDefense or isMine to true requires their companion values. The
 * production list is validated and copied into a read-only collection. The single and list
 * prerequisite inputs are turned into Prerequisites, from which Prerequisite is derived on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    /// <summary>
    /// Read-only immutable schema for a single building type's creation/attribute data.
    /// Construction is always validated; optional fields are nullable.
    /// </summary>
    public sealed class BuildingDefinition
    {
        /// <summary>
        /// Checks run roughly in parameter order and throw on the first bad argument.
        /// defenseCanHitAir, defenseTargetsOnlyAir and repairsUnits are stored as given with no
        /// checks.
        /// </summary>
        public BuildingDefinition(
            string id,
            string displayName,
            double hp,
            double cost,
            double buildTime,
            int footprintX,
            int footprintZ,
            double energyProduction,
            double energyConsumption,
            string prerequisite,
            ArmorType armorType,
            IReadOnlyList<string> canProduce,
            double providesStorage,
            string spawnsUnit,
            bool? isDefense,
            double? defenseRange,
            double? defenseDamage,
            double? defenseRate,
            WeaponType? defenseWeapon,
            bool? defenseCanHitAir,
            bool? defenseTargetsOnlyAir,
            bool? isMine,
            double? mineDamage,
            double? mineRadius,
            bool? repairsUnits,
            double? neutralIncome,
            double? captureBonus,
            IReadOnlyList<string> prerequisites = null)
        {
            EntityValidationHelper.ValidateId(nameof(id), id);
            EntityValidationHelper.ValidateDisplayName(nameof(displayName), displayName);
            // Only hp is passed with exclusiveMin set, so it is the one value here whose lower
            // bound of 0.0 is excluded; cost, buildTime and the energy values are called with the
            // default.
            EntityValidationHelper.ValidateDouble(nameof(hp), hp, 0.0, 1e9, exclusiveMin: true);
            EntityValidationHelper.ValidateDouble(nameof(cost), cost, 0.0, 1e9);
            EntityValidationHelper.ValidateDouble(nameof(buildTime), buildTime, 0.0, 1e9);
            // Footprint sides are whole numbers from 1 through 4096 on each axis.
            EntityValidationHelper.ValidateInt(nameof(footprintX), footprintX, 1, 4096);
            EntityValidationHelper.ValidateInt(nameof(footprintZ), footprintZ, 1, 4096);
            EntityValidationHelper.ValidateDouble(nameof(energyProduction), energyProduction, 0.0, 1e9);
            EntityValidationHelper.ValidateDouble(nameof(energyConsumption), energyConsumption, 0.0, 1e9);
            // A null prerequisite is skipped; a non-null one is checked as an id with the extra
            // true argument.
            if (prerequisite != null)
                EntityValidationHelper.ValidateId(nameof(prerequisite), prerequisite, true);
            // The parameter accepts exactly one value: any armor type other than Building throws
            // ArgumentException.
            if (armorType != ArmorType.Building)
                throw new ArgumentException("Building armorType must be Building", nameof(armorType));
            EntityValidationHelper.ValidateDouble(nameof(providesStorage), providesStorage, 0.0, 1e9);
            if (spawnsUnit != null)
                EntityValidationHelper.ValidateId(nameof(spawnsUnit), spawnsUnit);
            EntityValidationHelper.ValidateDoubleOpt(nameof(defenseRange), defenseRange, 0.0, 1e9);
            EntityValidationHelper.ValidateDoubleOpt(nameof(defenseDamage), defenseDamage, 0.0, 1e9);
            EntityValidationHelper.ValidateDoubleOpt(nameof(defenseRate), defenseRate, 0.0, 1e9);
            // A null weapon passes this check. Any weapon value other than Bullets, Cannon or
            // AARockets is rejected.
            if (defenseWeapon.HasValue && defenseWeapon.Value != WeaponType.Bullets
                && defenseWeapon.Value != WeaponType.Cannon
                && defenseWeapon.Value != WeaponType.AARockets)
                throw new ArgumentException(
                    "Building defenseWeapon must be Bullets, Cannon, AARockets or null",
                    nameof(defenseWeapon));
            // A null isDefense counts as false. When it is true, a missing range, damage, rate or
            // weapon throws; when it is false or null, any mix of those values is accepted and
            // stored.
            if ((isDefense ?? false) && (!defenseRange.HasValue || !defenseDamage.HasValue
                                        || !defenseRate.HasValue || !defenseWeapon.HasValue))
                throw new ArgumentException(
                    "isDefense requires defenseRange, defenseDamage, defenseRate, defenseWeapon",
                    nameof(isDefense));
            EntityValidationHelper.ValidateDoubleOpt(nameof(mineDamage), mineDamage, 0.0, 1e9);
            EntityValidationHelper.ValidateDoubleOpt(nameof(mineRadius), mineRadius, 0.0, 1e9);
            // Same rule for mines: isMine true needs both mineDamage and mineRadius, while null or
            // false accepts either being absent.
            if ((isMine ?? false) && (!mineDamage.HasValue || !mineRadius.HasValue))
                throw new ArgumentException(
                    "isMine requires mineDamage and mineRadius",
                    nameof(isMine));
            EntityValidationHelper.ValidateDoubleOpt(nameof(neutralIncome), neutralIncome, 0.0, 1e9);
            EntityValidationHelper.ValidateDoubleOpt(nameof(captureBonus), captureBonus, 0.0, 1e9);

            Id = id;
            DisplayName = displayName;
            Hp = hp;
            Cost = cost;
            BuildTime = buildTime;
            FootprintX = footprintX;
            FootprintZ = footprintZ;
            EnergyProduction = energyProduction;
            EnergyConsumption = energyConsumption;
            // Both the single prerequisite and the optional list go to
            // PrerequisiteApi.NormalizeBuilding, and its result is the only prerequisite data this
            // object stores.
            Prerequisites = PrerequisiteApi.NormalizeBuilding(prerequisite, prerequisites, nameof(prerequisites));
            ArmorType = armorType;
            if (canProduce != null)
            {
                // A list longer than 19 entries throws before any element is inspected.
                if (canProduce.Count > 19)
                    throw new ArgumentOutOfRangeException(nameof(canProduce),
                        "canProduce cannot exceed 19 entries");
                var list = new List<string>(canProduce.Count);
                // The set is ordinal, so "tank" and "Tank" count as different entries, while a
                // second "tank" throws.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var element in canProduce)
                {
                    if (element == null)
                        throw new ArgumentNullException(nameof(canProduce),
                            "canProduce element cannot be null");
                    EntityValidationHelper.ValidateId(nameof(canProduce), element);
                    if (!seen.Add(element))
                        throw new ArgumentException(
                            "Duplicate entry in canProduce: " + element, nameof(canProduce));
                    list.Add(element);
                }
                // Copying into a new list keeps later changes to the caller's list from reaching
                // this object.
                CanProduce = new ReadOnlyCollection<string>(list);
            }
            else
            {
                // Null input stays null while an empty input list becomes an empty collection, so
                // the two cases remain distinguishable.
                CanProduce = null;
            }
            ProvidesStorage = providesStorage;
            SpawnsUnit = spawnsUnit;
            IsDefense = isDefense;
            DefenseRange = defenseRange;
            DefenseDamage = defenseDamage;
            DefenseRate = defenseRate;
            DefenseWeapon = defenseWeapon;
            DefenseCanHitAir = defenseCanHitAir;
            DefenseTargetsOnlyAir = defenseTargetsOnlyAir;
            IsMine = isMine;
            MineDamage = mineDamage;
            MineRadius = mineRadius;
            RepairsUnits = repairsUnits;
            NeutralIncome = neutralIncome;
            CaptureBonus = captureBonus;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public double Hp { get; }
        public double Cost { get; }
        public double BuildTime { get; }
        public int FootprintX { get; }
        public int FootprintZ { get; }
        public double EnergyProduction { get; }
        public double EnergyConsumption { get; }
        /// <summary>
        /// Recomputed from Prerequisites through PrerequisiteApi.SingleOrNull on each read rather
        /// than stored from the constructor's prerequisite argument.
        /// </summary>
        public string Prerequisite => PrerequisiteApi.SingleOrNull(Prerequisites);
        public IReadOnlyList<string> Prerequisites { get; }
        public ArmorType ArmorType { get; }
        public IReadOnlyList<string> CanProduce { get; }
        public double ProvidesStorage { get; }
        public string SpawnsUnit { get; }
        public bool? IsDefense { get; }
        public double? DefenseRange { get; }
        public double? DefenseDamage { get; }
        public double? DefenseRate { get; }
        public WeaponType? DefenseWeapon { get; }
        public bool? DefenseCanHitAir { get; }
        public bool? DefenseTargetsOnlyAir { get; }
        public bool? IsMine { get; }
        public double? MineDamage { get; }
        public double? MineRadius { get; }
        public bool? RepairsUnits { get; }
        public double? NeutralIncome { get; }
        public double? CaptureBonus { get; }
    }
}
