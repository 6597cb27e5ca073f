/*
 * Provides geometry helpers for possession collisions and tracks which owner possesses which unit.
 * PossessionCollisionConfig turns a unit footprint into a clamped radius and a building's grid
 * placement into a slightly shrunk world rectangle, and it tests a disc against such a rectangle.
 * PossessionRules keeps two dictionaries as mirror images, owner to unit and unit to owner, plus
 * each owner's last exit time. Beginning, ending and destruction update these together, and the
 * exit time gates re-entry.
 */
using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class PossessionCollisionConfig
{
    public const double BuildingBodyFraction = 0.9;
    public const double SampleSpacing = 0.75;
    public const double MinUnitRadius = 0.5;
    public const double MaxUnitRadius = 4.0;

    public static double UnitRadius(UnitDefinition? def)
    {
        // Half the footprint, or 1.0 when the definition is null or CoreLimits.Finite rejects the
        // footprint, then clamped: footprint 10 gives 4 and footprint 0.4 gives 0.5.
        var fp = def is not null && CoreLimits.Finite(def.Footprint) ? def.Footprint * 0.5 : 1.0;
        return Math.Max(MinUnitRadius, Math.Min(MaxUnitRadius, fp));
    }

    public static void BuildingRect(int gridX, int gridZ, int footprintX, int footprintZ,
        double gridSize, out double minX, out double maxX, out double minZ, out double maxZ)
    {
        // Example: gridX 2, footprintX 3 and gridSize 10 give centre 35 and half-width 13.5, so X
        // spans 21.5 to 48.5, which is 90% of the 30-unit cell span.
        var centerX = (gridX + footprintX * 0.5) * gridSize;
        var centerZ = (gridZ + footprintZ * 0.5) * gridSize;
        var halfX = footprintX * gridSize * 0.5 * BuildingBodyFraction;
        var halfZ = footprintZ * gridSize * 0.5 * BuildingBodyFraction;
        minX = centerX - halfX; maxX = centerX + halfX;
        minZ = centerZ - halfZ; maxZ = centerZ + halfZ;
    }

    public static bool DiscOverlapsRect(double x, double z, double r, double minX, double maxX, double minZ, double maxZ)
    {
        // Clamping the centre into the rectangle finds its closest point, and a centre inside the
        // rectangle gives distance 0. Because the comparison is strict, a disc that only touches
        // an edge does not overlap.
        var cx = x < minX ? minX : x > maxX ? maxX : x;
        var cz = z < minZ ? minZ : z > maxZ ? maxZ : z;
        var dx = x - cx; var dz = z - cz;
        return dx * dx + dz * dz < r * r;
    }
}

public readonly struct PossessionSnapshot
{
    public bool IsActive { get; }
    public long Owner { get; }
    public EntityKey UnitKey { get; }
    public double PossessedAt { get; }

    public PossessionSnapshot(bool isActive, long owner, EntityKey unitKey, double possessedAt)
    {
        IsActive = isActive;
        Owner = owner;
        UnitKey = unitKey;
        PossessedAt = possessedAt;
    }

    public static PossessionSnapshot Inactive => new(false, 0, default, 0);
}

public sealed class PossessionRules
{
    public const double MinReentryInterval = 0.5;

    /// <summary>
    /// possessedByOwner and ownerByPossessedUnit hold the same pairs in opposite directions; every
    /// method here adds to or removes from both together.
    /// </summary>
    private readonly Dictionary<long, EntityKey> possessedByOwner = new();
    private readonly Dictionary<EntityKey, long> ownerByPossessedUnit = new();
    /// <summary>
    /// Kept after a possession ends so the re-entry cooldown can be checked; only Invalidate clears
    /// it.
    /// </summary>
    private readonly Dictionary<long, double> lastExitByOwner = new();

    public int ActivePossessionsCount => possessedByOwner.Count;

    public bool IsPossessed(EntityKey unitKey) => ownerByPossessedUnit.ContainsKey(unitKey);
    public bool TryGetPossessed(long owner, out EntityKey unitKey) => possessedByOwner.TryGetValue(owner, out unitKey);

    public PossessionSnapshot CreateSnapshot(long owner, double now)
    {
        if (possessedByOwner.TryGetValue(owner, out var unit))
            return new PossessionSnapshot(true, owner, unit, now);
        return PossessionSnapshot.Inactive;
    }

    public bool TryBeginPossession(long actorOwner, EntityKey targetKey, EntityState? targetState, double now, out PossessionRefusal refusal, bool isGarrisoned = false)
    {
        // The checks run in this order, and the first one that fails decides the refusal.
        if (targetState is null)
        {
            refusal = PossessionRefusal.InvalidEntity;
            return false;
        }
        if (targetState.Owner != actorOwner)
        {
            refusal = PossessionRefusal.NotOwned;
            return false;
        }
        if (targetState.Key.Kind != EntityKind.Unit)
        {
            refusal = PossessionRefusal.NotAUnit;
            return false;
        }
        if (targetState.HitPoints <= 0)
        {
            refusal = PossessionRefusal.Dead;
            return false;
        }
        if (isGarrisoned)
        {
            refusal = PossessionRefusal.Garrisoned;
            return false;
        }
        if (possessedByOwner.ContainsKey(actorOwner))
        {
            refusal = PossessionRefusal.AlreadyPossessing;
            return false;
        }
        // Uses the same refusal code as above, but here the unit is already held by another owner.
        if (ownerByPossessedUnit.ContainsKey(targetKey))
        {
            refusal = PossessionRefusal.AlreadyPossessing;
            return false;
        }
        // Example: after an exit at 10.0, an attempt at 10.4 is refused and one at 10.5 succeeds.
        // Owners who never exited have no entry and skip this check.
        if (lastExitByOwner.TryGetValue(actorOwner, out var lastExit) && now < lastExit + MinReentryInterval)
        {
            refusal = PossessionRefusal.Cooldown;
            return false;
        }

        possessedByOwner[actorOwner] = targetKey;
        ownerByPossessedUnit[targetKey] = actorOwner;
        refusal = PossessionRefusal.None;
        return true;
    }

    public bool TryEndPossession(long actorOwner, double now, out EntityKey releasedUnit)
    {
        if (possessedByOwner.TryGetValue(actorOwner, out var unit))
        {
            possessedByOwner.Remove(actorOwner);
            ownerByPossessedUnit.Remove(unit);
            // Recording the exit starts the re-entry cooldown for this owner.
            lastExitByOwner[actorOwner] = now;
            releasedUnit = unit;
            return true;
        }
        releasedUnit = default;
        return false;
    }

    public bool OnEntityDestroyed(EntityKey destroyedKey, double now, out long affectedOwner)
    {
        if (ownerByPossessedUnit.TryGetValue(destroyedKey, out var owner))
        {
            ownerByPossessedUnit.Remove(destroyedKey);
            possessedByOwner.Remove(owner);
            // Losing the unit to destruction also starts the owner's cooldown.
            lastExitByOwner[owner] = now;
            affectedOwner = owner;
            return true;
        }
        affectedOwner = 0;
        return false;
    }

    public void Invalidate()
    {
        possessedByOwner.Clear();
        ownerByPossessedUnit.Clear();
        // This also clears cooldowns, so any owner may possess again at once.
        lastExitByOwner.Clear();
    }
}
