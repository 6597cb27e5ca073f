/*
 * Defines a validated body for broadphase queries, with a key and a finite position within
 * 1,000,000 of the origin on each axis, and the read-only result of such a query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    public readonly struct SpatialBody
    {
        public EntityKey Key { get; }
        public WorldPosition Position { get; }
        public bool IsAir { get; }
        public SpatialBody(EntityKey key, WorldPosition position, bool isAir = false)
        {
            if (!key.IsValid || !ValidPosition(position)) throw new ArgumentException("Invalid spatial body.");
            Key = key; Position = position; IsAir = isAir;
        }
        internal static bool ValidPosition(WorldPosition p) =>
            p.IsFinite && Math.Abs(p.X) <= 1_000_000 && Math.Abs(p.Y) <= 1_000_000 && Math.Abs(p.Z) <= 1_000_000;
    }

    public sealed class SpatialQuery
    {
        public IReadOnlyList<SpatialBody> Candidates { get; }
        /// <summary>True means the scan did not complete over every requested cell.</summary>
        public bool Truncated { get; }
        public int CellsVisited { get; }
        /// <summary>
        /// Candidates wraps the given array in a ReadOnlyCollection rather than copying it.
        /// </summary>
        internal SpatialQuery(SpatialBody[] bodies, bool truncated, int visited)
        { Candidates = new ReadOnlyCollection<SpatialBody>(bodies); Truncated = truncated; CellsVisited = visited; }
    }
}
