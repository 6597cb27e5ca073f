using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.UI
{
    /// <summary>
    /// Available: can be ordered now. Unavailable: locked (a prerequisite is missing or the menu
    /// is closed). InsufficientFunds: unlocked but the credits do not cover the cost.
    /// </summary>
    public enum BuildAvailabilityState
    {
        Available,
        Unavailable,
        InsufficientFunds
    }

    /// <summary>The sidebar's tabs: construction, then one tab per producer type.</summary>
    public enum HudSidebarTab
    {
        Construction,
        Infantry,
        Vehicles,
        Aircraft
    }

    /// <summary>Colours a scoreboard row: the local commander, an ally or an enemy.</summary>
    public enum HudScoreRelation
    {
        Local,
        Ally,
        Enemy
    }

    /// <summary>A mutable, poolable build or train row.</summary>
    public sealed class HudBuildEntry : IHudBuildEntry
    {
        public HudBuildEntry(string definitionId, string displayName, double cost, BuildAvailabilityState state, double buildTime, double power)
        {
            DefinitionId = definitionId;
            DisplayName = displayName;
            Cost = cost;
            State = state;
            BuildTime = buildTime;
            Power = power;
        }

        public string DefinitionId { get; set; }
        public string DisplayName { get; set; }
        public double Cost { get; set; }
        public BuildAvailabilityState State { get; set; }
        public double BuildTime { get; set; }
        public double Power { get; set; }

        /// <summary>Net power shown on a build button: Power Plant +100, Barracks -20.</summary>
        public static double PowerOf(BuildingDefinition definition)
        {
            return definition == null ? 0d : definition.EnergyProduction - definition.EnergyConsumption;
        }
    }

    /// <summary>The selected own building as the sidebar's building card shows it.</summary>
    public sealed class HudSelectedBuildingView
    {
        public HudSelectedBuildingView(EntityKey key, string definitionId, string displayName, bool isBuilt, bool repairing,
            double healthFraction, double sellRefund, double repairCost, bool canRepair)
        {
            Key = key;
            DefinitionId = definitionId;
            DisplayName = displayName;
            IsBuilt = isBuilt;
            IsRepairing = repairing;
            HealthFraction = healthFraction;
            SellRefund = sellRefund;
            RepairCost = repairCost;
            CanRepair = canRepair;
        }

        public EntityKey Key { get; }
        public string DefinitionId { get; }
        public string DisplayName { get; }
        public bool IsBuilt { get; }
        public bool IsRepairing { get; }
        public double HealthFraction { get; }
        public double SellRefund { get; }
        public double RepairCost { get; }
        public bool CanRepair { get; }
        /// <summary>Only a finished building can be sold.</summary>
        public bool CanSell { get { return IsBuilt; } }
    }

    /// <summary>One scoreboard row; an unknown count or credit value stays null and shows "N/A".</summary>
    public sealed class HudScoreRow
    {
        public HudScoreRow(string name, int team, int? kills, int? lost, long? credits, HudScoreRelation relation)
        {
            Name = name;
            Team = team;
            Kills = kills;
            Lost = lost;
            Credits = credits;
            Relation = relation;
        }

        public string Name { get; }
        public int Team { get; }
        public int? Kills { get; }
        public int? Lost { get; }
        public long? Credits { get; }
        public HudScoreRelation Relation { get; }
    }
}
