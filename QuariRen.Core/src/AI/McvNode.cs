/*
 * Keeps the AI able to rebuild its base with an MCV, except on easy difficulty. While a base
 * exists, it records the base as the anchor and clears relocation state. It also orders a
 * replacement MCV, at most once every 35 seconds, once a war factory and communications center
 * stand and credits exceed 3500. Without a base, it drives the lowest-id MCV through a
 * move-then-deploy cycle: once the MCV stops it is told to deploy. A failed deploy or a 30-second
 * move timeout sends it to the next point on a spiral around the anchor.
 */
using System;

namespace QuariRen.Core.AI;

public static class McvNode
{
    public const double InsuranceCredits = 3500.0;
    public const double MoveTimeoutSeconds = 30.0;
    public const int MaxCandidates = 24;
    public const double ProduceRetrySeconds = 35.0;
    private const double SpiralStep = 48.0;

    public static void Tick(AiBlackboard bb, double now)
    {
        if (bb == null || bb.Difficulty == "easy") return;
        var view = bb.WorldView;

        // Lowest-id living own MCV (deterministic pick).
        EntityState mcv = null;
        foreach (var e in view.SnapshotEntities())
        {
            if (e.Key.Kind != EntityKind.Unit) continue;
            if (e.Owner != bb.OwnerId || e.HitPoints <= 0) continue;
            if (!McvConfig.IsMcv(e.DefinitionId)) continue;
            // An equal or higher id is skipped, so the smallest id wins whatever the snapshot
            // order.
            if (mcv != null && e.Key.Id >= mcv.Key.Id) continue;
            mcv = e;
        }

        WorldPosition? myBase = bb.GetBasePosition();
        if (myBase.HasValue)
        {
            // A base exists: record it as the anchor and reset relocation state.
            bb.McvAnchor = myBase.Value;
            bb.McvSpiralIndex = 0;
            bb.McvDeployIssuedAt = null;
            bb.McvMoveIssuedAt = null;

            // Insurance: rebuild a lost MCV when the tech is up and credits allow.
            if (mcv == null && now >= bb.McvNextProduceAt
                && bb.HasBuildingType("WarFactory")
                && bb.HasBuildingType("CommunicationsCenter")
                && bb.Credits > InsuranceCredits)
            {
                // The retry time is set before TryProduce, so a failed production attempt still
                // waits 35 seconds before the next try.
                bb.McvNextProduceAt = now + ProduceRetrySeconds;
                bb.TryProduce("MCV");
            }
            return;
        }

        if (mcv == null) return;
        // On the first tick without a base, the MCV's own position becomes the spiral centre.
        if (!bb.McvAnchor.HasValue) bb.McvAnchor = mcv.Position;
        var self = new[] { mcv.Key.Id };

        // Not moving: squared displacement since the last tick below 0.01.
        bool notMoving = bb.McvLastPosition.HasValue
            && Flat2(bb.McvLastPosition.Value, mcv.Position) < 0.01;
        // Stored after the comparison. On the first tick there is no last position, so notMoving
        // is false and nothing is issued.
        bb.McvLastPosition = mcv.Position;

        if (bb.McvMoveIssuedAt.HasValue)
        {
            // Stopped means no movement over a tick after at least 2 seconds of travel, so a move
            // issued moments ago does not count as arrival.
            bool stopped = notMoving && now - bb.McvMoveIssuedAt.Value >= 2.0;
            if (!stopped && now - bb.McvMoveIssuedAt.Value < MoveTimeoutSeconds) return; // still on the way
            bb.McvMoveIssuedAt = null;
            if (!stopped) { Advance(bb, self); return; } // timed out: next spiral candidate
            // stopped: fall through to deploy
        }

        if (!notMoving) return;                       // still moving

        // A deploy was issued, yet the MCV is still stationary and no base has appeared, so the
        // deploy is treated as failed.
        if (bb.McvDeployIssuedAt.HasValue)
        {
            bb.McvDeployIssuedAt = null;
            Advance(bb, self);                        // deploy did not take: next candidate
            return;
        }

        if (bb.Commander.SubmitCommand(CommandKind.UseUnitAbility,
                CommandPayload.UnitsAbility(self, "DeployMcv")))
            bb.McvDeployIssuedAt = now;
    }

    private static void Advance(AiBlackboard bb, long[] self)
    {
        // The index wraps after 24 candidates and restarts at ring 1.
        if (bb.McvSpiralIndex >= MaxCandidates) bb.McvSpiralIndex = 0;
        WorldPosition c = Candidate(bb.McvAnchor.Value, bb.McvSpiralIndex++);
        // The point is clamped 40 units inside the map edges and Y is flattened to 0.
        c = new WorldPosition(
            Math.Max(40.0, Math.Min(bb.WorldView.MapWidth - 40.0, c.X)),
            0.0,
            Math.Max(40.0, Math.Min(bb.WorldView.MapHeight - 40.0, c.Z)));
        bb.McvTarget = c;
        // The move time uses bb.LastTickTime rather than the now passed to Tick. A refused move
        // leaves McvMoveIssuedAt null, so the next stationary tick deploys at the current spot.
        if (bb.Commander.SubmitCommand(CommandKind.Move, CommandPayload.UnitsAt(self, c)))
            bb.McvMoveIssuedAt = bb.LastTickTime;
    }

    // Deterministic spiral: ring r holds 8 angles, step 48 world units.
    public static WorldPosition Candidate(WorldPosition anchor, int index)
    {
        // Example: index 10 gives ring 2 and an angle of 2 × 45° = 90°, so the point lies 96 units
        // along +Z from the anchor.
        int ring = index / 8 + 1;
        double angle = (index % 8) * Math.PI / 4.0;
        return new WorldPosition(anchor.X + Math.Cos(angle) * SpiralStep * ring, 0.0, anchor.Z + Math.Sin(angle) * SpiralStep * ring);
    }

    /// <summary>
    /// Squared horizontal distance; Y is ignored.
    /// </summary>
    private static double Flat2(WorldPosition a, WorldPosition b)
    {
        double dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }
}
