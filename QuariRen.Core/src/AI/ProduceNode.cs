/*
 * Chooses one unit per tick, trying the barracks, then the war factory, then the airfield, and
 * returns Success on the first accepted TryProduce. The choice reacts to enemy air, armor and
 * infantry counts, personality, difficulty, credits and owned tech. A counter bumped on every call
 * rotates the mix. A null choice skips that producer and falls through to the next one.
 */
namespace QuariRen.Core.AI;

public static class ProduceNode
{
    public static BTStatus Tick(AiBlackboard bb)
    {
        // Incremented before use, so the first call sees 1. The modulo rotations count every call,
        // including calls that produce nothing.
        bb.ProduceCounter++;
        int counter = bb.ProduceCounter;
        int enemyAir = bb.EnemyAir;
        int enemyArmor = bb.EnemyArmor;
        int enemyInfantry = bb.EnemyInfantry;
        double credits = bb.Credits;
        bool easy = bb.Difficulty == "easy";

        if (bb.HasBuildingType("Barracks"))
        {
            string unitType;
            // Branch order matters: more than 2 enemy air, or armor outnumbering infantry, yields
            // rockets before personality is checked. Turtle with fewer than two guard towers
            // queues no infantry.
            if (enemyAir > 2) unitType = "RocketSoldier";
            else if (enemyArmor > enemyInfantry) unitType = "RocketSoldier";
            else if (bb.Personality == AiPersonality.Rush) unitType = (counter % 2 == 0) ? "Minigunner" : "RocketSoldier";
            else if (bb.Personality == AiPersonality.Turtle && bb.GuardTowerCount < 2) unitType = null;
            else unitType = (!easy && counter % 3 == 0) ? "Flamethrower" : "Minigunner";

            if (unitType != null && bb.TryProduce(unitType)) return BTStatus.Success;
        }

        if (bb.HasBuildingType("WarFactory"))
        {
            string unitType;
            bool hasCommunications = bb.HasBuildingType("CommunicationsCenter");
            bool hasServiceDepot = bb.HasBuildingType("ServiceDepot");
            if (enemyAir > 1 && hasCommunications) unitType = "AntiAir";
            else if (bb.Personality == AiPersonality.Rush) unitType = "Humvee";
            else if (bb.Personality == AiPersonality.Economy && bb.OwnedHarvesterCount < 3) unitType = null;
            else if (bb.Personality == AiPersonality.Turtle && hasServiceDepot) unitType = "HeavyTank";
            else
            {
                // Example on non-easy difficulty, with tech owned and over 1800 credits: cycle 0
                // gives Artillery, 3 MediumTank, 4 HeavyTank and the rest Humvee. On easy, cycle 0
                // gives MediumTank.
                int cycle = counter % 6;
                if (!easy && cycle == 0 && hasCommunications) unitType = "Artillery";
                else if (!easy && cycle == 4 && hasServiceDepot && credits > 1800) unitType = "HeavyTank";
                else if (cycle == 3 || (easy && cycle == 0)) unitType = "MediumTank";
                else unitType = "Humvee";
            }

            if (unitType != null && bb.TryProduce(unitType)) return BTStatus.Success;
        }

        if (bb.HasBuildingType("Airfield"))
        {
            string unitType;
            if (enemyAir > 1) unitType = "Fighter";
            else if (!easy && credits > 2500 && counter % 4 == 0 && bb.HasBuildingType("ServiceDepot")) unitType = "Bomber";
            else unitType = "Gunship";

            // The airfield always has a type, so only a refused TryProduce falls through to
            // Failure.
            if (bb.TryProduce(unitType)) return BTStatus.Success;
        }

        return BTStatus.Failure;
    }
}
