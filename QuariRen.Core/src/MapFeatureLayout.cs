/*
 * Supplies fixed per-biome relief rules, landmark piece templates, and a naming scheme that lets
 * generated obstacles be recognised later from their name alone. A biome string is normalised and
 * mapped to a list of relief kinds and a count budget. Each relief kind maps to side and height
 * ranges, and each landmark archetype maps to a template of pieces that can be turned with
 * RotateQuarter. ReliefName and LandmarkName encode the identity into an obstacle name;
 * TryParseRelief and TryParseLandmark decode it, and IsFeatureObstacle combines the two.
 * Everything is static: the lookup methods hand back the same array instances on every call, and
 * no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuariRen.Core {
    /// <summary>
    /// One piece of a landmark template: its role, offset from the
    /// landmark centre, footprint and height.
    /// </summary>
    public readonly struct LandmarkPiece {
        public LandmarkRole Role { get; }
        /// <summary>
        /// The offsets are in the template's unrotated frame, relative to the landmark centre, so a
        /// caller can pass them straight to RotateQuarter.
        /// </summary>
        public double OffsetX { get; }
        public double OffsetZ { get; }
        public double SizeX { get; }
        public double SizeZ { get; }
        public double Height { get; }

        /// <summary>
        /// Stores the values as given with no range checks, so default(LandmarkPiece) is a piece
        /// with zero footprint and zero height.
        /// </summary>
        public LandmarkPiece(
            LandmarkRole role,
            double offsetX,
            double offsetZ,
            double sizeX,
            double sizeZ,
            double height) {
            Role = role;
            OffsetX = offsetX;
            OffsetZ = offsetZ;
            SizeX = sizeX;
            SizeZ = sizeZ;
            Height = height;
        }
    }

    /// <summary>
    /// Pure mod-side contract for direct map features. The game
    /// mutator stays generic: it adds terrain heights and ordinary navigation
    /// holes. This layout owns the map's spatial distribution and polygon
    /// footprints. Landmark templates are author shapes; adaptation only
    /// quarter-rotates them and chooses one derived from the map ID.
    /// </summary>
    public static class MapFeatureLayout {
        /// <summary>
        /// The trailing underscore matters: splitting "RF_Hill_7_2" on '_' puts "RF" in part 0, so
        /// the kind lands at part 1 as TryParseRelief expects.
        /// </summary>
        public const string ReliefPrefix = "RF_";

        /// <summary>
        /// There is no underscore after this prefix, so the cluster number follows it directly, as
        /// in "LM2_..." rather than "LM_2_...".
        /// </summary>
        public const string LandmarkPrefix = "LM";

        /// <summary>A two-cell legal corridor next to every feature.</summary>
        public const double ClearancePadding = 2.0;

        public const int LaneMoatCells = 3;

        public const double EdgeMargin = 48.0;
        public const double BaseZoneExtra = 96.0;

        /// <summary>
        /// Every maxHeight in ReliefShape (at most 19) and every template piece height (at most 14)
        /// stays below this value.
        /// </summary>
        public const double MaxFeatureHeight = 20.0;

        /// <summary>Bounded author variation used by deterministic map IDs.</summary>
        public const int MaxVariant = 1048576;

        /// <summary>
        /// The biome is passed through Normalize, so null, blank or unrecognised biomes all get the
        /// temperate list. The river list holds the same three kinds as temperate. The desert list
        /// has Dune twice, so Dune takes two of its four slots.
        /// </summary>
        public static IReadOnlyList<MapReliefKind> ReliefKinds(string biome) {
            switch (Normalize(biome)) {
                case "desert":
                    return DesertKinds;
                case "arctic":
                    return ArcticKinds;
                case "river":
                    return RiverKinds;
                case "wasteland":
                    return WastelandKinds;
                default:
                    return TemperateKinds;
            }
        }

        /// <summary>Deliberately small map-specific relief budget.</summary>
        public static void ReliefBudget(string biome, out int min, out int max) {
            // Wasteland, temperate and any unknown biome all fall to the default branch. For
            // example, " Arctic " normalises to "arctic" and yields min 14, max 18.
            switch (Normalize(biome)) {
                case "desert":
                    min = 16;
                    max = 20;
                    return;
                case "arctic":
                    min = 14;
                    max = 18;
                    return;
                case "river":
                    min = 10;
                    max = 14;
                    return;
                default:
                    min = 12;
                    max = 16;
                    return;
            }
        }

        /// <summary>
        /// elongated is cleared before the switch, so only the Dune and Ridge branches return true.
        /// Rocks, and any kind not listed, falls to the default 18–30 side and 7–11 height.
        /// </summary>
        public static void ReliefShape(
            MapReliefKind kind,
            out int minSide,
            out int maxSide,
            out int minHeight,
            out int maxHeight,
            out bool elongated) {
            elongated = false;
            switch (kind) {
                case MapReliefKind.Hill:
                    minSide = 40;
                    maxSide = 60;
                    minHeight = 11;
                    maxHeight = 16;
                    return;
                case MapReliefKind.Mound:
                    minSide = 24;
                    maxSide = 36;
                    minHeight = 5;
                    maxHeight = 8;
                    return;
                case MapReliefKind.Dune:
                    minSide = 30;
                    maxSide = 44;
                    minHeight = 8;
                    maxHeight = 12;
                    elongated = true;
                    return;
                case MapReliefKind.Ridge:
                    minSide = 26;
                    maxSide = 36;
                    minHeight = 13;
                    maxHeight = 18;
                    elongated = true;
                    return;
                case MapReliefKind.Spire:
                    minSide = 14;
                    maxSide = 20;
                    minHeight = 15;
                    maxHeight = 19;
                    return;
                default:
                    minSide = 18;
                    maxSide = 30;
                    minHeight = 7;
                    maxHeight = 11;
                    return;
            }
        }

        public static IReadOnlyList<LandmarkPiece> Template(
            LandmarkArchetype archetype) {
            // AirfieldRadar has no case of its own; it and any unlisted value fall through to the
            // Airfield template.
            switch (archetype) {
                case LandmarkArchetype.AbandonedFob:
                    return Fob;
                case LandmarkArchetype.RuinedTown:
                    return Town;
                case LandmarkArchetype.TankGraveyard:
                    return Graveyard;
                case LandmarkArchetype.CrashSite:
                    return Crash;
                case LandmarkArchetype.TrenchRedoubt:
                    return Redoubt;
                default:
                    return Airfield;
            }
        }

        /// <summary>Rotate clockwise by Quarter × 90 degrees.</summary>
        public static void RotateQuarter(
            double x,
            double z,
            int quarter,
            out double rx,
            out double rz) {
            // The double modulo maps any int onto 0–3, including negative values. For quarter =
            // -1: -1 % 4 is -1, plus 4 gives 3, and 3 % 4 is 3. Quarter 5 becomes 1. In case 1,
            // (10, 0) becomes (0, 10); in case 2 the point is mirrored through the origin.
            switch (((quarter % 4) + 4) % 4) {
                case 1:
                    rx = -z;
                    rz = x;
                    return;
                case 2:
                    rx = -x;
                    rz = -z;
                    return;
                case 3:
                    rx = z;
                    rz = -x;
                    return;
                default:
                    rx = x;
                    rz = z;
                    return;
            }
        }

        /// <summary>
        /// Enums format by name and the numbers use the invariant culture. Hill, variant 7, index 2
        /// gives "RF_Hill_7_2". A negative variant gives "-7", which contains no underscore and so
        /// still splits into four parts.
        /// </summary>
        public static string ReliefName(MapReliefKind kind, int variant, int index) {
            return string.Format(
                CultureInfo.InvariantCulture,
                ReliefPrefix + "{0}_{1}_{2}",
                kind,
                variant,
                index);
        }

        public static string LandmarkName(
            int cluster,
            LandmarkArchetype archetype,
            LandmarkRole role,
            int piece,
            int variant,
            int quarter) {
            // For example, cluster 2, RuinedTown, CivilianBuilding, piece 4, variant 9, quarter 1
            // yields "LM2_RuinedTown_CivilianBuilding_4_9_1", the exact shape TryParseLandmark
            // splits back apart.
            return string.Format(
                CultureInfo.InvariantCulture,
                LandmarkPrefix + "{0}_{1}_{2}_{3}_{4}_{5}",
                cluster,
                archetype,
                role,
                piece,
                variant,
                quarter);
        }

        /// <summary>Recognize only this generator's relief names.</summary>
        public static bool TryParseRelief(
            string name,
            out MapReliefKind kind,
            out int variant) {
            // The out values are assigned before any early return, so callers receive Hill and 0
            // whenever the method returns false.
            kind = MapReliefKind.Hill;
            variant = 0;
            if (name == null ||
                !name.StartsWith(ReliefPrefix, StringComparison.Ordinal)) {
                return false;
            }

            // "RF_Hill_7_2" splits into ["RF","Hill","7","2"]. The index in part 3 is only
            // counted, never parsed. Enum.TryParse also accepts numeric text, so IsDefined is what
            // turns away a number with no named member. Part 1 is matched case-sensitively because
            // ignoreCase is false.
            string[] parts = name.Split('_');
            return parts.Length == 4 &&
                Enum.TryParse<MapReliefKind>(parts[1], false, out kind) &&
                Enum.IsDefined(typeof(MapReliefKind), kind) &&
                int.TryParse(
                    parts[2],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out variant);
        }

        /// <summary>As <see cref="TryParseRelief"/>, generated landmark
        /// families yield their cluster identity and role from the name.</summary>
        public static bool TryParseLandmark(
            string name,
            out int cluster,
            out LandmarkArchetype archetype,
            out LandmarkRole role,
            out int variant,
            out int quarter) {
            // Defaults are set first so every out value is assigned even on the false paths.
            cluster = 0;
            archetype = LandmarkArchetype.AbandonedFob;
            role = LandmarkRole.MilitaryBuilding;
            variant = 0;
            quarter = 0;
            // Names with an underscore directly after "LM" are turned away before splitting. This
            // keeps the LM-then-cluster-number shape from LandmarkName as the only accepted form.
            if (name == null ||
                !name.StartsWith(LandmarkPrefix, StringComparison.Ordinal) ||
                name.StartsWith("LM_", StringComparison.Ordinal)) {
                return false;
            }

            // Removing the prefix leaves the cluster in part 0. For
            // "LM2_RuinedTown_CivilianBuilding_4_9_1" the parts are 2, RuinedTown,
            // CivilianBuilding, 4, 9, 1. The piece number in part 3 is checked only by the count
            // of six, while variant and quarter come from parts 4 and 5.
            string[] parts = name.Substring(LandmarkPrefix.Length).Split('_');
            return parts.Length == 6 &&
                int.TryParse(
                    parts[0],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out cluster) &&
                Enum.TryParse<LandmarkArchetype>(parts[1], false, out archetype) &&
                Enum.IsDefined(typeof(LandmarkArchetype), archetype) &&
                Enum.TryParse<LandmarkRole>(parts[2], false, out role) &&
                Enum.IsDefined(typeof(LandmarkRole), role) &&
                int.TryParse(
                    parts[4],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out variant) &&
                int.TryParse(
                    parts[5],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out quarter);
        }

        /// <summary>Feature polygons are metadata-free; a recognized map
        /// name alone identifies mod-owned terrain or landmark pieces.</summary>
        public static bool IsFeatureObstacle(ObstacleGeometry o) {
            // These locals exist only to satisfy the out parameters; their values are discarded
            // and just the boolean result is used.
            MapReliefKind kind;
            LandmarkArchetype archetype;
            LandmarkRole role;
            int variant;
            int quarter;
            int cluster;
            // Relief parsing is tried first, and the landmark parser runs only when that fails.
            // Any obstacle whose name fits either pattern counts as a feature, whatever its
            // geometry.
            return o.Name != null &&
                (TryParseRelief(o.Name, out kind, out variant) ||
                 TryParseLandmark(
                    o.Name,
                    out cluster,
                    out archetype,
                    out role,
                    out variant,
                    out quarter));
        }

        /// <summary>
        /// Trimming and lowercasing with the invariant culture makes " Desert " and "DESERT" both
        /// select the desert branches in ReliefKinds and ReliefBudget.
        /// </summary>
        private static string Normalize(string biome) {
            return string.IsNullOrWhiteSpace(biome)
                ? "temperate"
                : biome.Trim().ToLowerInvariant();
        }

        private static readonly MapReliefKind[] TemperateKinds = {
            MapReliefKind.Hill, MapReliefKind.Mound, MapReliefKind.Rocks
        };

        private static readonly MapReliefKind[] DesertKinds = {
            MapReliefKind.Dune, MapReliefKind.Dune,
            MapReliefKind.Rocks, MapReliefKind.Mound
        };

        private static readonly MapReliefKind[] ArcticKinds = {
            MapReliefKind.Ridge, MapReliefKind.Spire, MapReliefKind.Rocks
        };

        private static readonly MapReliefKind[] RiverKinds = {
            MapReliefKind.Hill, MapReliefKind.Mound, MapReliefKind.Rocks
        };

        private static readonly MapReliefKind[] WastelandKinds = {
            MapReliefKind.Rocks, MapReliefKind.Mound, MapReliefKind.Ridge
        };

        /// <summary>
        /// Six pieces around a central military building, with the tower, wreck and tent on the
        /// corners and two sandbag lines.
        /// </summary>
        private static readonly LandmarkPiece[] Fob = {
            new LandmarkPiece(LandmarkRole.MilitaryBuilding, 0, 0, 18, 18, 12),
            new LandmarkPiece(LandmarkRole.Tower, -24, 20, 7, 7, 14),
            new LandmarkPiece(LandmarkRole.Wreck, 24, 20, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Tent, 26, -14, 10, 8, 6),
            new LandmarkPiece(LandmarkRole.Sandbag, -24, -14, 14, 4, 2),
            new LandmarkPiece(LandmarkRole.Sandbag, 0, -26, 14, 4, 2)
        };

        /// <summary>
        /// Ten civilian buildings on rows 28 units apart at Z = 28, 0 and -28, with columns at X =
        /// -42, -14, 14 and 42. The top row has three buildings, the middle row four and the bottom
        /// row three.
        /// </summary>
        private static readonly LandmarkPiece[] Town = {
            new LandmarkPiece(LandmarkRole.CivilianBuilding, -42, 28, 15, 15, 11),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, -14, 28, 15, 15, 11),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, 14, 28, 16, 14, 12),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, -42, 0, 14, 14, 10),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, -14, 0, 16, 16, 12),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, 14, 0, 15, 15, 11),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, 42, 0, 14, 14, 10),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, -14, -28, 14, 15, 10),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, 14, -28, 15, 14, 11),
            new LandmarkPiece(LandmarkRole.CivilianBuilding, 42, -28, 16, 15, 12)
        };

        /// <summary>
        /// Two bunkers in the back row at Z = 22 and six identical 10 by 6 wrecks spread across the
        /// two rows below.
        /// </summary>
        private static readonly LandmarkPiece[] Graveyard = {
            new LandmarkPiece(LandmarkRole.Bunker, -14, 22, 12, 10, 7),
            new LandmarkPiece(LandmarkRole.Bunker, 18, 22, 10, 10, 7),
            new LandmarkPiece(LandmarkRole.Wreck, -28, 0, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Wreck, -8, 0, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Wreck, 12, -2, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Wreck, 32, 0, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Wreck, -18, -20, 10, 6, 4),
            new LandmarkPiece(LandmarkRole.Wreck, 20, -20, 10, 6, 4)
        };

        /// <summary>
        /// The smallest template, with four pieces: a main wreck at the centre, a smaller wreck, a
        /// shelter and a tent.
        /// </summary>
        private static readonly LandmarkPiece[] Crash = {
            new LandmarkPiece(LandmarkRole.AircraftWreck, 0, 0, 22, 12, 6),
            new LandmarkPiece(LandmarkRole.AircraftWreck, 28, 16, 12, 8, 4),
            new LandmarkPiece(LandmarkRole.Shelter, -24, -18, 12, 10, 8),
            new LandmarkPiece(LandmarkRole.Tent, 22, -20, 10, 8, 6)
        };

        /// <summary>
        /// Three 30-long trenches in a line, the middle one 6 units further along Z, with sandbags
        /// ahead, bunkers behind and a tower at the rear.
        /// </summary>
        private static readonly LandmarkPiece[] Redoubt = {
            new LandmarkPiece(LandmarkRole.Trench, -34, 0, 30, 6, 3),
            new LandmarkPiece(LandmarkRole.Trench, 0, 6, 30, 6, 3),
            new LandmarkPiece(LandmarkRole.Trench, 34, 0, 30, 6, 3),
            new LandmarkPiece(LandmarkRole.Sandbag, -17, 20, 14, 4, 2),
            new LandmarkPiece(LandmarkRole.Sandbag, 17, 20, 14, 4, 2),
            new LandmarkPiece(LandmarkRole.Bunker, -24, -22, 12, 10, 7),
            new LandmarkPiece(LandmarkRole.Bunker, 24, -22, 12, 10, 7),
            new LandmarkPiece(LandmarkRole.Tower, 0, -26, 7, 7, 12)
        };

        /// <summary>
        /// Shared by AirfieldRadar and by any archetype value not matched in Template. Its three
        /// buildings sit in a row at Z = 18 and the support pieces sit near Z = -10.
        /// </summary>
        private static readonly LandmarkPiece[] Airfield = {
            new LandmarkPiece(LandmarkRole.Hangar, -26, 18, 18, 14, 10),
            new LandmarkPiece(LandmarkRole.RuinedHangar, 4, 18, 18, 14, 9),
            new LandmarkPiece(LandmarkRole.ControlTower, 30, 18, 10, 10, 14),
            new LandmarkPiece(LandmarkRole.Radar, -28, -10, 8, 8, 12),
            new LandmarkPiece(LandmarkRole.Generator, -8, -10, 6, 6, 5),
            new LandmarkPiece(LandmarkRole.Tent, 12, -12, 10, 8, 6),
            new LandmarkPiece(LandmarkRole.Tent, 32, -12, 10, 8, 6)
        };

        /// <summary>Author-defined guaranteed order: town, airfield, trench redoubt, tank graveyard, fob, then crash.</summary>
        public static readonly LandmarkArchetype[] GuaranteedOrder = {
            LandmarkArchetype.RuinedTown,
            LandmarkArchetype.AirfieldRadar,
            LandmarkArchetype.TrenchRedoubt,
            LandmarkArchetype.TankGraveyard,
            LandmarkArchetype.AbandonedFob,
            LandmarkArchetype.CrashSite
        };
    }
}
