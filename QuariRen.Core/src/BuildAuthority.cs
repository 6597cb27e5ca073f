/*
 * Holds per-match construction settings and two immutable read shapes for buildings.
 * BuildingRulesOptions validates its settings on construction. FromMode maps a match kind to those
 * settings, and the sandbox privileges apply either to every owner or to one chosen owner.
 * BuildingSnapshot and BuildingCompletionRecord copy the values they are given, and the record
 * compares by value.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Optional construction policy for a match.
    /// </summary>
    public sealed class BuildingRulesOptions
    {
        /// <summary>
        /// Upper bound accepted for an explicit BuildingLimit.
        /// </summary>
        private const int MaxBuildingLimit = 16384;

        public double ConstructionSpeedMultiplier { get; }
        public bool InstantBuild { get; }
        public bool UnlockAllTech { get; }
        /// <summary>
        /// Normal speed, no sandbox privileges and no building limit. FromMode hands out this
        /// shared instance for ordinary match kinds.
        /// </summary>
        public static BuildingRulesOptions Default { get; } =
            new BuildingRulesOptions(1d, false, false, null, null);
        public int? BuildingLimit { get; }
        public long? SandboxOwner { get; }

        public BuildingRulesOptions(
            double constructionSpeedMultiplier = 1,
            bool instantBuild = false,
            bool unlockAllTech = false,
            int? buildingLimit = null,
            long? sandboxOwner = null)
        {
            // The multiplier must be finite and between 0 and 1000 inclusive, so 0 is accepted.
            if (!CoreLimits.Finite(constructionSpeedMultiplier)
                || constructionSpeedMultiplier < 0 || constructionSpeedMultiplier > 1000)
                throw new ArgumentOutOfRangeException(nameof(constructionSpeedMultiplier),
                    "Construction speed multiplier must be finite, non-negative, and bounded.");
            // A null limit means unlimited; an explicit limit must be between 1 and
            // MaxBuildingLimit.
            if (buildingLimit.HasValue && (buildingLimit.Value <= 0
                || buildingLimit.Value > MaxBuildingLimit))
                throw new ArgumentOutOfRangeException(nameof(buildingLimit),
                    $"Building limit must be between 1 and {MaxBuildingLimit}.");
            // Owner 0 is rejected as a sandbox owner, while null means the privileges are not
            // restricted to one owner.
            if (sandboxOwner.HasValue && sandboxOwner.Value == 0)
                throw new ArgumentOutOfRangeException(nameof(sandboxOwner),
                    "Sandbox owner must be a roster owner.");
            ConstructionSpeedMultiplier = constructionSpeedMultiplier;
            InstantBuild = instantBuild;
            UnlockAllTech = unlockAllTech;
            BuildingLimit = buildingLimit;
            SandboxOwner = sandboxOwner;
        }

        /// <summary>
        /// With no SandboxOwner, instant build applies to every owner. With SandboxOwner 7, owner 7
        /// gets it and owner 3 does not.
        /// </summary>
        public bool IsInstantFor(long owner)
            => InstantBuild && (!SandboxOwner.HasValue || SandboxOwner.Value == owner);
        public bool HasTechUnlockFor(long owner)
            => UnlockAllTech && (!SandboxOwner.HasValue || SandboxOwner.Value == owner);

        /// <summary>Map the host-selected mode definition to core building policy.</summary>
        public static BuildingRulesOptions FromMode(MatchKind kind, long? sandboxOwner = null)
        {
            // Sandbox must name its owner, so its instant-build and tech-unlock flags from
            // ModeDefinitions only ever apply to that one player.
            if (kind == MatchKind.Sandbox)
            {
                if (!sandboxOwner.HasValue)
                    throw new ArgumentException("Sandbox privileges require the explicit sandbox owner.",
                        nameof(sandboxOwner));
                return new BuildingRulesOptions(
                    1,
                    ModeDefinitions.Sandbox.Options.Instant,
                    ModeDefinitions.Sandbox.Options.UnlockTech,
                    ModeDefinitions.Sandbox.BuildingLimit,
                    sandboxOwner);
            }
            if (kind == MatchKind.Blitz)
                return new BuildingRulesOptions(ModeDefinitions.Blitz.ConstructionSpeed);
            return Default;
        }
    }

    /// <summary>Immutable building read shape.</summary>
    public sealed class BuildingSnapshot
    {
        public EntityKey Key { get; }
        public string DefinitionId { get; }
        public long Owner { get; }
        public int Team { get; }
        public int GridX { get; }
        public int GridZ { get; }
        public int FootprintX { get; }
        public int FootprintZ { get; }
        public bool IsBuilt { get; }
        public double BuildProgress { get; }
        public MatchStamp Stamp { get; }

        /// <summary>
        /// Values are stored as passed, without validation.
        /// </summary>
        public BuildingSnapshot(
            EntityKey key,
            string definitionId,
            long owner,
            int team,
            int gridX,
            int gridZ,
            int footprintX,
            int footprintZ,
            bool isBuilt,
            double buildProgress,
            MatchStamp stamp)
        {
            Key = key;
            DefinitionId = definitionId;
            Owner = owner;
            Team = team;
            GridX = gridX;
            GridZ = gridZ;
            FootprintX = footprintX;
            FootprintZ = footprintZ;
            IsBuilt = isBuilt;
            BuildProgress = buildProgress;
            Stamp = stamp;
        }
    }

    public readonly struct BuildingCompletionRecord : IEquatable<BuildingCompletionRecord>
    {
        public EntityKey Key { get; }
        public string DefinitionId { get; }
        public long Owner { get; }
        public int Team { get; }
        public MatchStamp Stamp { get; }

        public BuildingCompletionRecord(EntityKey key, string definitionId, long owner, int team, MatchStamp stamp)
        {
            Key = key;
            DefinitionId = definitionId;
            Owner = owner;
            Team = team;
            Stamp = stamp;
        }

        /// <summary>
        /// DefinitionId is compared ordinally, and two null ids are treated as equal.
        /// </summary>
        public bool Equals(BuildingCompletionRecord other)
            => Key.Equals(other.Key) && string.Equals(DefinitionId, other.DefinitionId, StringComparison.Ordinal)
                && Owner == other.Owner && Team == other.Team && Stamp.Equals(other.Stamp);
        public override bool Equals(object obj) => obj is BuildingCompletionRecord other && Equals(other);
        public override int GetHashCode()
        {
            // Combines the field hashes with XOR, and a null DefinitionId contributes 0, matching
            // the null handling in Equals.
            unchecked { return Key.GetHashCode() ^ (DefinitionId?.GetHashCode() ?? 0) ^ Owner.GetHashCode()
                ^ Team.GetHashCode() ^ Stamp.GetHashCode(); }
        }
    }
}
