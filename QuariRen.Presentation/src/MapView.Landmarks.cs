/*
 * Groups map obstacles whose names parse as landmark pieces by their seed and measures each
 * group's bounding box. Each group becomes a footprint circle, returned as centre and squared
 * radius. When the style carries an environment palette, each landmark also gets its own holder
 * object under a shared "[Landmarks]" parent, with a seeded ring of clutter props around its rim.
 * Airfield radar landmarks also try to place a runway, and any runway placed is recorded in
 * _runways. The rest of the file declares fields, name tables and small helper types shared by the
 * MapView partial class.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;
using Random = System.Random;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        /// <summary>
        /// Returns one (centre X, centre Z, squared radius) entry per distinct landmark seed, in
        /// ascending seed order. _runways is cleared first, so after any call it holds only runways
        /// placed by that call.
        /// </summary>
        private System.Collections.Generic.List<(
            double Cx,
            double Cz,
            double Radius2
        )> BuildLandmarks(MapBlueprint blueprint, MapViewStyle style)
        {
            var landmarks =
                new System.Collections.Generic.List<(double, double, double)>();
            _runways.Clear();
            if (blueprint?.Obstacles == null)
                return landmarks;
            // A SortedDictionary is used so landmarks, and the objects spawned for them, are
            // processed in ascending seed order whatever order the obstacles arrive in.
            var accumulators =
                new System.Collections.Generic.SortedDictionary<
                    int,
                    (
                        double sumX,
                        double sumZ,
                        int count,
                        double minX,
                        double minZ,
                        double maxX,
                        double maxZ,
                        (LandmarkArchetype kind, uint mix) rest
                    )
                >();
            for (int i = 0; i < blueprint.Obstacles.Count; i++)
            {
                var obstacle = blueprint.Obstacles[i];
                if (
                    !MapFeatureLayout.TryParseLandmark(
                        obstacle.Name,
                        out int seed,
                        out LandmarkArchetype kind,
                        out LandmarkRole role,
                        out int pieceIndex,
                        out int pieceCount
                    )
                )
                    continue;
                // For a new seed TryGetValue yields a default tuple, and a count of 0 marks it.
                // The bounds are then set to MaxValue/MinValue so the first piece sets them
                // outright, and the kind is taken from that first piece only.
                accumulators.TryGetValue(seed, out var a);
                if (a.count == 0)
                {
                    a.minX = a.minZ = double.MaxValue;
                    a.maxX = a.maxZ = double.MinValue;
                    a.rest.kind = kind;
                }
                a.sumX += obstacle.CenterX;
                a.sumZ += obstacle.CenterZ;
                a.count++;
                // Bounds cover each piece's full extent, half its size on either side of its
                // centre.
                a.minX = Math.Min(a.minX, obstacle.CenterX - obstacle.SizeX * 0.5);
                a.maxX = Math.Max(a.maxX, obstacle.CenterX + obstacle.SizeX * 0.5);
                a.minZ = Math.Min(a.minZ, obstacle.CenterZ - obstacle.SizeZ * 0.5);
                a.maxZ = Math.Max(a.maxZ, obstacle.CenterZ + obstacle.SizeZ * 0.5);
                // Order-dependent rolling hash of piece indices that wraps in uint. For example,
                // pieces 2 then 5 give (0*31+2)*31+5 = 67.
                a.rest.mix = a.rest.mix * 31u + (uint)pieceIndex;
                accumulators[seed] = a;
            }
            if (accumulators.Count == 0)
                return landmarks;
            var palette = style.EnvironmentPalette;
            GameObject griffinHolder = null;
            foreach (var (seed, a) in accumulators)
            {
                // The centre is the bounding-box midpoint, not the average of the piece centres.
                var cx = (a.minX + a.maxX) * 0.5;
                var cz = (a.minZ + a.maxZ) * 0.5;
                // The radius is half the box diagonal plus 6, but never below 32. For example, a
                // 40 by 30 box has diagonal 50, giving 25+6 = 31, which is raised to 32 and stored
                // as 1024.
                var footprintRadius = Math.Max(
                    32.0,
                    0.5
                        * Math.Sqrt(
                            (a.maxX - a.minX) * (a.maxX - a.minX)
                                + (a.maxZ - a.minZ) * (a.maxZ - a.minZ)
                        )
                        + 6.0
                );
                // The circle is added before the palette check, so footprints are returned even
                // when no props can be spawned.
                landmarks.Add((cx, cz, footprintRadius * footprintRadius));
                if (palette == null)
                    continue;
                // The shared parent is created lazily under _viewRoot, so it exists only if at
                // least one landmark is decorated.
                if (griffinHolder == null)
                {
                    griffinHolder = new GameObject("[Landmarks]");
                    griffinHolder.transform.SetParent(_viewRoot.transform, false);
                }
                var holder = new GameObject($"[Landmark_{seed}_{a.rest.kind}]");
                holder.transform.SetParent(griffinHolder.transform, false);
                    // A non-null result from TryPlaceRunway is kept in _runways; a null result
                    // leaves nothing behind.
                    if (a.rest.kind == LandmarkArchetype.AirfieldRadar)
                    {
                        var runway = TryPlaceRunway(
                            blueprint,
                            palette,
                            cx,
                            cz,
                            footprintRadius,
                            a.rest.mix,
                            holder.transform
                        );
                        if (runway.HasValue)
                            _runways.Add(runway.Value);
                    }
                    // The generator seed depends only on the piece hash and the landmark seed, so
                    // the same blueprint yields the same props. The unchecked casts let the
                    // multiplication wrap instead of throwing.
                    var rng = new Random(unchecked((int)a.rest.mix ^ (seed * unchecked((int)0x9E3779B1))));
                    // Crash sites get 12–15 props and every other archetype 5–7. The upper bound
                    // of Next is exclusive.
                    var clutter =
                        (a.rest.kind == LandmarkArchetype.CrashSite)
                            ? 12 + rng.Next(4)
                            : 5 + rng.Next(3);
                    // A position that fails the walkability test is not retried, so fewer than
                    // clutter props may appear. The rejected attempt also skips its prop-pick and
                    // rotation draws, which shifts the random values used by later props.
                    for (int piece = 0; piece < clutter; piece++)
                    {
                        var angle = rng.NextDouble() * Math.PI * 2.0;
                        // Props land in a ring from 55% to 90% of the footprint radius. With
                        // radius 32 that is 17.6 to 28.8 units from the centre.
                        var distance = footprintRadius * (0.55 + rng.NextDouble() * 0.35);
                        var px = cx + Math.Cos(angle) * distance;
                        var pz = cz + Math.Sin(angle) * distance;
                        if (!IsWalkableWorld(px, pz))
                            continue;
                        var instance = SpawnLandmarkProp(
                            palette.GetClutterProp(rng.Next()),
                            new Vector3((float)px, 0f, (float)pz),
                            Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f),
                            Vector3.one,
                            holder.transform
                        );
                        // Instances wider than 1.6 units horizontally are shrunk uniformly.
                        if (instance != null)
                            ClampHorizontalRadius(instance, 1.6f);
                    }
            }
            return landmarks;
        }

        /// <summary>
        /// Converts world X/Z to a grid cell by floor division and reads the row-major _walkable
        /// array. For example, with a grid size of 4, x = 10 maps to column 2. With no grid
        /// everything counts as walkable; points outside the grid count as not walkable.
        /// </summary>
        private bool IsWalkableWorld(double x, double z)
        {
            if (_walkable == null || _gridSize <= 0f)
                return true;
            var gx = (int)Math.Floor(x / _gridSize);
            var gz = (int)Math.Floor(z / _gridSize);
            if (gx < 0 || gz < 0 || gx >= _gridW || gz >= _gridH)
                return false;
            return _walkable[gz * _gridW + gx];
        }

        /// <summary>
        /// Scales the object uniformly so its horizontal radius becomes maxRadius. For example, a
        /// radius of 3.2 with a maximum of 1.6 halves the scale. Radii of 0.01 or less are left
        /// alone to avoid dividing by a near-zero value.
        /// </summary>
        private static void ClampHorizontalRadius(GameObject go, float maxRadius)
        {
            var radius = HorizontalRadius(go);
            if (radius > maxRadius && radius > 0.01f)
                go.transform.localScale *= maxRadius / radius;
        }

        /// <summary>
        /// Returns null for a null prefab. Otherwise it sets the local transform and disables every
        /// collider, inactive children included, so the spawned props do not collide.
        /// </summary>
        private GameObject SpawnLandmarkProp(
            GameObject prefab,
            Vector3 localPos,
            Quaternion localRot,
            Vector3 localScale,
            Transform parent
        )
        {
            if (prefab == null)
                return null;
            var instance = UnityEngine.Object.Instantiate(prefab, parent);
            instance.transform.localPosition = localPos;
            instance.transform.localRotation = localRot;
            instance.transform.localScale = localScale;
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            return instance;
        }

        public string DecorStats { get; private set; } = "";

        /// <summary>
        /// Runway rectangles placed by the latest BuildLandmarks call.
        /// </summary>
        private readonly System.Collections.Generic.List<Rect> _runways = new();

        /// <summary>
        /// Static name-fragment tables grouped by kind, shared by all MapView instances.
        /// </summary>
        private static readonly string[] CraterLikeNames =
        {
            "Crater",
            "Ground_Round",
            "Pebbles"
        };
        private static readonly string[] HillMeshes =
        {
            "Hill",
            "Mound_Large",
            "Mound_Ramp"
        };
        private static readonly string[] MoundMeshes =
        {
            "Mound",
            "Rubble_Pile",
            "SandEdge",
            "Ground_Hill"
        };
        private static readonly string[] DuneMeshes =
        {
            "SandDunes",
            "SandEdge"
        };
        private static readonly string[] RidgeMeshes =
        {
            "Mountains_Snow",
            "Mountain",
            "Ridge"
        };
        private static readonly string[] SpireMeshes =
        {
            "Spire"
        };
        // Vegetation and ground dressing that is never raised as relief.
        private static readonly string[] NeverReliefMeshes =
        {
            "Fern",
            "Plant",
            "RiverSide",
            "Tree",
            "Pine",
            "Ground_White",
            "Brick_Debris"
        };
        private static readonly string[] AircraftWreckMeshes =
        {
            "Plane",
            "Jet",
            "Heli"
        };
        private static readonly string[] RadarMeshes =
        {
            "Radar",
            "Satellite",
            "Antenna"
        };
        private static readonly string[] GeneratorMeshes =
        {
            "Generator",
            "Fuel",
            "Crate",
            "Barrel"
        };
        // Flat infrastructure (runways, helipads).
        private static readonly string[] FlatInfrastructure =
        {
            "Runway",
            "Helipad"
        };

        /// <summary>
        /// Holds a list of horizontal cell runs.
        /// </summary>
        private sealed class WaterPlan
        {
            public readonly System.Collections.Generic.List<RectRun> Runs = new();
        }

        /// <summary>
        /// Immutable span of cells from StartX to EndX on grid row RowZ.
        /// </summary>
        private readonly struct RectRun
        {
            public RectRun(int startX, int endX, int rowZ)
            {
                StartX = startX;
                EndX = endX;
                RowZ = rowZ;
            }

            public int StartX { get; }
            public int EndX { get; }
            public int RowZ { get; }
        }

        /// <summary>
        /// A mesh kept together with vertex and normal arrays.
        /// </summary>
        private sealed class ResourceChunk
        {
            public Mesh Mesh;
            public Vector3[] Vertices;
            public Vector3[] Normals;
        }

        /// <summary>
        /// Names of container objects and name prefixes, kept together with the flag colour
        /// property IDs.
        /// </summary>
        private static readonly string[] FogPropContainers =
        {
            "[Landmarks]",
            "[GroundFeatures]",
            "[RiverBankRocks]",
            "[Foliage]",
            "[MapBorders]",
            "[BoundaryHaze]",
            "[BaseFlags]"
        };
        private static readonly string[] FogPropPrefixes = { "Rock_", "Custom_", "Bridge_", "BaseApron_" };
        private static readonly int FlagBaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int FlagColorId = Shader.PropertyToID("_Color");
        private int _fogChangeSeen = -1;

        private readonly System.Collections.Generic.List<Texture2D> _ownedTextures =
            new();

        private readonly System.Collections.Generic.List<Rect> _apronRects = new();

        private readonly System.Collections.Generic.List<Vector2[]> _roads =
            new();

        /// <summary>Per-base flag anchors (teamId, world XZ).</summary>
        private readonly System.Collections.Generic.List<(int, Vector2)> _flagAnchors =
            new();

        private readonly System.Collections.Generic.List<(
            int team,
            Renderer banner,
            Transform pivot,
            float phase
        )> _flags = new();

        /// <summary>Team of the current flag tint (int.MinValue = never
        /// applied, so the first apply always writes).</summary>
        private int _flagViewerTeam = int.MinValue;
        /// <summary>
        /// The chunk dirty flags are fixed at 256 entries. _resourceCells, _resourceActive and
        /// _resourceSeen are each fixed at 8192 entries.
        /// </summary>
        private readonly System.Collections.Generic.List<ResourceChunk> _resourceChunks =
            new();
        private readonly bool[] _resourceChunkDirty = new bool[256];
        private readonly System.Collections.Generic.Dictionary<int, int> _resourceSlots =
            new();
        private readonly System.Collections.Generic.Stack<int> _freeResourceSlots = new();
        private readonly ResourceCellSnapshot[] _resourceCells =
            new ResourceCellSnapshot[8192];

        private readonly bool[] _resourceActive = new bool[8192];
        private readonly bool[] _resourceSeen = new bool[8192];
        private readonly System.Collections.Generic.Dictionary<int, GameObject> _featureHolders =
            new();
        private readonly System.Collections.Generic.Dictionary<int, GameObject> _bridgeObjects =
            new();

        /// <summary>
        /// A group of renderers with integer bounds MinX..MaxZ and a Shown flag.
        /// </summary>
        private sealed class FogProp
        {
            public Renderer[] Renderers;
            public int MinX,
                MinZ,
                MaxX,
                MaxZ;
            public bool Shown;
        }

        private readonly System.Collections.Generic.HashSet<int> _blueKeys = new();
        /// <summary>
        /// Starts at 96 until it is reassigned.
        /// </summary>
        private int _blueGridWidth = 96;
        private readonly System.Collections.Generic.List<FogProp> _fogProps = new();

        private readonly System.Collections.Generic.List<Material> _ownedMaterials =
            new();

        private readonly System.Collections.Generic.List<Mesh> _ownedMeshes = new();
    }
}
