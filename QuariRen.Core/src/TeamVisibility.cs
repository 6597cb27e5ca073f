/*
 * Computes per-team fog of war on a grid of square cells laid over the map. Update resolves each
 * live unit and building to its owner's team through the roster, stamps filled discs of visible
 * cells for that team plus any extra vision sources, then swaps in the new visible sets, bumping a
 * team's revision only when its set changed and folding visible cells into its explored set. The
 * queries read those sets; one optional revealed team sees every in-grid cell as visible. A new
 * match stamp clears all stored state, and the stamp overloads answer false for a stale stamp.
 */
using System.Collections.Generic;
using System;

namespace QuariRen.Core
{
    /// <summary>
    /// Extra vision input read through ExtraVisionSources; Update skips it when Team or RadiusCells
    /// is not positive or Position is not finite, and caps RadiusCells at MaxExtraVisionRadius.
    /// </summary>
    public readonly struct VisionSource
    {
        public int Team { get; }
        public WorldPosition Position { get; }
        public int RadiusCells { get; }

        public VisionSource(int team, WorldPosition position, int radiusCells)
        {
            Team = team;
            Position = position;
            RadiusCells = radiusCells;
        }
    }

    public sealed class TeamVisibility
    {
        /// <summary>
        /// Radii are counted in grid cells, not world units, and are taken before any vision
        /// multiplier shrinks them.
        /// </summary>
        public const int VisionUnitRadius = 12;
        public const int VisionBuildingRadius = 16;
        public const int NeutralVisionRadius = 5;
        /// <summary>
        /// Team that GetCellState and IsPositionVisible treat as seeing every in-grid cell; null
        /// means none. Reset clears it, so a stamp change turns reveal off.
        /// </summary>
        private int? revealTeam;
        public const int MaxExtraVisionSources = 64;
        public const int MaxExtraVisionRadius = 48;

        public double MapWidth { get; }
        public double MapHeight { get; }
        public double GridSize { get; }
        public int GridWidth { get; }
        public int GridHeight { get; }
        public MatchStamp Stamp { get; private set; }

        /// <summary>
        /// Cells are stored as flattened indices, cellZ * GridWidth + cellX. visibleByTeam is
        /// replaced on each Update, while exploredByTeam only grows until Reset.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> visibleByTeam = new Dictionary<int, HashSet<int>>();
        private readonly Dictionary<int, HashSet<int>> exploredByTeam = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Bumped at most once per Update, and only for a team whose visible set changed.
        /// </summary>
        private readonly Dictionary<int, long> revisions = new Dictionary<int, long>();

        /// <summary>
        /// Rebuilt from the roster on every Update; owners missing here resolve to team 0.
        /// </summary>
        private readonly Dictionary<long, int> ownerTeams = new Dictionary<long, int>();
        private readonly HashSet<EntityKey> passiveUnits = new HashSet<EntityKey>();
        private double visionMultiplier = 1.0;
        private double unitVisionMultiplier = 1.0;

        /// <summary>
        /// Only whole cells are covered: a 1001 by 800 map with grid size 8 gives 125 by 100 cells
        /// (1001 / 8 = 125.125, floored), so the last partial strip lies outside the grid and every
        /// query ignores it.
        /// </summary>
        public TeamVisibility(double mapWidth, double mapHeight, double gridSize)
        {
            if (!CoreLimits.Finite(mapWidth) || !CoreLimits.Finite(mapHeight) || !CoreLimits.Finite(gridSize) || mapWidth <= 0.0 || mapHeight <= 0.0 || gridSize <= 0.0)
                throw new ArgumentException("Invalid map dimensions or grid size.");
            MapWidth = mapWidth;
            MapHeight = mapHeight;
            GridSize = gridSize;
            GridWidth = (int)Math.Floor(mapWidth / gridSize);
            GridHeight = (int)Math.Floor(mapHeight / gridSize);
            // Keeping both sides within 1..2048 keeps every flattened index below 2048 * 2048,
            // well inside an int.
            if (GridWidth < 1 || GridHeight < 1 || GridWidth > 2048 || GridHeight > 2048)
                throw new ArgumentOutOfRangeException(nameof(gridSize), "Grid dimensions out of bounds.");
        }

        /// <summary>
        /// Also drops the reveal team and the passive units, not just computed sets; Update calls
        /// this when the match stamp changes.
        /// </summary>
        public void Reset(MatchStamp stamp)
        {
            Stamp = stamp;
            revealTeam = null;
            visibleByTeam.Clear();
            exploredByTeam.Clear();
            revisions.Clear();
            ownerTeams.Clear();
            passiveUnits.Clear();
        }

