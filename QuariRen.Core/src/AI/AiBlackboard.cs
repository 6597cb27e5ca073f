using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core.AI;

/// <summary>
/// Per-AI-player memory of the behavior tree: what the nodes read, refreshed from the world view
/// once per AI tick, and the timers and assignments they keep between ticks.
/// </summary>
public sealed class AiBlackboard
{
    /// <summary>
    /// A visible armed enemy unit this close to any own building means the base is under attack.
    /// </summary>
    public const double UnderAttackRadius = 48.0;
    /// <summary>
    /// Placement is searched in square rings around the base cell, out to this many cells.
    /// </summary>
    public const int PlacementSearchCells = 24;

    private readonly HashSet<string> ownBuildingTypes = new HashSet<string>(StringComparer.Ordinal);
    private WorldPosition? basePosition;

    public IAiWorldView WorldView { get; }
    public BasicCommander Commander { get; }
    public long OwnerId { get; }
    public int TeamId { get; }
    public string Difficulty { get; }
    public AiPersonality Personality { get; }

    // Read by the nodes; set by Refresh.
    public double LastTickTime { get; private set; }
    public double Credits { get; private set; }
    public bool EnergyDeficit { get; private set; }
    public bool IsUnderAttack { get; private set; }
    public int RefineryCount { get; private set; }
    public int GuardTowerCount { get; private set; }
    public int OwnedHarvesterCount { get; private set; }
    public int ArmySize { get; private set; }
    public int EnemyAir { get; private set; }
    public int EnemyArmor { get; private set; }
    public int EnemyInfantry { get; private set; }
    public WorldPosition? EnemyBasePosition { get; private set; }

    // Kept by the nodes between ticks.
    public int AttackCooldown { get; set; }
    public int DefendCooldown { get; set; }
    public int ProduceCounter { get; set; }
    public Dictionary<EntityKey, double> CaptureSkipped { get; } = new Dictionary<EntityKey, double>();
    public EntityKey? CaptureTarget { get; set; }
    public EntityKey? CaptureEngineer { get; set; }
    public double CaptureStarted { get; set; }
    public WorldPosition? McvAnchor { get; set; }
    public int McvSpiralIndex { get; set; }
    public double? McvDeployIssuedAt { get; set; }
    public double? McvMoveIssuedAt { get; set; }
    public double McvNextProduceAt { get; set; }
    public WorldPosition? McvLastPosition { get; set; }
    public WorldPosition? McvTarget { get; set; }
    public double SupplyNextChargeAt { get; set; }
    public double SupplyNextMoveAt { get; set; }

    public AiBlackboard(BasicCommander commander, IAiWorldView worldView, string difficulty, AiPersonality personality)
    {
        Commander = commander ?? throw new ArgumentNullException(nameof(commander));
        WorldView = worldView ?? throw new ArgumentNullException(nameof(worldView));
        OwnerId = commander.Actor.Owner;
        TeamId = commander.Actor.Team;
        Difficulty = difficulty;
        Personality = personality;
    }

    /// <summary>
    /// Position of the lowest-id living own construction yard; null when there is none, which is
    /// what sends the MCV looking for a place to deploy.
    /// </summary>
    public WorldPosition? GetBasePosition() => basePosition;

    /// <summary>
    /// True for any own building of the type, finished or still under construction, so a
    /// placement in progress is not placed again.
    /// </summary>
    public bool HasBuildingType(string buildingType) => buildingType != null && ownBuildingTypes.Contains(buildingType);

