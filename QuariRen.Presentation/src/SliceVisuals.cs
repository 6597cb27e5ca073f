using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Deterministic visual placeholder selection: buildings are boxes,
    /// infantry capsules, vehicles boxes, air units flattened shapes,
    /// resources crystals and unknown markers small cubes.
    /// </summary>
    public readonly struct SliceVisualSpec
    {
        public SliceVisualShape Shape { get; }
        public Vector3 Size { get; }
        public bool IsAir { get; }
        public bool IsHarvester { get; }
        public bool IsBuilding => Shape == SliceVisualShape.BuildingBox;

        public SliceVisualSpec(SliceVisualShape shape, Vector3 size, bool isAir, bool isHarvester)
        {
            Shape = shape;
            Size = size;
            IsAir = isAir;
            IsHarvester = isHarvester;
        }
    }

    public static class SliceShapeSelector
    {
        public const float MinSize = 0.5f;
        public const float MaxUnitSize = 24f;
        public const float MaxBuildingSize = 256f;

        public static SliceVisualSpec Select(EntityKind kind, string definitionId, double gridSize)
        {
            // Grid sizes outside [1, 1024], or not finite, fall back to the default grid size.
            float grid = gridSize >= 1 && gridSize <= 1024 && CoreLimits.Finite(gridSize) ? (float)gridSize : (float)GameDefinition.Default.GridSize;
            if (kind == EntityKind.Building)
            {
                if (definitionId != null
                    && BuildingDefinitions.TryGet(definitionId, out BuildingDefinition building)
                    && building != null)
                {
                    // Example: footprint 3 on grid 4 gives 12, height min(12, 12) * 0.45 = 5.4,
                    // and the drawn box is 11.04 x 5.4 x 11.04.
                    float footprintX = Clamp(building.FootprintX * grid, MinSize, MaxBuildingSize);
                    float footprintZ = Clamp(building.FootprintZ * grid, MinSize, MaxBuildingSize);
                    float height = Clamp(Mathf.Min(footprintX, footprintZ) * 0.45f, 2f, MaxUnitSize);
                    if (building.IsDefense == true)
                    {
                        // Defenses are 1.4 times taller, capped at 28 instead of 24.
                        height = Clamp(height * 1.4f, 2f, 28f);
                    }
                    return new SliceVisualSpec(SliceVisualShape.BuildingBox, new Vector3(footprintX * 0.92f, height, footprintZ * 0.92f), false, false);
                }
                // Unknown building definition: a grid-sized box.
                return new SliceVisualSpec(SliceVisualShape.BuildingBox, new Vector3(grid * 0.9f, grid * 0.5f, grid * 0.9f), false, false);
            }
            if (kind == EntityKind.Resource)
            {
                // Example: grid 4 gives a crystal 2 wide and 2.4 tall; grids of 16 and larger cap
                // at 8.
                float crystal = Clamp(grid * 0.5f, MinSize, 8f);
                return new SliceVisualSpec(SliceVisualShape.ResourceCrystal, new Vector3(crystal, crystal * 1.2f, crystal), false, false);
            }
            if (kind == EntityKind.Unit
                && definitionId != null
                && UnitDefinitions.TryGet(definitionId, out UnitDefinition unit)
                && unit != null)
            {
                // A non-finite footprint defaults to 2 before being clamped to [1, 24].
                float footprint = CoreLimits.Finite(unit.Footprint) ? (float)unit.Footprint : 2f;
                footprint = Clamp(footprint, 1f, MaxUnitSize);
                if (unit.IsAir == true)
                {
                    return new SliceVisualSpec(SliceVisualShape.AirFlat, new Vector3(footprint * 1.1f, Mathf.Max(0.6f, footprint * 0.25f), footprint * 1.4f), true, false);
                }
                if (unit.Category == UnitCategory.Infantry)
                {
                    return new SliceVisualSpec(SliceVisualShape.InfantryCapsule, new Vector3(Clamp(footprint * 0.45f, 0.6f, 3f), Clamp(footprint * 1.1f, 1.6f, 5f), Clamp(footprint * 0.45f, 0.6f, 3f)), false, false);
                }
                return new SliceVisualSpec(SliceVisualShape.VehicleBox, new Vector3(footprint * 0.75f, Clamp(footprint * 0.45f, 1f, 6f), footprint * 1.1f), false, unit.IsHarvester == true);
            }
            // null/unknown/invalid definition: always a safe, small marker.
            return new SliceVisualSpec(SliceVisualShape.UnknownMarker, new Vector3(1.5f, 1.5f, 1.5f), false, false);
        }

        /// <summary>
        /// A NaN or infinite value maps to the lower bound, so a size is never NaN.
        /// </summary>
        static float Clamp(float v, float lo, float hi)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return lo;
            }
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }

    /// <summary>
    /// Snapshot-retargeted interpolation clock for a single rendered entity.
    /// Owns only human-visible time, never simulation time.
    /// </summary>
    public struct SliceMotion
    {
        public const float DefaultDuration = 0.1f;
        public const float MinDuration = 1f / 120f;
        public const float MaxDuration = 0.5f;
        public const float SnapDistance = 48f;

        public Vector3 From;
        public Vector3 To;
        public float StartTime;
        public float Duration;
        public bool Initialized;

        /// <summary>
        /// Maps a server snapshot delta to a bounded visual interpolation
        /// duration. Missing or non-finite deltas fall back to the default;
        /// the result is clamped to the [MinDuration, MaxDuration] range.
        /// </summary>
        public static float DurationFromServerDelta(double delta)
        {
            if (!CoreLimits.Finite(delta) || delta <= 0)
            {
                return DefaultDuration;
            }
            float duration = (float)delta;
            if (duration < MinDuration)
            {
                return MinDuration;
            }
            return duration > MaxDuration ? MaxDuration : duration;
        }

        public void Retarget(Vector3 target, float now, float duration)
        {
            // The first pose, or a jump of more than 48 units from where the entity is currently
            // drawn, snaps instead of sliding across the map.
            if (!Initialized || (target - Sample(now)).sqrMagnitude > SnapDistance * SnapDistance)
            {
                From = target;
                To = target;
                StartTime = now;
                // Initialized or snapped instance exposes an immediate end
                // pose even when the wall clock has not advanced past
                // StartTime yet. MinDuration is positive, so the live
                // progress formula never divides by zero.
                Duration = MinDuration;
                Initialized = true;
                return;
            }
            // A target within 0.001 units of the current one settles immediately instead of
            // restarting a tween.
            if ((target - To).sqrMagnitude < 1e-6f)
            {
                From = target;
                To = target;
                StartTime = now;
                // Repeated poses/pauses are visibly final at once instead of
                // finishing a stale animation over a fresh start.
                Duration = MinDuration;
                return;
            }
            // Starting from the sampled pose rather than the old To keeps the motion continuous
            // when a snapshot arrives mid-tween.
            From = Sample(now);
            To = target;
            StartTime = now;
            Duration = Mathf.Clamp(duration, MinDuration, MaxDuration);
        }

        public Vector3 Sample(float now)
        {
            if (!Initialized)
            {
                return To;
            }
            // Progress below 0, from a clock earlier than StartTime, is clamped to 0 and holds at
            // From.
            float progress = Duration > 0 ? (now - StartTime) / Duration : 1f;
            if (float.IsNaN(progress))
            {
                // A corrupted motion case must still converge to the settled
                // authoritative pose instead of staying in an unsafe NaN path.
                progress = 1f;
            }
            if (progress <= 1f)
            {
                return Vector3.Lerp(From, To, Mathf.Clamp01(progress));
            }
            return To;
        }

        public bool IsSettled(float now) => !Initialized || (now - StartTime) >= Duration;

        /// <summary>
        /// Returns true only when horizontal travel is longer than 0.05 units, so tiny jitter does
        /// not turn the facing.
        /// </summary>
        public bool TryTravelDirection(out float dx, out float dz)
        {
            dx = To.x - From.x;
            dz = To.z - From.z;
            return dx * dx + dz * dz > 0.0025f;
        }
    }

    /// <summary>
    /// Display-only math: movement, the absent-aim travel fallback and the
    /// clamped turret yaw. Never feeds authoritative yaw or simulation.
    /// </summary>
    public static class SliceMath
    {
        /// <summary>World yaw (degrees) that turns local -z toward heading (dx, dz).</summary>
        public static float YawDegreesFacing(float dx, float dz)
        {
            // Negated arguments point local +z away from the heading; for example (0, -1) gives a
            // yaw of 0.
            return Mathf.Atan2(-dx, -dz) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Conservative authoritative-aim conversion from radians to degrees.
        /// Returns false when AimYaw is absent, non-finite or its magnitude
        /// exceeds 1000, so the caller falls back to travel/facing behavior.
        /// </summary>
        public static bool TryAimYawDegrees(double? aimYaw, out float degrees)
        {
            degrees = 0f;
            if (aimYaw == null || !CoreLimits.Finite(aimYaw.Value) || System.Math.Abs(aimYaw.Value) > 1000d)
            {
                return false;
            }
            // Example: 1.5708 radians gives about 90 degrees. Limiting the magnitude to 1000
            // radians keeps the float cast meaningful.
            degrees = (float)(aimYaw.Value * 180d / System.Math.PI);
            return true;
        }

        /// <summary>Per-frame clamped turret yaw step using shortest-angle interpolation.</summary>
        public static float StepAngle(float current, float target, float maxDegreesDelta)
        {
            if (float.IsNaN(current) || float.IsInfinity(current))
            {
                current = 0f;
            }
            if (float.IsNaN(target) || float.IsInfinity(target))
            {
                return current;
            }
            // A negative step becomes 0, so the turret holds still instead of turning away from
            // the target.
            return Mathf.MoveTowardsAngle(current, target, Mathf.Max(0f, maxDegreesDelta));
        }

        /// <summary>Fraction of full building height/scale for a BuildProgress + IsBuilt pair.</summary>
        public static float BuildHeightFraction(bool isBuilt, double buildProgress)
        {
            if (isBuilt)
            {
                return 1f;
            }
            double progress = CoreLimits.Finite(buildProgress) ? System.Math.Max(0d, System.Math.Min(1d, buildProgress)) : 0d;
            // Unbuilt buildings show at least 12 percent height. For example, progress 0.5 gives
            // 0.12 + 0.44 = 0.56.
            return 0.12f + 0.88f * (float)progress;
        }

        /// <summary>
        /// Ground units keep their DTO Y; air units are raised to at least the
        /// presentation hover height. A non-finite Y falls back to 0.
        /// </summary>
        public static float RenderHeight(double authoritativeY, bool isAir, float airHeight)
        {
            float y = CoreLimits.Finite(authoritativeY) ? (float)authoritativeY : 0f;
            if (!isAir)
            {
                return y;
            }
            return Mathf.Max(y, airHeight);
        }
    }
}
