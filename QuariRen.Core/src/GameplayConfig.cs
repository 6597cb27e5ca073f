using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Gameplay constants and the small rule predicates built on them.
    /// </summary>
    public static class GameplayConfig
    {
        /// <summary>Speed factor applied while reversing.</summary>
        public const double ReverseSpeedMultiplier = 0.6;
        /// <summary>Max range at which command-time backing is automatic.</summary>
        public const double AutoReverseMaxDistance = 40;
        /// <summary>Auto-reverse cone threshold (cosine).</summary>
        public const double AutoReverseConeCos = -0.5;
        /// <summary>Seconds a wreck stays before expiring.</summary>
        public const double WreckLifetime = 90.0;
        /// <summary>Max wrecks on the map.</summary>
        public const int MaxWrecks = 32;
        /// <summary>Radius of a wreck's cover.</summary>
        public const double WreckCoverRadius = 6.0;
        /// <summary>Cover cone threshold (cosine).</summary>
        public const double WreckCoverCos = 0.5;
        /// <summary>Spread multiplier applied while in a wreck's cover.</summary>
        public const double WreckCoverMultiplier = 0.5;
        public const double WreckRecycleReward = 150.0;
        /// <summary>Harvester recycle reach.</summary>
        public const double WreckRecycleReach = 5.0;
        /// <summary>Seconds the harvester operates on a wreck.</summary>
        public const double HarvesterRecycleSeconds = 3.0;
        /// <summary>Salvage reward as a fraction of the unit cost.</summary>
        public const double SalvageCostFraction = 0.25;
        public const double SalvageMinCredits = 100.0;
        public const double SalvageMaxCredits = 600.0;
        /// <summary>Additional salvage multiplier for scavenging.</summary>
        public const double ScavengerSalvageMultiplier = 4.0/3.0;
        /// <summary>Wreck reach in cells.</summary>
        public const int WreckReachCells = 1;
        /// <summary>Seconds a reclaim takes.</summary>
        public const double ReclaimSeconds = 5.0;
        /// <summary>Reclaim cost as a fraction of the unit cost.</summary>
        public const double ReclaimCostFraction = 0.25;
        /// <summary>Fraction of max HP restored by a completed reclaim.</summary>
        public const double ReclaimHpFraction = 0.25;
        /// <summary>Floor of the reclaim arm cost.</summary>
        public const double ReclaimMinArmCredits = 100.0;
        /// <summary>Reclaim ability id.</summary>
        public const string ReclaimAbility = "Reclaim";
        /// <summary>MCV deploy ability id.</summary>
        public const string McvDeployAbility = "DeployMcv";
        /// <summary>Side at or above which a building counts as large.</summary>
        public const double LargeStructureSide = 16.0;
        /// <summary>Enterable slots per building, by footprint class.</summary>
        public const int SmallSlots = 4;
        public const int LargeSlots = 6;
        /// <summary>Base HP per footprint class: small 600, large 900.</summary>
        public const double SmallStructureHp = 600.0;
        public const double LargeStructureHp = 900.0;
        /// <summary>Displayed-HP floor of a ruin.</summary>
        public const double RuinDisplayFraction = 0.35;
        /// <summary>Occupant damage and range multipliers.</summary>
        public const double OccupantDamageMultiplier = 0.25;
        public const double OccupantRangeMultiplier = 1.2;
        /// <summary>Health fraction at which occupants exit.</summary>
        public const double ExitHealthFraction = 0.25;
        /// <summary>Enterable reach padding added to footprint radius for Enter.</summary>
        public const double EnterReachPadding = 14.0;
        /// <summary>Minimum effective splash radius for occupant ground fire.</summary>
        public const double MinStructureSplash = 2.0;
        /// <summary>Cap on pending structure-hit events.</summary>
        public const int MaxPendingStructureHits = 256;
        /// <summary>Flamethrower weapon id.</summary>
        public const string FlameWeapon = "Flame";

        public static bool CanReverse(UnitDefinition def)
        {
            // Only ground vehicles of category Vehicle can reverse; a null definition or a missing
            // IsAir with an air category still follows the same rule.
            return def != null && def.Category == UnitCategory.Vehicle &&
                   !(def.IsAir ?? false);
        }

        public static bool IsTacticalAbility(string ability)
        {
            return ability == ReclaimAbility || ability == McvDeployAbility;
        }

        public static double SalvageReward(UnitDefinition def)
        {
            // A missing or non-finite cost counts as 0, which the clamp then raises to the
            // minimum.
            double cost = def != null && CoreLimits.Finite(def.Cost) ? (double)def.Cost : 0f;
            // 25 percent of the cost, rounded and held between 100 and 600. Example: cost 1000
            // gives 250; cost 3000 gives 600; cost 200 gives 100.
            return Math.Max(SalvageMinCredits, Math.Min(SalvageMaxCredits, Math.Round(cost * (double)SalvageCostFraction)));
        }

        public static double ReclaimCost(UnitDefinition def)
        {
            if (def == null || !CoreLimits.Finite(def.Cost)) return 0;
            // Banker rounding (round-half-even).
            return Math.Round(def.Cost * (double)ReclaimCostFraction);
        }

        public static bool IsReclaimable(string definitionId)
        {
            // The comparison is exact and case-sensitive, so any other id, null included, counts
            // as reclaimable.
            return definitionId != "MCV" && definitionId != "Decoy";
        }

        public static bool IsCoverWeapon(string weapon)
        {
            return weapon == "Bullets" || weapon == "Sniper";
        }

        public static bool LeavesWreck(UnitDefinition def)
        {
            return def != null && def.Category == UnitCategory.Vehicle && !(def.IsAir ?? false);
        }

        private static readonly HashSet<LandmarkRole> GarrisonRoles = new HashSet<LandmarkRole>
        {
            LandmarkRole.CivilianBuilding, LandmarkRole.MilitaryBuilding, LandmarkRole.Bunker,
            LandmarkRole.Tower, LandmarkRole.ControlTower, LandmarkRole.Hangar, LandmarkRole.RuinedHangar
        };
        /// <summary>
        /// Matching is ordinal, so ids are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> Occupants = new HashSet<string>(StringComparer.Ordinal)
        {
            "Minigunner", "RocketSoldier", "Sniper",
            "Grenadier", "Flamethrower"
        };

        /// <summary>Landmark roles that can be garrisoned.</summary>
        public static bool IsGarrisonRole(LandmarkRole role) { return GarrisonRoles.Contains(role); }
        /// <summary>The infantry roster accepted for garrison occupancy.</summary>
        public static bool CanGarrison(string definitionId) { return definitionId != null && Occupants.Contains(definitionId); }
        /// <summary>Weapons that damage a garrisoned building.</summary>
        public static bool IsStructureDamageWeapon(string weapon)
        {
            return weapon == "Grenade" || weapon == "Cannon" || weapon == "Rockets"
                || weapon == "Bomb";
        }
        /// <summary>
        /// The larger side decides the class. Example: 16 by 8 counts as large with 6 slots; 15.9
        /// by 15.9 counts as small with 4.
        /// </summary>
        public static int SlotsFor(double sizeX, double sizeZ) { return Math.Max(sizeX, sizeZ) >= LargeStructureSide ? LargeSlots : SmallSlots; }
        /// <summary>
        /// Same threshold as SlotsFor: a 20 by 10 building gets 900 HP, a 10 by 10 one gets 600.
        /// </summary>
        public static double HpFor(double sizeX, double sizeZ) { return Math.Max(sizeX, sizeZ) >= LargeStructureSide ? LargeStructureHp : SmallStructureHp; }
    }
}
