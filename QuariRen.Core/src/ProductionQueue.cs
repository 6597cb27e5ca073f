/*
 * Holds read-only snapshots of a building's production queue and its items, plus the options that
 * shape production in a match. ProductionRulesOptions checks its inputs at construction. Its
 * instant-build and tech-unlock privileges apply to every owner unless a sandbox owner is named,
 * in which case only that owner gets them. FromMode builds the options for a match kind from
 * ModeDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core;

public sealed class ProductionItemSnapshot
{
    public string UnitType { get; }
    public double TimeRemaining { get; }
    public double TotalTime { get; }
    public double ProgressFraction { get; }
    public bool BlockedByCapacity { get; }

    public ProductionItemSnapshot(string unitType, double timeRemaining, double totalTime, double progressFraction, bool blockedByCapacity)
    {
        UnitType = unitType;
        TimeRemaining = timeRemaining;
        TotalTime = totalTime;
        ProgressFraction = progressFraction;
        BlockedByCapacity = blockedByCapacity;
    }
}

public sealed class ProductionQueueSnapshot
{
    public EntityKey BuildingKey { get; }
    public ReadOnlyCollection<ProductionItemSnapshot> Items { get; }
    public WorldPosition? RallyPoint { get; }
    public MatchStamp Stamp { get; }

    public ProductionQueueSnapshot(EntityKey buildingKey, IList<ProductionItemSnapshot> items, WorldPosition? rallyPoint, MatchStamp stamp)
    {
        BuildingKey = buildingKey;
        // The items are copied into a new list, so later changes to the caller's list do not show
        // in the snapshot; a null list gives an empty collection.
        Items = new ReadOnlyCollection<ProductionItemSnapshot>(new List<ProductionItemSnapshot>(items ?? Array.Empty<ProductionItemSnapshot>()));
        RallyPoint = rallyPoint;
        Stamp = stamp;
    }
}

public sealed class ProductionRulesOptions
{
    public double ProductionSpeedMultiplier { get; }
    public bool InstantBuild { get; }
    public bool UnlockAllTech { get; }
    public int? UnitLimit { get; }
    public bool IsSandbox { get; }
    public string AiDifficulty { get; }
    /// <summary>Sandbox privileges are explicit and owner-scoped.</summary>
    public long? SandboxOwner { get; }

    public static ProductionRulesOptions Default { get; } = new(1.0, false, false, null, false, "normal", null);

    public ProductionRulesOptions(double productionSpeedMultiplier = 1.0, bool instantBuild = false, bool unlockAllTech = false, int? unitLimit = null, bool isSandbox = false, string aiDifficulty = "normal", long? sandboxOwner = null)
    {
        // Owner 0 is refused, which leaves null as the only way to mean no sandbox owner.
        if (sandboxOwner is 0) throw new ArgumentOutOfRangeException(nameof(sandboxOwner), "Sandbox owner must be a roster owner.");
        // The multiplier must lie in (0, 1000]; a Blitz ProductionSpeed outside that range makes
        // FromMode throw here.
        if (!CoreLimits.Finite(productionSpeedMultiplier) || productionSpeedMultiplier <= 0
            || productionSpeedMultiplier > 1000.0)
            throw new ArgumentOutOfRangeException(nameof(productionSpeedMultiplier),
                "Production speed multiplier must be finite, positive, and bounded.");
        // Null means no unit limit; a set limit must lie within 1 to 16384.
        if (unitLimit is { } maxUnits && (maxUnits < 1 || maxUnits > 16384))
            throw new ArgumentOutOfRangeException(nameof(unitLimit),
                $"Unit limit must be between 1 and {16384}.");
        ProductionSpeedMultiplier = productionSpeedMultiplier;
        InstantBuild = instantBuild;
        UnlockAllTech = unlockAllTech;
        UnitLimit = unitLimit;
        IsSandbox = isSandbox;
        AiDifficulty = aiDifficulty ?? "normal";
        SandboxOwner = sandboxOwner;
    }

    /// <summary>
    /// Example: with InstantBuild on and SandboxOwner 3, owner 3 builds instantly and owner 4 does
    /// not; with no sandbox owner, every owner does.
    /// </summary>
    public bool IsInstantFor(long owner)
        => InstantBuild && (SandboxOwner is null || SandboxOwner == owner);

    public bool HasTechUnlockFor(long owner)
        => UnlockAllTech && (SandboxOwner is null || SandboxOwner == owner);

    public static ProductionRulesOptions FromMode(MatchKind kind, string aiDifficulty = "normal", long? sandboxOwner = null) => kind switch
    {
        MatchKind.Sandbox => new ProductionRulesOptions(1.0, ModeDefinitions.Sandbox.Options.Instant, ModeDefinitions.Sandbox.Options.UnlockTech, ModeDefinitions.Sandbox.UnitLimit, true, aiDifficulty, sandboxOwner ?? throw new ArgumentException("Sandbox privileges require the explicit sandbox owner.", nameof(sandboxOwner))),
        MatchKind.Blitz => new ProductionRulesOptions(ModeDefinitions.Blitz.ProductionSpeed, false, false, null, false, aiDifficulty),
        _ => new ProductionRulesOptions(1.0, false, false, null, false, aiDifficulty)
    };
}
