/*
 * Keeps a uniform-grid broadphase of entity bodies for one match, with each body placed in one
 * square cell on the X/Z plane by flooring its position over CellSize. Update and Remove keep the
 * body table and the cell buckets in step, and both refuse any stamp other than the one given at
 * construction. Query gathers the bodies in every cell overlapping a square around the center,
 * sorts them by key and cuts them to the result limit.
 */
using System;
using System.Collections.Generic;

namespace QuariRen.Core;

public sealed class SpatialIndex
{
    public MatchStamp Stamp { get; }
    public double CellSize { get; }
    public int Count => bodies.Count;
    public const int MaxQueryCells = 4096;
    public const int MaxQueryResults = 1024;
    private readonly Dictionary<EntityKey, SpatialBody> bodies = new Dictionary<EntityKey, SpatialBody>();
    private readonly Dictionary<(int X, int Z), HashSet<EntityKey>> buckets = new Dictionary<(int X, int Z), HashSet<EntityKey>>();
    public SpatialIndex(MatchStamp stamp, double cellSize = 16.0) { if (!CoreLimits.MatchUid(stamp.MatchUid) || stamp.Epoch<=0 || stamp.Generation<=0) throw new ArgumentException("Invalid match stamp."); if(!CoreLimits.Finite(cellSize)||cellSize<1||cellSize>1000000) throw new ArgumentOutOfRangeException(nameof(cellSize)); Stamp=stamp; CellSize=cellSize; }
    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right cell: with CellSize 16, X =
    /// -0.5 lands in cell -1, where truncation would put it in cell 0 beside X = 0.5.
    /// </summary>
    private (int X,int Z) Cell(WorldPosition p)=>((int)Math.Floor(p.X/CellSize),(int)Math.Floor(p.Z/CellSize));
    public bool Update(MatchStamp stamp, SpatialBody body)
    {
        if (!stamp.Equals(Stamp) || !body.Key.IsValid || body.Key.MatchUid != Stamp.MatchUid || !SpatialBody.ValidPosition(body.Position)) return false;
        // New keys stop at 16384 bodies. A key already present may still move when the index is
        // full, because the Remove below takes its old entry out of its previous bucket first.
        if (!bodies.ContainsKey(body.Key) && bodies.Count >= 16384) return false;
        Remove(stamp, body.Key);
        var cell = Cell(body.Position);
        if (!buckets.TryGetValue(cell, out var set)) buckets.Add(cell, set = new HashSet<EntityKey>());
        set.Add(body.Key); bodies.Add(body.Key, body); return true;
    }
    public bool Remove(MatchStamp stamp, EntityKey key)
    {
        if (!stamp.Equals(Stamp) || !bodies.TryGetValue(key, out var body)) return false;
        var cell = Cell(body.Position); buckets[cell].Remove(key); if (buckets[cell].Count == 0) buckets.Remove(cell); bodies.Remove(key); return true;
    }
    public void Clear(){ bodies.Clear(); buckets.Clear(); }
    internal static int CompareKeys(EntityKey a, EntityKey b)
    {
        var c = string.CompareOrdinal(a.MatchUid, b.MatchUid); if (c != 0) return c;
        c = a.Kind.CompareTo(b.Kind); return c != 0 ? c : a.Id.CompareTo(b.Id);
    }
    public SpatialQuery Query(WorldPosition center, double radius, int maxResults = MaxQueryResults)
    {
        if (!SpatialBody.ValidPosition(center) || !CoreLimits.Finite(radius) || radius < 0 || radius > 1000000 || maxResults < 1 || maxResults > MaxQueryResults) throw new ArgumentOutOfRangeException(nameof(radius));
        // With CellSize 16, center X 20 and radius 10, the span 10..30 covers cells 0 and 1.
        // Bodies are gathered by cell, not by distance, so results can lie outside the radius.
        var minX = (int)Math.Floor((center.X-radius)/CellSize); var maxX = (int)Math.Floor((center.X+radius)/CellSize);
        var minZ = (int)Math.Floor((center.Z-radius)/CellSize); var maxZ = (int)Math.Floor((center.Z+radius)/CellSize);
        var count = (long)(maxX-minX+1)*(long)(maxZ-minZ+1);
        if (count > MaxQueryCells) throw new ArgumentOutOfRangeException(nameof(radius), "Broadphase query exceeds cell budget.");
        var list = new List<SpatialBody>();
        for(int x=minX;x<=maxX;x++)for(int z=minZ;z<=maxZ;z++) if(buckets.TryGetValue((x,z),out var keys)) foreach(var key in keys) list.Add(bodies[key]);
        // Sorting before truncation means the kept subset depends only on keys, not on dictionary
        // or hash-set order.
        list.Sort((a,b)=>CompareKeys(a.Key,b.Key));
        var truncated = list.Count > maxResults;
        if (truncated) list.RemoveRange(maxResults, list.Count - maxResults);
        return new SpatialQuery(list.ToArray(), truncated, (int)count);
    }
}
