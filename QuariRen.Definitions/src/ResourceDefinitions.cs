/*
 * Defines the validated, immutable row of resource tuning values and publishes a single Default
 * instance alongside version constants and a read-only path-to-string map. The constructor checks
 * every argument in parameter order before assigning any property. A rejected call therefore
 * produces no object, and the ArgumentOutOfRangeException names the first offending parameter. A
 * literal in Default that breaks a rule throws from the static initializer on first use of
 * ResourceDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    // Immutable typed row for the resource configuration. Numeric
    // invariants: amounts and rates in [0, 1e9]; SpreadChance in [0, 1];
    // CellCount is an integer in [1, 1e9].
    public sealed class ResourceDefinition
    {
        /// <summary>
        /// Integer counterpart of MaxValue; the int cell-count parameter is compared against it
        /// directly.
        /// </summary>
        private const int LimitCellCount = 1000000000;
        private const double MaxValue = 1e9;

        public int TiberiumFieldCellCount { get; }
        public double TiberiumPerCell { get; }
        public double TiberiumRegenRate { get; }
        public double TiberiumSpreadChance { get; }
        public double TiberiumSpreadMinAmount { get; }
        public double HarvestCapacity { get; }
        public double HarvestRate { get; }
        public double DepositRate { get; }
        public double RefineryStorage { get; }
        public double SiloStorage { get; }

        public ResourceDefinition(
            int tiberiumFieldCellCount,
            double tiberiumPerCell,
            double tiberiumRegenRate,
            double tiberiumSpreadChance,
            double tiberiumSpreadMinAmount,
            double harvestCapacity,
            double harvestRate,
            double depositRate,
            double refineryStorage,
            double siloStorage)
        {
            // Both bounds are inclusive, so 1 and 1000000000 pass. Zero, negatives and anything
            // above the cap, up to int.MaxValue, throw.
            if (tiberiumFieldCellCount < 1 || tiberiumFieldCellCount > LimitCellCount)
            {
                throw new ArgumentOutOfRangeException(nameof(tiberiumFieldCellCount));
            }
            if (!IsUnitRange(tiberiumPerCell))
            {
                throw new ArgumentOutOfRangeException(nameof(tiberiumPerCell));
            }
            if (!IsUnitRange(tiberiumRegenRate))
            {
                throw new ArgumentOutOfRangeException(nameof(tiberiumRegenRate));
            }
            // The spread chance is the only field held to [0, 1] rather than [0, 1e9]. Default's
            // 0.01 passes, while 1.5 would throw.
            if (!IsChance(tiberiumSpreadChance))
            {
                throw new ArgumentOutOfRangeException(nameof(tiberiumSpreadChance));
            }
            if (!IsUnitRange(tiberiumSpreadMinAmount))
            {
                throw new ArgumentOutOfRangeException(nameof(tiberiumSpreadMinAmount));
            }
            if (!IsUnitRange(harvestCapacity))
            {
                throw new ArgumentOutOfRangeException(nameof(harvestCapacity));
            }
            if (!IsUnitRange(harvestRate))
            {
                throw new ArgumentOutOfRangeException(nameof(harvestRate));
            }
            if (!IsUnitRange(depositRate))
            {
                throw new ArgumentOutOfRangeException(nameof(depositRate));
            }
            if (!IsUnitRange(refineryStorage))
            {
                throw new ArgumentOutOfRangeException(nameof(refineryStorage));
            }
            if (!IsUnitRange(siloStorage))
            {
                throw new ArgumentOutOfRangeException(nameof(siloStorage));
            }

            TiberiumFieldCellCount = tiberiumFieldCellCount;
            TiberiumPerCell = tiberiumPerCell;
            TiberiumRegenRate = tiberiumRegenRate;
            TiberiumSpreadChance = tiberiumSpreadChance;
            TiberiumSpreadMinAmount = tiberiumSpreadMinAmount;
            HarvestCapacity = harvestCapacity;
            HarvestRate = harvestRate;
            DepositRate = depositRate;
            RefineryStorage = refineryStorage;
            SiloStorage = siloStorage;
        }

        /// <summary>
        /// Shared by every amount and rate: the value must be finite, non-negative and at most 1e9,
        /// with both ends inclusive. Example: 700.0 passes, while -1.0 and 2e9 fail.
        /// </summary>
        private static bool IsUnitRange(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0 && value <= MaxValue;
        }

        /// <summary>
        /// Like IsUnitRange but capped at 1.0, so 0.0 and 1.0 are both valid and NaN or infinity is
        /// rejected.
        /// </summary>
        private static bool IsChance(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0 && value <= 1.0;
        }
    }

    public static class ResourceDefinitions
    {
        public const string SchemaFamily     = "quariren.gameplay-data";
        public const int    SchemaVersion    = 1;
        public const int    ProtocolVersion  = 1;
        public const string RulesVersion     = "1.1.0";
        public const string Kind             = "resources";
        public const long   ContentRevision  = 3L;
        /// <summary>
        /// The type is nullable, so a property stands in for a const, which cannot be nullable.
        /// </summary>
        public static long? PreviousContentRevision { get; } = 2L;

        /// <summary>
        /// Private mutable map, wrapped read-only below; the ordinal comparer makes path lookups
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> SourceHashStorage = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["src/shared/config/ResourceConfig.luau"] = "6b1a086eb1cda3321419f28da334cb48ce7bb8f381c7746e034517c12d534d29"
        };
        public static IReadOnlyDictionary<string, string> SourceHashes { get; } = new ReadOnlyDictionary<string, string>(SourceHashStorage);
        /// <summary>
        /// Validated once when the class initializes. Every amount here, from 2.0 to 1500.0, sits
        /// within [0, 1e9], the cell count 12 is within [1, 1000000000], and 0.01 is a valid
        /// chance.
        /// </summary>
        public static ResourceDefinition Default { get; } = new ResourceDefinition(
            tiberiumFieldCellCount: 12,
            tiberiumPerCell: 300.0,
            tiberiumRegenRate: 2.0,
            tiberiumSpreadChance: 0.01,
            tiberiumSpreadMinAmount: 100.0,
            harvestCapacity: 700.0,
            harvestRate: 50.0,
            depositRate: 100.0,
            refineryStorage: 1000.0,
            siloStorage: 1500.0);
    }
}
