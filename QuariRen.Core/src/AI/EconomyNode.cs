/*
 * Builds the economy in a fixed priority: power plant, refinery, harvesters, extra power when
 * energy is short, then a second refinery when credits exceed 2500. Each tick makes at most one
 * attempt and reports Failure while the base is under attack, when an attempt fails or when
 * nothing is needed.
 */
using System;

namespace QuariRen.Core.AI;

public static class EconomyNode
{
    public static BTStatus Tick(AiBlackboard bb)
    {
        if (bb.IsUnderAttack) return BTStatus.Failure;

        if (!bb.HasBuildingType("PowerPlant"))
        {
            if (!bb.TryBuild("PowerPlant")) return BTStatus.Failure;
            return BTStatus.Success;
        }

        if (!bb.HasBuildingType("Refinery"))
        {
            if (!bb.TryBuild("Refinery")) return BTStatus.Failure;
            return BTStatus.Success;
        }

        // Example: the Economy personality with one refinery wants max(3, 2) = 3 harvesters; any
        // personality with three refineries wants 6.
        int desiredHarvesters = Math.Max(bb.Personality == AiPersonality.Economy ? 3 : 2, bb.RefineryCount * 2);
        if (bb.OwnedHarvesterCount < desiredHarvesters)
        {
            if (bb.TryProduce("Harvester")) return BTStatus.Success;
            return BTStatus.Failure;
        }

        if (bb.EnergyDeficit)
        {
            if (!bb.TryBuild("PowerPlant")) return BTStatus.Failure;
            return BTStatus.Success;
        }

        if (bb.Credits > 2500 && bb.RefineryCount < 2 && bb.TryBuild("Refinery"))
            return BTStatus.Success;

        return BTStatus.Failure;
    }
}
