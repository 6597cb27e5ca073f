/*
 * Provides two deterministic movement helpers for units. Calculate turns a broadphase query into a
 * horizontal push vector away from nearby units on the same layer, and CreateFormation gives each
 * unit key a goal on a centred, rotated grid. Both validate their inputs and throw
 * ArgumentException rather than return partial results. Both settle ties by
 * SpatialIndex.CompareKeys order, so results do not depend on input order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>
    /// Pairs a unit key with its formation goal; only code in this assembly can construct one.
    /// </summary>
    public readonly struct FormationSlot
    {
        public EntityKey Key { get; }
        public WorldPosition Goal { get; }
        internal FormationSlot(EntityKey key, WorldPosition goal) { Key = key; Goal = goal; }
    }

    public static class Separation
    {
        public static WorldPosition Calculate(SpatialBody body, SpatialQuery nearby,
            double radius, double maxMagnitude = 1, Func<SpatialBody, bool> ignore = null)
        {
            // Throws when the query is Truncated, so a result is produced only from a complete
            // neighbour set. Only units of the same match and air layer contribute, excluding the
            // body itself and any that ignore rejects.
            if (!body.Key.IsValid || !SpatialBody.ValidPosition(body.Position) || nearby == null
                || nearby.Truncated || !CoreLimits.Finite(radius) || radius <= 0 || radius > 256
                || !CoreLimits.Finite(maxMagnitude) || maxMagnitude < 0 || maxMagnitude > 256)
                throw new ArgumentException("Invalid separation inputs or incomplete broadphase.");
            double vx = 0, vz = 0;
            foreach (SpatialBody other in nearby.Candidates)
            {
                if (other.Key.Kind != EntityKind.Unit || other.Key.Equals(body.Key)
                    || other.Key.MatchUid != body.Key.MatchUid || other.IsAir != body.IsAir
                    || (ignore != null && ignore(other))) continue;
                double dx = body.Position.X - other.Position.X;
                double dz = body.Position.Z - other.Position.Z;
                double distSq = dx * dx + dz * dz;
                if (distSq < 1e-8)
                {
                    // Exact overlaps still get a deterministic spread direction,
                    // opposite for the two bodies of a pair, derived from their keys.
                    EntityKey low = SpatialIndex.CompareKeys(body.Key, other.Key) < 0
                        ? body.Key : other.Key;
                    EntityKey high = low.Equals(body.Key) ? other.Key : body.Key;
                    // Both bodies compute the same low/high pair and angle, and the sign flip
                    // sends them in opposite directions.
                    double angle = ((low.Id % 360) * 137.5 + (high.Id % 360) * 47.5 +
                        (int)low.Kind * 17 + (int)high.Kind * 31) * Math.PI / 180.0;
                    double directionSign = low.Equals(body.Key) ? 1.0 : -1.0;
                    vx += Math.Cos(angle) * directionSign;
                    vz += Math.Sin(angle) * directionSign;
                }
                else if (distSq < radius * radius)
                {
                    // Linear falloff: with radius 4 and distance 1, strength is 0.75 along the
                    // unit direction away from the neighbour; at the rim it reaches 0.
                    double distance = Math.Sqrt(distSq), strength = (radius - distance) / radius;
                    vx += (dx / distance) * strength;
                    vz += (dz / distance) * strength;
                }
            }
            double magnitude = Math.Sqrt(vx * vx + vz * vz);
            // Clamps the length to maxMagnitude; with maxMagnitude 0, any non-zero push becomes
            // zero. Y is always 0.
            if (magnitude > maxMagnitude && magnitude > 0) { vx *= maxMagnitude / magnitude; vz *= maxMagnitude / magnitude; }
            return new WorldPosition(vx, 0, vz);
        }

        public static IReadOnlyList<FormationSlot> CreateFormation(IReadOnlyList<EntityKey> keys,
            WorldPosition center, double spacing, double headingRadians = 0)
        {
            // Accepts 1 to 30 distinct valid keys from one match.
            if (keys == null || keys.Count < 1 || keys.Count > 30 || !SpatialBody.ValidPosition(center)
                || !CoreLimits.Finite(spacing) || spacing <= 0 || spacing > 256
                || !CoreLimits.Finite(headingRadians))
                throw new ArgumentException("Invalid formation.");
            EntityKey[] values = new EntityKey[keys.Count];
            for (int i = 0; i < values.Length; i++)
            { if (!keys[i].IsValid || keys[i].MatchUid != keys[0].MatchUid) throw new ArgumentException("Invalid formation key."); values[i] = keys[i]; }
            // Keys are sorted so the same set of keys always gets the same slots; duplicates then
            // sit next to each other, which the next check relies on.
            Array.Sort(values, SpatialIndex.CompareKeys);
            for (int i = 1; i < values.Length; i++) if (values[i].Equals(values[i - 1])) throw new ArgumentException("Duplicate formation key.");
            // Example: 5 keys give 3 columns and slots at (0,0), (1,0), (2,0), (0,1), (1,1). The
            // means are 0.8 and 0.4, so the grid is centred on its occupied slots, not on the full
            // 3x3 grid.
            int columns = (int)Math.Ceiling(Math.Sqrt(values.Length));
            double meanColumn = 0, meanRow = 0;
            for (int i = 0; i < values.Length; i++) { meanColumn += i % columns; meanRow += i / columns; }
            meanColumn /= values.Length; meanRow /= values.Length;
            // Offsets are rotated by headingRadians in the X/Z plane; Y is taken from center.
            double cos = Math.Cos(headingRadians), sin = Math.Sin(headingRadians);
            FormationSlot[] result = new FormationSlot[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double localX = (i % columns - meanColumn) * spacing;
                double localZ = (i / columns - meanRow) * spacing;
                result[i] = new FormationSlot(values[i], new WorldPosition(
                    center.X + localX * cos - localZ * sin, center.Y,
                    center.Z + localX * sin + localZ * cos));
                if (!SpatialBody.ValidPosition(result[i].Goal)) throw new ArgumentException("Formation exceeds finite world bounds.");
            }
            return new ReadOnlyCollection<FormationSlot>(result);
        }
    }
}
