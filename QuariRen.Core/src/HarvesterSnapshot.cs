/*
 * Immutable read-only view of one harvester, holding its owner, state, cargo against capacity, an
 * optional target cell, an optional refinery and a harvesting flag. Every value is set once in the
 * constructor and cannot change afterward.
 */
namespace QuariRen.Core
{
    public sealed class HarvesterSnapshot
    {
        public EntityKey Key { get; }
        public long Owner { get; }
        public HarvesterState State { get; }
        public double Cargo { get; }
        public double Capacity { get; }
        public CellCoordinate? TargetCell { get; }
        public EntityKey? RefineryKey { get; }
        public bool IsHarvesting { get; }
        /// <summary>
        /// These expose the target cell's coordinates, and each is null when there is no target
        /// cell.
        /// </summary>
        public int? TargetCellX => TargetCell?.X;
        public int? TargetCellZ => TargetCell?.Z;

        public HarvesterSnapshot(
            EntityKey key,
            long owner,
            HarvesterState state,
            double cargo,
            double capacity,
            CellCoordinate? targetCell,
            EntityKey? refineryKey,
            bool isHarvesting)
        {
            Key = key;
            Owner = owner;
            State = state;
            Cargo = cargo;
            Capacity = capacity;
            TargetCell = targetCell;
            RefineryKey = refineryKey;
            IsHarvesting = isHarvesting;
        }
    }
}
