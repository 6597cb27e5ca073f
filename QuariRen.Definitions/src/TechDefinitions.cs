/*
 * Builds the tech tree from building rows with prerequisites and unit rows tied to the building
 * that produces them, all keyed by ASCII identifiers. Row constructors validate ids through
 * TechIdPolicy and pass prerequisites to PrerequisiteApi for normalizing. During static
 * initialization, TechDefinitions turns the fixed row tables into ordinal, case-sensitive
 * dictionaries and Id-sorted lists, and it exposes TryGet and Get lookups for each kind. An
 * invalid or duplicate id throws while the class initializes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    // Immutable typed row for a building entry in the tech tree.
    //   - non-null valid Id
    //   - null, neutral sentinel or valid Prerequisite
    //   - building IDs are unique (enforced by the registry)
    public sealed class BuildingTechDefinition
    {
    /// <summary>
    /// Accepts a prerequisite either as the single string or as the list. Both are handed to
    /// PrerequisiteApi.NormalizeBuilding, whose result becomes Prerequisites; only the single
    /// string is checked against the id rule here.
    /// </summary>
    public BuildingTechDefinition(string id, string prerequisite, IReadOnlyList<string> prerequisites = null)
    {
        if (id == null) { throw new ArgumentNullException(nameof(id)); }
        if (!TechIdPolicy.Ok(id)) { throw new ArgumentException("invalid building id", nameof(id)); }
        // The literal "__neutral__" is let through explicitly because its leading underscore would
        // fail TechIdPolicy. OilDerrick uses it.
        if (prerequisite != null && prerequisite != "__neutral__" && !TechIdPolicy.Ok(prerequisite)) { throw new ArgumentException("invalid prerequisite", nameof(prerequisite)); }
        Id = id;
        Prerequisites = PrerequisiteApi.NormalizeBuilding(prerequisite, prerequisites, "prerequisites");
    }
        public string Id { get; }
        public IReadOnlyList<string> Prerequisites { get; }
        /// <summary>
        /// Computed on each read from Prerequisites rather than stored, so it always reflects the
        /// stored list.
        /// </summary>
        public string Prerequisite => PrerequisiteApi.SingleOrNull(Prerequisites);
    }

    // Immutable typed row for a unit entry in the tech tree.
    //   - ProducedAt must be a valid ID (same rules as building IDs)
    //   - Prerequisites are optional
    public sealed class UnitTechDefinition
    {
    /// <summary>
    /// Unlike a building, a unit requires producedAt, which must pass the id rule. Prerequisites
    /// exist only in list form and are normalized by PrerequisiteApi.NormalizeUnit.
    /// </summary>
    public UnitTechDefinition(string id, string producedAt, IReadOnlyList<string> prerequisites = null)
    {
        if (id == null) { throw new ArgumentNullException(nameof(id)); }
        if (!TechIdPolicy.Ok(id)) { throw new ArgumentException("invalid unit id", nameof(id)); }
        if (producedAt == null) { throw new ArgumentNullException(nameof(producedAt)); }
        if (!TechIdPolicy.Ok(producedAt)) { throw new ArgumentException("invalid producedAt", nameof(producedAt)); }
        Id = id;
        ProducedAt = producedAt;
        Prerequisites = PrerequisiteApi.NormalizeUnit(prerequisites, "prerequisites");
    }
        public string Id { get; }
        public string ProducedAt { get; }
        public IReadOnlyList<string> Prerequisites { get; }
        public string Prerequisite => PrerequisiteApi.SingleOrNull(Prerequisites);
    }

    // Deterministic in-process identifier validator for building
    // and unit IDs. Pattern: ^[A-Za-z][A-Za-z0-9_]{0,63}$.
    internal static class TechIdPolicy
    {
        /// <summary>
        /// The length is checked before v[0] is read, so an empty string returns false rather than
        /// throwing. The character ranges are ASCII only: "AATower" passes, "9Lives" fails on its
        /// first character, "Oil-Derrick" fails at '-', and accented letters fail too. Returning a
        /// bool rather than throwing lets each caller choose its exception.
        /// </summary>
        public static bool Ok(string v)
        {
            if (v is null || v.Length < 1 || v.Length > 64) { return false; }
            char c = v[0];
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) { return false; }
            for (int i = 1; i < v.Length; i++)
            {
                char d = v[i];
                if (!((d >= 'A' && d <= 'Z') || (d >= 'a' && d <= 'z') ||
                      (d >= '0' && d <= '9') || d == '_'))
                {
                    return false;
                }
            }
            return true;
        }
    }

    // Static accessor over the embedded tech-tree registry of buildings
    // and units.
    public static class TechDefinitions
    {
        public const string SchemaFamily      = "quariren.gameplay-data";
        public const int    SchemaVersion     = 2;
        public const int    ProtocolVersion   = 1;
        public const string RulesVersion      = "1.1.0";
        public const string Kind              = "tech";
        public const long   ContentRevision   = 3L;
        public static long? PreviousContentRevision { get; } = 2L;

        /// <summary>
        /// Ordinal map from source paths to fixed strings, wrapped read-only so callers cannot
        /// alter it.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, string> _sh = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal){["src/shared/config/TechTree.luau"]="c646ab6cdd055808f43d7446765e9137a0b66fa4335b9dc7e9465f02c8057766",["src/shared/config/UnitConfig.luau"]="bd734096234300367d3a3ec8516208bcce75971cde02ede9265fd21ae1e3f282",["src/shared/config/BuildingConfig.luau"]="6b2a7c69d43db066adbf68999837e355c34b3d555bec1f903fa98729359ff800"});
        public static IReadOnlyDictionary<string, string> SourceHashes { get { return _sh; } }

        public const string ConstructionYard = "ConstructionYard";
        /// <summary>
        /// Holds the same id string as ConstructionYard.
        /// </summary>
        public const string NonBuildable = "ConstructionYard";

        /// <summary>
        /// Static field initializers run top to bottom. _b and _u must be assigned before AllB and
        /// AllU read them, so these four lines must keep this order. An exception thrown while
        /// building any of them fails the whole type initializer.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, BuildingTechDefinition> _b=BuildB();
        private static readonly ReadOnlyDictionary<string, UnitTechDefinition> _u=BuildU();
        private static readonly ReadOnlyCollection<BuildingTechDefinition> _ab=AllB();
        private static readonly ReadOnlyCollection<UnitTechDefinition> _au=AllU();
        public static IReadOnlyDictionary<string, BuildingTechDefinition> Buildings { get { return _b; } }
        public static IReadOnlyDictionary<string, UnitTechDefinition> Units { get { return _u; } }
        public static IReadOnlyList<BuildingTechDefinition> AllBuildings { get { return _ab; } }
        public static IReadOnlyList<UnitTechDefinition> AllUnits { get { return _au; } }

        public static bool TryGetBuilding(string id, out BuildingTechDefinition definition)
        {
            // Dictionary lookups throw on a null key, so null is reported as absent.
            if (id is null) { definition = null; return false; }
            return Buildings.TryGetValue(id, out definition);
        }
        /// <summary>
        /// Throwing counterpart of TryGetBuilding: null gives ArgumentNullException and an unknown
        /// id gives KeyNotFoundException.
        /// </summary>
        public static BuildingTechDefinition GetBuilding(string id)
        {
            if (id is null) { throw new ArgumentNullException(nameof(id)); }
            if (!Buildings.TryGetValue(id, out BuildingTechDefinition d))
            {
                throw new KeyNotFoundException("unknown building id");
            }
            return d;
        }

        public static bool TryGetUnit(string id, out UnitTechDefinition definition)
        {
            if (id is null) { definition = null; return false; }
            return Units.TryGetValue(id, out definition);
        }
        public static UnitTechDefinition GetUnit(string id)
        {
            if (id is null) { throw new ArgumentNullException(nameof(id)); }
            if (!Units.TryGetValue(id, out UnitTechDefinition d))
            {
                throw new KeyNotFoundException("unknown unit id");
            }
            return d;
        }

        // Registries are built from the row tables; the read-only list
        // views are sorted ordinally by Id.
        private static ReadOnlyDictionary<string, BuildingTechDefinition> BuildB()
        {
            Dictionary<string,BuildingTechDefinition> d = new Dictionary<string,BuildingTechDefinition>(StringComparer.Ordinal);
            // Dictionary.Add throws ArgumentException on a repeated Id, which is how building ids
            // are kept unique; a duplicate row would fail type initialization.
            foreach(BuildingTechDefinition row in RowsB()){d.Add(row.Id,row);}
            return new ReadOnlyDictionary<string,BuildingTechDefinition>(d);
        }
        /// <summary>
        /// Same as BuildB but for units. Because the two registries are separate dictionaries, a
        /// unit id may equal a building id.
        /// </summary>
        private static ReadOnlyDictionary<string, UnitTechDefinition> BuildU()
        {
            Dictionary<string,UnitTechDefinition> d = new Dictionary<string,UnitTechDefinition>(StringComparer.Ordinal);
            foreach(UnitTechDefinition row in RowsU()){d.Add(row.Id,row);}
            return new ReadOnlyDictionary<string,UnitTechDefinition>(d);
        }
        private static ReadOnlyCollection<BuildingTechDefinition> AllB()
        {
            List<BuildingTechDefinition> l = new List<BuildingTechDefinition>(_b.Values);
            // Ordinal order compares UTF-16 code units, so uppercase sorts before lowercase.
            // "AATower" comes before "Airfield", and in the unit list "MCV" precedes "Medic".
            l.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
            return new ReadOnlyCollection<BuildingTechDefinition>(l);
        }
        private static ReadOnlyCollection<UnitTechDefinition> AllU()
        {
            List<UnitTechDefinition> l = new List<UnitTechDefinition>(_u.Values);
            l.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
            return new ReadOnlyCollection<UnitTechDefinition>(l);
        }
    private static BuildingTechDefinition[] RowsB()
    {
        // Row order here carries no meaning, since lookups go through the dictionary and
        // AllBuildings is re-sorted. A row may name a prerequisite declared further down, as
        // AATower does with CommunicationsCenter. NuclearSilo passes no single prerequisite and a
        // two-entry list instead.
        return new[] {
            new BuildingTechDefinition("ConstructionYard", null, null),
            new BuildingTechDefinition("PowerPlant", null, null),
            new BuildingTechDefinition("Barracks", "PowerPlant", null),
            new BuildingTechDefinition("Refinery", "PowerPlant", null),
            new BuildingTechDefinition("TiberiumSilo", "Refinery", null),
            new BuildingTechDefinition("WarFactory", "Refinery", null),
            new BuildingTechDefinition("GuardTower", "Barracks", null),
            new BuildingTechDefinition("AntiTankBunker", "WarFactory", null),
            new BuildingTechDefinition("AATower", "CommunicationsCenter", null),
            new BuildingTechDefinition("Wall", null, null),
            new BuildingTechDefinition("Mine", null, null),
            new BuildingTechDefinition("ServiceDepot", "WarFactory", null),
            new BuildingTechDefinition("OilDerrick", "__neutral__", null),
            new BuildingTechDefinition("Airfield", "CommunicationsCenter", null),
            new BuildingTechDefinition("CommunicationsCenter", "Refinery", null),
            new BuildingTechDefinition("NuclearSilo", null, new string[] { "CommunicationsCenter", "Airfield" })
        };
    }
    private static UnitTechDefinition[] RowsU()
    {
        // Units with no extra prerequisites pass an empty array rather than null. Each producedAt
        // value names a building row from RowsB: Barracks, WarFactory, Refinery or Airfield.
        return new[] {
            new UnitTechDefinition("Minigunner", "Barracks", new string[0]),
            new UnitTechDefinition("RocketSoldier", "Barracks", new string[0]),
            new UnitTechDefinition("Grenadier", "Barracks", new string[0]),
            new UnitTechDefinition("Flamethrower", "Barracks", new string[] { "Refinery" }),
            new UnitTechDefinition("AttackDog", "Barracks", new string[0]),
            new UnitTechDefinition("Sniper", "Barracks", new string[] { "CommunicationsCenter" }),
            new UnitTechDefinition("Engineer", "Barracks", new string[0]),
            new UnitTechDefinition("Medic", "Barracks", new string[] { "CommunicationsCenter" }),
            new UnitTechDefinition("Humvee", "WarFactory", new string[0]),
            new UnitTechDefinition("MediumTank", "WarFactory", new string[0]),
            new UnitTechDefinition("HeavyTank", "WarFactory", new string[] { "ServiceDepot" }),
            new UnitTechDefinition("Harvester", "Refinery", new string[0]),
            new UnitTechDefinition("Artillery", "WarFactory", new string[] { "CommunicationsCenter" }),
            new UnitTechDefinition("AntiAir", "WarFactory", new string[] { "CommunicationsCenter" }),
            new UnitTechDefinition("RepairVehicle", "WarFactory", new string[] { "ServiceDepot" }),
            new UnitTechDefinition("SupplyTruck", "WarFactory", new string[] { "ServiceDepot" }),
            new UnitTechDefinition("Decoy", "WarFactory", new string[0]),
            new UnitTechDefinition("MCV", "WarFactory", new string[] { "CommunicationsCenter" }),
            new UnitTechDefinition("APC", "WarFactory", new string[] { "Barracks" }),
            new UnitTechDefinition("Fighter", "Airfield", new string[0]),
            new UnitTechDefinition("Gunship", "Airfield", new string[0]),
            new UnitTechDefinition("Bomber", "Airfield", new string[] { "ServiceDepot" })
        };
    }
    }
}
