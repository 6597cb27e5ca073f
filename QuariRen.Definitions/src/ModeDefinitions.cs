/*
 * Defines validated, immutable settings rows for the Sandbox and Blitz game modes and publishes
 * one fixed instance of each. Each row constructor checks its arguments in parameter order and
 * throws on the first one that breaks its rule. A bad literal in ModeDefinitions therefore fails
 * inside the static type initializer and surfaces as a TypeInitializationException on first access
 * to the class. ModeDefinitions also exposes version constants and a read-only map from source
 * paths to fixed strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    // Immutable value object for the shared Sandbox option flags.
    public sealed class SandboxOptionsDefinition
    {
        public bool FreeCredits { get; }
        public bool UnlockTech { get; }
        public bool RevealFog { get; }
        public bool Instant { get; }

        /// <summary>
        /// No checks are made, so every combination of the four flags is accepted.
        /// </summary>
        public SandboxOptionsDefinition(bool freeCredits, bool unlockTech, bool revealFog, bool instant)
        {
            FreeCredits = freeCredits;
            UnlockTech = unlockTech;
            RevealFog = revealFog;
            Instant = instant;
        }
    }

    // Sandbox mode immutable row. Limits must be at least 1 and the reset
    // cooldown is a finite number in [0, 1e9].
    public sealed class SandboxDefinition
    {
        /// <summary>
        /// Inclusive upper bound for the range check; 1e9 itself is still allowed.
        /// </summary>
        private const double MaxValue = 1e9;

        public int UnitLimit { get; }
        public int BuildingLimit { get; }
        public double ResetCooldown { get; }
        public SandboxOptionsDefinition Options { get; }

        public SandboxDefinition(
            int unitLimit,
            int buildingLimit,
            double resetCooldown,
            SandboxOptionsDefinition options)
        {
            // Only a lower bound applies to the limits: any int from 1 up to int.MaxValue is
            // accepted, while 0 or a negative value throws.
            if (unitLimit < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(unitLimit));
            }
            if (buildingLimit < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(buildingLimit));
            }
            if (!IsUnitRange(resetCooldown))
            {
                throw new ArgumentOutOfRangeException(nameof(resetCooldown));
            }
            // Options is checked last, so a call with both a bad limit and null options reports
            // the limit.
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            UnitLimit = unitLimit;
            BuildingLimit = buildingLimit;
            ResetCooldown = resetCooldown;
            Options = options;
        }

        /// <summary>
        /// Example: resetCooldown 3.0 passes, while -0.5, 1e10, NaN and positive infinity all make
        /// the constructor throw.
        /// </summary>
        private static bool IsUnitRange(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0 && value <= MaxValue;
        }
    }

    // Blitz mode immutable row. Counterpart to SandboxDefinition; duration,
    // income multiplier and speeds must be strictly positive.
    public sealed class BlitzDefinition
    {
        private const double MaxValue = 1e9;

        public double Duration { get; }
        public double StartingCredits { get; }
        public double StartingMaxStorage { get; }
        public double IncomeMultiplier { get; }
        public double ProductionSpeed { get; }
        public double ConstructionSpeed { get; }

        public BlitzDefinition(
            double duration,
            double startingCredits,
            double startingMaxStorage,
            double incomeMultiplier,
            double productionSpeed,
            double constructionSpeed)
        {
            // Per-field range checks come first. A duration of 0.0 is rejected by
            // IsPositiveFinite, whereas startingCredits of 0.0 is accepted by IsUnitRange.
            if (!IsPositiveFinite(duration))
            {
                throw new ArgumentOutOfRangeException(nameof(duration));
            }
            if (!IsUnitRange(startingCredits))
            {
                throw new ArgumentOutOfRangeException(nameof(startingCredits));
            }
            if (!IsUnitRange(startingMaxStorage))
            {
                throw new ArgumentOutOfRangeException(nameof(startingMaxStorage));
            }
            if (!IsPositiveFinite(incomeMultiplier))
            {
                throw new ArgumentOutOfRangeException(nameof(incomeMultiplier));
            }
            if (!IsPositiveFinite(productionSpeed))
            {
                throw new ArgumentOutOfRangeException(nameof(productionSpeed));
            }
            if (!IsPositiveFinite(constructionSpeed))
            {
                throw new ArgumentOutOfRangeException(nameof(constructionSpeed));
            }
            // This cross-field rule runs only after both values have passed their range checks, so
            // neither can be NaN here. With NaN, the comparison would be false and let the pair
            // through. Example: Blitz uses 15000 credits against 60000 storage, which passes;
            // 70000 against 60000 would throw ArgumentException.
            if (startingCredits > startingMaxStorage)
            {
                throw new ArgumentException("StartingCredits must not exceed StartingMaxStorage.", nameof(startingCredits));
            }

            Duration = duration;
            StartingCredits = startingCredits;
            StartingMaxStorage = startingMaxStorage;
            IncomeMultiplier = incomeMultiplier;
            ProductionSpeed = productionSpeed;
            ConstructionSpeed = constructionSpeed;
        }

        private static bool IsUnitRange(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0 && value <= MaxValue;
        }

        /// <summary>
        /// Same as IsUnitRange except that zero is excluded: 2.0 passes, 0.0 and negatives fail,
        /// and 1e9 is still the inclusive cap.
        /// </summary>
        private static bool IsPositiveFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0 && value <= MaxValue;
        }
    }

    public static class ModeDefinitions
    {
        public const string SchemaFamily     = "quariren.gameplay-data";
        public const int    SchemaVersion    = 1;
        public const int    ProtocolVersion  = 1;
        public const string RulesVersion     = "1.1.0";
        public const string Kind             = "modes";
        public const long   ContentRevision  = 3L;
        /// <summary>
        /// This is a property rather than a const because C# constants cannot be of a nullable
        /// type.
        /// </summary>
        public static long? PreviousContentRevision { get; } = 2L;

        /// <summary>
        /// The mutable storage stays private and only the read-only wrapper below is exposed, so
        /// callers cannot add or change entries.
        /// </summary>
        private static readonly Dictionary<string, string> SourceHashStorage = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["src/shared/config/ModeConfig.luau"] = "fac1b944ec8b0cada9f33ac0bb6dea5aebfbb9f0efef71bdf2a1e14d62e4954e",
            ["src/shared/config/GameConfig.luau"] = "2c17afe04bf2e4ab16eb5a7a786b46ac30fbb5cc04c36134cd88775ab067fda2",
            ["src/server/core/MatchRulesService.luau"] = "6780ba1fd856ac2302848b958e38c45a1633e65da5281ea0e32d603d7546660c"
        };
        public static IReadOnlyDictionary<string, string> SourceHashes { get; } = new ReadOnlyDictionary<string, string>(SourceHashStorage);

        /// <summary>
        /// Created once with the class, which is when the constructor checks run. Here 200 units
        /// and 100 buildings both satisfy the "at least 1" rule, and 3.0 lies in [0, 1e9].
        /// </summary>
        public static SandboxDefinition Sandbox { get; } = new SandboxDefinition(
            unitLimit: 200,
            buildingLimit: 100,
            resetCooldown: 3.0,
            options: new SandboxOptionsDefinition(
                freeCredits: true,
                unlockTech: true,
                revealFog: true,
                instant: false));

        /// <summary>
        /// Values traced through the checks: the 420 duration, the 3.0 income multiplier and both
        /// 2.0 speeds are above zero. The 15000 credits and 60000 storage are within [0, 1e9], and
        /// 15000 does not exceed 60000.
        /// </summary>
        public static BlitzDefinition Blitz { get; } = new BlitzDefinition(
            duration: 420.0,
            startingCredits: 15000.0,
            startingMaxStorage: 60000.0,
            incomeMultiplier: 3.0,
            productionSpeed: 2.0,
            constructionSpeed: 2.0);
    }
}
