/*
 * Holds mutable per-unit data with no behaviour: UnitOrder describes the current order, with
 * nullable fields for targets that may be absent and a queue of waypoints, and UnitRecord pairs a
 * unit key with that order, its stance, and its path-request and stuck-tracking counters.
 */
using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Hosting
{
    /// <summary>A unit's current order.</summary>
    internal sealed class UnitOrder
    {
        public UnitOrderKind Kind;
        public int Structure = -1;                 // target structure slot
        public WorldPosition? TargetPos;           // destination
        public WorldPosition? SharedGoal;
        public EntityKey? Target;
        public bool Automatic;
        public WorldPosition? ResumePos;
        /// <summary>
        /// NaN makes every numeric comparison false, so a check such as now &gt;= WaitUntil stays
        /// false until a time is assigned.
        /// </summary>
        public double WaitUntil = double.NaN;      // wait expiry
        public bool Reverse;
        /// <summary>
        /// Readonly fixes the queue instance, but its contents can still be enqueued and cleared.
        /// </summary>
        public readonly Queue<WorldPosition> Waypoints = new Queue<WorldPosition>();
    }

    /// <summary>Live runtime state and pathfinding state for one unit.</summary>
    internal sealed class UnitRecord
    {
        public EntityKey Key;
        public UnitOrder Order;
        public UnitStance Stance;
        public long RequestId;
        public bool Pending;
        public WorldPosition[] Path;
        public int PathIndex;
        public double NextRetry;
        public int NoPathCount;
        public double StuckTime;
        public WorldPosition LastStuckPos;
        public int RepathTries;
        public int RescueCount;
        public double StuckSeconds;
        public long PathRevision = -1L;
    }
}
