namespace QuariRen.Definitions
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public static class BuildingDefinitions
    {
        public const string SchemaFamily = "quariren.entities";
        public const int SchemaVersion = 2;
        public const int ProtocolVersion = 1;
        public const string RulesVersion = "1.1.0";
        public const long ContentRevision = 3;
        public const string SourcePath = "src/shared/config/BuildingConfig.luau";
        public const string SourceSha256 = "6b2a7c69d43db066adbf68999837e355c34b3d555bec1f903fa98729359ff800";

        public static long? PreviousContentRevision { get; }
        public static IReadOnlyDictionary<string, BuildingDefinition> Registry { get; }
        public static IReadOnlyList<BuildingDefinition> All { get; }

        static BuildingDefinitions()
        {
            PreviousContentRevision = 2;
            var definitions = new List<BuildingDefinition>();
var registryBuilder = new Dictionary<string, BuildingDefinition>(StringComparer.Ordinal);
registryBuilder.Add("AATower", new BuildingDefinition("AATower", "AA Tower", 600d, 800d, 12d, 2, 2, 0d, 20d, "CommunicationsCenter", ArmorType.Building, null, 0d, null, true, 38d, 40d, 0.8d, WeaponType.AARockets, true, true, null, null, null, null, null, null, null));
registryBuilder.Add("Airfield", new BuildingDefinition("Airfield", "Airfield", 900d, 1800d, 20d, 5, 4, 0d, 40d, "CommunicationsCenter", ArmorType.Building, new[] { "Fighter", "Gunship", "Bomber" }, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("AntiTankBunker", new BuildingDefinition("AntiTankBunker", "Anti-Tank Bunker", 900d, 700d, 12d, 2, 2, 0d, 15d, "WarFactory", ArmorType.Building, null, 0d, null, true, 38d, 60d, 1.8d, WeaponType.Cannon, false, null, null, null, null, null, null, null, null));
registryBuilder.Add("Barracks", new BuildingDefinition("Barracks", "Barracks", 600d, 300d, 10d, 3, 3, 0d, 20d, "PowerPlant", ArmorType.Building, new[] { "Minigunner", "RocketSoldier", "Grenadier", "Flamethrower", "AttackDog", "Engineer", "Sniper", "Medic" }, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("CommunicationsCenter", new BuildingDefinition("CommunicationsCenter", "Communications Center", 500d, 1000d, 15d, 3, 3, 0d, 40d, "Refinery", ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("ConstructionYard", new BuildingDefinition("ConstructionYard", "Construction Yard", 2250d, 0d, 0d, 4, 4, 0d, 0d, null, ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("GuardTower", new BuildingDefinition("GuardTower", "Guard Tower", 500d, 450d, 10d, 2, 2, 0d, 10d, "Barracks", ArmorType.Building, null, 0d, null, true, 34d, 15d, 0.4d, WeaponType.Bullets, false, null, null, null, null, null, null, null, null));
registryBuilder.Add("Mine", new BuildingDefinition("Mine", "Mine", 80d, 100d, 3d, 1, 1, 0d, 0d, null, ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, true, 250d, 12d, null, null, null, null));
registryBuilder.Add("NuclearSilo", new BuildingDefinition("NuclearSilo", "Nuclear Silo", 1200d, 2500d, 25d, 4, 4, 0d, 50d, null, ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, new[] { "CommunicationsCenter", "Airfield" }));
registryBuilder.Add("OilDerrick", new BuildingDefinition("OilDerrick", "Oil Derrick", 400d, 0d, 0d, 2, 2, 0d, 0d, "__neutral__", ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, 10d, 500d, null));
registryBuilder.Add("PowerPlant", new BuildingDefinition("PowerPlant", "Power Plant", 400d, 300d, 8d, 3, 3, 100d, 0d, null, ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("Refinery", new BuildingDefinition("Refinery", "Refinery", 800d, 2000d, 15d, 4, 4, 0d, 30d, "PowerPlant", ArmorType.Building, new[] { "Harvester" }, 1000d, "Harvester", false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("ServiceDepot", new BuildingDefinition("ServiceDepot", "Service Depot", 700d, 800d, 12d, 3, 3, 0d, 20d, "WarFactory", ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, true, null, null, null));
registryBuilder.Add("TiberiumSilo", new BuildingDefinition("TiberiumSilo", "Crystal Silo", 300d, 150d, 6d, 2, 2, 0d, 5d, "Refinery", ArmorType.Building, null, 1500d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("Wall", new BuildingDefinition("Wall", "Wall", 300d, 50d, 2d, 1, 1, 0d, 0d, null, ArmorType.Building, null, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
registryBuilder.Add("WarFactory", new BuildingDefinition("WarFactory", "Vehicle Factory", 1000d, 2000d, 20d, 5, 4, 0d, 30d, "Refinery", ArmorType.Building, new[] { "Humvee", "MediumTank", "HeavyTank", "Harvester", "Artillery", "AntiAir", "RepairVehicle", "APC", "SupplyTruck", "MCV" }, 0d, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
Dictionary<string, BuildingDefinition> registry = registryBuilder;
definitions.AddRange(registry.Values);
definitions.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
Registry = new ReadOnlyDictionary<string, BuildingDefinition>(registry);
All = new ReadOnlyCollection<BuildingDefinition>(definitions);
        }

        public static bool TryGet(string id, out BuildingDefinition definition)
        {
            if (id == null) { definition = null; return false; }
            return Registry.TryGetValue(id, out definition);
        }

        public static BuildingDefinition Get(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            BuildingDefinition definition;
            if (!Registry.TryGetValue(id, out definition)) throw new KeyNotFoundException("Building definition not found: " + id);
            return definition;
        }
    }
}
