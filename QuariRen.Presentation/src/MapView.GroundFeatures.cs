/*
 * Dresses the map view's ground. It paints a seeded scatter of craters over the playable area and
 * rings the map edge with biome relief models. It also renders relief and landmark obstacles from
 * palette prefabs and places runway strips beside base clusters. The placement tests read view
 * state (road polylines, apron and runway rectangles, the walkable and water grids) and block only
 * against what that state holds when they run. Prefabs are chosen by case-insensitive substrings
 * of their names and then indexed by a variant number, so the same seed and variant yield the same
 * model. BuildGroundFeatures derives one seed from the map name and provenance seed, then gives
 * crater painting and edge relief separate offsets of it.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        /// <summary>
        /// Read-only view of the runway footprints; IsClearForCrater keeps craters off these
        /// rectangles, whose y field holds world z.
        /// </summary>
        public IReadOnlyList<Rect> Runways { get { return _runways; } }

        // Point clearance covering feature footprints: off the road, off construction sites,
        // off water, off impassable ground, and off the blueprint's resource fields.
        private bool RoadAndCellClear(float x, float z, float radius)
        {
            // Points within 2 units of the decor bounds fail; the bounds span _decorW * 2 by
            // _decorH * 2 world units, so with _decorW 100 the allowed x range is 2 to 198, edges
            // excluded.
            if (x < 2f || z < 2f || x > _decorW * 2f - 2f || z > _decorH * 2f - 2f) return false;
            // Road clearance is a fixed 6 units plus the feature radius, compared squared against
            // SegmentDistanceSq so no square root is needed; radius 3 gives a keep-out of 9,
            // tested against 81.
            float keepOut = 6f + radius;
            Vector2 p = new Vector2(x, z);
            for (int r = 0; r < _roads.Count; r++)
            {
                Vector2[] pts = _roads[r];
                // Walks consecutive point pairs; a road with fewer than two points has no segments
                // and never blocks.
                for (int s = 0; s + 1 < pts.Length; s++)
                    if (SegmentDistanceSq(p, pts[s], pts[s + 1]) < keepOut * keepOut) return false;
            }
            for (int a = 0; a < _apronRects.Count; a++)
            {
                Rect rr = _apronRects[a];
                // Each apron rectangle is grown by 2 plus the radius on every side; only points
                // strictly inside the grown rectangle fail, so one exactly on its edge passes.
                if (x > rr.xMin - 2f - radius && x < rr.xMax + 2f + radius
                 && z > rr.yMin - 2f - radius && z < rr.yMax + 2f + radius) return false;
            }
            if (IsWaterAt(x, z)) return false;
            if (_walkable != null && _gridSize > 0f)
            {
                // The cell index is clamped, so a point past the grid tests the nearest edge cell
                // instead of indexing out of range; the array is row-major, iy * _gridW + ix.
                int ix = Mathf.Clamp(Mathf.FloorToInt(x / _gridSize), 0, _gridW - 1);
                int iy = Mathf.Clamp(Mathf.FloorToInt(z / _gridSize), 0, _gridH - 1);
                if (!_walkable[iy * _gridW + ix]) return false;
            }
            // When no blueprint is set, the resource-field test is skipped entirely.
            MapBlueprint bp = CurrentBlueprintForBuild;
            if (bp != null)
            {
                double g = bp.GridSize;
                for (int i = 0; i < bp.ResourceFields.Count; i++)
                {
                    ResourceFieldCell f = bp.ResourceFields[i];
                    // Distance is measured to the cell centre, (CellX + 0.5) * g; with g 8 and
                    // radius 2, clear is 4 + 5 + 2 = 11, so points nearer than 11 units to that
                    // centre fail.
                    double dx = x - (f.CellX + 0.5) * g, dz = z - (f.CellZ + 0.5) * g;
                    double clear = g * 0.5 + 5.0 + radius;
                    if (dx * dx + dz * dz < clear * clear) return false;
                }
            }
            return true;
        }
        /// <summary>The blueprint whose resource fields guard point placement; null when none is set.</summary>
        private MapBlueprint CurrentBlueprintForBuild { get; set; }

        // ------------------------------------------------------------------ lane craters
        /// <summary>Lane-crater scatter — small bowls with an upturned rim (dense and deep on the
        /// wasteland, sparser elsewhere), none on a road, base site, runway, obstacle, resource field
        /// or impassable ground — followed by model relief around the map edge.</summary>
        private void BuildGroundFeatures(MapBlueprint blueprint, MapViewStyle style, List<(double, double, double)> landmarkExclusions)
        {
            if (blueprint == null) return;
            // Trimming and lowercasing lets the biome comparisons below match regardless of case
            // or padding; a null or empty biome counts as temperate.
            string biome = string.IsNullOrEmpty(blueprint.Biome) ? "temperate" : blueprint.Biome.Trim().ToLowerInvariant();
            // The seed XORs the name hash with the low 31 bits of the provenance seed, so the same
            // name and seed reproduce the same craters and relief; a missing name contributes 0.
            int h = (blueprint.MapName != null ? StableHash(blueprint.MapName) : 0) ^ (int)(blueprint.Provenance.SeedOrCursor & 0x7FFFFFFF);
            // Crater and relief draws use different offsets of one seed (999 and 4243), so each
            // gets its own random sequence.
            PaintLaneCraters(blueprint, biome, landmarkExclusions, new System.Random(h + 999));
            // Real model relief from the biome prefabs, scattered just past the playable edge.
            if (style.EnvironmentPalette != null)
                PlaceOuterRelief(blueprint, style.EnvironmentPalette, biome, new System.Random(h + 4243));
        }

        /// <summary>
        /// Polynomial string hash (start 23, times 31 per character) that depends only on the
        /// characters, so it is the same on every run.
        /// </summary>
        private static int StableHash(string s) { int h = 23; for (int i = 0; i < s.Length; i++) h = h * 31 + s[i]; return h; }

        private void PaintLaneCraters(MapBlueprint blueprint, string biome, List<(double, double, double)> landmarks, System.Random rnd)
        {
            // Without a ground painter nothing is painted and no random numbers are drawn.
            if (_painter == null) return;
            // Crater goal per biome: 56 on wasteland, 30 temperate, 24 river, 22 for any other
            // biome.
            int target = biome == "wasteland" ? 56 : (biome == "temperate" ? 30 : biome == "river" ? 24 : biome == "arctic" ? 22 : 22);
            // Candidates stay 30 units inside every map edge; a map 60 units or less across in
            // either direction has no room and gets no craters.
            double pw = blueprint.MapWidth, ph = blueprint.MapHeight, inset = 30;
            if (pw <= inset * 2 || ph <= inset * 2) return;
            int made = 0;
            // Allows 30 attempts per wanted crater, so a crowded map stops with fewer than the
            // goal; wasteland tries at most 1680 points.
            for (int attempts = 0; attempts < target * 30 && made < target; attempts++)
            {
                double x = inset + rnd.NextDouble() * (pw - inset * 2);
                double z = inset + rnd.NextDouble() * (ph - inset * 2);
                // One draw in five makes a large crater of radius 8 to 12; the rest range 4 to 8,
                // widened to 4 to 9 on wasteland.
                float r = (float)(rnd.NextDouble() < 0.2 ? 8.0 + rnd.NextDouble() * 4.0 : 4.0 + rnd.NextDouble() * (biome == "wasteland" ? 5.0 : 4.0));
                // Every attempt uses exactly four random draws, accepted or not, so changing any
                // clearance rule shifts every later crater.
                if (!IsClearForCrater(blueprint, landmarks, x, z, r)) continue;
                PaintCrater((float)x, (float)z, r, biome);
                made++;
            }
        }

        private void PaintCrater(float x, float z, float r, string biome)
        {
            // Three painted layers build the bowl: a wide dirt disc out to 1.45r, a rim ring
            // between 0.68r and 1.08r, and a scorch disc inside 0.7r that takes 0.75 instead of
            // 0.92 on arctic.
            _painter.Disc(MapGroundPainter.Layer.Dirt, x, z, r * 1.45f, 0.6f, 0.75f);
            _painter.Ring(MapGroundPainter.Layer.Rim, x, z, r * 0.68f, r * 1.08f, 0.9f, 0.8f);
            _painter.Disc(MapGroundPainter.Layer.Scorch, x, z, r * 0.7f, biome == "arctic" ? 0.75f : 0.92f, 0.55f);
        }

        private bool IsClearForCrater(MapBlueprint bp, List<(double, double, double)> landmarks, double x, double z, float r)
        {
            // One margin, radius plus 3, grows obstacle and runway boxes below; resource fields
            // add a further 4.
            double margin = r + 3.0;
            for (int i = 0; i < bp.BaseSites.Count; i++)
            {
                BaseSite b = bp.BaseSites[i];
                // Base keep-out is half the apron plus 30, at least 55, plus the crater radius;
                // apron 40 gives max(50, 55) = 55, and radius 6 makes it 61.
                double keep = Math.Max(b.ApronSize * 0.5 + 30.0, 55.0) + r;
                if (Sq(x - b.Position.X) + Sq(z - b.Position.Z) < keep * keep) return false;
            }
            if (landmarks != null)
                for (int i = 0; i < landmarks.Count; i++)
                {
                    // Item3 is treated as a squared radius: its square root plus the crater radius
                    // is the keep-out around (Item1, Item2).
                    double keep = Math.Sqrt(landmarks[i].Item3) + r;
                    if (Sq(x - landmarks[i].Item1) + Sq(z - landmarks[i].Item2) < keep * keep) return false;
                }
            for (int i = 0; i < bp.Obstacles.Count; i++)
            {
                ObstacleGeometry o = bp.Obstacles[i];
                // Obstacles are axis-aligned boxes grown by the margin on each side; the point
                // fails only when inside on both axes.
                if (Math.Abs(x - o.CenterX) < o.SizeX * 0.5 + margin && Math.Abs(z - o.CenterZ) < o.SizeZ * 0.5 + margin) return false;
            }
            double g = bp.GridSize;
            for (int i = 0; i < bp.ResourceFields.Count; i++)
            {
                ResourceFieldCell f = bp.ResourceFields[i];
                // The cell centre must be at least margin + 4, that is r + 7, away; cell size does
                // not widen this keep-out.
                if (Sq(x - (f.CellX + 0.5) * g) + Sq(z - (f.CellZ + 0.5) * g) < Sq(margin + 4.0)) return false;
            }
            for (int i = 0; i < _runways.Count; i++)
            {
                Rect ru = _runways[i];
                if (x > ru.xMin - margin && x < ru.xMax + margin && z > ru.yMin - margin && z < ru.yMax + margin) return false;
            }
            // Road clearance: keep every crater off the drivable lanes.
            double roadClear = 3.5 + r + 1.5;
            for (int i = 0; i < _roads.Count; i++)
                if (DistanceToPolyline(_roads[i], (float)x, (float)z) < roadClear) return false;
            // Tests every blueprint-grid cell that the crater's bounding square touches; x 50, r 6
            // and g 8 span columns floor(44/8) = 5 to floor(56/8) = 7, three columns.
            if (_walkable != null)
            {
                int ix0 = Mathf.FloorToInt((float)((x - r) / g)), ix1 = Mathf.FloorToInt((float)((x + r) / g));
                int iy0 = Mathf.FloorToInt((float)((z - r) / g)), iy1 = Mathf.FloorToInt((float)((z + r) / g));
                for (int iy = iy0; iy <= iy1; iy++)
                    for (int ix = ix0; ix <= ix1; ix++)
                    {
                        // Any touched cell outside the grid rejects the crater, so craters never
                        // hang off the grid.
                        if (ix < 0 || iy < 0 || ix >= _gridW || iy >= _gridH) return false;
                        if (!_walkable[iy * _gridW + ix] || _water[iy * _gridW + ix]) return false;
                    }
            }
            return true;
        }

        // distance from (x, z) to a world polyline's edges
        internal static float DistanceToPolyline(Vector2[] pts, float x, float z)
        {
            // A null or empty polyline returns float.MaxValue, so it never blocks.
            if (pts == null || pts.Length == 0) return float.MaxValue;
            Vector2 p = new Vector2(x, z);
            // Starting from the first point's distance covers a one-point polyline, where the
            // segment loop never runs.
            float best = Vector2.Distance(p, pts[0]);
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                Vector2 a = pts[i], seg = pts[i + 1] - a;
                float len2 = seg.sqrMagnitude;
                // Projects p onto the segment with t clamped to 0..1, keeping the nearest point
                // between the ends; a segment under 1e-6 squared length uses its start. For a
                // (0,0), b (10,0), p (4,3): t 0.4, nearest (4,0), distance 3.
                float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, seg) / len2) : 0f;
                best = Mathf.Min(best, Vector2.Distance(p, a + seg * t));
            }
            return best;
        }

        private static double Sq(double v) { return v * v; }

        // ---------------------------------------------------- real model relief

        // Crater meshes are the lane scatter's job — relief bodies are never a pit
        // (which a distant camera reads as a hole in the map).
        private static bool IsReliefPrefab(GameObject prefab, string biome)
        {
            // A null prefab is never relief; any name containing a CraterLikeNames entry, in any
            // case, is rejected.
            if (prefab == null) return false;
            string n = prefab.name;
            for (int i = 0; i < CraterLikeNames.Length; i++)
                if (n.IndexOf(CraterLikeNames[i], StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Arctic relief also rejects any prefab whose name contains Dirt.
            if (biome == "arctic" && n.IndexOf("Dirt", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        private void PlaceOuterRelief(MapBlueprint blueprint, BiomeEnvironmentPalette pal, string biome, System.Random rnd)
        {
            BiomeEnvironmentPalette.BiomePrefabs bio = pal.GetBiome(biome);
            // A biome missing from the palette, or with no ground features, gets no edge relief
            // and no holder object.
            if (bio == null || bio.groundFeatures == null || bio.groundFeatures.Length == 0) return;
            var pool = new List<GameObject>();
            for (int i = 0; i < bio.groundFeatures.Length; i++)
                if (IsReliefPrefab(bio.groundFeatures[i], biome)) pool.Add(bio.groundFeatures[i]);
            if (pool.Count == 0) return;

            // All edge pieces share one holder under the view root; worldPositionStays false puts
            // it in the root's local frame.
            var holder = new GameObject("[GroundFeatures]");
            holder.transform.SetParent(_viewRoot.transform, false);
            double pw = blueprint.MapWidth, ph = blueprint.MapHeight;
            double perimeter = 2 * (pw + ph);
            // One piece per 42 units of perimeter, clamped to 8..120; a 400 by 300 map has
            // perimeter 1400 and gets 33 pieces.
            int count = Mathf.Clamp((int)(perimeter / 42.0), 8, 120);
            for (int k = 0; k < count; k++)
            {
                // Piece k lands in the first 80% of its own perimeter slot, so neighbours stay at
                // least a fifth of a slot apart.
                double t = (k + rnd.NextDouble() * 0.8) / count * perimeter, x, z, outX, outZ;
                // Runs along z = 0 towards +x, up x = pw towards +z, back along z = ph towards -x,
                // then down x = 0; (outX, outZ) is that edge's outward normal. t = pw + 10 gives
                // (pw, 10), facing +x.
                if (t < pw) { x = t; z = 0; outX = 0; outZ = -1; }
                else if (t < pw + ph) { x = pw; z = t - pw; outX = 1; outZ = 0; }
                else if (t < 2 * pw + ph) { x = pw - (t - pw - ph); z = ph; outX = 0; outZ = 1; }
                else { x = 0; z = ph - (t - 2 * pw - ph); outX = -1; outZ = 0; }

                var go = UnityEngine.Object.Instantiate(pool[rnd.Next(pool.Count)], holder.transform);
                float scale = (float)(1.25 + rnd.NextDouble() * 0.65);
                go.transform.localRotation = Quaternion.Euler(0f, (float)(rnd.NextDouble() * 360.0), 0f);
                go.transform.localScale = new Vector3(scale, scale, scale);
                // Rotation and scale are set before HorizontalRadius measures the model, so the
                // measured radius includes them.
                go.transform.localPosition = Vector3.zero;
                pal.ApplyBiomeMaterial(go, biome);
                // pure set dressing — no collider
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++) cols[i].enabled = false;
                float halfWidth = HorizontalRadius(go);
                // Models with no renderers (radius 0) or wider than 120 are destroyed and skipped,
                // so count is an upper bound on placed pieces.
                if (halfWidth <= 0f || halfWidth > 120f) { DestroyNow(go); continue; }
                // Pushed outward by the radius plus 4 plus up to OuterFeatureBand, so the whole
                // model sits past the playable edge; it is sunk 0.15 below the view plane.
                double depth = halfWidth + 4.0 + rnd.NextDouble() * OuterFeatureBand;
                go.transform.localPosition = new Vector3((float)(x + outX * depth), -0.15f, (float)(z + outZ * depth));
            }
        }

        private static float HorizontalRadius(GameObject go)
        {
            // Inactive children's renderers count too, and the combined world bounds already
            // include rotation and scale.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return 0f;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            Vector3 p = go.transform.position;
            float dx = Mathf.Max(Mathf.Abs(b.min.x - p.x), Mathf.Abs(b.max.x - p.x));
            float dz = Mathf.Max(Mathf.Abs(b.min.z - p.z), Mathf.Abs(b.max.z - p.z));
            // Distance from the pivot to the farthest bounds corner in x and z: dx 3 and dz 4 give
            // 5.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Renders one obstacle from prefabs: relief pieces draw the biome's high ground,
        /// landmark pieces place a structure, fortification, wreck or infrastructure piece; a cube
        /// with the fallback material stands in when no prefab is found. Returns the drawn height
        /// above the view, 0 when the obstacle is not a feature or the model is degenerate.</summary>
        private double RenderFeatureObstacle(MapBlueprint bp, MapViewStyle style, ObstacleGeometry obs, Material fallbackMat)
        {
            BiomeEnvironmentPalette pal = style.EnvironmentPalette;
            string biome = string.IsNullOrEmpty(bp.Biome) ? "temperate" : bp.Biome.Trim().ToLowerInvariant();
            GameObject pick = null;
            bool ground;
            int rotStep;

            MapReliefKind kind; int rv;
            // A relief name makes ground relief; a landmark name makes a placed feature; anything
            // else returns 0 before any object is created.
            if (MapFeatureLayout.TryParseRelief(obs.Name, out kind, out rv))
            {
                ground = true;
                // The low two bits of the variant give 0 to 3 quarter turns; rv 6 gives 2, a -180
                // degree turn.
                rotStep = rv & 3;
                // spires take a biome rock outright; other kinds pick by mesh family, and any
                // missing family falls back to a rock.
                if (pal != null)
                    pick = kind == MapReliefKind.Spire ? pal.GetRock(biome, rv) : PickReliefPrefab(pal, biome, kind, rv);
                if (pick == null && pal != null)
                    pick = pal.GetRock(biome, rv);
            }
            else
            {
                LandmarkRole role; int lv;
                if (!MapFeatureLayout.TryParseLandmark(obs.Name, out _, out _, out role, out lv, out rotStep))
                    return 0;
                ground = false;
                // Landmarks take the palette prefab as is; they never get the biome material.
                if (pal != null) pick = PickLandmarkPrefab(pal, role, lv);
            }

            GameObject holder = new GameObject($"{obs.Kind}_{obs.Name}");
            holder.transform.SetParent(_viewRoot.transform, false);
            GameObject model = InstanceOrCube(pick, holder.transform, fallbackMat);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(0f, -90f * rotStep, 0f);
            RockBounds.StripColliders(model);
            if (ground && pick != null) pal.ApplyBiomeMaterial(model, biome);

            Bounds mb = RockBounds.GetCombinedRendererBounds(model);
            // A model flat on any axis would divide by zero in the scales below, so the holder is
            // destroyed and 0 returned.
            if (mb.size.x < 0.0001f || mb.size.y < 0.0001f || mb.size.z < 0.0001f) { DestroyNow(holder); return 0; }
            // Per-axis factors fitting model bounds to the obstacle: bounds 4 x 2 x 4 and an
            // obstacle 12 wide, 3 high, 8 deep give sX 3, sY 1.5, sZ 2.
            float sX = (float)obs.SizeX / mb.size.x, sZ = (float)obs.SizeZ / mb.size.z, sY = (float)obs.Height / mb.size.y;
            Vector3 scale;
            // With those numbers ground relief scales to (3, min(1.5, 2.5), 2) = (3, 1.5, 2),
            // while a placed feature takes the uniform minimum, 1.5.
            if (ground)
                // Ground relief fills its footprint but rises no higher than its mean horizontal scale.
                scale = new Vector3(sX, Mathf.Min(sY, (sX + sZ) * 0.5f), sZ);
            else
            {// placed features stay proportional — a squashed wreck/yard reads as a blob
                float s = Mathf.Min(sX, Mathf.Min(sY, sZ));
                scale = new Vector3(s, s, s);
            }
            // The scale goes on the holder, so it applies on top of the model's quarter-turn
            // rotation.
            holder.transform.localScale = scale;
            // Bounds are re-measured so the centring below uses the scaled extents.
            mb = RockBounds.GetCombinedRendererBounds(model);
            Vector3 origin = transform.position;
            float surface = origin.y + (ground ? -0.15f : 0f);
            // Moves the holder so the bounds centre lands on the obstacle centre (offset from the
            // view origin) and the bounds bottom sits on the surface, 0.15 below for relief.
            holder.transform.position += new Vector3(origin.x + (float)obs.CenterX - mb.center.x, surface - mb.min.y, origin.z + (float)obs.CenterZ - mb.center.z);
            if (obs.Kind == ObstacleKind.Rock) PaintRockFoot((float)obs.CenterX, (float)obs.CenterZ, (float)obs.SizeX, (float)obs.SizeZ);
            // Only placed features become _lastFeatureHolder; relief never replaces it.
            if (!ground) _lastFeatureHolder = holder;

            mb = RockBounds.GetCombinedRendererBounds(model);
            // The returned height is the model top above the view origin, never negative.
            return Math.Max(0, mb.max.y - origin.y);
        }

        // ---------------------------------------------------------- relief mesh vocabulary

        // The mesh-name family each relief kind draws from.
        internal static string[] ReliefMeshFamily(MapReliefKind kind)
        {
            // Kinds without a mesh family return null, and PickReliefPrefab then returns null.
            switch (kind)
            {
                case MapReliefKind.Hill: return HillMeshes;
                case MapReliefKind.Mound: return MoundMeshes;
                case MapReliefKind.Dune: return DuneMeshes;
                case MapReliefKind.Ridge: return RidgeMeshes;
                case MapReliefKind.Spire: return SpireMeshes;
            }
            return null;
        }

        private static bool NameHasAny(string n, string[] keys)
        {
            // A null key list matches nothing, so a null exclude list in PickFiltered excludes
            // nothing.
            if (keys == null) return false;
            for (int i = 0; i < keys.Length; i++)
                if (n.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void CollectRelief(GameObject[] source, string biome, string[] family, List<GameObject> into)
        {
            // A prefab joins the pool only if it is relief-eligible, carries no NeverReliefMeshes
            // key and carries a key of the family.
            if (source == null) return;
            for (int i = 0; i < source.Length; i++)
            {
                GameObject p = source[i];
                if (!IsReliefPrefab(p, biome)) continue;
                if (NameHasAny(p.name, NeverReliefMeshes)) continue;
                if (!NameHasAny(p.name, family)) continue;
                into.Add(p);
            }
        }

        // Pick by meaning: the biome's ground features first, ridges then fall back to its mountains;
        // relief never falls back to wreckage.
        internal static GameObject PickReliefPrefab(BiomeEnvironmentPalette pal, string biome, MapReliefKind kind, int variant)
        {
            string[] family = ReliefMeshFamily(kind);
            if (family == null) return null;
            BiomeEnvironmentPalette.BiomePrefabs bio = pal.GetBiome(biome);
            var pool = new List<GameObject>();
            // Search order: the biome's ground features; for ridges only, its mountains next;
            // then, for hills and mounds outside temperate, the temperate ground features.
            CollectRelief(bio != null ? bio.groundFeatures : null, biome, family, pool);
            if (pool.Count == 0 && kind == MapReliefKind.Ridge)
                CollectRelief(bio != null ? bio.mountains : null, biome, family, pool);
            if (pool.Count == 0 && biome != "temperate")
            {
                if (kind == MapReliefKind.Hill || kind == MapReliefKind.Mound)
                {
                    // A biome without its own hill/mound meshes borrows the temperate ones.
                    BiomeEnvironmentPalette.BiomePrefabs temperate = pal.GetBiome("temperate");
                    // The requesting biome, not temperate, is passed on, so an arctic request
                    // still rejects Dirt names among the borrowed meshes.
                    CollectRelief(temperate != null ? temperate.groundFeatures : null, biome, family, pool);
                }
            }
            // A fixed variant and pool give a fixed pick; variant -7 with three candidates selects
            // index 1.
            return pool.Count > 0 ? pool[Math.Abs(variant) % pool.Count] : null;
        }

        // Variant-stable pick among prefabs whose name carries an include key and no exclude key.
        private static GameObject PickFiltered(GameObject[] source, string[] include, string[] exclude, int variant)
        {
            if (source == null) return null;
            // The first pass counts matches and the second returns the (|variant| mod count)-th
            // match in source order, so no list is built; 5 matches and variant 12 return the
            // third match.
            int count = 0;
            for (int i = 0; i < source.Length; i++)
            {
                GameObject p = source[i];
                if (p == null) continue;
                // A null include list admits every non-null prefab not excluded.
                if (include != null && !NameHasAny(p.name, include)) continue;
                if (NameHasAny(p.name, exclude)) continue;
                count++;
            }
            if (count == 0) return null;
            int pick = Math.Abs(variant) % count;
            for (int i = 0; i < source.Length; i++)
            {
                GameObject p = source[i];
                if (p == null) continue;
                if (include != null && !NameHasAny(p.name, include)) continue;
                if (NameHasAny(p.name, exclude)) continue;
                if (pick-- == 0) return p;
            }
            return null;
        }

        internal static GameObject PickLandmarkPrefab(BiomeEnvironmentPalette pal,
            LandmarkRole role, int variant)
        {
            // When the palette has no landmark sets, every PickFiltered call gets a null source
            // and returns null, leaving the palette getters or the final fallback.
            BiomeEnvironmentPalette.LandmarkPrefabs lm = pal.Landmarks;
            GameObject p;
            switch (role)
            {
                // Variants ending 0 to 6 give ruined military and civilian 0 to 3 intact; a
                // negative variant has a negative remainder and so takes the first branch.
                case LandmarkRole.MilitaryBuilding: p = variant % 10 < 7 ? pal.GetRuinedMilitary(variant) : pal.GetIntactMilitary(variant); break;
                case LandmarkRole.CivilianBuilding: p = variant % 10 < 4 ? pal.GetIntactCivilian(variant) : pal.GetRuinedCivilian(variant); break;
                case LandmarkRole.Shelter: p = PickFiltered(lm != null ? lm.intactMilitaryBuildings : null, new[]{"Barracks","Tent"}, null, variant) ?? pal.GetIntactMilitary(variant); break;
                case LandmarkRole.Hangar: p = PickFiltered(lm != null ? lm.intactMilitaryBuildings : null, new[]{"Hangar"}, null, variant) ?? pal.GetIntactMilitary(variant); break;
                case LandmarkRole.RuinedHangar: p = PickFiltered(lm != null ? lm.ruinedMilitaryBuildings : null, new[]{"Hangar"}, null, variant) ?? pal.GetRuinedMilitary(variant); break;
                // A tower prefers a ruined control tower, then any intact name containing Tower;
                // no palette getter is tried, so a miss reaches the final fallback.
                case LandmarkRole.Tower: p = PickFiltered(lm != null ? lm.ruinedMilitaryBuildings : null, new[]{"ControlTower"}, null, variant) ?? PickFiltered(lm != null ? lm.intactMilitaryBuildings : null, new[]{"Tower"}, null, variant); break;
                // Even variants take an intact tent and odd ones a ruined tent; -3 % 2 is -1, so
                // negative odd variants also go ruined.
                case LandmarkRole.Tent: p = variant % 2 == 0 ? PickFiltered(lm != null ? lm.intactMilitaryBuildings : null, new[]{"Tent"}, null, variant) : PickFiltered(lm != null ? lm.ruinedMilitaryBuildings : null, new[]{"Tent"}, null, variant); break;
                // The exact piece name is tried first, then any name with the broader key.
                case LandmarkRole.Trench: p = PickFiltered(lm != null ? lm.fortifications : null, new[]{"Trench_Straight"}, null, variant) ?? PickFiltered(lm != null ? lm.fortifications : null, new[]{"Trench"}, null, variant); break;
                case LandmarkRole.Sandbag: p = PickFiltered(lm != null ? lm.fortifications : null, new[]{"Sandbag_Wall"}, null, variant) ?? PickFiltered(lm != null ? lm.fortifications : null, new[]{"Sandbag"}, null, variant); break;
                // Ground wrecks exclude aircraft names and aircraft wrecks require them; both fall
                // back to any destroyed vehicle.
                case LandmarkRole.Wreck: p = PickFiltered(lm != null ? lm.destroyedVehicles : null, null, AircraftWreckMeshes, variant) ?? pal.GetDestroyedVehicle(variant); break;
                case LandmarkRole.AircraftWreck: p = PickFiltered(lm != null ? lm.destroyedVehicles : null, AircraftWreckMeshes, null, variant) ?? pal.GetDestroyedVehicle(variant); break;
                // Flat infrastructure is excluded in both tries; the second try accepts any other
                // military infrastructure.
                case LandmarkRole.Radar: p = PickFiltered(lm != null ? lm.militaryInfrastructure : null, RadarMeshes, FlatInfrastructure, variant) ?? PickFiltered(lm != null ? lm.militaryInfrastructure : null, null, FlatInfrastructure, variant); break;
                case LandmarkRole.Generator: p = PickFiltered(lm != null ? lm.militaryInfrastructure : null, GeneratorMeshes, FlatInfrastructure, variant) ?? PickFiltered(lm != null ? lm.militaryInfrastructure : null, null, FlatInfrastructure, variant); break;
                default: p = pal.GetRuinedMilitary(variant); break;
            }
            // Any case that yields null ends with a ruined military building for the same variant.
            return p != null ? p : pal.GetRuinedMilitary(variant);
        }

        // ------------------------------------------------------------------ runways

        /// <summary>Places a runway strip beside a base cluster, trying eight placements starting
        /// from one chosen by <paramref name="hash"/>; returns the strip's footprint, or null when
        /// none fits.</summary>
        private Rect? TryPlaceRunway(MapBlueprint bp, BiomeEnvironmentPalette pal, double cx, double cz, double clusterRadius, uint hash, Transform parent)
        {
            // Always the first Runway prefab in source order (variant 0); a missing palette or
            // landmark set yields null and no runway.
            GameObject src = PickFiltered(pal?.Landmarks?.militaryInfrastructure, new[] { "Runway" }, null, 0);
            if (src == null) return null;
            // The strip's centre sits past the cluster radius plus a margin.
            float dist = (float)clusterRadius + 6f + 4f;
            // hash % 8 picks the first of eight placements and the rest follow with wrap-around:
            // hash 13 starts at 5 and tries 5, 6, 7, 0 to 4.
            int rot = (int)(hash % 8u);
            for (int k = 0; k < 8; k++)
            {
                int r = (rot + k) % 8;
                bool horiz = r < 4;                // long axis along X
                // Placements 0 to 3 run along X, above or below the cluster; 4 to 7 run along Z,
                // beside it. Within each, f 0 and 1 sit on the positive and negative side, and f 2
                // and 3 also shift 16 along the long axis.
                int f = r % 4;
                float L = horiz ? RunwayLength : RunwayWidth, W = horiz ? RunwayWidth : RunwayLength;
                float x = (float)cx, z = (float)cz;
                switch (f)
                {
                    case 0: z += horiz ? dist : 0f; x += horiz ? 0f : dist; break;
                    case 1: z -= horiz ? dist : 0f; x -= horiz ? 0f : dist; break;
                    case 2: z += horiz ? dist : 16f; x += horiz ? 16f : dist; break;
                    default: z -= horiz ? dist : 16f; x -= horiz ? 16f : dist; break;
                }
                // Rect x and y are the strip's minimum x and z corner, so rect.center.y is world
                // z.
                Rect rect = new Rect(x - L * 0.5f, z - W * 0.5f, L, W);
                // Only the footprint is tested; a model is instantiated only for the first
                // placement that fits.
                if (!RunwayClear(bp, rect)) continue;

                GameObject model = UnityEngine.Object.Instantiate(src, parent);
                model.name = "Runway";
                RockBounds.StripColliders(model);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                Bounds mb = RockBounds.GetCombinedRendererBounds(model);
                // A flat mesh is destroyed and null returned at once, without trying the remaining
                // placements.
                if (mb.size.x < 0.001f || mb.size.z < 0.001f) { DestroyNow(model); return null; }
                bool meshAlongX = mb.size.x >= mb.size.z;
                // When the mesh's long axis disagrees with the strip's, a quarter turn aligns them
                // and the bounds are re-measured.
                if (meshAlongX != horiz) { model.transform.localRotation = Quaternion.Euler(0f, 90f, 0f); mb = RockBounds.GetCombinedRendererBounds(model); }
                float sX = L / mb.size.x, sZ = W / mb.size.z;
                // Height is scaled by the smaller horizontal scale, capped at 1, so a runway never
                // thickens.
                // A quarter-turned mesh takes the world-axis scales on its swapped local axes.
                model.transform.localScale = meshAlongX != horiz
                    ? new Vector3(sZ, Mathf.Min(1f, Mathf.Min(sX, sZ)), sX)
                    : new Vector3(sX, Mathf.Min(1f, Mathf.Min(sX, sZ)), sZ);
                mb = RockBounds.GetCombinedRendererBounds(model);
                Vector3 o = transform.position;
                // Centres the model on the strip and lifts its bottom 0.03 above the view origin's
                // height.
                model.transform.position += new Vector3(o.x + rect.center.x - mb.center.x, o.y + 0.03f - mb.min.y, o.z + rect.center.y - mb.center.z);
                return rect;
            }
            return null;
        }

        /// <summary>A runway strip must stay inside the map margin and clear every obstacle
        /// footprint, base apron, resource field and impassable or water cell.</summary>
        private bool RunwayClear(MapBlueprint bp, Rect r)
        {
            // The strip must stay 48 units inside every map edge.
            if (r.xMin < 48 || r.yMin < 48 || r.xMax > bp.MapWidth - 48 || r.yMax > bp.MapHeight - 48) return false;
            for (int i = 0; i < bp.Obstacles.Count; i++)
            {
                ObstacleGeometry o = bp.Obstacles[i];
                // Box overlap with a 4-unit gap: the strip fails if the centre distances on both
                // axes are under the summed half sizes plus 4.
                if (Math.Abs(r.center.x - o.CenterX) < r.width * 0.5 + o.SizeX * 0.5 + 4.0
                    && Math.Abs(r.center.y - o.CenterZ) < r.height * 0.5 + o.SizeZ * 0.5 + 4.0) return false;
            }
            for (int i = 0; i < bp.BaseSites.Count; i++)
            {
                BaseSite b = bp.BaseSites[i];
                // Each base counts as a square of half the apron plus 48 on every side.
                double apron = b.ApronSize * 0.5 + 48.0;
                if (Math.Abs(r.center.x - b.Position.X) < r.width * 0.5 + apron
                    && Math.Abs(r.center.y - b.Position.Z) < r.height * 0.5 + apron) return false;
            }
            double g = bp.GridSize;
            for (int i = 0; i < bp.ResourceFields.Count; i++)
            {
                ResourceFieldCell f = bp.ResourceFields[i];
                double x = (f.CellX + 0.5) * g, z = (f.CellZ + 0.5) * g;
                // A resource cell centre within one cell of the strip on both axes rejects it.
                if (x > r.xMin - g && x < r.xMax + g && z > r.yMin - g && z < r.yMax + g) return false;
            }
            // Without a walkable grid or with a non-positive cell size, the strip passes once the
            // tests above succeed.
            if (_walkable == null || _gridSize <= 0f) return true;
            int ix0 = Mathf.FloorToInt(r.xMin / _gridSize), ix1 = Mathf.FloorToInt(r.xMax / _gridSize);
            int iy0 = Mathf.FloorToInt(r.yMin / _gridSize), iy1 = Mathf.FloorToInt(r.yMax / _gridSize);
            for (int y = iy0; y <= iy1; y++)
                for (int x = ix0; x <= ix1; x++)
                {
                    // Any covered cell off the grid rejects the strip; water is tested only when a
                    // water grid exists.
                    if (x < 0 || y < 0 || x >= _gridW || y >= _gridH) return false;
                    int i = y * _gridW + x;
                    if (!_walkable[i] || (_water != null && _water[i])) return false;
                }
            return true;
        }
    }
}
