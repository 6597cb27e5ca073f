/*
 * Turns a live unit with definition MCV into a ConstructionYard building. McvRules picks the first
 * live MCV owned by an admitted actor from the command's selection and refuses if it is reported
 * moving. It then checks that a yard footprint, offset two cells lower on both grid axes from the
 * unit's cell, can be placed and stays 30 world units from enemy-team buildings. Commit repeats
 * that validation, removes the MCV, creates the yard through BuildingRules and scales the yard's
 * hit points by the MCV's health; if creation fails, it re-adds the unit.
 */
using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public static class McvConfig
    {
        public const string McvId = "MCV";
        public const string YardId = "ConstructionYard";
        public const int MaxPerOwner = 1;
        public const double EnemyBuildingClearance = 30;
        public const int FootprintAnchorOffset = 2;

        public static bool IsMcv(string id) => id == McvId;

        /// <summary>
        /// True if the owner has a ConstructionYard building or MCV unit with positive hit points.
        /// Null entries are skipped, and a null sequence gives false.
        /// </summary>
        public static bool HasYardOrMcv(IEnumerable<EntityState> entities, long owner)
        {
            if (entities == null) { return false; }
            foreach (EntityState e in entities)
            {
                if (e == null || e.Owner != owner || e.HitPoints <= 0) { continue; }
                if ((e.Key.Kind == EntityKind.Building && e.DefinitionId == YardId)
                    || (e.Key.Kind == EntityKind.Unit && IsMcv(e.DefinitionId)))
                { return true; }
            }
            return false;
        }
    }

    public sealed class McvRules
    {
        private readonly MatchAuthority authority;
        private readonly BuildingRules buildings;
        private readonly OccupancyGrid grid;
        /// <summary>
        /// Optional movement probe; when it is null, units are treated as stationary.
        /// </summary>
        private readonly Func<EntityKey, bool> isMoving;

        public long Deployed { get; private set; }
        public long DeployFaults { get; private set; }

        public McvRules(MatchAuthority authority, BuildingRules buildings,
            OccupancyGrid grid, Func<EntityKey, bool> isMoving)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.buildings = buildings ?? throw new ArgumentNullException("buildings");
            this.grid = grid ?? throw new ArgumentNullException("grid");
            this.isMoving = isMoving;
        }

        public static bool IsDeployAbility(string ability)
        {
            return ability == "DeployMcv";
        }

        /// <summary>
        /// Offsets the unit's cell by FootprintAnchorOffset on both axes to get the footprint
        /// corner. Cell (5, 3) gives corner (3, 1), while cell (1, 3) gives -1 and is refused.
        /// </summary>
        public bool TryFootprint(WorldPosition p, out int gx, out int gz)
        {
            gx = gz = 0;
            int cx, cz;
            if (!grid.WorldToCell(p.X, p.Z, out cx, out cz)) { return false; }
            gx = cx - McvConfig.FootprintAnchorOffset;
            gz = cz - McvConfig.FootprintAnchorOffset;
            return gx >= 0 && gz >= 0;
        }

        public SafeRefusal CheckSite(long owner, WorldPosition p)
        {
            int gx, gz;
            if (!TryFootprint(p, out gx, out gz)) { return SafeRefusal.InvalidPlacement; }
            BuildingDefinition yard;
            if (!BuildingDefinitions.TryGet(McvConfig.YardId, out yard)) { return SafeRefusal.InvalidPlacement; }
            if (!buildings.CanPlaceStartingAt(owner, McvConfig.YardId, gx, gz))
            { return SafeRefusal.InvalidPlacement; }
            RosterEntry me;
            if (!authority.State.TryGetPlayer(owner, out me)) { return SafeRefusal.InvalidPlacement; }
            double gs = grid.GridSize;
            // The yard's world rectangle covers its footprint cells: with grid 8, corner (3, 1)
            // and a 3 by 3 footprint, X runs from 24 to 48 and Z from 8 to 32.
            double x0 = gx * gs, z0 = gz * gs;
            double x1 = (gx + yard.FootprintX) * gs, z1 = (gz + yard.FootprintZ) * gs;
            // Distances are compared squared, so the threshold is 900 and no square root is
            // needed.
            double min = McvConfig.EnemyBuildingClearance * McvConfig.EnemyBuildingClearance;
            foreach (EntityState b in authority.State.SnapshotEntities())
            {
                // Only live buildings of a rostered owner on another team count; owner 0, the
                // player's own buildings and allied buildings never block.
                if (b.Key.Kind != EntityKind.Building || b.HitPoints <= 0) { continue; }
                if (b.Owner == 0 || b.Owner == owner) { continue; }
                RosterEntry o;
                if (!authority.State.TryGetPlayer(b.Owner, out o)) { continue; }
                if (o.Team == me.Team) { continue; }
                // Enemy buildings are treated as rectangles centred on their position. If the
                // definition is unknown, the half sizes stay 0 and the building counts as a point.
                double halfW = 0, halfZ = 0;
                BuildingDefinition def;
                if (BuildingDefinitions.TryGet(b.DefinitionId, out def))
                {
                    halfW = def.FootprintX * gs * 0.5;
                    halfZ = def.FootprintZ * gs * 0.5;
                }
                // This is the gap along each axis, 0 where the rectangles overlap. An enemy
                // centred at X 100 with half width 12 has its left edge at 88, giving dx 40 from a
                // yard ending at 48; with dz 0, the squared gap is 1600 and passes.
                double dx = Math.Max(0, Math.Max(x0 - (b.Position.X + halfW), (b.Position.X - halfW) - x1));
                double dz = Math.Max(0, Math.Max(z0 - (b.Position.Z + halfZ), (b.Position.Z - halfZ) - z1));
                if (dx * dx + dz * dz < min) { return SafeRefusal.InvalidPlacement; }
            }
            return SafeRefusal.None;
        }

        private bool TryPick(CommandExecution execution, out EntityState mcv)
        {
            mcv = null;
            if (execution == null || !authority.Admitted(execution.Actor)) { return false; }
            if (authority.State.Phase != MatchPhase.Running) { return false; }
            long owner = execution.Actor.Owner;
            // Selection ids are read as unit ids within the current match uid, and the first
            // qualifying MCV in selection order is chosen.
            foreach (long id in execution.Request.Payload.Selection)
            {
                EntityKey key = new EntityKey(authority.State.MatchUid, EntityKind.Unit, id);
                EntityState e;
                if (!authority.State.TryGetEntity(key, out e)) { continue; }
                if (e.Owner != owner || e.HitPoints <= 0) { continue; }
                if (!McvConfig.IsMcv(e.DefinitionId)) { continue; }
                mcv = e; return true;
            }
            return false;
        }

        public SafeRefusal Validate(CommandExecution execution)
        {
            EntityState mcv;
            if (!TryPick(execution, out mcv)) { return SafeRefusal.MissingPrerequisites; }
            bool moving = false;
            // A probe that throws counts as moving, so deployment is refused.
            if (isMoving != null) { try { moving = isMoving(mcv.Key); } catch { moving = true; } }
            if (moving) { return SafeRefusal.InvalidPlacement; }
            return CheckSite(mcv.Owner, mcv.Position);
        }

        public EntityKey Commit(CommandExecution execution)
        {
            // Validation is repeated here, so Commit does not depend on an earlier Validate call.
            if (Validate(execution) != SafeRefusal.None) { return default(EntityKey); }
            EntityState mcv;
            if (!TryPick(execution, out mcv)) { return default(EntityKey); }
            int gx, gz;
            TryFootprint(mcv.Position, out gx, out gz);
            // The health fraction is clamped to 0.05 to 1: 300 of 600 gives 0.5, and 10 of 1000
            // gives 0.05.
            double fraction = mcv.MaxHitPoints > 0
                ? Math.Max(0.05, Math.Min(1.0, mcv.HitPoints / mcv.MaxHitPoints)) : 1.0;
            EntityState snapshot = mcv;
            // The MCV is removed before the yard is created; the snapshot keeps its values for the
            // rollback below.
            if (!authority.RemoveEntity(mcv.Key)) { return default(EntityKey); }
            EntityKey yard;
            if (!buildings.TryCreateStartingBuilding(snapshot.Owner, McvConfig.YardId,
                gx, gz, out yard))
            {
                DeployFaults++;
                EntityKey back;
                // The restored unit gets a new key from the id counter, heading 0 and resource
                // amount 0; the result of this call is not checked.
                authority.TryAddEntity(EntityKind.Unit, snapshot.DefinitionId,
                    snapshot.Owner, snapshot.Position, snapshot.HitPoints,
                    snapshot.MaxHitPoints, 0, out back);
                return default(EntityKey);
            }
            EntityState yardState;
            if (authority.State.TryGetEntity(yard, out yardState))
            {
                // The yard keeps at least 1 hit point: a yard with a maximum of 1000 and fraction
                // 0.5 starts at 500.
                double hp = Math.Max(1, yardState.MaxHitPoints * fraction);
                authority.TryUpdateEntity(yard, yardState.Owner, yardState.Position,
                    yardState.HeadingRadians, hp, yardState.ResourceAmount);
            }
            Deployed++;
            return yard;
        }
    }
}
