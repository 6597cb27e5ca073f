// <generated>
//   <generatedFileSource>src/shared/config/UnitConfig.luau</generatedFileSource>
//   <generatedSourceSha256>bd734096234300367d3a3ec8516208bcce75971cde02ede9265fd21ae1e3f282</generatedSourceSha256>
// </generated>
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    /// <summary>
    /// The unit registry, keyed by unit ID.
    /// </summary>
    public static class UnitDefinitions
    {
        /// <summary>Definitions schema family.</summary>
        public const string SchemaFamily = "quariren.entities";

        /// <summary>Current schema version.</summary>
        public const int SchemaVersion = 2;

        /// <summary>Current protocol version.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>Current public rules version.</summary>
        public const string RulesVersion = "1.1.0";

        /// <summary>Content revision.</summary>
        public const long ContentRevision = 3L;

        /// <summary>Immediate predecessor revision. Null means no defined predecessor.</summary>
        public static long? PreviousContentRevision => 2L;

        /// <summary>Path of the generated source file.</summary>
        public const string SourcePath = "src/shared/config/UnitConfig.luau";

        /// <summary>SHA-256 value of the generated source file.</summary>
        public const string SourceSha256 = "bd734096234300367d3a3ec8516208bcce75971cde02ede9265fd21ae1e3f282";

        /// <summary>Registry definitions keyed by ID.</summary>
        public static IReadOnlyDictionary<string, UnitDefinition> Registry { get; }

        /// <summary>All definitions sorted by ID.</summary>
        public static IReadOnlyList<UnitDefinition> All { get; }
        /// <summary>Retained units outside the original registry.</summary>
        public static readonly IReadOnlyList<string> UnityOnlyUnitIds =
            new ReadOnlyCollection<string>(new[] { "Decoy", "SupplyTruck", "MCV" });

        // <generated-start>
        static UnitDefinitions()
        {
            // Ordinal keys make lookups case-sensitive, so "apc" does not find "APC".
            // Dictionary.Add throws on a repeated ID, and any failing constructor check below also
            // throws, so a single bad entry makes this static initializer fail and every later use
            // of the class raise TypeInitializationException.
            var values = new Dictionary<string, UnitDefinition>(StringComparer.Ordinal);
            // Arguments follow the UnitDefinition constructor order: speed 22, hp 250, damage 10,
            // attackRate 0.4, range 18, cost 600, buildTime 11, modelScale 3, footprint 3.
            // isTransport true is paired with capacity 5, which the constructor requires, and the
            // Barracks list is a one-entry OR list.
            values.Add("APC", new UnitDefinition("APC", "APC", UnitCategory.Vehicle, "WarFactory", 22, 250, 10, 0.4, 18, 600, 11, WeaponType.Bullets, ArmorType.LightVehicle, false, null, null, 3, 3, null, null, null, null, null, null, null, true, 5, null, new[] { "Barracks" }));
            // The true after three nulls is canHitAir; isAir stays null, so this is a ground unit
            // marked as able to hit aircraft.
            values.Add("AntiAir", new UnitDefinition("AntiAir", "AA Vehicle", UnitCategory.Vehicle, "WarFactory", 20, 200, 35, 0.7, 34, 600, 12, WeaponType.AARockets, ArmorType.LightVehicle, false, null, null, 2, 3, null, null, null, true, null, null, null, null, null, null, new[] { "CommunicationsCenter" }));
            // minRange 14 and splash 8 follow the footprint; 14 does not exceed range 40, so the
            // minRange check passes.
            values.Add("Artillery", new UnitDefinition("Artillery", "Artillery", UnitCategory.Vehicle, "WarFactory", 9, 200, 70, 3.8, 40, 900, 18, WeaponType.Cannon, ArmorType.LightVehicle, false, null, null, 3, 4, 14, 8, null, null, null, null, null, null, null, null, new[] { "CommunicationsCenter" }));
            // ArmorType.Infantry here is targetsOnly, the only non-null value the constructor
            // accepts for it. With the prerequisites argument omitted, the list defaults to empty,
            // meaning always available.
            values.Add("AttackDog", new UnitDefinition("AttackDog", "Attack Dog", UnitCategory.Infantry, "Barracks", 26, 45, 40, 0.6, 5, 150, 4, WeaponType.Claws, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, ArmorType.Infantry, null, null, null, null, null));
            // After the footprint come minRange null, splash 15 and isAir true; canHitAir is left
            // null.
            values.Add("Bomber", new UnitDefinition("Bomber", "Bomber", UnitCategory.Vehicle, "Airfield", 36, 270, 130, 3.2, 30, 1400, 20, WeaponType.Bomb, ArmorType.Air, false, null, null, 4, 4, null, 15, true, null, null, null, null, null, null, null, new[] { "ServiceDepot" }));
            // Damage, attackRate and range are all 0, which the non-strict bounds allow. The
            // trailing object sits in the ability position after nine nulls.
            values.Add("Engineer", new UnitDefinition("Engineer", "Engineer", UnitCategory.Infantry, "Barracks", 12, 60, 0, 0, 0, 500, 6, WeaponType.None, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20)));
            // Both isAir and canHitAir are true here.
            values.Add("Fighter", new UnitDefinition("Fighter", "Fighter", UnitCategory.Vehicle, "Airfield", 46, 240, 45, 0.6, 26, 1000, 16, WeaponType.AARockets, ArmorType.Air, false, null, null, 3, 3, null, null, true, true, null, null, null, null, null, null));
            // The ability comes before the prerequisites list because it precedes prerequisites in
            // the constructor.
            values.Add("Flamethrower", new UnitDefinition("Flamethrower", "Flamethrower", UnitCategory.Infantry, "Barracks", 11, 75, 20, 0.6, 16, 250, 6, WeaponType.Flame, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20), new[] { "Refinery" }));
            // The 8 after the first null is splash.
            values.Add("Grenadier", new UnitDefinition("Grenadier", "Grenadier", UnitCategory.Infantry, "Barracks", 11, 65, 25, 1.3, 22, 200, 6, WeaponType.Grenade, ArmorType.Infantry, false, null, null, 1, 2, null, 8, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20)));
            values.Add("Gunship", new UnitDefinition("Gunship", "Gunship", UnitCategory.Vehicle, "Airfield", 28, 330, 30, 0.8, 24, 1100, 17, WeaponType.Rockets, ArmorType.Air, false, null, null, 3, 4, null, null, true, null, null, null, null, null, null, null));
            // isHarvester true with harvestCapacity 700 and harvestRate 50; leaving either value
            // null would make the constructor throw.
            values.Add("Harvester", new UnitDefinition("Harvester", "Harvester", UnitCategory.Vehicle, "Refinery", 10, 700, 0, 0, 0, 1400, 20, WeaponType.None, ArmorType.HeavyVehicle, true, 700, 50, 3, 4, null, null, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.TurboEscape, 2.2, 5, 45)));
            // HeavyTank needs ServiceDepot, one of the IDs in the prerequisite building list.
            values.Add("HeavyTank", new UnitDefinition("HeavyTank", "Heavy Tank", UnitCategory.Vehicle, "WarFactory", 12, 1150, 85, 2.4, 22, 1500, 24, WeaponType.Cannon, ArmorType.HeavyVehicle, false, null, null, 4, 6, null, null, null, null, null, null, null, null, null, null, new[] { "ServiceDepot" }));
            values.Add("Humvee", new UnitDefinition("Humvee", "Buggy", UnitCategory.Vehicle, "WarFactory", 24, 160, 12, 0.3, 20, 400, 9, WeaponType.Bullets, ArmorType.LightVehicle, false, null, null, 2, 3, null, null, null, null, null, null, null, null, null, null));
            // The true after five nulls is heals.
            values.Add("Medic", new UnitDefinition("Medic", "Medic", UnitCategory.Infantry, "Barracks", 12, 70, 0, 0, 0, 250, 6, WeaponType.None, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, null, true, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20), new[] { "CommunicationsCenter" }));
            values.Add("MediumTank", new UnitDefinition("MediumTank", "Medium Tank", UnitCategory.Vehicle, "WarFactory", 16, 450, 45, 1.9, 20, 800, 15, WeaponType.Cannon, ArmorType.HeavyVehicle, false, null, null, 3, 4, null, null, null, null, null, null, null, null, null, null));
            values.Add("Minigunner", new UnitDefinition("Minigunner", "Minigunner", UnitCategory.Infantry, "Barracks", 12, 50, 8, 0.5, 16, 100, 5, WeaponType.Bullets, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20)));
            // The true after six nulls is repairs.
            values.Add("RepairVehicle", new UnitDefinition("RepairVehicle", "Repair Vehicle", UnitCategory.Vehicle, "WarFactory", 16, 220, 0, 0, 0, 500, 10, WeaponType.None, ArmorType.LightVehicle, false, null, null, 2, 3, null, null, null, null, null, null, true, null, null, null, new[] { "ServiceDepot" }));
            // The true after three nulls is canHitAir.
            values.Add("RocketSoldier", new UnitDefinition("RocketSoldier", "Rocket Soldier", UnitCategory.Infantry, "Barracks", 10, 55, 32, 1.6, 26, 250, 7, WeaponType.Rockets, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, true, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20)));
            values.Add("Sniper", new UnitDefinition("Sniper", "Sniper", UnitCategory.Infantry, "Barracks", 10, 50, 65, 2.2, 42, 350, 8, WeaponType.Sniper, ArmorType.Infantry, false, null, null, 1, 2, null, null, null, null, null, null, null, null, null, new UnitAbilityDefinition(UnitAbilityKind.Sprint, 1.6, 6, 20), new[] { "CommunicationsCenter" }));
            // SupplyTruck, MCV and Decoy are the IDs listed in UnityOnlyUnitIds. They are
            // registered like every other unit, so Registry, All, TryGet and Get include them.
            values.Add("SupplyTruck", new UnitDefinition("SupplyTruck", "Supply Truck", UnitCategory.Vehicle, "WarFactory", 15, 300, 0, 0, 0, 700, 14, WeaponType.None, ArmorType.LightVehicle, false, null, null, 2, 3, null, null, null, null, null, null, null, null, null, null, new[] { "ServiceDepot" }));
            values.Add("MCV", new UnitDefinition("MCV", "Mobile Construction Vehicle", UnitCategory.Vehicle, "WarFactory", 8, 1800, 0, 0, 0, 3000, 30, WeaponType.None, ArmorType.HeavyVehicle, false, null, null, 4.5, 6, null, null, null, null, null, null, null, null, null, null, new[] { "CommunicationsCenter" }));
            // Decoy matches HeavyTank in speed, damage, attackRate, range, modelScale and
            // footprint, but has hp 120, cost 75 and buildTime 6, and no prerequisites.
            values.Add("Decoy", new UnitDefinition("Decoy", "Heavy Tank Decoy", UnitCategory.Vehicle, "WarFactory", 12, 120, 85, 2.4, 22, 75, 6, WeaponType.Cannon, ArmorType.HeavyVehicle, false, null, null, 4, 6, null, null, null, null, null, null, null, null, null, null));

            // The values are copied into a list for sorting, so the dictionary's enumeration order
            // is not relied on.
            var sorted = new List<UnitDefinition>(values.Values);
            // Ordinal comparison orders by character code, so uppercase sorts before lowercase:
            // "APC" precedes "AntiAir" ('P' < 'n') and "MCV" precedes "Medic" ('C' < 'e').
            sorted.Sort((left, right) => string.CompareOrdinal(left.Id, right.Id));
            // ReadOnlyDictionary wraps values without copying it; no other reference to values
            // leaves this constructor, so the registry cannot change after initialization.
            Registry = new ReadOnlyDictionary<string, UnitDefinition>(values);
            // All holds the same instances as Registry, only ordered by ID.
            All = new ReadOnlyCollection<UnitDefinition>(sorted);
        }

        /// <summary>Looks up a definition by ID; returns false for a null or unknown ID.</summary>
        public static bool TryGet(string id, out UnitDefinition definition)
        {
            // Dictionary lookups throw on a null key, so a null ID is answered here as a plain
            // miss.
            if (id == null)
            {
                definition = null;
                return false;
            }

            // Case-sensitive ordinal lookup; definition is null when the ID is not registered.
            return Registry.TryGetValue(id, out definition);
        }

        /// <summary>Gets a definition by ID; throws for a null or unknown ID.</summary>
        public static UnitDefinition Get(string id)
        {
            // A null ID is rejected before the lookup, so the caller gets ArgumentNullException
            // naming id.
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            // Unknown IDs, including ones that differ only by case, raise KeyNotFoundException
            // with the ID in the message.
            if (!Registry.TryGetValue(id, out var definition))
                throw new KeyNotFoundException("Unit definition not found: " + id);

            return definition;
        }
        // <generated-end>
    }
}
