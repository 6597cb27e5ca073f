/*
 * An immutable integer grid cell with value equality on X and Z, so it can be compared and used as
 * a dictionary key.
 */
using System;

namespace QuariRen.Core
{
    // A single grid cell.
    public readonly struct CellCoordinate : IEquatable<CellCoordinate>
    {
        public int X { get; }
        public int Z { get; }

        public CellCoordinate(int x, int z) { X = x; Z = z; }

        public bool Equals(CellCoordinate other) { return X == other.X && Z == other.Z; }
        public override bool Equals(object obj) { return obj is CellCoordinate && Equals((CellCoordinate)obj); }
        /// <summary>
        /// The hash XORs X with Z shifted left 16 bits, so equal cells always hash alike.
        /// </summary>
        public override int GetHashCode() { return X ^ (Z << 16); }
        public override string ToString() { return $"({X}, {Z})"; }
    }
}
