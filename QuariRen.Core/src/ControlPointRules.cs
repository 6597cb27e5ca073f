/*
 * Lays out and runs the map's contested points and neutral crates. ControlPointLayout turns a
 * MapBlueprint and a cell-clearance callback into placements: a radio tower near the centre, plus
 * mirrored fuel-depot and field-hospital pairs, each snapped to a free 2×2 footprint.
 * ControlPointRules takes those placements and, on each Tick, counts living ground units per team
 * around every point, advances capture progress, then applies the owners' effects: vision,
 * periodic credits or infantry healing. CrateRules spawns seeded pickups, lets the first nearby
 * unit collect one, and rolls for new crates on a 20-second clock. Both rule classes stop acting
 * once the MatchAuthority stamp they captured at construction no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Deterministic contested points.  The planner is pure: a radio tower at the map centre (or beside a
    /// central river, mirrored across it), and mirrored pairs of fuel depots and field hospitals offset
    /// along and across the line between the first two base sites.  Candidates snap to the nearest clear
    /// footprint with ordered tie-breaks.
    /// </summary>
    public static class ControlPointLayout
    {
        /// <summary>
        /// Grids with fewer cells than this in either direction yield no placements at all.
        /// </summary>
        private const int MinimumGridCells = 8;
        /// <summary>
        /// Side length in cells of a placed point; Make and Mirror both treat a point as covering
        /// SnapCells by SnapCells cells, starting at its cell.
        /// </summary>
        private const int SnapCells = 2;
        private const int FootprintCells = 2;
        /// <summary>
        /// Largest ring, in cells, that TrySnap searches around the desired cell before it gives up
        /// on a candidate.
        /// </summary>
        private const int SnapRadius = 14;
        /// <summary>
        /// World-unit clearance added to the river half-width when the tower is pushed off a
        /// central river.
        /// </summary>
        private const double FootprintWorld = 16D;

        /// <summary>
        /// Builds the list in a fixed order: the tower (one, or a mirrored pair across a river),
        /// then the fuel-depot pair, then the hospital pair. A candidate that cannot snap is
        /// dropped without notice, so the list holds between zero and six entries.
        /// </summary>
        public static List<ControlPointPlacement> Plan(MapBlueprint blueprint, Func<int, int, bool> cellClear)
        {
            List<ControlPointPlacement> selected = new List<ControlPointPlacement>();
            if (blueprint == null || cellClear == null || blueprint.GridWidth < MinimumGridCells || blueprint.GridHeight < MinimumGridCells)
            {
                return selected;
            }
            double width = blueprint.MapWidth;
            double height = blueprint.MapHeight;
            double centreX = width * 0.5;
            double centreZ = height * 0.5;
            // Without two usable base sites, the axis defaults to +Z and the spacing to 60% of the
            // map height.
            double awayX = 0D;
            double awayZ = 1D;
            double span = height * 0.6;
            List<BaseSite> sites = new List<BaseSite>();
            foreach (BaseSite site in blueprint.BaseSites)
            {
                if (site.IsInitialized) sites.Add(site);
            }
            // Example: sites at (100,100) and (400,400) give a difference of (300,300), a
            // magnitude of about 424.3, an away axis of (0.707,0.707) and a span of 424.3. Sites
            // less than one world unit apart keep the defaults.
            if (sites.Count >= 2)
            {
                double x = sites[1].Position.X - sites[0].Position.X;
                double z = sites[1].Position.Z - sites[0].Position.Z;
                double magnitude = Math.Sqrt(x * x + z * z);
                if (magnitude > 1D)
                {
                    awayX = x / magnitude;
                    awayZ = z / magnitude;
                    span = magnitude;
                }
            }
            // Right is the away axis turned a quarter turn, so depots and hospitals sit on
            // opposite sides of the line joining the bases.
            double rightX = -awayZ;
            double rightZ = awayX;
            double shape = Math.Min(width, height);
            double riverHalf = -1D;
            // A river counts only if it blocks navigation and its centre lies within its own full
            // size of the map centre on both axes. Among such rivers, the largest half of the
            // smaller dimension wins.
            foreach (ObstacleGeometry obstacle in blueprint.Obstacles)
            {
                if (obstacle.Kind != ObstacleKind.River || !obstacle.BlocksNavigation ||
                    Math.Abs(obstacle.CenterZ - centreZ) >= obstacle.SizeZ ||
                    Math.Abs(obstacle.CenterX - centreX) >= obstacle.SizeX)
                {
                    continue;
                }
                double half = Math.Min(obstacle.SizeX, obstacle.SizeZ) * 0.5;
                riverHalf = Math.Max(riverHalf, half);
            }
            // With a central river, the tower is pushed along the away axis past half the river,
            // one footprint and two cells, and AddPair supplies the mirrored copy on the far bank.
            // With a half-width of 24 and GridSize 8, the tower lands 24 + 16 + 16 = 56 units from
            // the centre.
            if (riverHalf > 0D)
            {
                double bridge = riverHalf + FootprintWorld + 2D * blueprint.GridSize;
                AddPair(selected, blueprint, cellClear, ControlPointKind.RadioTower,
                    centreX + awayX * bridge, centreZ + awayZ * bridge);
            }
            else
            {
                int x;
                int z;
                // Without a river, the single tower only needs its own footprint clear; pair is
                // false, so no mirror is checked or added.
                if (TrySnap(blueprint, cellClear, centreX, centreZ, false, out x, out z))
                {
                    selected.Add(Make(blueprint, ControlPointKind.RadioTower, x, z));
                }
            }
            // Continuing the example on a 512 by 512 map: awayDistance is 0.22 × 424.3 ≈ 93.3 and
            // lateral is 0.28 × 512 ≈ 143.4. That puts the fuel depot near (220.6, 423.4) and the
            // hospital near (423.4, 220.6) before snapping, and their mirrors land in the opposite
            // half.
            double awayDistance = span * 0.22;
            double lateral = shape * 0.28;
            AddPair(selected, blueprint, cellClear, ControlPointKind.FuelDepot,
                centreX + awayX * awayDistance + rightX * lateral,
                centreZ + awayZ * awayDistance + rightZ * lateral);
            AddPair(selected, blueprint, cellClear, ControlPointKind.FieldHospital,
                centreX + awayX * awayDistance - rightX * lateral,
                centreZ + awayZ * awayDistance - rightZ * lateral);
            return selected;
        }

        /// <summary>
        /// Adds the snapped cell and its point mirror together or not at all. In pair mode, TrySnap
        /// has already checked that the mirror is clear and far enough away.
        /// </summary>
        private static void AddPair(List<ControlPointPlacement> result, MapBlueprint bp,
            Func<int, int, bool> clear, ControlPointKind kind, double x, double z)
        {
            int cellX;
            int cellZ;
            if (!TrySnap(bp, clear, x, z, true, out cellX, out cellZ))
            {
                return;
            }
            result.Add(Make(bp, kind, cellX, cellZ));
            int mirrorX;
            int mirrorZ;
            Mirror(bp, cellX, cellZ, out mirrorX, out mirrorZ);
            result.Add(Make(bp, kind, mirrorX, mirrorZ));
        }

        /// <summary>
        /// The world position is the centre of the 2×2 footprint: cell (10,20) with GridSize 8
        /// lands at (88, 0, 168).
        /// </summary>
        private static ControlPointPlacement Make(MapBlueprint bp, ControlPointKind kind, int cellX, int cellZ)
        {
            const double centre = SnapCells / 2D;
            return new ControlPointPlacement(kind, cellX, cellZ,
                new WorldPosition((cellX + centre) * bp.GridSize, 0D, (cellZ + centre) * bp.GridSize));
        }

        /// <summary>
        /// Reflects a footprint through the grid centre; subtracting SnapCells mirrors the whole
        /// footprint, not just its corner. On a 64-cell grid, cells 10–11 map to 52–53.
        /// </summary>
        public static void Mirror(MapBlueprint bp, int cellX, int cellZ, out int mx, out int mz)
        {
            mx = bp.GridWidth - SnapCells - cellX;
            mz = bp.GridHeight - SnapCells - cellZ;
        }

        /// <summary>
        /// Searches square rings of growing Chebyshev radius around the cell that would centre the
        /// footprint on the point. The first ring with any acceptable cell wins, and inside it the
        /// smallest squared offset wins, with ties going to lower Z and then lower X. Because rings
        /// are searched in order, a corner of ring 3 (offset 18) beats an edge cell of ring 4
        /// (offset 16).
        /// </summary>
        private static bool TrySnap(MapBlueprint bp, Func<int, int, bool> clear, double x, double z,
            bool pair, out int cellX, out int cellZ)
        {
            // Subtracting one cell shifts the corner so the footprint's centre falls on the point.
            // For example, world x 100 with GridSize 8 gives floor 12 and corner 11, covering
            // cells 11–12.
            int desiredX = (int)Math.Floor(x / bp.GridSize) - SnapCells / 2;
            int desiredZ = (int)Math.Floor(z / bp.GridSize) - SnapCells / 2;
            // The out values stay -1 when no ring yields a candidate.
            cellX = cellZ = -1;
            for (int radius = 0; radius <= SnapRadius; radius++)
            {
                int bestX = -1;
                int bestZ = -1;
                long best = long.MaxValue;
                for (int dz = -radius; dz <= radius; dz++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // Visit only the ring added for this radius.
                        if (Math.Abs(dx) != radius && Math.Abs(dz) != radius)
                        {
                            continue;
                        }
                        int candidateX = desiredX + dx;
                        int candidateZ = desiredZ + dz;
                        if (!Clear(clear, bp, candidateX, candidateZ))
                        {
                            continue;
                        }
                        // In pair mode, a cell is acceptable only if its mirror is also clear and
                        // the two padded footprints do not touch. A cell near the grid centre
                        // fails because it overlaps its own mirror.
                        if (pair)
                        {
                            int mirrorX;
                            int mirrorZ;
                            Mirror(bp, candidateX, candidateZ, out mirrorX, out mirrorZ);
                            if (!Clear(clear, bp, mirrorX, mirrorZ) ||
                                Overlaps(candidateX, candidateZ, mirrorX, mirrorZ))
                            {
                                continue;
                            }
                        }
                        long distance = (long)dx * dx + (long)dz * dz;
                        if (distance < best || (distance == best && (candidateZ < bestZ ||
                            (candidateZ == bestZ && candidateX < bestX))))
                        {
                            best = distance;
                            bestX = candidateX;
                            bestZ = candidateZ;
                        }
                    }
                }
                // bestX stays -1 until some candidate is accepted, because Clear rejects every
                // column below 1.
                if (bestX >= 0)
                {
                    cellX = bestX;
                    cellZ = bestZ;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two footprints clash when they are less than four cells apart on both axes. Since Clear
        /// pads each 2-cell footprint by one cell, a gap of four keeps the padded 4×4 blocks
        /// disjoint, while a gap of three would make them share a column.
        /// </summary>
        private static bool Overlaps(int ax, int az, int bx, int bz)
        {
            const int Distance = FootprintCells + FootprintCells;
            return Math.Abs(ax - bx) < Distance && Math.Abs(az - bz) < Distance;
        }

        /// <summary>
        /// A footprint is clear only if the 4×4 block formed by the footprint and a one-cell border
        /// lies in the grid and every cell reports clear. The bounds allow corner x from 1 up to
        /// GridWidth − 4, so from 1 to 60 on a 64-wide grid.
        /// </summary>
        private static bool Clear(Func<int, int, bool> clear, MapBlueprint bp, int x, int z)
        {
            if (x < 1 || z < 1 || x + FootprintCells >= bp.GridWidth - 1 || z + FootprintCells >= bp.GridHeight - 1)
            {
                return false;
            }
            for (int cy = z - 1; cy <= z + FootprintCells; cy++)
            {
                for (int cx = x - 1; cx <= x + FootprintCells; cx++)
                {
                    bool queried;
                    // A throwing callback marks the cell as blocked instead of aborting the plan.
                    try
                    {
                        queried = clear(cx, cy);
                    }
                    catch
                    {
                        queried = false;
                    }
                    if (!queried)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Runs capture and ownership for a fixed set of points against the MatchAuthority it was
    /// created with, and totals captures, neutralisations, credits paid and healing. Each visible
    /// change bumps Revision so that Snapshot can reuse its cached list.
    /// </summary>
    public sealed class ControlPointRules
    {
        /// <summary>
        /// The constructor ignores placements beyond this count.
        /// </summary>
        private const int MaximumPoints = 64;
        private const double CaptureRadiusWorld = 14D;
        private const double EffectRadiusWorld = 16D;
        private const int ControlPointVisionRadiusCells = 24;
        /// <summary>
        /// Seconds for a team with fewer than PresenceBonusAt units present to take progress from 0
        /// to 1.
        /// </summary>
        private const double SecondsToCapture = 10D;
        private const int PresenceBonusAt = 3;
        private const double PresenceBonus = 1.25D;
        private const double ControlPointHealRate = 6D;

        /// <summary>
        /// Mutable per-point state. OwnerTeam and Owner hold the point, ProgressTeam is the team
        /// whose progress is stored in Progress, and CapturingTeam is the lone team present this
        /// tick. IncomeClock holds the seconds banked towards the next fuel-depot payment.
        /// </summary>
        private sealed class Point
        {
            internal int Index; internal ControlPointKind Kind; internal WorldPosition Center;
            internal int OwnerTeam; internal int ProgressTeam; internal int CapturingTeam;
            internal long Owner; internal double Progress; internal double IncomeClock;
            internal bool Contested;
        }

        private readonly MatchAuthority authority;
        private readonly List<Point> points = new List<Point>();
        private readonly Action<long, double> addCredits;
        private readonly Func<EntityKey, bool> excluded;
        private readonly MatchStamp stamp;
        /// <summary>
        /// A read-only wrapper over the vision list, created once. VisionSources hands out this
        /// same object, whose contents ApplyEffects rewrites every tick.
        /// </summary>
        private ReadOnlyCollection<VisionSource> visionView;
        private ReadOnlyCollection<ControlPointSnapshot> cachedSnapshot;
        /// <summary>
        /// Starts below revision 1 so that the first Snapshot call always builds a list.
        /// </summary>
        private long cachedRevision = -1;
        private readonly List<VisionSource> vision = new List<VisionSource>();
        private long revision = 1;
        private bool invalidated;

        public long Captures { get; private set; }
        public long Neutralisations { get; private set; }
        public double CreditsPaid { get; private set; }
        public double HealingApplied { get; private set; }
        public int Count { get { return points.Count; } }
        public long Revision { get { return revision; } }
        /// <summary>
        /// Also turns false once the authority's stamp moves on, even without an Invalidate call.
        /// </summary>
        public bool IsValid { get { return !invalidated && authority.State.Stamp.Equals(stamp); } }

        /// <summary>
        /// Captures the authority's current stamp. Points keep placement order and use their
        /// position in it as their index; placements with non-finite centres are skipped without
        /// taking an index. addCredits and excludedUnit may be null.
        /// </summary>
        public ControlPointRules(MatchAuthority authority, IEnumerable<ControlPointPlacement> placements,
            Action<long, double> addCredits, Func<EntityKey, bool> excludedUnit = null)
        {
            if (authority == null) throw new ArgumentNullException("authority");
            this.authority = authority;
            this.addCredits = addCredits;
            this.excluded = excludedUnit;
            stamp = authority.State.Stamp;
            visionView = vision.AsReadOnly();
            if (placements == null) return;
            foreach (ControlPointPlacement placement in placements)
            {
                if (!placement.Center.IsFinite || points.Count >= MaximumPoints) continue;
                points.Add(new Point { Index = points.Count, Kind = placement.Kind, Center = placement.Center });
            }
        }

        /// <summary>
        /// Clears vision at once and bumps the revision. Tick does nothing afterwards, though
        /// Snapshot still reports the last point states.
        /// </summary>
        public void Invalidate()
        {
            invalidated = true;
            vision.Clear();
            Touch();
        }

        /// <summary>
        /// Stops at 2^53 − 1, the largest integer a double represents exactly.
        /// </summary>
        private void Touch()
        {
            if (revision < 9007199254740991L) revision++;
        }

        /// <summary>
        /// Requires both that the stored stamp matches and that the authority confirms it is
        /// current.
        /// </summary>
        private bool Running()
        {
            return IsValid && authority.IsCurrent(stamp);
        }

        /// <summary>
        /// Maps an owner id to a positive team only for a participating roster player. A result of
        /// 0 means nobody who can capture.
        /// </summary>
        private int TeamOf(long owner)
        {
            RosterEntry player;
            return owner != 0 && authority.State.TryGetPlayer(owner, out player) &&
                player.Participating && player.Team > 0 ? player.Team : 0;
        }

        /// <summary>
        /// Admits a living ground unit with a finite position and a known definition that is not
        /// air or a harvester and not excluded, whose owner has a positive team. A throwing
        /// exclusion callback excludes the unit.
        /// </summary>
        private bool Counts(EntityState e, out int team, out UnitDefinition def)
        {
            team = 0; def = null;
            if (e.Key.Kind != EntityKind.Unit || e.HitPoints <= 0 || !e.Position.IsFinite) return false;
            if (!UnitDefinitions.TryGet(e.DefinitionId, out def) || def.IsAir == true || def.IsHarvester) return false;
            if (excluded != null)
            {
                bool isExcluded;
                try { isExcluded = excluded(e.Key); } catch { isExcluded = true; }
                if (isExcluded) return false;
            }
            team = TeamOf(e.Owner);
            return team > 0;
        }

        /// <summary>
        /// Squared distance on the ground plane, ignoring height; callers compare it with a squared
        /// radius to avoid a square root.
        /// </summary>
        private static double Flat2(WorldPosition a, WorldPosition b)
        {
            double dx = a.X - b.X, dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        public bool TryGetCenter(int index, out WorldPosition center)
        {
            center = default(WorldPosition);
            if (index < 0 || index >= points.Count) return false;
            center = points[index].Center;
            return true;
        }

        /// <summary>
        /// Uses one entity snapshot for the whole tick, so counting and healing see the same
        /// positions and hit points.
        /// </summary>
        public void Tick(double dt)
        {
            if (!Running() || points.Count == 0 || !CoreLimits.Finite(dt) || dt <= 0D) return;
            // Clamped to one second, so a stalled frame advances progress by at most 0.1, or 0.125
            // with the presence bonus.
            dt = Math.Min(dt, 1D);
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            const double Radius = CaptureRadiusWorld * CaptureRadiusWorld;
            // A sorted map makes both the lone-team lookup in Step and team iteration independent
            // of entity order.
            SortedDictionary<int, int> counts = new SortedDictionary<int, int>();
            Dictionary<int, long> firstOwner = new Dictionary<int, long>();
            foreach (Point p in points)
            {
                counts.Clear(); firstOwner.Clear();
                foreach (EntityState e in entities)
                {
                    int team; UnitDefinition def;
                    if (!Counts(e, out team, out def) || Flat2(e.Position, p.Center) > Radius) continue;
                    int existing;
                    counts[team] = counts.TryGetValue(team, out existing) ? existing + 1 : 1;
                    // The first unit per team in snapshot order decides which player becomes owner
                    // if that team completes the capture.
                    if (!firstOwner.ContainsKey(team)) firstOwner[team] = e.Owner;
                }
                Step(p, counts, firstOwner, dt);
            }
            ApplyEffects(entities, dt);
        }

        /// <summary>
        /// Two or more teams present freeze progress and only mark the point contested. A single
        /// team either refills its own point, drains an enemy's point to neutral, drains another
        /// team's partial progress, or builds its own. With dt 0.5 and three units, speed is 0.5 /
        /// 10 × 1.25 = 0.0625, so a neutral point takes 16 ticks, or eight seconds.
        /// </summary>
        private void Step(Point p, SortedDictionary<int, int> counts, Dictionary<int, long> firstOwner, double dt)
        {
            bool contested = counts.Count >= 2;
            int capturing = 0;
            if (counts.Count == 1) foreach (KeyValuePair<int, int> count in counts) capturing = count.Key;
            if (p.Contested != contested || p.CapturingTeam != capturing)
            {
                p.Contested = contested; p.CapturingTeam = capturing; Touch();
            }
            // An owner who has left or changed team loses the point outright, before progress is
            // advanced.
            if (p.OwnerTeam > 0 && TeamOf(p.Owner) != p.OwnerTeam)
            {
                p.Owner = 0; p.OwnerTeam = 0; p.Progress = 0;
                p.ProgressTeam = 0; Touch();
            }
            // With no team present, or several, progress stays where it is.
            if (capturing == 0) return;
            double speed = dt / SecondsToCapture * (counts[capturing] >= PresenceBonusAt ? PresenceBonus : 1D);
            double before = p.Progress;
            if (p.OwnerTeam > 0)
            {
                if (p.OwnerTeam == capturing) p.Progress = Math.Min(1D, p.Progress + speed);
                else
                {
                    // Draining an owned point. When it reaches zero, the point turns neutral and
                    // counts a neutralisation; the enemy starts its own progress only on a later
                    // tick.
                    p.Progress -= speed;
                    if (p.Progress <= 1e-9)
                    {
                        p.Owner = 0; p.OwnerTeam = 0; p.Progress = 0; p.ProgressTeam = 0;
                        p.IncomeClock = 0; Neutralisations++; Touch();
                    }
                }
            }
            else if (p.ProgressTeam != 0 && p.ProgressTeam != capturing && p.Progress > 0D)
            {
                // Another team's partial progress on a neutral point must be drained first. When
                // it runs out, the capturer takes over ProgressTeam with zero progress.
                p.Progress -= speed;
                if (p.Progress <= 1e-9) { p.Progress = 0; p.ProgressTeam = capturing; }
            }
            else
            {
                p.ProgressTeam = capturing;
                p.Progress = Math.Min(1D, p.Progress + speed);
                if (p.Progress >= 1D - 1e-9)
                {
                    // On capture, the credited player is the owner of the first counted unit, and
                    // the income clock restarts, so a fuel depot first pays five seconds after
                    // capture.
                    p.Progress = 1D; p.OwnerTeam = capturing; p.Owner = firstOwner[capturing];
                    p.IncomeClock = 0; Captures++; Touch();
                }
            }
            // Any progress change bumps the revision, even without an ownership change, so
            // snapshots show the bar moving.
            if (Math.Abs(before - p.Progress) > 1e-12) Touch();
        }

        /// <summary>
        /// Rebuilds vision from scratch each tick and applies effects only for owned points. Towers
        /// grant vision to the owning team, depots pay 25 credits to the owning player every five
        /// seconds, and hospitals heal owning-team infantry.
        /// </summary>
        private void ApplyEffects(ReadOnlyCollection<EntityState> entities, double dt)
        {
            vision.Clear();
            const double Radius = EffectRadiusWorld * EffectRadiusWorld;
            foreach (Point p in points)
            {
                if (p.OwnerTeam <= 0) continue;
                switch (p.Kind)
                {
                    case ControlPointKind.RadioTower:
                        vision.Add(new VisionSource(p.OwnerTeam, p.Center, ControlPointVisionRadiusCells));
                        break;
                    case ControlPointKind.FuelDepot:
                        p.IncomeClock += dt;
                        // Leftover seconds carry over; with dt capped at one second, this loop
                        // runs at most once per tick. A throwing payment still uses up the
                        // interval and is not added to CreditsPaid.
                        while (p.IncomeClock >= 5D)
                        {
                            p.IncomeClock -= 5D;
                            if (addCredits != null)
                            {
                                try { addCredits(p.Owner, 25D); CreditsPaid += 25D; } catch { }
                            }
                        }
                        break;
                    case ControlPointKind.FieldHospital:
                        foreach (EntityState e in entities)
                        {
                            int team; UnitDefinition def;
                            if (!Counts(e, out team, out def) || team != p.OwnerTeam ||
                                def.Category != UnitCategory.Infantry || e.HitPoints >= e.MaxHitPoints ||
                                Flat2(e.Position, p.Center) > Radius) continue;
                            // Heals 6 hit points per second from the start-of-tick value, capped
                            // at the maximum: a 40/50 unit with dt 0.5 becomes 43. Overlapping
                            // hospitals each write that same value instead of stacking.
                            double healed = Math.Min(e.MaxHitPoints, e.HitPoints + ControlPointHealRate * dt);
                            if (authority.TryUpdateEntity(e.Key, e.Owner, e.Position, e.HeadingRadians, healed, e.ResourceAmount))
                                HealingApplied += healed - e.HitPoints;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the live vision view, which changes on the next Tick; callers who need a stable
        /// list must copy it.
        /// </summary>
        public IReadOnlyList<VisionSource> VisionSources()
        {
            return IsValid ? visionView : Array.Empty<VisionSource>();
        }

        /// <summary>
        /// Repeated calls between changes return the same instance.
        /// </summary>
        public ReadOnlyCollection<ControlPointSnapshot> Snapshot()
        {
            if (cachedSnapshot != null && cachedRevision == revision) return cachedSnapshot;
            List<ControlPointSnapshot> snapshots = new List<ControlPointSnapshot>(points.Count);
            foreach (Point point in points)
            {
                snapshots.Add(new ControlPointSnapshot(point.Index, point.Kind, point.Center,
                    point.OwnerTeam, point.Owner, point.Progress, point.ProgressTeam,
                    point.CapturingTeam, point.Contested));
            }
            cachedSnapshot = snapshots.AsReadOnly();
            cachedRevision = revision;
            return cachedSnapshot;
        }
    }

    /// <summary>
    /// An immutable crate record; the stamp ties each crate to the match it was spawned in.
    /// </summary>
    public sealed class CrateSnapshot
    {
        public MatchStamp Stamp { get; }
        public long Id { get; }
        public CrateKind Kind { get; }
        public WorldPosition Position { get; }

        public CrateSnapshot(MatchStamp stamp, long id, CrateKind kind, WorldPosition position)
        {
            Stamp = stamp; Id = id; Kind = kind; Position = position;
        }
    }

    /// <summary>Deterministic, team-independent neutral crate pickups with seeded spawn timers and locations.</summary>
    public sealed class CrateRules
    {
        /// <summary>
        /// Spawn refuses to add crates beyond this count.
        /// </summary>
        private const int MaximumCrates = 6;
        private const int InitialCrates = 3;
        private const double CratePickupRadiusWorld = 14D;
        private const double CrateMoney = 1000D;
        private const double CrateRespawnSeconds = 20D;
        /// <summary>
        /// The chance that an elapsed respawn period spawns a crate while at least one crate is
        /// still on the map.
        /// </summary>
        private const double CrateRespawnChance = 0.5D;

        private readonly MatchAuthority authority;
        private readonly EconomyRules economy;
        private readonly OccupancyGrid occupancy;
        private readonly List<CrateSnapshot> crates = new List<CrateSnapshot>(MaximumCrates);
        private readonly MatchStamp stamp;
        private readonly bool enabled;
        /// <summary>
        /// A seeded stream for positions, kinds and respawn rolls; the exposed seed, state and draw
        /// ordinal show how far the sequence has advanced.
        /// </summary>
        private readonly MapRandomStream random;
        private long nextId = 1;
        private bool invalid;
        private bool initial;
        /// <summary>
        /// The largest now seen by Tick; an earlier now is rejected.
        /// </summary>
        private double lastNow = -1;
        /// <summary>
        /// Seconds banked towards the next 20-second respawn period.
        /// </summary>
        private double respawn;

        public uint RandomSeed { get { return random.Seed; } }
        public uint RandomState { get { return random.State; } }
        public long RandomDrawOrdinal { get { return random.DrawOrdinal; } }

        /// <summary>
        /// Requires the economy, its building rules and the occupancy grid to share this authority
        /// and stamp, and throws otherwise. Crates stay disabled in training and sandbox matches
        /// whatever enabled says. The seed's bits are reused as an unsigned value, so negative
        /// seeds are accepted.
        /// </summary>
        public CrateRules(MatchAuthority authority, EconomyRules economy, OccupancyGrid occupancy, int seed,
            bool enabled = true)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.economy = economy ?? throw new ArgumentNullException("economy");
            this.occupancy = occupancy ?? throw new ArgumentNullException("occupancy");
            stamp = authority.State.Stamp;
            if (!ReferenceEquals(economy.Authority, authority) || !ReferenceEquals(economy.Occupancy, occupancy) ||
                !ReferenceEquals(economy.Buildings.Authority, authority) ||
                !ReferenceEquals(economy.Buildings.Occupancy, occupancy) || !occupancy.Stamp.Equals(stamp))
            {
                throw new ArgumentException("Rules must share a match graph.");
            }
            this.enabled = enabled && authority.State.Kind != MatchKind.Training &&
                authority.State.Kind != MatchKind.Sandbox;
            random = new MapRandomStream(unchecked((uint)seed));
            // The subscription lets an identity change invalidate the crates without any caller
            // having to.
            authority.IdentityInvalidated += Invalidate;
        }

        /// <summary>
        /// Active requires all of these: not invalidated, enabled, stamped to the current match,
        /// valid economy and occupancy, a readable clock, and a time before any deadline.
        /// </summary>
        private bool Active()
        {
            double now;
            return !invalid && enabled && authority.IsCurrent(stamp) && economy.IsValid && occupancy.IsValid &&
                occupancy.Stamp.Equals(stamp) && authority.TryNow(out now) &&
                (!authority.State.Deadline.HasValue || now < authority.State.Deadline.Value);
        }

        /// <summary>
        /// Runs once per instance and only counts as done when Active, so a call made while
        /// inactive can be repeated later.
        /// </summary>
        public void SpawnInitial()
        {
            if (!Active() || initial) return;
            initial = true;
            for (int i = 0; i < InitialCrates; i++) Spawn();
        }

        private bool Free(int x, int z)
        {
            return occupancy.IsWalkable(x, z);
        }

        /// <summary>
        /// Places at most one crate. It tries up to 60 random points at least 64 world units from
        /// the lower edges; each needs its cell and four neighbours walkable and no crate at the
        /// same world position. The kind is drawn only after a point succeeds, so the position in
        /// the stream depends on occupancy as well as the seed.
        /// </summary>
        private void Spawn()
        {
            if (crates.Count >= MaximumCrates || nextId > 9007199254740991L || !Active()) return;
            const double Margin = 64D;
            int xMax = (int)Math.Floor(occupancy.MapWidth - Margin);
            int zMax = (int)Math.Floor(occupancy.MapHeight - Margin);
            // This happens when either side of the map is under 128 world units.
            if (xMax < 64 || zMax < 64) return; // no legal spawn area
            for (int attempt = 0; attempt < 60; attempt++)
            {
                double x = random.Inclusive(64, xMax), z = random.Inclusive(64, zMax);
                int cell, row;
                WorldPosition position;
                if (!occupancy.WorldToCell(x, z, out cell, out row) || !Free(cell, row) ||
                    !Free(cell - 1, row) || !Free(cell + 1, row) || !Free(cell, row - 1) || !Free(cell, row + 1) ||
                    !occupancy.CellToWorld(cell, row, out position)) continue;
                bool overlaps = false;
                foreach (CrateSnapshot crate in crates) if (crate.Position.Equals(position)) { overlaps = true; break; }
                if (overlaps) continue;
                crates.Add(new CrateSnapshot(stamp, nextId++,
                    random.Inclusive(1, 2) == 1 ? CrateKind.Credits : CrateKind.Repair, position));
                return;
            }
        }

        /// <summary>
        /// Checks pickups first and the respawn clock after. Time must be finite, non-negative and
        /// no earlier than the previous call; a repeated now is allowed.
        /// </summary>
        public void Tick(double dt, double now)
        {
            if (!CoreLimits.Finite(dt) || dt < 0D || !CoreLimits.Finite(now) || now < 0D || now < lastNow ||
                !Active() || authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value) return;
            lastNow = now;
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            // The index advances only when a crate stays, because RemoveAt shifts the next crate
            // into the same slot.
            for (int i = 0; i < crates.Count;)
            {
                CrateSnapshot crate = crates[i];
                bool picked = false;
                // The first qualifying unit in snapshot order takes the crate, whatever its team.
                // Its live state is read again, so the heal and owner come from the current
                // entity, not the start-of-tick copy.
                foreach (EntityState e in entities)
                {
                    if (e.Key.Kind != EntityKind.Unit) continue;
                    EntityState live;
                    if (!authority.State.TryGetEntity(e.Key, out live) || live.HitPoints <= 0D) continue;
                    RosterEntry player;
                    if (!authority.State.TryGetPlayer(live.Owner, out player) || !player.Participating) continue;
                    double dx = live.Position.X - crate.Position.X, dz = live.Position.Z - crate.Position.Z;
                    if (dx * dx + dz * dz > CratePickupRadiusWorld * CratePickupRadiusWorld) continue;
                    // Credits go through EconomyRules, which caps them at the player's storage.
                    if (crate.Kind == CrateKind.Credits) economy.AddCredits(live.Owner, CrateMoney);
                    else
                    {
                        // Repair refills the unit and adds a quarter of maximum health to each
                        // living building of the same owner, capped at the maximum: a 400/1000
                        // building becomes 650.
                        authority.TryUpdateEntity(live.Key, live.Owner, live.Position, live.HeadingRadians,
                            live.MaxHitPoints, live.ResourceAmount);
                        foreach (EntityState building in entities)
                        {
                            EntityState owned;
                            if (building.Key.Kind != EntityKind.Building ||
                                !authority.State.TryGetEntity(building.Key, out owned) ||
                                owned.Owner != live.Owner || owned.HitPoints <= 0D) continue;
                            authority.TryUpdateEntity(owned.Key, owned.Owner, owned.Position, owned.HeadingRadians,
                                Math.Min(owned.MaxHitPoints, owned.HitPoints + owned.MaxHitPoints * 0.25D),
                                owned.ResourceAmount);
                        }
                    }
                    crates.RemoveAt(i);
                    picked = true;
                    break;
                }
                if (!picked) i++;
            }
            // The respawn clock wraps every 20 seconds and fires at most one spawn per call.
            // Example: 18.5 banked plus dt 2 gives 20.5, which fires and keeps 0.5; dt 45 fires
            // once and banks 5 more.
            double clock = respawn + (dt % CrateRespawnSeconds);
            bool elapsed = dt >= CrateRespawnSeconds || clock >= CrateRespawnSeconds;
            respawn = clock % CrateRespawnSeconds;
            if (!elapsed) return;
            // With no crates left a spawn is certain, and no random fraction is drawn, so the
            // stream does not advance for the roll.
            if (crates.Count == 0 || random.Fraction() < CrateRespawnChance) Spawn();
        }

        /// <summary>
        /// Returns a copy, empty whenever inactive, so callers cannot change the live list.
        /// </summary>
        public ReadOnlyCollection<CrateSnapshot> SnapshotCrates()
        {
            return (Active() ? new List<CrateSnapshot>(crates) : new List<CrateSnapshot>()).AsReadOnly();
        }

        /// <summary>
        /// One-way: clears the crates and the clock and unsubscribes, after which Active stays
        /// false.
        /// </summary>
        public void Invalidate()
        {
            if (invalid) return;
            invalid = true;
            crates.Clear();
            respawn = 0;
            authority.IdentityInvalidated -= Invalidate;
        }
    }
}
