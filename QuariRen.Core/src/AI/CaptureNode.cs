/*
 * Sends one living engineer to capture the oil derrick nearest the AI base that is built, has no
 * owner and no team, is visible to the AI's team and is not being skipped. The assignment (target,
 * engineer and start time) lives on the blackboard. While the assignment stays valid and is under
 * 60 seconds old, the tick does nothing more; a timed-out derrick is skipped for 120 seconds. With
 * no engineer but a derrick available, an Engineer is produced unless one is already queued. Each
 * tick needs a base position and a time that passes CoreLimits.Finite and is not negative.
 */
namespace QuariRen.Core.AI;

public static class CaptureNode
{
    public static void Tick(AiBlackboard bb, double now)
    {
        // A null blackboard or a bad time ends the tick. So does a missing base position, so
        // nothing is assigned or produced before a base exists.
        if (bb == null || !CoreLimits.Finite(now) || now < 0) return;
        WorldPosition? basePos = bb.GetBasePosition();
        if (!basePos.HasValue) return;

        // Expired skip-timers are purged; an oversized table is cleared.
        if (bb.CaptureSkipped.Count > 0)
        {
            // Expired keys are gathered into a list and removed after the loop, so the table is
            // not changed while it is being enumerated.
            System.Collections.Generic.List<EntityKey> expired = null;
            foreach (var kv in bb.CaptureSkipped)
                if (kv.Value <= now) (expired ??= new System.Collections.Generic.List<EntityKey>()).Add(kv.Key);
            if (expired != null)
                for (int i = 0; i < expired.Count; i++) bb.CaptureSkipped.Remove(expired[i]);
            // Past 16384 entries the whole table is dropped, which also forgets skips that have
            // not yet expired.
            if (bb.CaptureSkipped.Count > 16 * 1024) bb.CaptureSkipped.Clear();
        }

        // Takes the first living own Engineer in snapshot order; any later engineers are ignored
        // this tick.
        EntityState engineer = null;
        var entities = bb.WorldView.SnapshotEntities();
        for (int i = 0; i < entities.Count; i++)
        {
            EntityState e = entities[i];
            if (e.Key.Kind == EntityKind.Unit && e.Owner == bb.OwnerId && e.DefinitionId == "Engineer" && e.HitPoints > 0)
            { engineer = e; break; }
        }

        // current target validity: still a neutral, built, visible OilDerrick.
        if (engineer != null && bb.CaptureTarget.HasValue)
        {
            // The target is kept only when the same engineer is still assigned to it. A different
            // engineer, a change of owner or team, or lost visibility clears the assignment so a
            // fresh search runs below.
            EntityKey t = bb.CaptureTarget.Value;
            bool valid = false;
            var buildings = bb.WorldView.SnapshotBuildings();
            for (int i = 0; i < buildings.Count; i++)
            {
                BuildingSnapshot b = buildings[i];
                if (!b.Key.Equals(t)) continue;
                if (b.DefinitionId == "OilDerrick" && b.Owner == 0 && b.Team == 0 && b.IsBuilt)
                {
                    // Visibility needs the derrick's entity record; if no entity matches the key,
                    // valid stays false.
                    for (int j = 0; j < entities.Count; j++)
                    {
                        if (!entities[j].Key.Equals(t)) continue;
                        valid = bb.WorldView.IsEntityVisible(bb.TeamId, entities[j]);
                        break;
                    }
                    break;
                }
            }
            if (valid)
            {
                // Example: a capture started at 100 keeps its order at 159.9 and the tick returns.
                // At 160 the derrick is skipped until 280 and a new target is searched.
                if (bb.CaptureEngineer.HasValue && bb.CaptureEngineer.Value.Equals(engineer.Key))
                {
                    // timeout: give up after 60 s and skip the derrick for 120 s
                    if (now - bb.CaptureStarted >= 60) { bb.CaptureSkipped[t] = now + 120; bb.CaptureTarget = null; bb.CaptureEngineer = null; }
                    else return;
                }
                else { bb.CaptureTarget = null; bb.CaptureEngineer = null; }
            } else { bb.CaptureTarget = null; bb.CaptureEngineer = null; }
        }
        // no living engineer: drop any capture assignment.
        if (engineer == null) { bb.CaptureTarget = null; bb.CaptureEngineer = null; }

        // nearest capturable derrick (visible, unowned, built, not skipped)
        BuildingSnapshot best = null;
        // Squared distances on the X/Z plane are compared, so no square root is needed; on a tie
        // the earlier building is kept.
        double bestD = double.MaxValue;
        var bs = bb.WorldView.SnapshotBuildings();
        for (int i = 0; i < bs.Count; i++)
        {
            BuildingSnapshot b = bs[i];
            if (b.DefinitionId != "OilDerrick" || b.Owner != 0 || b.Team != 0 || !b.IsBuilt) continue;
            double until;
            // A skip whose time has not yet passed excludes the derrick, including one just timed
            // out above.
            if (bb.CaptureSkipped.TryGetValue(b.Key, out until) && until > now) continue;
            for (int j = 0; j < entities.Count; j++)
            {
                if (!entities[j].Key.Equals(b.Key)) continue;
                // An invisible derrick is dropped by leaving the entity search without touching
                // best.
                if (!bb.WorldView.IsEntityVisible(bb.TeamId, entities[j])) break;
                double dx = entities[j].Position.X - basePos.Value.X;
                double dz = entities[j].Position.Z - basePos.Value.Z;
                double d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = b; }
                break;
            }
        }
        // With nothing capturable the tick ends here, which also means no engineer is produced.
        if (best == null) return;

        if (engineer != null)
        {
            // Capture is an AttackTarget order on the derrick. Assignment state is recorded only
            // if the commander accepts the order, so a refused submit is retried on the next tick.
            if (bb.Commander.SubmitCommand(CommandKind.AttackTarget,
                    CommandPayload.UnitsTarget(new[] { engineer.Key.Id }, best.Key)))
            {
                bb.CaptureTarget = best.Key;
                bb.CaptureEngineer = engineer.Key;
                bb.CaptureStarted = now;
            }
        }
        else
        {
            // no engineer: produce one unless one is already queued,
            // when affordable.
            for (int b = 0; b < bs.Count; b++)
            {
                // Any own building whose queue already holds an Engineer ends the tick, so a
                // queued Engineer is not ordered twice.
                BuildingSnapshot pb = bs[b];
                if (pb.Owner != bb.OwnerId) continue;
                if (!bb.WorldView.TryGetProductionQueue(pb.Key, out var q) || q == null || q.Items == null) continue;
                for (int i = 0; i < q.Items.Count; i++) if (q.Items[i].UnitType == "Engineer") return;
            }
            // Production needs the Engineer cost plus a 400-credit margin; for example, with a
            // cost of 500, credits must be at least 900.
            double cost = FactionCatalog.Unit(bb.Commander.Actor.Faction, "Engineer").Cost;
            if (bb.Credits >= cost + 400) bb.TryProduce("Engineer");
        }
    }
}
