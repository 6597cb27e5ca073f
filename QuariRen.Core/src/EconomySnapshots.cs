/*
 * Holds immutable economy observations and the validated economy settings a match starts with.
 * PlayerEconomySnapshot records one player's credits, storage cap and energy figures under a match
 * stamp. ResourceCellSnapshot describes one resource cell and treats two snapshots as equal when
 * they share coordinates and their amounts differ by less than 1e-6. EconomyRulesOptions checks
 * its inputs in the constructor and fills in defaults for null arguments. FromMode chooses the
 * credits, storage and income multiplier for each match kind and passes them to that constructor.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>Immutable player-economy observation.</summary>
    public sealed class PlayerEconomySnapshot
    {
        public long Owner { get; }
        public int Team { get; }
        public double Credits { get; }
        public double MaxStorage { get; }
        public double EnergyProduced { get; }
        public double EnergyConsumed { get; }
        public MatchStamp Stamp { get; }

        public PlayerEconomySnapshot(long owner, int team, double credits, double maxStorage,
            double energyProduced, double energyConsumed, MatchStamp stamp)
        {
            Owner = owner; Team = team; Credits = credits; MaxStorage = maxStorage;
            EnergyProduced = energyProduced; EnergyConsumed = energyConsumed; Stamp = stamp;
        }
    }

    /// <summary>Immutable map-resource cell snapshot.</summary>
    public readonly struct ResourceCellSnapshot : IEquatable<ResourceCellSnapshot>
    {
        public int CellX { get; }
        public int CellZ { get; }
        public double Amount { get; }
        public double MaxAmount { get; }

        public ResourceCellSnapshot(int cellX, int cellZ, double amount, double maxAmount)
        {
            CellX = cellX; CellZ = cellZ; Amount = amount; MaxAmount = maxAmount;
        }

        public bool Equals(ResourceCellSnapshot other)
        {
            // Amounts compare within 1e-6, so the hash uses only the cell coordinates.
            return CellX == other.CellX && CellZ == other.CellZ &&
                Math.Abs(Amount - other.Amount) < 1e-6 && Math.Abs(MaxAmount - other.MaxAmount) < 1e-6;
        }

        public override bool Equals(object obj) { return obj is ResourceCellSnapshot other && Equals(other); }

        public override int GetHashCode()
        {
            // Equal snapshots always share coordinates, so they always share a hash; for example
            // CellX 3 and CellZ 2 give 3 ^ 131072 = 131075.
            return CellX ^ (CellZ << 16);
        }
    }

    public sealed class EconomyRulesOptions
    {
        public double StartingCredits { get; }
        public double StartingMaxStorage { get; }
        public double IncomeMultiplier { get; }
        public bool FreeCredits { get; }
        public long? FreeCreditsOwner { get; }
        public string AiDifficulty { get; }
        public double DefaultAiBonusIncome { get; }
        public ResourceDefinition ResourceConfig { get; }
        public int? Seed { get; }

        /// <summary>
        /// Calling with no arguments gives 5000 credits, 20000 storage, a multiplier of 1, no free
        /// credits, "normal" difficulty and a bonus income of 120.
        /// </summary>
        public EconomyRulesOptions(double startingCredits = 5000D,
            double startingMaxStorage = 20000D,
            double incomeMultiplier = 1D, bool freeCredits = false,
            string aiDifficulty = "normal", double defaultAiBonusIncome = 120D,
            ResourceDefinition resourceConfig = null, int? seed = null, long? freeCreditsOwner = null)
        {
            // Free credits must name the player who receives them, so this combination fails
            // before any other check runs.
            if (freeCredits && freeCreditsOwner == null)
                throw new ArgumentException(
                    "Free credits require the explicit sandbox owner.", "freeCreditsOwner");
            // NaN and infinity are rejected, and zero is allowed for starting credits and storage.
            if (!CoreLimits.Finite(startingCredits) || startingCredits < 0D)
                throw new ArgumentOutOfRangeException("startingCredits");
            if (!CoreLimits.Finite(startingMaxStorage) || startingMaxStorage < 0D)
                throw new ArgumentOutOfRangeException("startingMaxStorage");
            // The multiplier must be strictly positive, so zero income cannot be configured here.
            if (!CoreLimits.Finite(incomeMultiplier) || incomeMultiplier <= 0D)
                throw new ArgumentOutOfRangeException("incomeMultiplier");
            if (!CoreLimits.Finite(defaultAiBonusIncome) || defaultAiBonusIncome < 0D)
                throw new ArgumentOutOfRangeException("defaultAiBonusIncome");
            StartingCredits = startingCredits; StartingMaxStorage = startingMaxStorage;
            IncomeMultiplier = incomeMultiplier; FreeCredits = freeCredits;
            // A null difficulty or resource config falls back to "normal" or
            // ResourceDefinitions.Default instead of being stored as null.
            AiDifficulty = aiDifficulty ?? "normal";
            DefaultAiBonusIncome = defaultAiBonusIncome;
            ResourceConfig = resourceConfig ?? ResourceDefinitions.Default;
            // An owner passed without free credits is discarded, so FreeCreditsOwner holds a value
            // only when FreeCredits is true.
            Seed = seed; FreeCreditsOwner = freeCredits ? freeCreditsOwner : null;
        }

        /// <summary>
        /// The economy setup of a match mode, taken from the mode definitions. Sandbox may
        /// grant free credits to its owner; Blitz uses its own starting credits, storage and
        /// income multiplier.
        /// </summary>
        public static EconomyRulesOptions FromMode(MatchKind kind, string aiDifficulty = "normal",
            int? seed = null, long? sandboxOwner = null)
        {
            // If the sandbox mode grants free credits and sandboxOwner is null, the constructor
            // throws.
            if (kind == MatchKind.Sandbox)
                return new EconomyRulesOptions(GameDefinition.Default.StartingCredits,
                    GameDefinition.Default.StartingMaxStorage, 1D,
                    ModeDefinitions.Sandbox.Options.FreeCredits, aiDifficulty, 120D, null, seed, sandboxOwner);
            // Blitz never grants free credits, so any sandboxOwner argument is ignored for it.
            if (kind == MatchKind.Blitz)
                return new EconomyRulesOptions(ModeDefinitions.Blitz.StartingCredits,
                    ModeDefinitions.Blitz.StartingMaxStorage, ModeDefinitions.Blitz.IncomeMultiplier,
                    false, aiDifficulty, 120D, null, seed);
            // Any other match kind takes the game's default credits and storage with a multiplier
            // of 1.
            return new EconomyRulesOptions(GameDefinition.Default.StartingCredits,
                GameDefinition.Default.StartingMaxStorage, 1D, false, aiDifficulty, 120D, null, seed);
        }

        public static EconomyRulesOptions Default { get; } = new EconomyRulesOptions();
    }
}