    /// <summary>
    /// Reads credits, energy, own buildings and units, the visible enemy mix and both base
    /// positions from the world view.
    /// </summary>
    public void Refresh(double now)
    {
        LastTickTime = now;
        Credits = WorldView.GetCredits(OwnerId);
        EnergyDeficit = WorldView.GetEnergyConsumed(OwnerId) > WorldView.GetEnergyProduced(OwnerId);

        ownBuildingTypes.Clear();
        RefineryCount = 0; GuardTowerCount = 0;
        foreach (BuildingSnapshot b in WorldView.SnapshotBuildings())
        {
            if (b.Owner != OwnerId) continue;
            ownBuildingTypes.Add(b.DefinitionId);
            if (b.DefinitionId == "Refinery") RefineryCount++;
            else if (b.DefinitionId == "GuardTower") GuardTowerCount++;
        }

        var entities = WorldView.SnapshotEntities();
        var ownBuildings = new List<WorldPosition>();
        EntityState yard = null;
        for (int i = 0; i < entities.Count; i++)
        {
            EntityState e = entities[i];
            if (e.Owner != OwnerId || e.HitPoints <= 0 || e.Key.Kind != EntityKind.Building) continue;
            ownBuildings.Add(e.Position);
            if (e.DefinitionId == McvConfig.YardId && (yard == null || e.Key.Id < yard.Key.Id)) yard = e;
        }
        basePosition = yard?.Position;
        OwnedHarvesterCount = 0;
        foreach (HarvesterSnapshot h in WorldView.SnapshotHarvesters()) if (h.Owner == OwnerId) OwnedHarvesterCount++;
        ArmySize = AttackNode.GetMilitaryUnitIds(this).Count;

        // Enemy mix and attack detection count only visible, armed hostile units.
        EnemyAir = 0; EnemyArmor = 0; EnemyInfantry = 0; IsUnderAttack = false;
        for (int i = 0; i < entities.Count; i++)
        {
            EntityState e = entities[i];
            if (e.Key.Kind != EntityKind.Unit || e.HitPoints <= 0 || !WorldView.IsHostile(TeamId, e) || !WorldView.IsEntityVisible(TeamId, e)) continue;
            if (!UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition def) || !(def.Damage > 0)) continue;
            if (def.ArmorType == ArmorType.Air) EnemyAir++;
            else if (def.ArmorType == ArmorType.Infantry) EnemyInfantry++;
            else EnemyArmor++;
            for (int j = 0; j < ownBuildings.Count && !IsUnderAttack; j++)
            {
                double dx = e.Position.X - ownBuildings[j].X, dz = e.Position.Z - ownBuildings[j].Z;
                IsUnderAttack = dx * dx + dz * dz <= UnderAttackRadius * UnderAttackRadius;
            }
        }
        EnemyBasePosition = WorldView.GetEnemyBasePosition(TeamId);
    }

    /// <summary>
    /// Queues one unit at the own finished producer of its type with the shortest queue, when the
    /// owner can pay for it. False when nothing was submitted or the command was refused.
    /// </summary>
    public bool TryProduce(string unitType)
    {
        if (!FactionCatalog.TryUnit(Commander.Actor.Faction, unitType, out UnitDefinition def) || def == null
            || !WorldView.HasCredits(OwnerId, def.Cost)) return false;
        BuildingSnapshot producer = null;
        int shortest = int.MaxValue;
        foreach (BuildingSnapshot b in WorldView.SnapshotBuildings())
        {
            if (b.Owner != OwnerId || !b.IsBuilt || b.DefinitionId != def.ProducedAt) continue;
            int queued = WorldView.TryGetProductionQueue(b.Key, out var q) && q != null ? q.Items.Count : 0;
            if (queued < shortest) { shortest = queued; producer = b; }
        }
        return producer != null && Commander.SubmitCommand(CommandKind.ProduceUnit, CommandPayload.Production(producer.Key, unitType));
    }

    /// <summary>
    /// Places the building on the first legal cell found in rings around the base, nearest first.
    /// Without a base or the credits nothing is submitted.
    /// </summary>
    public bool TryBuild(string buildingType)
    {
        if (!basePosition.HasValue || !FactionCatalog.TryBuilding(Commander.Actor.Faction, buildingType, out BuildingDefinition def) || def == null
            || !WorldView.HasCredits(OwnerId, def.Cost)) return false;
        int cx = (int)(basePosition.Value.X / WorldView.GridSize), cz = (int)(basePosition.Value.Z / WorldView.GridSize);
        for (int r = 1; r <= PlacementSearchCells; r++)
            for (int z = cz - r; z <= cz + r; z++)
                for (int x = cx - r; x <= cx + r; x++)
                {
                    // Only the ring itself; the inside was tried at smaller r.
                    if (Math.Abs(x - cx) != r && Math.Abs(z - cz) != r) continue;
                    if (x < 0 || z < 0 || x >= WorldView.GridWidth || z >= WorldView.GridHeight) continue;
                    if (WorldView.CanPlaceAt(OwnerId, buildingType, x, z))
                        return Commander.SubmitCommand(CommandKind.PlaceBuilding, CommandPayload.Placement(buildingType, x, z));
                }
        return false;
    }
}
