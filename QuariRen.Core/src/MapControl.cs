using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuariRen.Core
{
    /// <summary>
    /// UI-free resource field for territorial control. Represents a single resource cell with initialized state and validation.
    /// </summary>
    public readonly struct ResourceFieldCell : IEquatable<ResourceFieldCell>
    {
        /// <summary>
        /// Cell index on the X axis. Field grid coordinate.
        /// </summary>
        public int CellX { get; }

        /// <summary>
        /// Cell index on the Z axis. Field grid coordinate.
        /// </summary>
        public int CellZ { get; }

        /// <summary>
        /// Current amount in cell. Zero means depleted one-time resource source.
        /// </summary>
        public double Amount { get; }

        /// <summary>
        /// Maximum original amount of cell. Always positive initialized resources.
        /// </summary>
        public double MaxAmount { get; }

        /// <summary>
        /// Validates resource field has been explicitly constructed and initialized.
        /// </summary>
        public bool IsInitialized => MaxAmount > 0.0;

        /// <summary>
        /// Create a deterministic resource cell grid mapping.
        /// </summary>
        /// <param name="cellX">Grid field X coordinate.</param>
        /// <param name="cellZ">Grid field Z coordinate.</param>
        /// <param name="amount">Current remaining ore inside the cell.</param>
        /// <param name="maxAmount">Original map maximum for this cell.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when cell coordinates exceed bounds or amounts are invalid.</exception>
        public ResourceFieldCell(int cellX, int cellZ, double amount, double maxAmount)
        {
            // The 2048 cap equals the largest grid side MapBlueprint allows, so any cell passing
            // here can still be rejected later against the actual grid width and height.
            if (cellX < 0 || cellX >= 2048 || cellZ < 0 || cellZ >= 2048)
            {
                throw new ArgumentOutOfRangeException(nameof(cellX), "Resource cell coordinates out of bounds.");
            }

            // Finiteness is checked before the range tests because NaN compares false against
            // every bound and would slip through them.
            if (!CoreLimits.Finite(amount) || !CoreLimits.Finite(maxAmount))
            {
                throw new ArgumentException("Resource amounts must be finite.");
            }

            // 9007199254740991 is 2^53 - 1, the largest integer a double holds exactly; amounts
            // above it would lose whole units when carried through JSON or Lua numbers.
            if (amount < 0.0 || maxAmount <= 0.0 || amount > maxAmount || maxAmount > 9007199254740991.0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Invalid resource amounts.");
            }

            CellX = cellX;
            CellZ = cellZ;
            Amount = amount;
            MaxAmount = maxAmount;
        }

        /// <summary>
        /// Value equality implementation of initialized resource fields.
        /// </summary>
        public bool Equals(ResourceFieldCell other)
        {
            // Amounts use double.Equals so NaN equals NaN and equality stays consistent with
            // GetHashCode; the constructor already rejects NaN.
            return CellX == other.CellX
                && CellZ == other.CellZ
                && Amount.Equals(other.Amount)
                && MaxAmount.Equals(other.MaxAmount);
        }

        /// <summary>
        /// Compare with polymorphic object configurations.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is ResourceFieldCell other && Equals(other);
        }

        /// <summary>
        /// Low level hash for resource distribution configuration maps.
        /// </summary>
        public override int GetHashCode()
        {
            // CellZ is shifted by 16 so cells with swapped coordinates, such as (1, 2) and (2, 1),
            // usually hash apart; both fit in 11 bits, so the shift loses nothing.
            return CellX ^ (CellZ << 16) ^ Amount.GetHashCode() ^ MaxAmount.GetHashCode();
        }
    }

    /// <summary>
    /// Provenance data stating exactly how a map blueprint was authored, including algorithm, revision, tape, and seed.
    /// Used to guarantee deterministic content lineage traceability.
    /// </summary>
    public readonly struct BlueprintProvenance : IEquatable<BlueprintProvenance>
    {
        /// <summary>
        /// Algorithm identifier of how content was created or transformed.
        /// </summary>
        public string Algorithm { get; }

        /// <summary>
        /// Revision of the algorithm or operator.
        /// </summary>
        public string Revision { get; }

        /// <summary>
        /// Identifier of the input tape used. Can be empty if not applicable.
        /// </summary>
        public string TapeId { get; }

        /// <summary>
        /// Seed or cursor value. Bounded to exact-safe boundaries for Lua/JSON.
        /// </summary>
        public long SeedOrCursor { get; }

        /// <summary>
        /// True when provenance has been explicitly validated.
        /// </summary>
        public bool IsInitialized => !string.IsNullOrEmpty(Algorithm) && !string.IsNullOrEmpty(Revision);

        /// <summary>
        /// Construct and validate a blueprint provenance.
        /// </summary>
        /// <param name="algorithm">Algorithm identifier string.</param>
        /// <param name="revision">Algorithm revision string.</param>
        /// <param name="tapeId">Input tape identifier (can be null or empty).</param>
        /// <param name="seedOrCursor">Seed or cursor value.</param>
        /// <exception cref="ArgumentException">Thrown if lengths exceed bounds or contain control characters.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if seedOrCursor is negative or exceeds exact-safe maximum.</exception>
        public BlueprintProvenance(string algorithm, string revision, string? tapeId, long seedOrCursor)
        {
            // Algorithm and Revision must be non-empty because IsInitialized depends on them to
            // tell a constructed value from default(BlueprintProvenance).
            if (!StringValidation.IsValidBoundedString(algorithm, 128, false))
            {
                throw new ArgumentException("Algorithm must be non-empty bounded string without control characters.", nameof(algorithm));
            }

            if (!StringValidation.IsValidBoundedString(revision, 128, false))
            {
                throw new ArgumentException("Revision must be non-empty bounded string without control characters.", nameof(revision));
            }

            // Null is normalized to empty before validation, so a null TapeId and an empty one
            // give the same value, the same equality and the same canonical bytes.
            if (!StringValidation.IsValidBoundedString(tapeId ?? string.Empty, 128, true))
            {
                throw new ArgumentException("TapeId exceeds length cap or contains control characters.", nameof(tapeId));
            }

            // The seed uses the same 2^53 - 1 ceiling as resource amounts, so it round-trips
            // exactly through JSON and Lua numbers; negative values are rejected too.
            if (seedOrCursor < 0 || seedOrCursor > 9007199254740991L)
            {
                throw new ArgumentOutOfRangeException(nameof(seedOrCursor), "SeedOrCursor must be between 0 and MaxExactInteger.");
            }

            Algorithm = algorithm;
            Revision = revision;
            TapeId = tapeId ?? string.Empty;
            SeedOrCursor = seedOrCursor;
        }

        /// <summary>
        /// Value equality implementation of provenance.
        /// </summary>
        public bool Equals(BlueprintProvenance other)
        {
            return string.Equals(Algorithm, other.Algorithm, StringComparison.Ordinal)
                && string.Equals(Revision, other.Revision, StringComparison.Ordinal)
                && string.Equals(TapeId, other.TapeId, StringComparison.Ordinal)
                && SeedOrCursor == other.SeedOrCursor;
        }

        /// <summary>
        /// Object-level equality.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is BlueprintProvenance other && Equals(other);
        }

        /// <summary>
        /// Calculated deterministic hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // Only Algorithm and the seed are hashed; equal values still hash alike because Equals
            // compares a superset of these fields.
            return (Algorithm != null ? StringComparer.Ordinal.GetHashCode(Algorithm) : 0) ^ SeedOrCursor.GetHashCode();
        }
    }

    /// <summary>
    /// Core UI-free container defining a complete, valid, initialized blueprint of a map.
    /// All spatial components are bounded, checked, and validated to provide deterministic mission updates,
    /// with no engine side-effects. No user strings in semantic protocol decisions.
    /// </summary>
    public sealed class MapBlueprint
    {
        /// <summary>
        /// Base identifier prefix of this canonical hashing model.
        /// </summary>
        private const string CanonicalPrefix = "CC_MAP_BLUEPRINT_V2";

        // Deterministic list of valid map environments.
        private static readonly HashSet<string> ValidBiomes = new HashSet<string>(StringComparer.Ordinal)
        {
            "temperate",
            "desert",
            "arctic",
            "river",
            "wasteland"
        };

        /// <summary>
        /// The name or identifier of the defined map.
        /// </summary>
        public string MapName { get; }

        /// <summary>
        /// Selected map environment. Must be one of: temperate, desert, arctic, river, wasteland.
        /// </summary>
        public string Biome { get; }

        /// <summary>
        /// Simulation content release stamp or semantic parameter version.
        /// </summary>
        public string ContentRevision { get; }

        /// <summary>
        /// Native simulation rule revision stamp under which these blueprints were designed.
        /// </summary>
        public string RulesRevision { get; }

        /// <summary>
        /// Computed deterministic SHA256 hash of the canonical blueprint bytes, lowercase hex.
        /// </summary>
        public string BlueprintHash { get; }

        /// <summary>
        /// Provenance of this blueprint definition.
        /// </summary>
        public BlueprintProvenance Provenance { get; }

        /// <summary>
        /// Map width boundaries, in 2D top-down simulation layout world units.
        /// </summary>
        public double MapWidth { get; }

        /// <summary>
        /// Map height boundaries, in 2D top-down simulation layout world units.
        /// </summary>
        public double MapHeight { get; }

        /// <summary>
        /// Distance in world units of each grid tile representing navigational resolution.
        /// </summary>
        public double GridSize { get; }

        /// <summary>
        /// Integral number of horizontal navigation tiles.
        /// </summary>
        public int GridWidth { get; }

        /// <summary>
        /// Integral number of vertical navigation tiles.
        /// </summary>
        public int GridHeight { get; }

        /// <summary>
        /// Recommended aerial cruising height clearance for air units.
        /// </summary>
        public double AirCruiseHeight { get; }

        /// <summary>
        /// Bounded immutable list of base sites.
        /// </summary>
        public ReadOnlyCollection<BaseSite> BaseSites { get; }

        /// <summary>
        /// Bounded immutable list of map obstacles and navigation constraints.
        /// </summary>
        public ReadOnlyCollection<ObstacleGeometry> Obstacles { get; }

        /// <summary>
        /// Bounded immutable list of initialized, finite resource cells.
        /// </summary>
        public ReadOnlyCollection<ResourceFieldCell> ResourceFields { get; }

        /// <summary>
        /// Construct and validate a complete map blueprint.
        /// </summary>
        /// <param name="mapName">Bounded safe identifier or name of the map.</param>
        /// <param name="biome">Map environment biome.</param>
        /// <param name="contentRevision">Simulation parameter revision.</param>
        /// <param name="rulesRevision">Native simulation rules revision.</param>
        /// <param name="mapWidth">Map width dimension.</param>
        /// <param name="mapHeight">Map height dimension.</param>
        /// <param name="gridSize">Navigation grid size.</param>
        /// <param name="airCruiseHeight">Air unit cruising height.</param>
        /// <param name="baseSites">Sequence to read base sites from.</param>
        /// <param name="obstacles">Sequence to read obstacles from.</param>
        /// <param name="resourceFields">Sequence to read resource cells from.</param>
        /// <param name="provenance">Authored provenance data.</param>
        /// <param name="blueprintHash">Optional blueprint hash value. If provided, must match computed canonical hash.</param>
        /// <exception cref="ArgumentException">Thrown when metadata contains empty/null strings, control characters, or revision is mismatch.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when dimensions, coordinates, or counts exceed simulation limits.</exception>
        public MapBlueprint(
            string mapName,
            string biome,
            string contentRevision,
            string rulesRevision,
            double mapWidth,
            double mapHeight,
            double gridSize,
            double airCruiseHeight,
            IEnumerable<BaseSite>? baseSites,
            IEnumerable<ObstacleGeometry>? obstacles,
            IEnumerable<ResourceFieldCell>? resourceFields,
            BlueprintProvenance provenance,
            string? blueprintHash = null)
        {
            if (!StringValidation.IsValidBoundedString(mapName, 128, false))
            {
                throw new ArgumentException("Map name required, bounded without control chars.", nameof(mapName));
            }

            // Biome is matched ordinally and case-sensitively here, while MapFeatureLayout trims
            // and lower-cases it, so only the exact lowercase names pass this check.
            if (biome == null || !ValidBiomes.Contains(biome))
            {
                throw new ArgumentException("Biome must be one of: temperate, desert, arctic, river, wasteland.", nameof(biome));
            }

            if (!StringValidation.IsValidBoundedString(contentRevision, 128, false))
            {
                throw new ArgumentException("Content revision required, bounded without control chars.", nameof(contentRevision));
            }

            if (!StringValidation.IsValidBoundedString(rulesRevision, 128, false))
            {
                throw new ArgumentException("Rules revision required, bounded without control chars.", nameof(rulesRevision));
            }

            if (!CoreLimits.Finite(mapWidth) || !CoreLimits.Finite(mapHeight) || !CoreLimits.Finite(gridSize) || !CoreLimits.Finite(airCruiseHeight))
            {
                throw new ArgumentException("Map parameters must be finite.");
            }

            if (mapWidth <= 0.0 || mapHeight <= 0.0 || mapWidth > 1000000.0 || mapHeight > 1000000.0)
            {
                throw new ArgumentOutOfRangeException(nameof(mapWidth), "Map dimensions out of bounds.");
            }

            // A grid size of at least 1 and no larger than either side guarantees both grid
            // dimensions floor to at least 1; the next check keeps them at most 2048.
            if (gridSize < 1.0 || gridSize > mapWidth || gridSize > mapHeight)
            {
                throw new ArgumentOutOfRangeException(nameof(gridSize), "Grid size out of bounds.");
            }

            // Floor drops any partial last tile, so a 1000 by 700 map with grid size 64 gives a 15
            // by 10 grid.
            int computedGridWidth = (int)Math.Floor(mapWidth / gridSize);
            int computedGridHeight = (int)Math.Floor(mapHeight / gridSize);

            if (computedGridWidth < 1 || computedGridHeight < 1 || computedGridWidth > 2048 || computedGridHeight > 2048)
            {
                throw new ArgumentOutOfRangeException(nameof(gridSize), "Grid dimension out of bounds.");
            }

            if (airCruiseHeight < 0.0 || airCruiseHeight > 1000000.0)
            {
                throw new ArgumentOutOfRangeException(nameof(airCruiseHeight), "Air cruise height out of bounds.");
            }

            // The check rejects default(BlueprintProvenance), whose null strings would otherwise
            // reach the canonical encoding as empty strings.
            if (!provenance.IsInitialized)
            {
                throw new ArgumentException("Provenance cannot be default/uninitialized.", nameof(provenance));
            }

            // Properties are assigned before the collections are checked, but a failed check
            // throws from the constructor, so no partly built instance escapes.
            MapName = mapName;
            Biome = biome;
            ContentRevision = contentRevision;
            RulesRevision = rulesRevision;
            MapWidth = mapWidth;
            MapHeight = mapHeight;
            GridSize = gridSize;
            GridWidth = computedGridWidth;
            GridHeight = computedGridHeight;
            AirCruiseHeight = airCruiseHeight;
            Provenance = provenance;

            // Bound and validate BaseSites.
            List<BaseSite> boundedSites = EnumerateBounded(baseSites, 16, nameof(baseSites));
            HashSet<int> seenTeamIds = new HashSet<int>();
            for (int i = 0; i < boundedSites.Count; i++)
            {
                BaseSite site = boundedSites[i];
                if (!site.IsInitialized)
                {
                    throw new ArgumentException("Base site is uninitialized default.", nameof(baseSites));
                }

                // Base positions are checked against the world-unit map size, inclusive at the far
                // edge, not against the grid.
                if (site.Position.X < 0 || site.Position.Z < 0 || site.Position.X > mapWidth || site.Position.Z > mapHeight)
                {
                    throw new ArgumentOutOfRangeException(nameof(baseSites), "Base site outside map bounds.");
                }

                // Team IDs must be unique because each team may own at most one base site.
                if (!seenTeamIds.Add(site.TeamId))
                {
                    throw new ArgumentException($"Duplicate base site teamId: {site.TeamId}.", nameof(baseSites));
                }
            }
            BaseSites = boundedSites.AsReadOnly();

            // Bound and validate Obstacles.
            List<ObstacleGeometry> boundedObs = EnumerateBounded(obstacles, 2048, nameof(obstacles));
            for (int i = 0; i < boundedObs.Count; i++)
            {
                if (!boundedObs[i].IsInitialized)
                {
                    throw new ArgumentException("Obstacle is uninitialized default.", nameof(obstacles));
                }
            }
            Obstacles = boundedObs.AsReadOnly();

            // Bound and validate ResourceFields.
            List<ResourceFieldCell> boundedResources = EnumerateBounded(resourceFields, 8192, nameof(resourceFields));
            HashSet<long> seenCells = new HashSet<long>();
            for (int i = 0; i < boundedResources.Count; i++)
            {
                ResourceFieldCell cell = boundedResources[i];
                if (!cell.IsInitialized)
                {
                    throw new ArgumentException("Resource cell is uninitialized default.", nameof(resourceFields));
                }

                // Negative coordinates cannot reach this point because the ResourceFieldCell
                // constructor rejects them, so only the upper bound against this map's grid is
                // checked.
                if (cell.CellX >= computedGridWidth || cell.CellZ >= computedGridHeight)
                {
                    throw new ArgumentOutOfRangeException(nameof(resourceFields), "Resource cell outside grid dimensions.");
                }

                // X goes in the high 32 bits and Z in the low 32 bits; the uint cast stops sign
                // extension from overwriting the X half. Cell (3, 5) becomes key
                // 0x0000000300000005.
                long coordKey = (((long)cell.CellX) << 32) | (uint)cell.CellZ;
                if (!seenCells.Add(coordKey))
                {
                    throw new ArgumentException($"Duplicate resource cell coordinates: ({cell.CellX}, {cell.CellZ}).", nameof(resourceFields));
                }
            }
            ResourceFields = boundedResources.AsReadOnly();

            // The hash is computed after every property is set because ToCanonicalBytes reads from
            // this instance's properties.
            string computedHash = ComputeHash(ToCanonicalBytes());
            // A supplied hash is only compared, never trusted: the stored BlueprintHash is always
            // the computed one, and a null argument skips the comparison.
            if (blueprintHash != null && !string.Equals(blueprintHash, computedHash, StringComparison.Ordinal))
            {
                throw new ArgumentException("Supplied blueprintHash does not match computed canonical SHA256.", nameof(blueprintHash));
            }
            BlueprintHash = computedHash;
        }

        /// <summary>
        /// Resource-bounded iteration of a collection, enforcing a maximum capacity before filling the list.
        /// </summary>
        private static List<T> EnumerateBounded<T>(IEnumerable<T>? source, int maxCap, string paramName)
        {
            // The list is filled as the sequence is read, so a long or endless source fails after
            // maxCap items instead of being fully enumerated.
            List<T> valid = new List<T>();
            if (source == null)
            {
                return valid;
            }

            foreach (T item in source)
            {
                // The cap check runs before Add, so exactly maxCap items are accepted and item
                // maxCap + 1 throws.
                if (valid.Count >= maxCap)
                {
                    throw new ArgumentOutOfRangeException(paramName, $"Collection exceeds maximum capacity of {maxCap}.");
                }

                valid.Add(item);
            }

            return valid;
        }

        /// <summary>
        /// Deterministic lexicographical-binary row-major encoding of the blueprint.
        /// </summary>
        public byte[] ToCanonicalBytes()
        {
            // Collection order is encoded as given, so the same sites, obstacles or cells in
            // another order produce a different hash.
            return BuildCanonicalBytes(
                MapName, Biome, ContentRevision, RulesRevision,
                MapWidth, MapHeight, GridSize, GridWidth, GridHeight,
                AirCruiseHeight, Provenance, BaseSites, Obstacles, ResourceFields);
        }

        /// <summary>
        /// Allocation-bounded canonical row-major bytes builder from validated counts and components.
        /// </summary>
        private static byte[] BuildCanonicalBytes(
            string mapName, string biome, string contentRevision, string rulesRevision,
            double mapWidth, double mapHeight, double gridSize, int gridWidth, int gridHeight,
            double airCruiseHeight, BlueprintProvenance provenance,
            IReadOnlyList<BaseSite> sites, IReadOnlyList<ObstacleGeometry> obs, IReadOnlyList<ResourceFieldCell> resources)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, new UTF8Encoding(false, true)))
            {
                // BinaryWriter writes each string with a length prefix, so adjacent strings cannot
                // run together into the same byte sequence.
                bw.Write(CanonicalPrefix);
                bw.Write(mapName ?? string.Empty);
                bw.Write(biome ?? string.Empty);
                bw.Write(contentRevision ?? string.Empty);
                bw.Write(rulesRevision ?? string.Empty);
                // Doubles are written as raw IEEE 754 bits, so values that print the same but
                // differ in the last bit hash differently.
                bw.Write(mapWidth);
                bw.Write(mapHeight);
                bw.Write(gridSize);
                bw.Write(gridWidth);
                bw.Write(gridHeight);
                bw.Write(airCruiseHeight);
                bw.Write(provenance.Algorithm ?? string.Empty);
                bw.Write(provenance.Revision ?? string.Empty);
                bw.Write(provenance.TapeId ?? string.Empty);
                bw.Write(provenance.SeedOrCursor);

                int siteCount = sites != null ? sites.Count : 0;
                // Each collection is preceded by its count so the section boundaries stay
                // unambiguous in the byte stream.
                bw.Write(siteCount);
                for (int i = 0; i < siteCount; i++)
                {
                    BaseSite site = sites![i];
                    bw.Write(site.TeamId);
                    bw.Write(site.Position.X);
                    // Position.Y is hashed even though the bounds check only covers X and Z.
                    bw.Write(site.Position.Y);
                    bw.Write(site.Position.Z);
                    bw.Write(site.ApronSize);
                }

                int obsCount = obs != null ? obs.Count : 0;
                bw.Write(obsCount);
                for (int i = 0; i < obsCount; i++)
                {
                    ObstacleGeometry o = obs![i];
                    bw.Write((int)o.Kind);
                    bw.Write(o.Name ?? string.Empty);
                    bw.Write(o.CenterX);
                    bw.Write(o.CenterZ);
                    bw.Write(o.SizeX);
                    bw.Write(o.SizeZ);
                    bw.Write(o.Height);
                    bw.Write(o.ClearancePadding);
                    bw.Write(o.BlocksNavigation);
                }

                int resCount = resources != null ? resources.Count : 0;
                bw.Write(resCount);
                for (int i = 0; i < resCount; i++)
                {
                    ResourceFieldCell cell = resources![i];
                    bw.Write(cell.CellX);
                    bw.Write(cell.CellZ);
                    bw.Write(cell.Amount);
                    bw.Write(cell.MaxAmount);
                }

                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Compute lowercase hexadecimal representation of the SHA-256 hash of canonical bytes.
        /// </summary>
        public static string ComputeHash(byte[] canonicalBytes)
        {
            if (canonicalBytes == null)
            {
                throw new ArgumentNullException(nameof(canonicalBytes));
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(canonicalBytes);
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" pads each byte to two lowercase hex digits, so the 32-byte digest
                    // becomes a fixed 64-character string that can be compared ordinally.
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
