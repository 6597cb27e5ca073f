/*
 * Holds one bridge's state at a single moment. The constructor copies the anchors into a new list
 * and wraps it as read-only, so later changes to the caller's list do not show here, and null
 * anchors become an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    public sealed class BridgeSnapshot
    {
        public int Index { get; }
        public WorldPosition Center { get; }
        public double SizeX { get; }
        public double SizeZ { get; }
        public double HitPoints { get; }
        public double MaxHitPoints { get; }
        public bool Destroyed { get; }
        public ReadOnlyCollection<WorldPosition> Anchors { get; }
        /// <summary>
        /// Gives hit points over maximum, clamped to the range 0 to 1; for example, 30 of 120 gives
        /// 0.25. A zero, negative or NaN maximum gives 0.
        /// </summary>
        public double HealthFraction
        {
            get
            {
                if (!(MaxHitPoints > 0.0)) return 0.0;
                return Math.Max(0.0, Math.Min(1.0, HitPoints / MaxHitPoints));
            }
        }

        public BridgeSnapshot(int index, WorldPosition center, double sizeX, double sizeZ,
                              double hp, double maxHp, bool destroyed, IList<WorldPosition> anchors)
            {
                Index = index;
                Center = center;
                SizeX = sizeX;
                SizeZ = sizeZ;
                HitPoints = hp;
                MaxHitPoints = maxHp;
                Destroyed = destroyed;
                Anchors = new ReadOnlyCollection<WorldPosition>(
                    new List<WorldPosition>(anchors ?? Array.Empty<WorldPosition>()));
            }
    }
}