        public void SetSandboxReveal(int teamId, bool enabled)
        {
            // Ids 1 to 64 are accepted and enabling replaces any earlier reveal, so at most one
            // team is revealed; changing it does not bump any revision.
            if (teamId <= 0 || teamId > MaxExtraVisionSources) throw new ArgumentOutOfRangeException(nameof(teamId));
            revealTeam = enabled ? teamId : default(int?);
        }

        public void SetUnitPassive(EntityKey unitKey, bool passive)
        {
            if (!unitKey.IsValid) return;
            if (passive) passiveUnits.Add(unitKey);
            else passiveUnits.Remove(unitKey);
        }

        public bool IsUnitPassive(EntityKey unitKey)
        {
            return passiveUnits.Contains(unitKey);
        }

        /// <summary>
        /// isPassiveUnit adds a per-call test on top of the stored passive set; a unit is skipped
        /// if either says so.
        /// </summary>
        public void Update(MatchState state, Func<EntityKey, bool> isPassiveUnit = null)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            
            // If the stamp changed, reset all computed maps
            if (!state.Stamp.Equals(Stamp))
            {
                Reset(state.Stamp);
            }

            // Only participating entries with a positive team map an owner, so other owners'
            // entities give no vision.
            ownerTeams.Clear();
            foreach (var entry in state.SnapshotRoster())
            {
                if (entry.Participating && entry.Team > 0)
                    ownerTeams[entry.Owner] = entry.Team;
            }

            var computedVisibleByTeam = new Dictionary<int, HashSet<int>>();
            // Entities sharing team, effective radius and center cell stamp their disc once; ten
            // stacked units cost one disc.
            var seenCenters = new HashSet<long>();

            var entities = state.SnapshotEntities();
            // Only the first 16384 entities are considered this update.
            int entityCount = Math.Min(entities.Count, 16384);
            for (int i = 0; i < entityCount; i++)
            {
                var entity = entities[i];
                // Dead entities and those at non-finite positions give no vision, and kinds other
                // than Unit and Building are ignored.
                if (entity.HitPoints <= 0.0 || !entity.Position.IsFinite) continue;

                if (entity.Key.Kind == EntityKind.Unit)
                {
                    if (passiveUnits.Contains(entity.Key) || (isPassiveUnit != null && isPassiveUnit(entity.Key))) continue;
                    var team = ResolveTeam(entity.Owner);
                    if (team > 0)
                        AddVisionFor(computedVisibleByTeam, seenCenters, team, entity.Position, VisionUnitRadius, isUnit: true);
                }
                else if (entity.Key.Kind == EntityKind.Building)
                {
                    var team = ResolveTeam(entity.Owner);
                    if (team > 0)
                        AddVisionFor(computedVisibleByTeam, seenCenters, team, entity.Position, VisionBuildingRadius);
                }
            }

            var sources = ExtraVisionSources;
            if (sources != null)
            {
                IReadOnlyList<VisionSource> extraSources = null;
                try
                {
                    // A throwing delegate counts as supplying no sources, so fog still updates
                    // from entities alone.
                    extraSources = sources();
                }
                catch { extraSources = null; }

                if (extraSources != null)
                {
                    // Extra sources go through AddVisionFor without isUnit, so
                    // UnitVisionMultiplier does not shrink them.
                    for (int i = 0; i < extraSources.Count && i < MaxExtraVisionSources; i++)
                    {
                        var source = extraSources[i];
                        if (source.Team <= 0 || source.RadiusCells <= 0) continue;
                        if (!source.Position.IsFinite) continue;
                        AddVisionFor(computedVisibleByTeam, seenCenters, source.Team, source.Position, Math.Min(source.RadiusCells, MaxExtraVisionRadius));
                    }
                }
            }

            // Compare and update revisions and explored union
            var affectedTeams = new HashSet<int>(visibleByTeam.Keys);
            foreach (var key in computedVisibleByTeam.Keys)
                affectedTeams.Add(key);

