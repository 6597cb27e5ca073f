/*
 * Defines two immutable data holders for control points: a placement pairing a kind with grid cell
 * coordinates and a world-space center, and a snapshot adding an index, owning team and owner,
 * progress with its team, the capturing team and a contested flag. Neither type checks or derives
 * any value.
 */
using System;

namespace QuariRen.Core
{
    public readonly struct ControlPointPlacement
    {
        public ControlPointKind Kind { get; } public int CellX { get; } public int CellZ { get; }
        public WorldPosition Center { get; }
        public ControlPointPlacement(ControlPointKind kind, int cellX, int cellZ, WorldPosition center)
        { Kind = kind; CellX = cellX; CellZ = cellZ; Center = center; }
    }

    public sealed class ControlPointSnapshot
    {
        public int Index { get; } public ControlPointKind Kind { get; } public WorldPosition Center { get; }
        public int OwnerTeam { get; } public long Owner { get; } public double Progress { get; }
        public int ProgressTeam { get; } public int CapturingTeam { get; } public bool Contested { get; }
        public ControlPointSnapshot(int index, ControlPointKind kind, WorldPosition center, int ownerTeam, long owner,
            double progress, int progressTeam, int capturingTeam, bool contested)
        {
            Index = index; Kind = kind; Center = center; OwnerTeam = ownerTeam; Owner = owner; Progress = progress;
            ProgressTeam = progressTeam; CapturingTeam = capturingTeam; Contested = contested;
        }
    }
}
