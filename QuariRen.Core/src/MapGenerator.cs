/*
 * Builds a seeded map blueprint on a cell raster. It places two opposed spawns, an optional river
 * with bridges, biome-specific rocks and resource fields, then lakes, landmark clusters and relief
 * rocks, and finally derives the air cruise height and a provenance fingerprint. Every random
 * choice comes from one MapRandomStream in a fixed order, so a seed and biome reproduce the same
 * map only while that sequence of draws stays unchanged. RasterGrid holds the shared walkability
 * state: each placement stamps it, and a placement that would cut the route between the two spawn
 * cells is refused or rolled back. Resource cells claimed earlier are handed to the feature pass
 * so that features keep off them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class MapGenerator
{
    /// <summary>
    /// Each landmark archetype in the list gets up to this many random positions. If none of them
    /// commits, that cluster is dropped and the loop moves on to the next archetype.
    /// </summary>
    private const int LandmarkAttemptsPerCluster = 120;
    private const int LakeAttempts = 60;
    /// <summary>
    /// The relief attempt budget is this value times the relief target, shared across all pieces. A
    /// target of 3 allows 270 tries in total.
    /// </summary>
    private const int ReliefAttemptsPerPiece = 90;
    /// <summary>
    /// Recorded in the blueprint provenance next to the stream fingerprint.
    /// </summary>
    private const string AlgorithmRevision = "map-layout-v4";

    private static void PlaceMapFeatures(
        string biome,
        MapRandomStream stream,
        RasterGrid raster,
        List<ObstacleGeometry> obstacles,
        List<BaseSite> bases,
        HashSet<long> resourceCells,
        double mapWidth,
        double mapHeight,
        double gridSize,
        int c1x,
        int c1z,
        int c2x,
        int c2z)
    {
        // The extra 40-unit inset keeps feature centers inside the 48-unit boundary margin that
        // TryCommitFeature enforces on padded extents. With a width of 1024, centers range over 88
        // to 936.
        double margin = 48.0;
        int xLow = (int)Math.Ceiling(margin + 40.0);
        int xHigh = (int)Math.Floor(mapWidth - margin - 40.0);
        int zLow = (int)Math.Ceiling(margin + 40.0);
        int zHigh = (int)Math.Floor(mapHeight - margin - 40.0);
        // On a map too small for any center, the method returns before any stream draw, so no
        // lakes, landmarks or relief are placed and the fingerprint's end state reflects that.
        if (xHigh <= xLow || zHigh <= zLow)
        {
            return;
        }

        var feature = new List<ObstacleGeometry>();

        // Lakes are placed first, so landmarks and relief must fit around water that is already
        // stamped.
        PlaceLakes(biome, stream, raster, obstacles, bases, resourceCells,
            mapWidth, mapHeight, gridSize, c1x, c1z, c2x, c2z, xLow, xHigh, zLow, zHigh);

        // Every archetype in the guaranteed order is tried first, followed by zero to two random
        // extra clusters drawn from AbandonedFob through AirfieldRadar.
        var landmarks = new List<LandmarkArchetype>(MapFeatureLayout.GuaranteedOrder);
        int extraClusters = stream.Inclusive(0, 2);
        for (int i = 0; i < extraClusters; i++)
        {
            landmarks.Add((LandmarkArchetype)stream.Inclusive(
                (int)LandmarkArchetype.AbandonedFob,
                (int)LandmarkArchetype.AirfieldRadar));
        }

        int landmarkCount = 0;
        foreach (LandmarkArchetype archetype in landmarks)
        {
            // Each attempt draws a fresh center, quarter turn and per-piece variants, so a failed
            // attempt still advances the stream.
            for (int attempt = 0; attempt < LandmarkAttemptsPerCluster; attempt++)
            {
                double centerX = stream.Inclusive(xLow, xHigh);
                double centerZ = stream.Inclusive(zLow, zHigh);
                // Quarter-turn count passed to RotateQuarter for every piece offset in this
                // attempt.
                int o90 = stream.Inclusive(0, 3);
                IReadOnlyList<LandmarkPiece> template = MapFeatureLayout.Template(archetype);
                // The scratch list is reused across attempts. TryCommitFeature copies its elements
                // into obstacles on success, so clearing it afterwards leaves committed pieces in
                // place.
                feature.Clear();
                for (int p = 0; p < template.Count; p++)
                {
                    LandmarkPiece piece = template[p];
                    MapFeatureLayout.RotateQuarter(piece.OffsetX, piece.OffsetZ, o90, out double rx, out double rz);
                    // When o90 is 1 or 3, the piece's X and Z sizes are exchanged. A 10 by 30
                    // piece then occupies 30 by 10.
                    bool swapBox = (o90 & 1) == 1;
                    // The variant only feeds the generated name. Because it is drawn per piece,
                    // the template's piece count changes how many draws an attempt consumes.
                    int variant = stream.Inclusive(0, 1048575);
                    feature.Add(new ObstacleGeometry(
                        ObstacleKind.Custom,
                        MapFeatureLayout.LandmarkName(landmarkCount, archetype, piece.Role, p, variant, o90),
                        centerX + rx,
                        centerZ + rz,
                        swapBox ? piece.SizeZ : piece.SizeX,
                        swapBox ? piece.SizeX : piece.SizeZ,
                        piece.Height,
                        2.0,
                        true));
                }

                // The cluster commits whole or not at all. landmarkCount advances only on success,
                // so names number the committed clusters consecutively.
                if (TryCommitFeature(feature, raster, obstacles, bases, resourceCells,
                    mapWidth, mapHeight, gridSize, c1x, c1z, c2x, c2z))
                {
                    landmarkCount++;
                    break;
                }
            }
        }

        IReadOnlyList<MapReliefKind> reliefKinds = MapFeatureLayout.ReliefKinds(biome);
        MapFeatureLayout.ReliefBudget(biome, out int minRelief, out int maxRelief);
        // If the budget yields a target of zero, the loop bound is zero and no relief is drawn.
        int reliefTarget = stream.Inclusive(minRelief, maxRelief);
        int reliefCount = 0;
        for (int attempt = 0; attempt < reliefTarget * ReliefAttemptsPerPiece; attempt++)
        {
            if (reliefCount >= reliefTarget)
            {
                break;
            }

            // The kind is chosen by a random index into the biome's relief list.
            MapReliefKind kind = reliefKinds[stream.Inclusive(0, reliefKinds.Count - 1)];
            MapFeatureLayout.ReliefShape(kind, out int minSize, out int maxSize, out int minHeight, out int maxHeight, out bool tall);
            double x = stream.Inclusive(minSize, maxSize);
            double z = stream.Inclusive(minSize, maxSize);
            // Tall kinds stretch one axis to 1.6 times the other, rounded. For example, z = 20
            // gives x = 32, which can exceed maxSize.
            if (tall)
            {
                if (stream.Inclusive(0, 1) == 0)
                {
                    x = Math.Round(z * 1.6);
                }
                else
                {
                    z = Math.Round(x * 1.6);
                }
            }

            // Height is capped at 20 whatever the shape's maximum allows.
            double height = Math.Min(20.0, stream.Inclusive(minHeight, maxHeight));
            double centerX = stream.Inclusive(xLow, xHigh);
            double centerZ = stream.Inclusive(zLow, zHigh);
            int variant = stream.Inclusive(0, 1048575);
            feature.Clear();
            feature.Add(new ObstacleGeometry(
                ObstacleKind.Rock,
                MapFeatureLayout.ReliefName(kind, variant, reliefCount),
                centerX,
                centerZ,
                x,
                z,
                height,
                2.0,
                true));
            // Only committed pieces count toward the target. Rejected ones have still consumed
            // their draws.
            if (TryCommitFeature(feature, raster, obstacles, bases, resourceCells,
                mapWidth, mapHeight, gridSize, c1x, c1z, c2x, c2z))
            {
                reliefCount++;
            }
        }
    }

    private static void PlaceLakes(
        string biome,
        MapRandomStream stream,
        RasterGrid raster,
        List<ObstacleGeometry> obstacles,
        List<BaseSite> bases,
        HashSet<long> resourceCells,
        double mapWidth,
        double mapHeight,
        double gridSize,
        int c1x,
        int c1z,
        int c2x,
        int c2z,
        int loX,
        int hiX,
        int loZ,
        int hiZ)
    {
        // Each biome aims for exactly one lake, except temperate (one or two) and desert (zero or
        // one). The comparisons use lowercase names, matching the normalized biome passed in by
        // Generate.
        int minLakes = 1;
        int maxLakes = 1;
        if (biome == "temperate")
        {
            maxLakes = 2;
        }
        else if (biome == "desert")
        {
            minLakes = 0;
        }

        int target = stream.Inclusive(minLakes, maxLakes);
        var body = new List<ObstacleGeometry>();
        // With a target of zero, the first iteration breaks before any draw. Math.Max keeps the
        // attempt budget nonzero for the other cases.
        for (int placed = 0, attempt = 0; attempt < LakeAttempts * Math.Max(1, target);
            attempt++)
        {
            if (placed >= target)
            {
                break;
            }

            double x = stream.Inclusive(loX, hiX);
            double z = stream.Inclusive(loZ, hiZ);
            // A lake is a stack of parallel strips one cell thick, 2 * halfSections + 1 of them,
            // one cell apart along the perpendicular axis and centered on (x, z).
            int baseLength = stream.Inclusive(28, 44);
            int halfSections = stream.Inclusive(4, 6);
            bool longAlongX = stream.Inclusive(0, 1) == 0;
            body.Clear();
            for (int s = -halfSections; s <= halfSections; s++)
            {
                // Strip length follows a circular profile. With halfSections 4 and baseLength 40,
                // strip s = ±4 gives falloff 0.8 and length 40 * 0.6 = 24, plus jitter of up to 4.
                // The strip's full extent is twice that.
                double falloff = (double)s / (halfSections + 1);
                double length = baseLength * Math.Sqrt(Math.Max(0.0, 1.0 - falloff * falloff))
                    + stream.Inclusive(-4, 4);
                // Strips shorter than one cell are skipped, so a lake can have fewer strips than
                // sections. The skipped strip draws no drift.
                if (length < gridSize)
                {
                    continue;
                }

                // Drift shifts each strip sideways so the outline is ragged instead of a clean
                // ellipse.
                double drift = stream.Inclusive(-6, 6);
                double along = s * gridSize;
                // Lake strips are River kind with zero padding. Stamping them only turns free
                // cells into water and never overwrites rocks.
                body.Add(longAlongX
                    ? new ObstacleGeometry(ObstacleKind.River, $"Lake_{placed}_{s + halfSections}",
                        x + drift, z + along, length * 2.0, gridSize, 0.0, 0.0, true)
                    : new ObstacleGeometry(ObstacleKind.River, $"Lake_{placed}_{s + halfSections}",
                        x + along, z + drift, gridSize, length * 2.0, 0.0, 0.0, true));
            }

            // A lake with no surviving strips is not submitted and does not count as placed.
            if (body.Count > 0 && TryCommitFeature(body, raster, obstacles, bases, resourceCells,
                mapWidth, mapHeight, gridSize, c1x, c1z, c2x, c2z))
            {
                placed++;
            }
        }
    }

    /// <summary>
    /// Validates and atomically commits one vector feature: rejects anything
    /// crossing the boundary margin, a base reserve (half the apron plus a
    /// safety radius, widened by three cells), a bridge approach, an occupied
    /// cell or a resource cell, rejects the whole feature if its build cuts off
    /// the second base or any previously reachable free cell, and only then
    /// keeps the stamped cells and appends the members.
    /// </summary>
    private static bool TryCommitFeature(
        List<ObstacleGeometry> pieces,
        RasterGrid raster,
        List<ObstacleGeometry> obstacles,
        List<BaseSite> bases,
        HashSet<long> resourceCells,
        double mapWidth,
        double mapHeight,
        double gridSize,
        int c1x,
        int c1z,
        int c2x,
        int c2z)
    {
        // The cap counts obstacles already committed plus this feature, so as the list nears 2048,
        // larger features are refused first.
        if (obstacles.Count + pieces.Count > 2048)
        {
            return false;
        }

        double margin = 48.0;
        // Three cells of extra space are kept around each piece against base reserves and in the
        // cell scan, but not against the map margin.
        double padState = 3.0 * gridSize;
        foreach (ObstacleGeometry piece in pieces)
        {
            double pad = piece.ClearancePadding;
            double pLeft = piece.CenterX - piece.SizeX * 0.5 - pad;
            double pRight = piece.CenterX + piece.SizeX * 0.5 + pad;
            double pNear = piece.CenterZ - piece.SizeZ * 0.5 - pad;
            double pFar = piece.CenterZ + piece.SizeZ * 0.5 + pad;
            // The margin test uses padding-inclusive extents, so ClearancePadding also counts
            // toward the 48-unit border.
            if (pLeft < margin || pNear < margin || pRight > mapWidth - margin || pFar > mapHeight - margin)
            {
                return false;
            }

            foreach (BaseSite b in bases)
            {
                // Reserve example: an apron of 64 gives a reserve of 128 on each side of the base
                // center. With gridSize 8, the padded piece must also stay a further 24 units
                // outside that square.
                double reserve = b.ApronSize * 0.5 + 96.0;
                if (pRight + padState > b.Position.X - reserve && pLeft - padState < b.Position.X + reserve
                    && pFar + padState > b.Position.Z - reserve && pNear - padState < b.Position.Z + reserve)
                {
                    return false;
                }
            }

            // Only bridges are tested here. Rocks, water and other features are caught by the cell
            // scan below.
            foreach (ObstacleGeometry other in obstacles)
            {
                if (other.Kind != ObstacleKind.Bridge)
                {
                    continue;
                }

                // The bridge halo adds one cell plus padState to each half-size. This keeps bridge
                // approaches open without needing raster state.
                double hx = other.SizeX * 0.5 + gridSize + padState;
                double hz = other.SizeZ * 0.5 + gridSize + padState;
                if (pRight > other.CenterX - hx && pLeft < other.CenterX + hx
                    && pFar > other.CenterZ - hz && pNear < other.CenterZ + hz)
                {
                    return false;
                }
            }

            // Cell range example: with gridSize 8, pLeft 100, pRight 140 and padState 24, the
            // range is cells 9 through 20. The Ceiling minus one stops an edge lying exactly on a
            // cell boundary from claiming the next cell.
            int minX = (int)Math.Floor((pLeft - padState) / gridSize);
            int maxX = (int)Math.Ceiling((pRight + padState) / gridSize) - 1;
            int minZ = (int)Math.Floor((pNear - padState) / gridSize);
            int maxZ = (int)Math.Ceiling((pFar + padState) / gridSize) - 1;
            // Unlike ApplyObstacle, this rejects out-of-raster ranges instead of clamping them.
            if (minX < 0 || minZ < 0 || maxX >= raster.Width || maxZ >= raster.Height)
            {
                return false;
            }

            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Any non-free cell in the padded range rejects the piece, water included.
                    // Features therefore never come within three cells of rocks, lakes or one
                    // another.
                    if (raster.CellAt(x, z) != RasterGrid.Free)
                    {
                        return false;
                    }

                    // The key packs x into the high 32 bits and z into the low bits, the same
                    // packing AddField and the RasterGrid searches use.
                    if (resourceCells.Contains(((long)x << 32) | (uint)z))
                    {
                        return false;
                    }
                }
            }
        }

        // Reachability is measured from the first spawn cell. If that cell is not free, every
        // feature is refused.
        bool[] before = raster.ReachMask(c1x, c1z);
        if (before == null)
        {
            return false;
        }

        // The snapshot lets the pieces be stamped in place and undone together if the connectivity
        // test fails.
        byte[] snapshot = raster.Snapshot();
        foreach (ObstacleGeometry piece in pieces)
        {
            raster.ApplyObstacle(piece);
        }

        bool[] after = raster.ReachMask(c1x, c1z);
        // IsStaticWalkable is evaluated first, so a blocked or out-of-range second spawn cell
        // fails before the mask is indexed.
        bool ok = after != null && raster.IsStaticWalkable(c2x, c2z) && after[c2z * raster.Width + c2x];
        if (ok)
        {
            // A cell counts as cut off if it was reachable before, is still free (so the feature
            // does not cover it), and is unreachable now. The outer loop's ok condition ends the
            // scan after the inner break.
            for (int z = 0; z < raster.Height && ok; z++)
            {
                for (int x = 0; x < raster.Width; x++)
                {
                    int index = z * raster.Width + x;
                    if (before[index] && raster.CellAt(x, z) == RasterGrid.Free && !after[index])
                    {
                        ok = false;
                        break;
                    }
                }
            }
        }

        if (!ok)
        {
            raster.Restore(snapshot);
            return false;
        }

        // Obstacles grow only after the raster test passes, so the list and the stamped cells stay
        // in step.
        obstacles.AddRange(pieces);
        return true;
    }

    /// <summary>
    /// Generates a deterministic map blueprint for the given biome and seed.
    /// </summary>
    public static MapBlueprint Generate(string biome, uint seed)
    {
        var stream = new MapRandomStream(seed);
        return Generate(biome, stream);
    }

    /// <summary>
    /// Generates a deterministic map blueprint using the provided random stream.
    /// </summary>
    public static MapBlueprint Generate(string biome, MapRandomStream stream)
    {
        if (string.IsNullOrWhiteSpace(biome))
            throw new ArgumentException("Biome name cannot be null or empty.", nameof(biome));
        if (stream is null)
            throw new ArgumentNullException(nameof(stream));

        // The stream position is captured before the first draw, so the fingerprint records
        // exactly the slice this call consumed. A stream passed in continues from wherever earlier
        // use left it.
        uint stateBefore = stream.State;
        long drawBefore = stream.DrawOrdinal;

        var biomeDef = BiomeDefinitions.Get(biome);
        var gameDef = GameDefinition.Default;
        var resourceDef = ResourceDefinitions.Default;

        double mapWidth = gameDef.MapWidth;
        double mapHeight = gameDef.MapHeight;
        double gridSize = gameDef.GridSize;
        double airCruiseHeight = gameDef.AirCruiseHeight;

        double apronSize = BiomeDefinitions.BaseApronSize;

        // Cell counts are rounded, so 1000 / 8 gives 125 columns.
        int gridW = (int)Math.Round(mapWidth / gridSize);
        int gridH = (int)Math.Round(mapHeight / gridSize);

        double centerX = mapWidth * 0.5;
        double centerZ = mapHeight * 0.5;

        // Spawns lie on a circle whose radius is 0.36 of the shorter side, with the second spawn
        // point-reflected through the center. On a 1024 square with angle 0, spawn1 is (880.64,
        // 512) and spawn2 is (143.36, 512).
        double radius = Math.Min(mapWidth, mapHeight) * 0.36;
        double angle = stream.Fraction() * Math.PI * 2.0;

        // The clamp interval is symmetric about the center, so the pair stays mirrored even when
        // clamping applies.
        double spawn1X = Math.Clamp(centerX + Math.Cos(angle) * radius, 96.0, mapWidth - 96.0);
        double spawn1Z = Math.Clamp(centerZ + Math.Sin(angle) * radius, 96.0, mapHeight - 96.0);

        double spawn2X = Math.Clamp(centerX - Math.Cos(angle) * radius, 96.0, mapWidth - 96.0);
        double spawn2Z = Math.Clamp(centerZ - Math.Sin(angle) * radius, 96.0, mapHeight - 96.0);

        // On river maps, a spawn within 140 units of the river line is pushed to exactly 140 above
        // or below it, and its partner goes to the opposite bank. For example, spawn1Z = centerZ +
        // 30 becomes centerZ + 140 and spawn2Z becomes centerZ - 140. X is unchanged.
        if (biomeDef.HasRiver && Math.Abs(spawn1Z - centerZ) < 140.0)
        {
            int nudge = spawn1Z >= centerZ ? 1 : -1;
            spawn1Z = centerZ + nudge * 140.0;
            spawn2Z = centerZ - nudge * 140.0;
        }

        var baseSites = new List<BaseSite>
        {
            new BaseSite(1, new WorldPosition(spawn1X, 0, spawn1Z), apronSize),
            new BaseSite(2, new WorldPosition(spawn2X, 0, spawn2Z), apronSize)
        };

        var raster = new RasterGrid(gridW, gridH, gridSize);
        var obstacles = new List<ObstacleGeometry>();

        if (biomeDef.HasRiver)
        {
            // The river spans the full width, 56 units deep, centered on the map with zero
            // padding.
            var river = new ObstacleGeometry(
                ObstacleKind.River,
                "River",
                centerX,
                centerZ,
                mapWidth,
                56.0,
                0.0,
                0.0,
                true);
            obstacles.Add(river);
            raster.ApplyObstacle(river);

            // Bridges sit at 32% and 68% of the width. Each is 64 deep across the 56-unit river,
            // overhanging each bank by 4 units.
            var bridge1 = new ObstacleGeometry(
                ObstacleKind.Bridge,
                "Bridge_1",
                mapWidth * 0.32,
                centerZ,
                24.0,
                64.0,
                1.2,
                0.0,
                false);
            var bridge2 = new ObstacleGeometry(
                ObstacleKind.Bridge,
                "Bridge_2",
                mapWidth * 0.68,
                centerZ,
                24.0,
                64.0,
                1.2,
                0.0,
                false);
            // The bridges must be stamped after the river, because stamping a bridge only turns
            // water cells back to free.
            obstacles.Add(bridge1);
            obstacles.Add(bridge2);
            raster.ApplyObstacle(bridge1);
            raster.ApplyObstacle(bridge2);
        }

        foreach (var site in baseSites)
        {
            // Each apron turns river cells under the base back to free. Nothing else is stamped
            // yet, so only water is affected.
            raster.ApplyApron(site.Position.X, site.Position.Z, site.ApronSize);
        }

        // For the nonnegative coordinates produced above, truncation equals floor, giving the
        // spawn cells that every reachability test is anchored to.
        int c1x = (int)(spawn1X / gridSize);
        int c1z = (int)(spawn1Z / gridSize);
        int c2x = (int)(spawn2X / gridSize);
        int c2z = (int)(spawn2Z / gridSize);

        // These are declared here but assigned after the rock pass. AddField captures them, so it
        // may only be called after those assignments.
        List<ResourceFieldCell> resourceCells;
        HashSet<long> occupiedCells;
        double cellAmount;

        // TryAddRock is a lighter check than TryCommitFeature. It refuses a rock within one cell
        // of a bridge or one that would cut the route between the spawn cells. It has no margin,
        // resource or isolated-region test, and it stamps immediately.
        bool TryAddRock(ObstacleGeometry rock)
        {
            foreach (ObstacleGeometry o in obstacles)
            {
                if (o.Kind == ObstacleKind.Bridge &&
                    Math.Abs(rock.CenterX - o.CenterX) < (rock.SizeX + o.SizeX) * 0.5 + gridSize &&
                    Math.Abs(rock.CenterZ - o.CenterZ) < (rock.SizeZ + o.SizeZ) * 0.5 + gridSize)
                {
                    return false;
                }
            }

            // WouldBlock is also true when either spawn cell is already blocked, in which case
            // every rock is refused.
            if (raster.WouldBlock(rock, c1x, c1z, c2x, c2z))
            {
                return false;
            }

            obstacles.Add(rock);
            raster.ApplyObstacle(rock);
            return true;
        }

        // AddField claims count resource cells near a start point. It uses a random walk first and
        // falls back to a breadth-first fill for any shortfall.
        void AddField(double startX, double startZ, int count)
        {
            int fx = (int)(startX / gridSize);
            int fz = (int)(startZ / gridSize);
            // The start cell is kept off the outermost ring so the walk's bounds checks below hold
            // from the first step.
            fx = Math.Clamp(fx, 1, gridW - 2);
            fz = Math.Clamp(fz, 1, gridH - 2);

            // If the start is blocked or cut off from spawn one, it moves to the nearest
            // qualifying cell. If none exists, the clamped start is kept.
            if (!raster.IsStaticWalkable(fx, fz) || !raster.IsReachable(fx, fz, c1x, c1z))
            {
                var nearest = raster.FindNearestReachable(fx, fz, c1x, c1z, occupiedCells);
                if (nearest.HasValue)
                {
                    fx = nearest.Value.x;
                    fz = nearest.Value.z;
                }
            }

            int cx = fx;
            int cz = fz;
            int rFound = 0;
            int iter = 0;
            // The walk gets 14 steps per wanted cell, so a count of 20 allows 280 steps.
            int iterLimit = 14 * count;

            while (rFound < count && iter < iterLimit)
            {
                iter++;
                long key = ((long)cx << 32) | (uint)cz;
                double wx = (cx + 0.5) * gridSize;
                double wz = (cz + 0.5) * gridSize;

                // A candidate must be unclaimed and free, its center more than 80 units from both
                // spawns, and reachable from spawn one.
                if (!occupiedCells.Contains(key) &&
                    raster.IsStaticWalkable(cx, cz) &&
                    Dist(wx, wz, spawn1X, spawn1Z) > 80.0 &&
                    Dist(wx, wz, spawn2X, spawn2Z) > 80.0 &&
                    raster.IsReachable(cx, cz, c1x, c1z))
                {
                    occupiedCells.Add(key);
                    resourceCells.Add(new ResourceFieldCell(cx, cz, cellAmount, cellAmount));
                    rFound++;
                }

                // The walk moves one cell each step whether or not the current cell was accepted.
                // A move blocked by the inner border leaves the cell unchanged for that step, and
                // cells may be revisited.
                int survey = stream.Inclusive(1, 4);
                if (survey == 1 && cx < gridW - 2) cx++;
                else if (survey == 2 && cx > 1) cx--;
                else if (survey == 3 && cz < gridH - 2) cz++;
                else if (survey == 4 && cz > 1) cz--;
            }

            // The fallback flood fill starts from the walk's start cell, not its end, and throws
            // if it cannot supply the remainder.
            if (rFound < count)
            {
                raster.FloodFillResources(fx, fz, c1x, c1z, count - rFound, cellAmount,
                    occupiedCells, resourceCells, spawn1X, spawn1Z, spawn2X, spawn2Z);
            }
        }

        // Branches and the feature pass use the trimmed, lowercased name, while
        // BiomeDefinitions.Get and the blueprint name use biome as given.
        string normalizedBiome = biome.Trim().ToLowerInvariant();
        if (normalizedBiome == "desert")
        {
            // Desert maps get two north-south rock walls, at 30% and 70% of the width.
            double gap1 = Math.Floor(mapWidth * 0.3);
            double gap2 = Math.Floor(mapWidth * 0.7);
            // Each wall gets its own gap centered at an independently drawn z.
            int offset1 = stream.Inclusive(200, (int)mapHeight - 200);
            int offset2 = stream.Inclusive(200, (int)mapHeight - 200);
            int gapIndex = 0;

            // Rocks are spaced every 48 units, each 44 long, leaving 4-unit seams. A rock is
            // skipped when its z is within 60 of the offset. For offset 300, the slots at 252, 300
            // and 348 are left open.
            for (double z = 60.0; z <= mapHeight - 60.0; z += 48.0)
            {
                if (Math.Abs(z - offset1) > 60.0 && IsAwayFromBases(gap1, z, 28.0, 44.0, baseSites))
                {
                    // The result is ignored. A rock that would seal the route is simply left out,
                    // and gapIndex has already advanced.
                    TryAddRock(new ObstacleGeometry(
                        ObstacleKind.Rock,
                        $"Rock_Desert_W1_{gapIndex++}",
                        gap1,
                        z,
                        28.0,
                        44.0,
                        20.0,
                        0.0,
                        true));
                }

                if (Math.Abs(z - offset2) > 60.0 && IsAwayFromBases(gap2, z, 28.0, 44.0, baseSites))
                {
                    TryAddRock(new ObstacleGeometry(
                        ObstacleKind.Rock,
                        $"Rock_Desert_W2_{gapIndex++}",
                        gap2,
                        z,
                        28.0,
                        44.0,
                        20.0,
                        0.0,
                        true));
                }
            }
        }
        else if (normalizedBiome == "river")
        {
            // The river biome makes 8 attempts. Candidates within 40 units of the river line or
            // 130 of a spawn are skipped before their size draws, so the number of draws varies.
            for (int i = 0; i < 8; i++)
            {
                double rx = stream.Inclusive(80, (int)mapWidth - 80);
                double rz = stream.Inclusive(80, (int)mapHeight - 80);

                if (Math.Abs(rz - centerZ) > 40.0 &&
                    Dist(rx, rz, spawn1X, spawn1Z) > 130.0 &&
                    Dist(rx, rz, spawn2X, spawn2Z) > 130.0)
                {
                    int sx = stream.Inclusive(18, 28);
                    int sz = stream.Inclusive(18, 28);
                    if (IsAwayFromBases(rx, rz, sx, sz, baseSites))
                    {
                        TryAddRock(new ObstacleGeometry(
                            ObstacleKind.Rock,
                            $"Rock_River_{i}",
                            rx,
                            rz,
                            sx,
                            sz,
                            12.0,
                            0.0,
                            true));
                    }
                }
            }
        }
        else if (normalizedBiome == "arctic")
        {
            // The arctic biome makes 12 attempts with larger size ranges and no river-line
            // exclusion.
            for (int i = 0; i < 12; i++)
            {
                double rx = stream.Inclusive(80, (int)mapWidth - 80);
                double rz = stream.Inclusive(80, (int)mapHeight - 80);

                if (Dist(rx, rz, spawn1X, spawn1Z) > 130.0 &&
                    Dist(rx, rz, spawn2X, spawn2Z) > 130.0)
                {
                    int sx = stream.Inclusive(16, 32);
                    int sz = stream.Inclusive(16, 32);
                    if (IsAwayFromBases(rx, rz, sx, sz, baseSites))
                    {
                        TryAddRock(new ObstacleGeometry(
                            ObstacleKind.Rock,
                            $"Rock_Arctic_{i}",
                            rx,
                            rz,
                            sx,
                            sz,
                            16.0,
                            0.0,
                            true));
                    }
                }
            }
        }
        else
        {
            // Other biomes place rocks in the left half only, each paired with a copy
            // point-reflected through the center, mirroring the spawns.
            for (int i = 0; i < 8; i++)
            {
                double rx = stream.Inclusive(80, (int)Math.Floor(mapWidth * 0.5) - 60);
                double rz = stream.Inclusive(80, (int)mapHeight - 80);

                if (Dist(rx, rz, spawn1X, spawn1Z) > 130.0 &&
                    Dist(rx, rz, spawn2X, spawn2Z) > 130.0)
                {
                    int sx = stream.Inclusive(18, 32);
                    int sz = stream.Inclusive(18, 32);
                    double rxM = mapWidth - rx;
                    double rzM = mapHeight - rz;

                    if (IsAwayFromBases(rx, rz, sx, sz, baseSites) &&
                        IsAwayFromBases(rxM, rzM, sx, sz, baseSites))
                    {
                        // The snapshot and obstacle count taken before the first rock let the pair
                        // be undone together.
                        byte[] tempSnapshot = raster.Snapshot();
                        int tempRockCount = obstacles.Count;

                        bool firstSuccess = TryAddRock(new ObstacleGeometry(
                            ObstacleKind.Rock,
                            $"Rock_Temp_{i}",
                            rx,
                            rz,
                            sx,
                            sz,
                            14.0,
                            0.0,
                            true));

                        if (firstSuccess)
                        {
                            bool secondSuccess = TryAddRock(new ObstacleGeometry(
                                ObstacleKind.Rock,
                                $"Rock_Temp_Mirror_{i}",
                                rxM,
                                rzM,
                                sx,
                                sz,
                                14.0,
                                0.0,
                                true));

                            if (!secondSuccess)
                            {
                                // If the mirror fails, the first rock is removed and the raster
                                // restored, so no unpaired rock remains.
                                obstacles.RemoveRange(tempRockCount, obstacles.Count - tempRockCount);
                                raster.Restore(tempSnapshot);
                            }
                        }
                    }
                }
            }
        }

        resourceCells = new List<ResourceFieldCell>();
        occupiedCells = new HashSet<long>();

        int primaryCount = resourceDef.TiberiumFieldCellCount;
        cellAmount = resourceDef.TiberiumPerCell;

        foreach (var site in baseSites)
        {
            // Each sign points from the base toward the map center. An exactly centered coordinate
            // counts as +1.
            int sideX = centerX - site.Position.X >= 0.0 ? 1 : -1;
            int sideZ = centerZ - site.Position.Z >= 0.0 ? 1 : -1;

            // The start lies 140 units from the base along one axis toward the center. With sideX
            // 1 and sideZ 1 it is (X, Z + 140); with sideX -1 and sideZ 1 it is (X - 140, Z).
            double primaryStartX = site.Position.X - sideZ * 70.0 + sideX * 70.0;
            double primaryStartZ = site.Position.Z + sideX * 70.0 + sideZ * 70.0;

            AddField(primaryStartX, primaryStartZ, primaryCount);
        }

        int midCellX = gridW / 2;
        int midCellZ = gridH / 2;
        // Two central fields each get floor(1.5 times the primary count), so 20 becomes 30. They
        // sit 8 cells either side of the middle cell on the same row.
        int secondaryCount = (int)Math.Floor(primaryCount * 1.5);
        AddField((midCellX - 8) * gridSize, midCellZ * gridSize, secondaryCount);
        AddField((midCellX + 8) * gridSize, midCellZ * gridSize, secondaryCount);

        // occupiedCells is passed as the resource set so features avoid claimed resource cells.
        // Features come last, so the rocks and fields placed earlier are already fixed.
        PlaceMapFeatures(normalizedBiome, stream, raster, obstacles, baseSites, occupiedCells,
            mapWidth, mapHeight, gridSize, c1x, c1z, c2x, c2z);

        // Cruise height rises to the tallest blocking rock or custom piece plus the configured
        // clearance, and never drops below the default.
        foreach (var rock in obstacles)
        {
            if (rock.Kind == ObstacleKind.Rock || (rock.Kind == ObstacleKind.Custom && rock.BlocksNavigation))
            {
                airCruiseHeight = Math.Max(airCruiseHeight, rock.Height + gameDef.AirRockClearance);
            }
        }

        // The fingerprint records the seed and the stream state and draw count before and after
        // generation, identifying the exact span of draws used.
        string fingerprint = string.Format(CultureInfo.InvariantCulture, "map:{0}:{1}:{2}:{3}:{4}",
            stream.Seed, stateBefore, drawBefore, stream.State, stream.DrawOrdinal);
        var provenance = new BlueprintProvenance("xorshift32-v1", AlgorithmRevision, fingerprint, stream.Seed);

        string lineOfDefinition = (3L).ToString(CultureInfo.InvariantCulture);
        string definitionVersion = "1.1.0";

        // The blueprint name concatenates the biome string exactly as passed, without
        // normalization.
        return new MapBlueprint(
            "Map_" + biome,
            biome,
            lineOfDefinition,
            definitionVersion,
            mapWidth,
            mapHeight,
            gridSize,
            airCruiseHeight,
            baseSites,
            obstacles,
            resourceCells,
            provenance,
            null);
    }

    /// <summary>
    /// Returns false when the box center lies within 80 units plus the half-size of any base on
    /// both axes. For sx = 28, that is 94 units on X.
    /// </summary>
    private static bool IsAwayFromBases(
        double rx,
        double rz,
        double sx,
        double sz,
        List<BaseSite> bases)
    {
        foreach (var site in bases)
        {
            if (Math.Abs(rx - site.Position.X) <= 80.0 + sx * 0.5 &&
                Math.Abs(rz - site.Position.Z) <= 80.0 + sz * 0.5)
            {
                return false;
            }
        }

        return true;
    }

    private static double Dist(double x1, double z1, double x2, double z2)
    {
        double dx = x1 - x2;
        double dz = z1 - z2;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Holds one byte per cell, row-major with index z * width + x. A fresh grid is all Free.
    /// </summary>
    private sealed class RasterGrid
    {
        /// <summary>
        /// Only Free cells are entered by the reachability searches. Water and static obstacles
        /// block equally.
        /// </summary>
        public const byte Free = 0;
        public const byte WaterOrRiver = 1;
        public const byte StaticObstacle = 2;

        private readonly int _w;
        private readonly int _h;
        private readonly double _gridSize;
        private readonly byte[] _solid;

        public RasterGrid(int w, int h, double gridSize)
        {
            _w = w;
            _h = h;
            _gridSize = gridSize;
            _solid = new byte[w * h];
        }

        /// <summary>
        /// Returns a copy of the stamped cells, for an all-or-nothing rollback
        /// of a speculative decoration pass.
        /// </summary>
        public byte[] Snapshot() => (byte[])_solid.Clone();

        /// <summary>
        /// The snapshot must come from this grid, because the copy uses this grid's length.
        /// </summary>
        public void Restore(byte[] snapshot) => Array.Copy(snapshot, _solid, _solid.Length);

        public bool IsStaticWalkable(int x, int z)
        {
            if (x < 0 || x >= _w || z < 0 || z >= _h)
            {
                return false;
            }

            return _solid[z * _w + x] == Free;
        }

        /// <summary>
        /// Stamps the padded footprint, clamped to the raster, so a piece partly off the map still
        /// marks the edge cells.
        /// </summary>
        public void ApplyObstacle(ObstacleGeometry o)
        {
            double pad = o.ClearancePadding;
            int minX = (int)Math.Floor((o.CenterX - o.SizeX * 0.5 - pad) / _gridSize);
            int maxX = (int)Math.Ceiling((o.CenterX + o.SizeX * 0.5 + pad) / _gridSize) - 1;
            int minZ = (int)Math.Floor((o.CenterZ - o.SizeZ * 0.5 - pad) / _gridSize);
            int maxZ = (int)Math.Ceiling((o.CenterZ + o.SizeZ * 0.5 + pad) / _gridSize) - 1;

            minX = Math.Clamp(minX, 0, _w - 1);
            maxX = Math.Clamp(maxX, 0, _w - 1);
            minZ = Math.Clamp(minZ, 0, _h - 1);
            maxZ = Math.Clamp(maxZ, 0, _h - 1);

            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * _w + x;

                    // River pieces fill only free cells, leaving rocks and earlier stamps intact.
                    if (o.Kind == ObstacleKind.River)
                    {
                        if (_solid[index] == Free)
                        {
                            _solid[index] = WaterOrRiver;
                        }
                        continue;
                    }

                    // Bridges only clear water, so a bridge stamped over a rock does not open it.
                    if (o.Kind == ObstacleKind.Bridge)
                    {
                        if (_solid[index] == WaterOrRiver)
                        {
                            _solid[index] = Free;
                        }
                        continue;
                    }

                    // Rocks and blocking custom pieces overwrite any state. Non-blocking custom
                    // pieces leave the cells untouched.
                    if (o.Kind == ObstacleKind.Rock ||
                        (o.Kind == ObstacleKind.Custom && o.BlocksNavigation))
                    {
                        _solid[index] = StaticObstacle;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the unpadded apron square and only converts water to free.
        /// </summary>
        public void ApplyApron(double cx, double cz, double apronSize)
        {
            int minX = (int)Math.Floor((cx - apronSize * 0.5) / _gridSize);
            int maxX = (int)Math.Ceiling((cx + apronSize * 0.5) / _gridSize) - 1;
            int minZ = (int)Math.Floor((cz - apronSize * 0.5) / _gridSize);
            int maxZ = (int)Math.Ceiling((cz + apronSize * 0.5) / _gridSize) - 1;

            minX = Math.Clamp(minX, 0, _w - 1);
            maxX = Math.Clamp(maxX, 0, _w - 1);
            minZ = Math.Clamp(minZ, 0, _h - 1);
            maxZ = Math.Clamp(maxZ, 0, _h - 1);

            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * _w + x;
                    if (_solid[index] == WaterOrRiver)
                    {
                        _solid[index] = Free;
                    }
                }
            }
        }

        /// <summary>
        /// Trial-stamps the padded footprint as obstacle, tests spawn-to-spawn reachability, then
        /// restores only the cells it changed, leaving the grid as it was.
        /// </summary>
        public bool WouldBlock(ObstacleGeometry o, int sx1, int sz1, int sx2, int sz2)
        {
            double pad = o.ClearancePadding;
            int minX = (int)Math.Floor((o.CenterX - o.SizeX * 0.5 - pad) / _gridSize);
            int maxX = (int)Math.Ceiling((o.CenterX + o.SizeX * 0.5 + pad) / _gridSize) - 1;
            int minZ = (int)Math.Floor((o.CenterZ - o.SizeZ * 0.5 - pad) / _gridSize);
            int maxZ = (int)Math.Ceiling((o.CenterZ + o.SizeZ * 0.5 + pad) / _gridSize) - 1;

            minX = Math.Clamp(minX, 0, _w - 1);
            maxX = Math.Clamp(maxX, 0, _w - 1);
            minZ = Math.Clamp(minZ, 0, _h - 1);
            maxZ = Math.Clamp(maxZ, 0, _h - 1);

            var changedIndexes = new List<(int index, byte original)>();
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * _w + x;
                    if (_solid[index] != StaticObstacle)
                    {
                        changedIndexes.Add((index, _solid[index]));
                        _solid[index] = StaticObstacle;
                    }
                }
            }

            // IsReachable is false if either spawn cell is blocked, including blocked by this
            // trial stamp.
            bool blocks = !IsReachable(sx1, sz1, sx2, sz2);

            foreach (var entry in changedIndexes)
            {
                _solid[entry.index] = entry.original;
            }

            return blocks;
        }

        public int Width => _w;

        public int Height => _h;

        public byte CellAt(int x, int z) => _solid[z * _w + x];

        /// <summary>
        /// Ground-reachability from one cell to every other, as a fresh
        /// per-cell mask, or null when the start cell is not walkable.
        /// </summary>
        public bool[] ReachMask(int startX, int startZ)
        {
            if (!IsStaticWalkable(startX, startZ))
            {
                return null;
            }

            bool[] visited = new bool[_w * _h];
            var queue = new Queue<int>();
            int startIdx = startZ * _w + startX;
            visited[startIdx] = true;
            queue.Enqueue(startIdx);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                // Decodes the row-major index back into column and row.
                int x = idx % _w;
                int z = idx / _w;

                CheckNeighbor(x + 1, z, visited, queue);
                CheckNeighbor(x - 1, z, visited, queue);
                CheckNeighbor(x, z + 1, visited, queue);
                CheckNeighbor(x, z - 1, visited, queue);
            }

            return visited;
        }

        /// <summary>
        /// Breadth-first search that stops on reaching the target. Identical start and target
        /// return true without allocating.
        /// </summary>
        public bool IsReachable(int startX, int startZ, int targetX, int targetZ)
        {
            if (!IsStaticWalkable(startX, startZ) || !IsStaticWalkable(targetX, targetZ))
            {
                return false;
            }

            if (startX == targetX && startZ == targetZ)
            {
                return true;
            }

            bool[] visited = new bool[_w * _h];
            var queue = new Queue<int>();
            int startIdx = startZ * _w + startX;
            visited[startIdx] = true;
            queue.Enqueue(startIdx);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int x = idx % _w;
                int z = idx / _w;

                if (x == targetX && z == targetZ)
                {
                    return true;
                }

                CheckNeighbor(x + 1, z, visited, queue);
                CheckNeighbor(x - 1, z, visited, queue);
                CheckNeighbor(x, z + 1, visited, queue);
                CheckNeighbor(x, z - 1, visited, queue);
            }

            return false;
        }

        /// <summary>
        /// Steps are four-connected, so diagonal gaps between blocked cells do not connect regions.
        /// </summary>
        private void CheckNeighbor(int nx, int nz, bool[] visited, Queue<int> queue)
        {
            if (nx < 0 || nx >= _w || nz < 0 || nz >= _h)
            {
                return;
            }

            int nIdx = nz * _w + nx;
            if (!visited[nIdx] && _solid[nIdx] == Free)
            {
                visited[nIdx] = true;
                queue.Enqueue(nIdx);
            }
        }

        /// <summary>
        /// Breadth-first search that expands through every cell, blocked ones included, so
        /// candidates are visited in rings of increasing step distance. Each free, unclaimed
        /// candidate runs a full IsReachable search to the reference cell.
        /// </summary>
        public (int x, int z)? FindNearestReachable(
            int startX,
            int startZ,
            int baseRefX,
            int baseRefZ,
            HashSet<long> occupied)
        {
            bool[] visited = new bool[_w * _h];
            var queue = new Queue<int>();
            // The start is clamped onto the grid before indexing.
            int startIdx = Math.Clamp(startZ, 0, _h - 1) * _w + Math.Clamp(startX, 0, _w - 1);
            visited[startIdx] = true;
            queue.Enqueue(startIdx);

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int x = idx % _w;
                int z = idx / _w;
                long key = ((long)x << 32) | (uint)z;

                if (_solid[idx] == Free && !occupied.Contains(key) && IsReachable(x, z, baseRefX, baseRefZ))
                {
                    return (x, z);
                }

                int[] dx = { 1, -1, 0, 0 };
                int[] dz = { 0, 0, 1, -1 };

                for (int i = 0; i < 4; i++)
                {
                    int nx = x + dx[i];
                    int nz = z + dz[i];

                    if (nx >= 0 && nx < _w && nz >= 0 && nz < _h)
                    {
                        int nIdx = nz * _w + nx;
                        if (!visited[nIdx])
                        {
                            visited[nIdx] = true;
                            queue.Enqueue(nIdx);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Claims up to needed cells by the same breadth-first expansion through all cells. Each
        /// accepted cell passes the same free, unclaimed, spawn-distance and reachability tests as
        /// AddField, and the claims go into the shared occupied set and target list.
        /// </summary>
        public void FloodFillResources(
            int sx,
            int sz,
            int baseRefX,
            int baseRefZ,
            int needed,
            double cellAmount,
            HashSet<long> occupied,
            List<ResourceFieldCell> target,
            double sp1x,
            double sp1z,
            double sp2x,
            double sp2z)
        {
            bool[] visited = new bool[_w * _h];
            var queue = new Queue<int>();
            int startIdx = Math.Clamp(sz, 0, _h - 1) * _w + Math.Clamp(sx, 0, _w - 1);
            visited[startIdx] = true;
            queue.Enqueue(startIdx);

            int rFound = 0;

            while (queue.Count > 0 && rFound < needed)
            {
                int idx = queue.Dequeue();
                int x = idx % _w;
                int z = idx / _w;
                long key = ((long)x << 32) | (uint)z;

                double wx = (x + 0.5) * _gridSize;
                double wz = (z + 0.5) * _gridSize;

                if (_solid[idx] == Free &&
                    !occupied.Contains(key) &&
                    Dist(wx, wz, sp1x, sp1z) > 80.0 &&
                    Dist(wx, wz, sp2x, sp2z) > 80.0 &&
                    IsReachable(x, z, baseRefX, baseRefZ))
                {
                    occupied.Add(key);
                    target.Add(new ResourceFieldCell(x, z, cellAmount, cellAmount));
                    rFound++;
                }

                int[] dx = { 1, -1, 0, 0 };
                int[] dz = { 0, 0, 1, -1 };

                for (int i = 0; i < 4; i++)
                {
                    int nx = x + dx[i];
                    int nz = z + dz[i];

                    if (nx >= 0 && nx < _w && nz >= 0 && nz < _h)
                    {
                        int nIdx = nz * _w + nx;
                        if (!visited[nIdx])
                        {
                            visited[nIdx] = true;
                            queue.Enqueue(nIdx);
                        }
                    }
                }
            }

            // Reaching this point with a shortfall means the whole grid was searched, so
            // generation stops with an exception instead of returning a short field.
            if (rFound != needed)
            {
                throw new InvalidOperationException("Insufficient reachable resource cells; generation aborted.");
            }
        }
    }
}
