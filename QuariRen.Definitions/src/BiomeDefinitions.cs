/*
 * Defines the fixed set of biome presentation profiles and a static registry over them.
 * BiomeDefinition's constructor runs its arguments through BiomeValidation before storing
 * anything, so any instance that exists holds a known id, a name equal to that id, and in-range
 * materials, counts and fog distance. BiomeDefinitions' static constructor builds one row per id
 * in authored order through BuildRow. It then exposes those same instances three ways: as the
 * ordered id list, as an ordinal-keyed dictionary and as a list sorted by id. Every collection is
 * a read-only wrapper built once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Definitions
{
    /// <summary>
    /// Read-only immutable schema for a single biome's presentation profile. Construction is always
    /// validated against the closed biome-id set.
    /// </summary>
    public sealed class BiomeDefinition
    {
        /// <summary>
        /// Backing field for WaterColor; null is a valid stored value, and the desert row is the
        /// one row that passes it.
        /// </summary>
        private readonly Rgb24? _waterColor;

        /// <summary>
        /// Every check runs before any property is assigned, so a rejected argument throws and no
        /// partly filled object escapes. Colors are not checked; Rgb24 and Rgb24? values are stored
        /// as given.
        /// </summary>
        public BiomeDefinition(
            string id,
            string name,
            string displayName,
            BiomeMaterial groundMaterial,
            Rgb24 groundColor,
            BiomeMaterial roadMaterial,
            Rgb24 roadColor,
            Rgb24? waterColor,
            BiomeMaterial cliffMaterial,
            Rgb24 cliffColor,
            bool hasRiver,
            int bridgeCount,
            BiomeFoliage foliageType,
            int foliageCount,
            Rgb24 ambientColor,
            Rgb24 outdoorAmbient,
            Rgb24 fogColor,
            double fogEnd)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            // The known-id set uses ordinal comparison, so "desert" is accepted while "Desert" or
            // "desert " throws ArgumentException.
            if (!BiomeValidation.IsKnownId(id)) throw new ArgumentException("unknown biome id: " + id, nameof(id));
            if (name == null) throw new ArgumentNullException(nameof(name));
            // Ordinal equality is required: with id "river", a name of "River" throws.
            if (!string.Equals(name, id, StringComparison.Ordinal))
                throw new ArgumentException("biome name must equal id", nameof(name));
            BiomeValidation.ValidateDisplayName(displayName);
            BiomeValidation.ValidateMaterial(groundMaterial, nameof(groundMaterial));
            BiomeValidation.ValidateMaterial(roadMaterial, nameof(roadMaterial));
            BiomeValidation.ValidateMaterial(cliffMaterial, nameof(cliffMaterial));
            BiomeValidation.ValidateFoliage(foliageType, nameof(foliageType));
            // Bridge and foliage counts share the range 0 through 1000000000, and a negative count
            // throws ArgumentOutOfRangeException. No check ties HasRiver to BridgeCount.
            BiomeValidation.ValidateCount(bridgeCount, nameof(bridgeCount));
            BiomeValidation.ValidateCount(foliageCount, nameof(foliageCount));
            // fogEnd must lie in (0, 1e9]: 800.0 passes, while 0.0, NaN and either infinity throw.
            BiomeValidation.ValidateBounded(fogEnd, nameof(fogEnd));

            Id = id;
            Name = name;
            DisplayName = displayName;
            GroundMaterial = groundMaterial;
            GroundColor = groundColor;
            RoadMaterial = roadMaterial;
            RoadColor = roadColor;
            _waterColor = waterColor;
            CliffMaterial = cliffMaterial;
            CliffColor = cliffColor;
            HasRiver = hasRiver;
            BridgeCount = bridgeCount;
            FoliageType = foliageType;
            FoliageCount = foliageCount;
            AmbientColor = ambientColor;
            OutdoorAmbient = outdoorAmbient;
            FogColor = fogColor;
            FogEnd = fogEnd;
        }

        /// <summary>Closed stable biome id. <see cref="BiomeDefinitions.Get"/>'s
        /// exact-match lookup key.</summary>
        public string Id { get; }

        /// <summary>Biome name. Always equal to <see cref="Id"/>.</summary>
        public string Name { get; }

        /// <summary>Non-empty, length-bounded display label without control characters.</summary>
        public string DisplayName { get; }

        /// <summary>Ground-tile replacement material.</summary>
        public BiomeMaterial GroundMaterial { get; }

        /// <summary>Ground-tile replacement color, RRGGBB.</summary>
        public Rgb24 GroundColor { get; }

        /// <summary>Road-tile replacement material.</summary>
        public BiomeMaterial RoadMaterial { get; }

        /// <summary>Road-tile replacement color, RRGGBB.</summary>
        public Rgb24 RoadColor { get; }

        /// <summary>Water-tile color, RRGGBB, or <see langword="null"/> for biomes whose row
        /// never replaces water presentation.</summary>
        public Rgb24? WaterColor
        {
            get { return _waterColor; }
        }

        /// <summary>Cliff material.</summary>
        public BiomeMaterial CliffMaterial { get; }

        /// <summary>Cliff color, RRGGBB.</summary>
        public Rgb24 CliffColor { get; }

        /// <summary>Whether this biome presents a river basin.</summary>
        public bool HasRiver { get; }

        /// <summary>Non-negative bridge count.</summary>
        public int BridgeCount { get; }

        /// <summary>Foliage species drawn for this biome.</summary>
        public BiomeFoliage FoliageType { get; }

        /// <summary>Non-negative deterministic foliage prop count.</summary>
        public int FoliageCount { get; }

        /// <summary>Ambient light color, RRGGBB.</summary>
        public Rgb24 AmbientColor { get; }

        /// <summary>Outdoor ambient light color, RRGGBB.</summary>
        public Rgb24 OutdoorAmbient { get; }

        /// <summary>Fog color, RRGGBB.</summary>
        public Rgb24 FogColor { get; }

        /// <summary>Fog end distance; must be finite and positive.</summary>
        public double FogEnd { get; }
    }

    /// <summary>
    /// Shared argument checks for BiomeDefinition and the BiomeDefinitions static constructor. The
    /// Validate methods return nothing on success and throw on failure, while IsKnownId only
    /// reports.
    /// </summary>
    internal static class BiomeValidation
    {
        /// <summary>
        /// Must hold every id that BiomeDefinitions authors. An id listed there but missing here
        /// makes its BiomeDefinition constructor throw during type initialization.
        /// </summary>
        private static readonly HashSet<string> KnownIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "temperate",
            "desert",
            "arctic",
            "river",
            "wasteland",
        };

        internal static bool IsKnownId(string id)
        {
            return id != null && KnownIds.Contains(id);
        }

        internal static void ValidateDisplayName(string displayName)
        {
            if (displayName == null) throw new ArgumentNullException(nameof(displayName));
            // Length counts UTF-16 code units: a 4096-char label passes, a 4097-char label throws,
            // and the empty string throws.
            if (displayName.Length < 1 || displayName.Length > 4096)
                throw new ArgumentException("displayName length out of range", nameof(displayName));
            // No control characters.
            for (int i = 0; i < displayName.Length; i++)
            {
                // Each char is tested as a UTF-16 unit. Codes 0 to 31, 127 and 128 to 159 are
                // rejected, so a tab or newline fails while letters and the space (32) pass.
                int cp = displayName[i];
                bool controlChar = cp < 32 || cp == 127 || (cp >= 128 && cp <= 159);
                if (controlChar) throw new ArgumentException("displayName contains a control character", nameof(displayName));
            }
        }

        internal static void ValidateMaterial(BiomeMaterial material, string paramName)
        {
            // Casting to int catches values a caller could create by casting an arbitrary integer
            // to the enum; for example, (BiomeMaterial)9 throws.
            int raw = (int)material;
            if (raw < 0 || raw > 8) throw new ArgumentOutOfRangeException(paramName);
        }

        internal static void ValidateFoliage(BiomeFoliage foliage, string paramName)
        {
            // Same scheme for foliage, with the accepted raw range 0 through 5.
            int raw = (int)foliage;
            if (raw < 0 || raw > 5) throw new ArgumentOutOfRangeException(paramName);
        }

        internal static void ValidateCount(int count, string paramName)
        {
            if (count < 0 || count > 1000000000)
                throw new ArgumentOutOfRangeException(paramName);
        }

        internal static void ValidateBounded(double value, string paramName)
        {
            // NaN fails both ordered comparisons, so without the explicit IsNaN test it would slip
            // through. For example, 36.0 passes, while 0.0 and -1.0 throw.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 || value > 1e9)
                throw new ArgumentOutOfRangeException(paramName);
        }
    }

    /// <summary>
    /// Read-only registry of the biome presentation profiles, keyed by biome id.
    /// </summary>
    public static class BiomeDefinitions
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into any assembly that
        /// references them when that assembly is built.
        /// </summary>
        public const string SchemaFamily = "quariren.gameplay-data";
        public const int SchemaVersion = 1;
        public const int ProtocolVersion = 1;
        public const string RulesVersion = "1.1.0";
        public const string Kind = "biomes";
        public const long ContentRevision = 3L;

        /// <summary>
        /// Assigned only in the static constructor and exposed read-only through matching getter
        /// properties.
        /// </summary>
        private static readonly long? PreviousRevision;
        private static readonly double ApronSize;
        private static readonly ReadOnlyDictionary<string, string> SourceHashTable;
        private static readonly ReadOnlyCollection<string> OrderList;
        private static readonly ReadOnlyDictionary<string, BiomeDefinition> RegistryInstance;
        private static readonly ReadOnlyCollection<BiomeDefinition> AllInstance;

        /// <summary>
        /// Runs once before first use of any member. If any step throws (the apron bound check,
        /// BuildRow's unknown-id case or a duplicate key in registry.Add), initialization fails,
        /// and every later access to the type throws TypeInitializationException.
        /// </summary>
        static BiomeDefinitions()
        {
            PreviousRevision = 2L;
            ApronSize = 36.0;
            // Applies the same (0, 1e9] bound used for fog distance, and 36.0 passes. nameof
            // supplies the public property's name for the exception.
            BiomeValidation.ValidateBounded(ApronSize, nameof(BaseApronSize));
            SourceHashTable = BuildSourceHashes();

            // Authored order, returned as-is by List. Each id here must be accepted by both
            // BiomeValidation and BuildRow.
            var order = new List<string>
            {
                "temperate",
                "desert",
                "arctic",
                "river",
                "wasteland",
            };
            OrderList = new ReadOnlyCollection<string>(order);

            var registry = new Dictionary<string, BiomeDefinition>(StringComparer.Ordinal);
            // Dictionary.Add throws on a repeated key, so a duplicate id in the order list fails
            // initialization instead of replacing a row.
            foreach (var id in order)
            {
                registry.Add(id, BuildRow(id));
            }
            RegistryInstance = new ReadOnlyDictionary<string, BiomeDefinition>(registry);

            // Dictionary value order is not guaranteed, so All is sorted ordinally by Id: arctic,
            // desert, river, temperate, wasteland, versus the authored temperate, desert, arctic,
            // river, wasteland. Registry and All share the same instances.
            var all = new List<BiomeDefinition>(registry.Values);
            all.Sort((left, right) => string.CompareOrdinal(left.Id, right.Id));
            AllInstance = new ReadOnlyCollection<BiomeDefinition>(all);
        }

        public static long? PreviousContentRevision
        {
            get { return PreviousRevision; }
        }

        public static IReadOnlyDictionary<string, string> SourceHashes
        {
            get { return SourceHashTable; }
        }

        public static double BaseApronSize
        {
            get { return ApronSize; }
        }

        /// <summary>Biome ids in authored order.</summary>
        public static IReadOnlyList<string> List
        {
            get { return OrderList; }
        }

        public static IReadOnlyDictionary<string, BiomeDefinition> Registry
        {
            get { return RegistryInstance; }
        }

        /// <summary>All biomes, sorted ordinally by id.</summary>
        public static IReadOnlyList<BiomeDefinition> All
        {
            get { return AllInstance; }
        }

        /// <summary>
        /// A null id returns false with a null definition instead of reaching the dictionary, which
        /// throws ArgumentNullException for null keys. Lookup is ordinal and case-sensitive, so
        /// "Arctic" misses.
        /// </summary>
        public static bool TryGet(string id, out BiomeDefinition definition)
        {
            if (id == null)
            {
                definition = null;
                return false;
            }
            return RegistryInstance.TryGetValue(id, out definition);
        }

        /// <summary>
        /// Throwing counterpart of TryGet: a null id gives ArgumentNullException, and an unknown id
        /// gives KeyNotFoundException with the id in its message.
        /// </summary>
        public static BiomeDefinition Get(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            BiomeDefinition definition;
            if (!RegistryInstance.TryGetValue(id, out definition))
                throw new KeyNotFoundException("unknown biome id: " + id);
            return definition;
        }

        /// <summary>
        /// Built once during type initialization; callers only ever receive the read-only wrapper
        /// through SourceHashes.
        /// </summary>
        private static ReadOnlyDictionary<string, string> BuildSourceHashes()
        {
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "src/shared/config/MapConfig.luau", "a503beeb84bfb7f75819a0ce626f098811ee610af0ca0523395ae51b3491f935" },
            };
            return new ReadOnlyDictionary<string, string>(hashes);
        }

        /// <summary>
        /// Maps each known id to its fixed row, passing the id twice because BiomeDefinition
        /// requires name to equal id. Among the five rows, only desert has no water color, and only
        /// river sets HasRiver with two bridges.
        /// </summary>
        private static BiomeDefinition BuildRow(string id)
        {
            switch (id)
            {
                case "temperate":
                    return new BiomeDefinition(
                        "temperate", "temperate", "Temperate Woodlands",
                        BiomeMaterial.Grass, new Rgb24(68, 110, 58),
                        BiomeMaterial.Ground, new Rgb24(112, 94, 72),
                        new Rgb24(42, 96, 128),
                        BiomeMaterial.Rock, new Rgb24(92, 95, 98),
                        false, 0,
                        BiomeFoliage.Pine, 36,
                        new Rgb24(70, 75, 70), new Rgb24(120, 130, 120), new Rgb24(190, 210, 220),
                        1200.0);
                case "desert":
                    return new BiomeDefinition(
                        "desert", "desert", "Desert Badlands",
                        BiomeMaterial.Sand, new Rgb24(208, 172, 122),
                        BiomeMaterial.Rock, new Rgb24(165, 132, 92),
                        null,
                        BiomeMaterial.Sandstone, new Rgb24(175, 102, 68),
                        false, 0,
                        BiomeFoliage.Cactus, 24,
                        new Rgb24(85, 75, 65), new Rgb24(145, 135, 115), new Rgb24(225, 205, 175),
                        1000.0);
                case "arctic":
                    return new BiomeDefinition(
                        "arctic", "arctic", "Arctic Tundra",
                        BiomeMaterial.Snow, new Rgb24(235, 240, 248),
                        BiomeMaterial.Ice, new Rgb24(165, 205, 225),
                        new Rgb24(60, 110, 145),
                        BiomeMaterial.Rock, new Rgb24(120, 128, 138),
                        false, 0,
                        BiomeFoliage.SnowPine, 30,
                        new Rgb24(75, 80, 95), new Rgb24(130, 140, 160), new Rgb24(215, 225, 240),
                        900.0);
                case "river":
                    return new BiomeDefinition(
                        "river", "river", "River Basin Crossings",
                        BiomeMaterial.Grass, new Rgb24(62, 105, 54),
                        BiomeMaterial.Ground, new Rgb24(115, 98, 75),
                        new Rgb24(38, 92, 126),
                        BiomeMaterial.Rock, new Rgb24(88, 92, 96),
                        true, 2,
                        BiomeFoliage.Deciduous, 32,
                        new Rgb24(68, 74, 70), new Rgb24(118, 128, 118), new Rgb24(185, 205, 215),
                        1100.0);
                case "wasteland":
                    return new BiomeDefinition(
                        "wasteland", "wasteland", "Crystal Wasteland",
                        BiomeMaterial.Basalt, new Rgb24(44, 44, 48),
                        BiomeMaterial.CrackedLava, new Rgb24(62, 58, 55),
                        new Rgb24(30, 120, 50),
                        BiomeMaterial.Rock, new Rgb24(35, 35, 38),
                        false, 0,
                        BiomeFoliage.TiberiumTree, 18,
                        new Rgb24(45, 60, 48), new Rgb24(85, 110, 85), new Rgb24(80, 120, 85),
                        800.0);
                // Reached only for an id outside the five cases; during initialization, that means
                // the order list and this switch disagree.
                default:
                    throw new ArgumentException("unknown biome id: " + id, nameof(id));
            }
        }
    }
}
