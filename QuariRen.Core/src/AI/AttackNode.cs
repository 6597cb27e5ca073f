/*
 * Behavior-tree actions that send every living armed combat unit of the AI's owner on an
 * attack-move, either to the known enemy base or back to its own base. Both actions share one unit
 * filter and one chunked submission. Each succeeds only when orders actually go out, and only then
 * starts its own difficulty-based cooldown on the blackboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariRen.Definitions;

namespace QuariRen.Core.AI;

public static class AttackNode
{
    /// <summary>
    /// GetCooldown indexes these arrays, so hard waits a third of easy's attack cooldown (15
    /// against 45).
    /// </summary>
    private static readonly int[] AttackCooldowns = { 45, 25, 15 }; // easy, normal, hard
    private static readonly int[] DefendCooldowns = { 14, 8, 5 }; // easy, normal, hard

    /// <summary>
    /// Any string other than "easy" or "hard", including null, selects the normal value at index 1.
    /// </summary>
    private static int GetCooldown(string difficulty, int[] values)
    {
        if (difficulty == "easy") return values[0];
        if (difficulty == "hard") return values[2];
        return values[1];
    }

    /// <summary>
    /// Keeps only this owner's units that still have hit points and a known definition. The
    /// definition must deal damage and must not be a harvester, and the unit must not be a decoy.
    /// </summary>
    public static List<long> GetMilitaryUnitIds(AiBlackboard bb)
    {
        var ids = new List<long>();
        var entities = bb.WorldView.SnapshotEntities();
        for (int i = 0; i < entities.Count; i++)
        {
            var entity = entities[i];
            if (entity.Key.Kind == EntityKind.Unit &&
                entity.Owner == bb.OwnerId &&
                entity.HitPoints > 0 &&
                UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition? def) &&
                def is not null && def.IsHarvester == false && def.Damage > 0 && !SupplyConfig.IsDecoy(entity.DefinitionId))
            {
                ids.Add(entity.Key.Id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Orders go out 30 units at a time, so 65 units make chunks of 30, 30 and 5. Submission stops
    /// at the first refused chunk. The result is true if any chunk was accepted, so a partial send
    /// still counts as success.
    /// </summary>
    public static bool SubmitInChunks(AiBlackboard bb, List<long> ids, WorldPosition target)
    {
        bool success = false;
        for (int i = 0; i < ids.Count; i += 30)
        {
            int count = Math.Min(30, ids.Count - i);
            var chunk = ids.GetRange(i, count).ToArray();
            if (bb.Commander.SubmitCommand(CommandKind.AttackMove, CommandPayload.UnitsAt(chunk, target)))
            {
                success = true;
            }
            else
            {
                break;
            }
        }
        return success;
    }

    /// <summary>
    /// A positive cooldown, no units or an unknown enemy base all fail. Failure leaves the cooldown
    /// as it was.
    /// </summary>
    public static BTStatus Attack(AiBlackboard bb)
    {
        if (bb.AttackCooldown > 0) return BTStatus.Failure;

        var ids = GetMilitaryUnitIds(bb);
        if (ids.Count == 0 || !bb.EnemyBasePosition.HasValue) return BTStatus.Failure;

        if (SubmitInChunks(bb, ids, bb.EnemyBasePosition.Value))
        {
            bb.AttackCooldown = GetCooldown(bb.Difficulty, AttackCooldowns);
            return BTStatus.Success;
        }

        return BTStatus.Failure;
    }

    /// <summary>
    /// Same gathering as Attack, but toward the owner's own base position and timed by the shorter
    /// defend cooldowns.
    /// </summary>
    public static BTStatus Defend(AiBlackboard bb)
    {
        if (bb.DefendCooldown > 0) return BTStatus.Failure;

        var ids = GetMilitaryUnitIds(bb);
        var basePos = bb.GetBasePosition();
        if (ids.Count == 0 || !basePos.HasValue) return BTStatus.Failure;

        if (SubmitInChunks(bb, ids, basePos.Value))
        {
            bb.DefendCooldown = GetCooldown(bb.Difficulty, DefendCooldowns);
            return BTStatus.Success;
        }

        return BTStatus.Failure;
    }
}
