/*
 * Runs the AI's supply truck, except on easy difficulty. The tick picks the lowest-id living truck
 * and gathers the armed ground army, leaving out harvesters, air units and decoys. Without a truck
 * it may produce one. With a truck, it unloads cargo during an attack wave or loads decoys on a
 * 4-second cadence. Every 6 seconds it then moves the truck toward a rear station behind the army
 * and deploys it once within 20 units.
 */
using System;

namespace QuariRen.Core.AI;

public static class SupplyNode
{
    public const int MinArmy = 6;
    public const double TruckReserve = 500.0;
    public const double ChargeReserve = 300.0;
    public const double BehindArmy = 18.0;
    public const double Slack = 20.0;           // arrival radius
    public const double MovePeriod = 6.0;
    public const double ChargePeriod = 4.0;

    public static void Tick(AiBlackboard bb, double now, bool attackWave)
    {
        if (bb == null || bb.Difficulty == "easy") return; // easy never supply
        var view = bb.WorldView;

        EntityState truck = null;
        var army = new System.Collections.Generic.List<EntityState>();
        foreach (var e in view.SnapshotEntities())
        {
            if (e.Key.Kind != EntityKind.Unit || e.Owner != bb.OwnerId || e.HitPoints <= 0) continue;
            if (SupplyConfig.IsTruck(e.DefinitionId))
            {
                if (truck == null || e.Key.Id < truck.Key.Id) truck = e;
                continue;
            }
            if (SupplyConfig.IsDecoy(e.DefinitionId)) continue;
            // Units with no known definition, no positive damage or an air flag are left out;
            // !(d.Damage > 0) also excludes NaN damage.
            if (!QuariRen.Definitions.UnitDefinitions.TryGet(e.DefinitionId, out var d) || d.IsHarvester || !(d.Damage > 0) || d.IsAir == true) continue;
            army.Add(e);
        }

        if (truck == null)
        {
            // Truck production checks bb.ArmySize rather than the army list built here, and needs
            // the truck cost plus a 500-credit reserve.
            if (bb.ArmySize >= MinArmy && bb.HasBuildingType("WarFactory") && bb.HasBuildingType("ServiceDepot")
                && FactionCatalog.TryUnit(bb.Commander.Actor.Faction, "SupplyTruck", out var td)
                && bb.Credits >= td.Cost + TruckReserve)
                bb.TryProduce("SupplyTruck");
            return;
        }

        // Without the supply view, or without a snapshot for this truck, no order is given.
        if (!(view is IAiSupplyView supply) || !supply.TryGetOwnSupplyTruck(bb.OwnerId, truck.Key, out var snap)) return;
        long[] self = { truck.Key.Id };

        // Unloading takes precedence. Charging needs the cadence to have elapsed, cargo below 3,
        // no charge in progress and at least 375 credits.
        if (attackWave && snap.Cargo > 0)
            bb.Commander.SubmitCommand(CommandKind.UnloadTransport, CommandPayload.Entity(truck.Key));
        else if (now >= bb.SupplyNextChargeAt && snap.Cargo < 3 && !snap.ChargeEndsAt.HasValue && bb.Credits >= 375.0)
        {
            bb.SupplyNextChargeAt = now + ChargePeriod;
            bb.Commander.SubmitCommand(CommandKind.UseUnitAbility, CommandPayload.UnitsAbility(self, "LoadDecoy"));
        }

        if (now < bb.SupplyNextMoveAt) return;
        // The timer advances before the base check, so a missing base still waits a full period.
        bb.SupplyNextMoveAt = now + MovePeriod;
        WorldPosition? baseOpt = bb.GetBasePosition();
        if (!baseOpt.HasValue) return;
        WorldPosition bp = baseOpt.Value;

        // Rear station: up to 18 world units behind the army centroid, towards the base.
        // Without an army the station is the base itself.
        WorldPosition station = bp;
        if (army.Count > 0)
        {
            double cx = 0, cz = 0;
            foreach (var a in army) { cx += a.Position.X; cz += a.Position.Z; }
            cx /= army.Count; cz /= army.Count;
            // Example: base (0,0) and centroid (100,0) give direction (-1,0), push 18 and station
            // (82,0). A centroid within 18 units of the base puts the station on the base; a
            // centroid exactly on the base uses the centroid.
            double rx = bp.X - cx, rz = bp.Z - cz;
            double rl = Math.Sqrt(rx * rx + rz * rz);
            double push = Math.Min(BehindArmy, rl);
            station = rl > 1e-6 ? new WorldPosition(cx + rx / rl * push, 0, cz + rz / rl * push) : new WorldPosition(cx, 0, cz);
        }

        double sx = truck.Position.X - station.X, sz = truck.Position.Z - station.Z;
        // Outside the 20-unit radius, a deployed truck is sent SupplyDeploy and only a mobile
        // truck gets the move. Deploying and undeploying trucks get no order.
        if (sx * sx + sz * sz > Slack * Slack)
        {
            if (snap.State == SupplyDeployState.Deployed)
                bb.Commander.SubmitCommand(CommandKind.UseUnitAbility, CommandPayload.UnitsAbility(self, "SupplyDeploy"));
            else if (snap.State == SupplyDeployState.Mobile)
                bb.Commander.SubmitCommand(CommandKind.Move, CommandPayload.UnitsAt(self, station));
        }
        else if (snap.State == SupplyDeployState.Mobile)
            bb.Commander.SubmitCommand(CommandKind.UseUnitAbility, CommandPayload.UnitsAbility(self, "SupplyDeploy"));
    }
}