            foreach (var team in affectedTeams)
            {
                if (team <= 0) continue;

                bool oldHas = visibleByTeam.TryGetValue(team, out var oldSet);
                bool newHas = computedVisibleByTeam.TryGetValue(team, out var newSet);

                bool changed = false;
                if (oldHas != newHas)
                {
                    changed = true;
                }
                else if (oldHas && newHas)
                {
                    // Equal counts plus every new cell in the old set means equal sets, so
                    // checking one direction is enough.
                    if (oldSet.Count != newSet.Count)
                    {
                        changed = true;
                    }
                    else
                    {
                        foreach (var cell in newSet)
                        {
                            if (!oldSet.Contains(cell))
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                }

                if (changed)
                {
                    revisions[team] = (revisions.TryGetValue(team, out var r) ? r : 0L) + 1L;
                }

                if (newHas)
                {
                    visibleByTeam[team] = newSet;
                    if (!exploredByTeam.TryGetValue(team, out var exploredSet))
                    {
                        exploredSet = new HashSet<int>();
                        exploredByTeam[team] = exploredSet;
                    }
                    // Cells stay explored after leaving sight.
                    foreach (var cell in newSet)
                    {
                        exploredSet.Add(cell);
                    }
                }
                else
                {
                    // A team with no vision this update loses its visible set but keeps its
                    // explored cells.
                    visibleByTeam.Remove(team);
                }
            }
        }

        public Func<IReadOnlyList<VisionSource>> ExtraVisionSources { get; set; }

        public double VisionMultiplier
        {
            get => visionMultiplier;
            // Values outside (0, 1] or not finite become 1.0 rather than being clamped, so 1.5 and
            // 0 both give 1.0; vision can only shrink.
            set => visionMultiplier = CoreLimits.Finite(value) && value > 0.0 && value <= 1.0 ? value : 1.0;
        }

        public double UnitVisionMultiplier
        {
            get => unitVisionMultiplier;
            set => unitVisionMultiplier = CoreLimits.Finite(value) && value > 0.0 && value <= 1.0 ? value : 1.0;
        }

        private void AddVisionFor(Dictionary<int, HashSet<int>> visibleMap, HashSet<long> seenCenters, int teamId, WorldPosition position, int radius, bool isUnit = false)
        {
            var multiplier = visionMultiplier * (isUnit ? unitVisionMultiplier : 1.0);
            // Units use both multipliers, others only VisionMultiplier. The shrunk radius never
            // drops below the smaller of the radius and 4: radius 12 at 0.5 gives 6, at 0.1
            // Round(1.2) = 1 is raised to 4, and radius 3 at 0.1 stays 3.
            if (multiplier < 1.0) radius = Math.Max(Math.Min(radius, 4), (int)Math.Round(radius * multiplier));
            int centerCellX = (int)Math.Floor(position.X / GridSize);
            int centerCellZ = (int)Math.Floor(position.Z / GridSize);

            // A center off the grid gives no vision, even where its disc would overlap the grid.
            if (centerCellX < 0 || centerCellX >= GridWidth || centerCellZ < 0 || centerCellZ >= GridHeight)
                return;

            // Dedup key per team, radius and center cell
            long key = ((long)teamId << 40) | ((long)radius << 32) | ((long)centerCellZ * GridWidth + centerCellX);
            // Packs team above bit 40, effective radius (at most 48) in bits 32 to 39 and the
            // center index below, which stays under 2^22.
            if (!seenCenters.Add(key))
            {
                return;
            }

            if (!visibleMap.TryGetValue(teamId, out var set))
            {
                set = new HashSet<int>();
                visibleMap[teamId] = set;
            }

            AddCircle(set, centerCellX, centerCellZ, radius, GridWidth, GridHeight);
        }

        /// <summary>
        /// Marks every in-grid cell with dx² + dz² ≤ radius², a filled disc clipped at the edges;
        /// radius 1 gives the center and its four edge neighbours.
        /// </summary>
        private static void AddCircle(HashSet<int> set, int centerCellX, int centerCellZ, int radius, int gridWidth, int gridHeight)
        {
            int radiusSq = radius * radius;
            for (int dx = -radius; dx <= radius; dx++)
            {
                int cx = centerCellX + dx;
                if (cx < 0 || cx >= gridWidth) continue;
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (dx * dx + dz * dz <= radiusSq)
                    {
                        int cz = centerCellZ + dz;
                        if (cz >= 0 && cz < gridHeight)
                        {
                            set.Add(cz * gridWidth + cx);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Zero for teams unseen since Reset; a changed value means the visible set changed in some
        /// Update.
        /// </summary>
        public long GetRevision(int team)
        {
            return revisions.TryGetValue(team, out var r) ? r : 0L;
        }

        /// <summary>
        /// Precedence is reveal, then visible, then explored; non-positive teams and off-grid cells
        /// are Unexplored even for the revealed team.
        /// </summary>
        public FogCellState GetCellState(int team, int cellX, int cellZ)
        {
            if (team <= 0) return FogCellState.Unexplored;
            if (cellX < 0 || cellX >= GridWidth || cellZ < 0 || cellZ >= GridHeight)
                return FogCellState.Unexplored;

            if (revealTeam.HasValue && team == revealTeam.Value) return FogCellState.Visible;

            int idx = cellZ * GridWidth + cellX;
            
            if (visibleByTeam.TryGetValue(team, out var visibleSet) && visibleSet.Contains(idx))
                return FogCellState.Visible;
            
            if (exploredByTeam.TryGetValue(team, out var exploredSet) && exploredSet.Contains(idx))
                return FogCellState.Explored;

            return FogCellState.Unexplored;
        }

        /// <summary>
        /// Floor division maps X = 15.9 with grid size 8 to cell 1; negative coordinates give
        /// negative cells and return false.
        /// </summary>
        public bool IsPositionVisible(int team, WorldPosition position)
        {
            if (team <= 0 || !position.IsFinite) return false;
            int cellX = (int)Math.Floor(position.X / GridSize);
            int cellZ = (int)Math.Floor(position.Z / GridSize);
            if (cellX < 0 || cellX >= GridWidth || cellZ < 0 || cellZ >= GridHeight)
                return false;

            if (revealTeam.HasValue && team == revealTeam.Value) return true;

            int idx = cellZ * GridWidth + cellX;
            return visibleByTeam.TryGetValue(team, out var set) && set.Contains(idx);
        }

        /// <summary>
        /// A stamp other than the one from the last Update or Reset always yields false.
        /// </summary>
        public bool IsPositionVisible(MatchStamp stamp, int team, WorldPosition position)
        {
            if (!stamp.Equals(Stamp))
                return false;
            return IsPositionVisible(team, position);
        }

        /// <summary>
        /// The revealed team gets no special case here, so it is explored only where its own vision
        /// has reached.
        /// </summary>
        public bool IsPositionExplored(int team, WorldPosition position)
        {
            if (team <= 0 || !position.IsFinite) return false;
            int cellX = (int)Math.Floor(position.X / GridSize);
            int cellZ = (int)Math.Floor(position.Z / GridSize);
            if (cellX < 0 || cellX >= GridWidth || cellZ < 0 || cellZ >= GridHeight)
                return false;

            int idx = cellZ * GridWidth + cellX;
            return exploredByTeam.TryGetValue(team, out var set) && set.Contains(idx);
        }

        public bool IsCellVisible(int team, int cellX, int cellZ)
        {
            return GetCellState(team, cellX, cellZ) == FogCellState.Visible;
        }

        public bool IsCellExplored(int team, int cellX, int cellZ)
        {
            var state = GetCellState(team, cellX, cellZ);
            return state == FogCellState.Visible || state == FogCellState.Explored;
        }

        /// <summary>
        /// The asking team's own entities count as visible anywhere, even off-grid.
        /// </summary>
        public bool IsVisible(int team, EntityState target)
        {
            if (team <= 0 || target == null || !target.Position.IsFinite) return false;

            // Implicit team visibility
            if (ResolveTeam(target.Owner) == team) return true;

            return IsPositionVisible(team, target.Position);
        }

        /// <summary>
        /// Order: own team, then neutral buildings (owner 0 or no resolved team) once their cell is
        /// explored or visible, then every resource, then anything else only while its cell is
        /// visible.
        /// </summary>
        public bool IsReplicatedTo(int team, EntityState target)
        {
            if (team <= 0 || target == null || !target.Position.IsFinite) return false;

            // The owning team always receives its own entities
            if (ResolveTeam(target.Owner) == team) return true;

            // Neutral buildings: replicated once their position has been explored
            if (target.Key.Kind == EntityKind.Building)
            {
                if (target.Owner == 0 || ResolveTeam(target.Owner) == 0)
                    return IsPositionExplored(team, target.Position) || IsPositionVisible(team, target.Position);
            }

            // Resources are always replicated
            if (target.Key.Kind == EntityKind.Resource)
            {
                return true;
            }

            // Everything else: only if within the team's currently visible area
            return IsPositionVisible(team, target.Position);
        }

        public bool IsRevealed(int team)
        {
            return team > 0 && revealTeam.HasValue && revealTeam.Value == team;
        }

        public bool IsVisible(MatchStamp stamp, int team, EntityState target)
        {
            if (!stamp.Equals(Stamp))
                return false;
            return IsVisible(team, target);
        }

        /// <summary>
        /// Returns a copy in no set order, empty for unknown teams; decode an index as x = idx %
        /// GridWidth, z = idx / GridWidth.
        /// </summary>
        public IReadOnlyCollection<int> GetVisibleCells(int team)
        {
            if (visibleByTeam.TryGetValue(team, out var set))
                return new List<int>(set).AsReadOnly();
            return Array.Empty<int>();
        }

        public IReadOnlyCollection<int> GetExploredCells(int team)
        {
            if (exploredByTeam.TryGetValue(team, out var set))
                return new List<int>(set).AsReadOnly();
            return Array.Empty<int>();
        }

        /// <summary>
        /// Every caller treats the 0 returned here as no team.
        /// </summary>
        private int ResolveTeam(long owner)
        {
            if (owner == 0) return 0;
            return ownerTeams.TryGetValue(owner, out var team) ? team : 0;
        }
    }
}
