using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Pure math for unit articulation and animation state (walk gait, aircraft rotor, harvester
    /// drill, weapon recoil, arm pump, SAM radar, defense-site turning) so it can be unit
    /// tested without Unity player loops. Uses Unity's Mathf math only, no player loop;
    /// "moving" is a per-tick travel heuristic kept here.
    /// </summary>
    public static class ArticulationMath
    {
        public const float GaitSwingDegrees = 29f;          // leg swing amplitude, degrees
        public const float WalkBobAmplitude = 0.06f;        // vertical walk bounce, world units
        public const float AnimalBobAmplitude = 0.18f;      // stride hop height, world units
        public const float RotorRadPerSec = 24f;            // main rotor spin rate
        public const float TailRotorFactor = 1.5f;          // tail rotor spins faster than the main
        public const float DrillRadPerSec = 16f;            // harvester drill spin rate
        public const float RecoilDuration = 0.25f;          // recoil envelope length, seconds
        public const float PumpRadPerSec = 2.5f;            // arm pump oscillation rate
        public const float PumpAmplitudeDegrees = 10f;      // pumping ±10°
        public const float RadarRadPerSec = 1.6f;           // radar arm spin rate
        public const float DefenseIdleSweepDegrees = 30f;   // slow regular sweep, ±30°
        public const float DefenseIdleRate = 0.5f;          // idle sweep rate
        public const float DefenseFireMemorySeconds = 3f;   // fade-back memory after an authoritative shot
        public const float DefenseTurnGain = 8f;            // presenter rate gain on TurretData
        public const float MinMovingSpeed = 0.35f;          // estimated travel speed above which walking starts

        /// <summary>
        /// Distinct starting phase per entity (no two units start in lock-step). Visual only.
        /// Always in [0, 2π).
        /// </summary>
        public static float InitialWalkPhase(long entityId)
        {
            // C# remainder keeps the sign of a negative id, so it is shifted into 0..6; e.g. id -3
            // gives 4.
            long v = entityId % 7;
            if (v < 0)
            {
                v += 7;
            }

            // Steps of 0.7 rad over 0..6 give at most 4.2 rad, which stays below 2π.
            return v * 0.7f;
        }

        /// <summary>
        /// Gait stride for a model: rises with model height, with a minimum stride, and falls back
        /// to a default height for bad height data.
        /// </summary>
        public static float WalkStride(float modelHeight)
        {
            if (float.IsNaN(modelHeight) || float.IsInfinity(modelHeight) || modelHeight <= 0f)
            {
                // Bad heights borrow PumpRadPerSec's value 2.5, giving a stride of 2.125.
                modelHeight = PumpRadPerSec;
            }

            // Heights under about 1.29 all get the 1.1 floor, e.g. height 1 gives 1.1, height 4
            // gives 3.4.
            return Mathf.Max(1.1f, modelHeight * 0.85f);
        }

        /// <summary>
        /// Travel speed → "is this unit visibly moving right now". Non-finite travel or dt never
        /// counts as moving, and neither does a speed far above the definition speed (a jump).
        /// </summary>
        public static bool IsMoving(float travel, float dt, double definitionSpeed)
        {
            if (float.IsNaN(travel) || float.IsInfinity(travel) || travel < 0f)
            {
                return false;
            }

            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                return false;
            }

            float speed = travel / dt;
            // Without a usable definition speed, PumpAmplitudeDegrees's value 10 stands in as the
            // speed.
            float max = definitionSpeed > 0 && CoreLimits.Finite(definitionSpeed) ? (float)definitionSpeed : PumpAmplitudeDegrees;
            // Speeds at or above the ceiling count as teleports, not walking; the ceiling is never
            // below 40, e.g. speed 30 gives 60.
            float ceiling = Mathf.Max(40f, max * 2f);

            return speed > MinMovingSpeed && speed < ceiling;
        }

        /// <summary>
        /// Smoothly step the moving weight toward movement (0/1) over a short, frame-rate
        /// independent ease. Non-finite dt holds the current weight and non-finite weight snaps
        /// to 0 instead of going NaN.
        /// </summary>
        public static float StepGaitWeight(float weight, bool moving, float dt)
        {
            if (float.IsNaN(weight) || float.IsInfinity(weight))
            {
                weight = 0f;
            }

            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                dt = 0f;
            }

            float target = moving ? 1f : 0f;
            // PumpAmplitudeDegrees's value 10 serves as the ease rate; at 60 fps blend is about
            // 0.17, and any dt of 0.1 s or more snaps straight to the target.
            float blend = Mathf.Clamp01(dt * PumpAmplitudeDegrees);
            weight += (target - weight) * blend;

            // Snaps tiny residual weights to zero so an idle unit settles exactly at rest instead
            // of decaying forever.
            if (weight < 0.002f)
            {
                weight = 0f;
            }

            return Mathf.Clamp01(weight);
        }

        /// <summary>Advance the walk-cycle phase from travelled world distance, wrapped to [0, 2π).</summary>
        public static float AdvanceGaitPhase(float phase, float travel, float stride, bool moving)
        {
            if (float.IsNaN(phase) || float.IsInfinity(phase))
            {
                phase = 0f;
            }

            if (moving && !float.IsNaN(travel) && !float.IsInfinity(travel) && travel > 0f)
            {
                if (float.IsNaN(stride) || float.IsInfinity(stride) || stride <= 0.001f)
                {
                    // Same 1.1 floor as WalkStride, and it prevents division by a zero or tiny
                    // stride.
                    stride = 1.1f;
                }

                // One full stride of travel advances the phase by exactly 2π.
                phase += travel * (2f * Mathf.PI / stride);
            }

            // Wrapping keeps phase small so float precision does not degrade over long play.
            phase %= 2f * Mathf.PI;
            if (phase < 0f)
            {
                phase += 2f * Mathf.PI;
            }

            return phase;
        }

        /// <summary>
        /// Alternating leg swing. side is +1 (left leg) / -1 (right leg), so that the two legs move
        /// in opposition and a moving unit's leg sweeps about ±GaitSwingDegrees.
        /// </summary>
        public static float LegSwingDegrees(float phase, int side, float weight)
        {
            if (float.IsNaN(phase) || float.IsInfinity(phase) || float.IsNaN(weight) || float.IsInfinity(weight))
            {
                return 0f;
            }

            return Mathf.Sin(phase) * side * GaitSwingDegrees * weight;
        }

        /// <summary>Bounce twice per stride (like both feet pushing off), weighted by the gait amount.</summary>
        public static float WalkBob(float phase, float weight)
        {
            if (float.IsNaN(phase) || float.IsInfinity(phase) || float.IsNaN(weight) || float.IsInfinity(weight))
            {
                return 0f;
            }

            // Abs of sine peaks twice per cycle, once per leg's push-off.
            return Mathf.Abs(Mathf.Sin(phase)) * WalkBobAmplitude * weight;
        }

        /// <summary>Stride hop for legless walkers while moving; zero when standing still.</summary>
        public static float AnimalBob(float time, bool moving)
        {
            if (!moving || float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            // Hop rate is RotorRadPerSec / 3 = 8 rad/s; abs doubles it to about 2.5 hops per
            // second.
            return Mathf.Abs(Mathf.Sin(time * (RotorRadPerSec / 3f))) * AnimalBobAmplitude;
        }

        /// <summary>Continuous main-rotor spin; not speed-scaled.</summary>
        public static float RotorAngleDegrees(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            // Converting to degrees before wrapping gives 24 rad/s ≈ 1375°/s, so one second lands
            // near 295°.
            float deg = time * RotorRadPerSec * Mathf.Rad2Deg % 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }

            return deg;
        }

        /// <summary>Faster tail-rotor spin on the same schedule, independent of the main rotor.</summary>
        public static float TailRotorAngleDegrees(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            float deg = time * RotorRadPerSec * TailRotorFactor * Mathf.Rad2Deg % 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }

            return deg;
        }

        /// <summary>Harvester drill spins only while harvesting.</summary>
        public static float DrillAngleDegrees(bool? isHarvesting, float time)
        {
            // Null is treated the same as false.
            if (isHarvesting != true)
            {
                return 0f;
            }

            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            float deg = time * DrillRadPerSec * Mathf.Rad2Deg % 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }

            return deg;
        }

        /// <summary>
        /// Aim-yaw delta for the presenter turret relative to the root, in degrees.
        /// Null or non-finite aim shows zero offset.
        /// </summary>
        public static float RelativeAimYawDegrees(double? aimYawRadians, float rootYawDegrees)
        {
            if (!SliceMath.TryAimYawDegrees(aimYawRadians, out float yaw))
            {
                return 0f;
            }

            if (float.IsNaN(rootYawDegrees) || float.IsInfinity(rootYawDegrees))
            {
                return 0f;
            }

            // DeltaAngle returns the signed shortest difference in (-180, 180].
            return Mathf.DeltaAngle(rootYawDegrees, yaw);
        }

        /// <summary>
        /// 0..1 recoil envelope: rises and falls back to zero over RecoilDuration after the shot;
        /// zero outside that window.
        /// </summary>
        public static float RecoilEnvelope(float secondsSinceShot)
        {
            if (float.IsNaN(secondsSinceShot) || float.IsInfinity(secondsSinceShot))
            {
                return 0f;
            }

            if (secondsSinceShot < 0f || secondsSinceShot >= RecoilDuration)
            {
                return 0f;
            }

            // Half a sine over the window: 0 at the shot, peak 1 at 0.125 s, back to 0 at 0.25 s.
            return Mathf.Sin(secondsSinceShot / RecoilDuration * Mathf.PI);
        }

        /// <summary>Arm pump mode: oscillates ±PumpAmplitudeDegrees.</summary>
        public static float PumpArmDegrees(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            return Mathf.Sin(time * PumpRadPerSec) * PumpAmplitudeDegrees;
        }

        /// <summary>SAM radar arm spin.</summary>
        public static float RadarAngleDegrees(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            float deg = time * RadarRadPerSec * Mathf.Rad2Deg % 360f;
            if (deg < 0f)
            {
                deg += 360f;
            }

            return deg;
        }

        /// <summary>
        /// Defense-site ±30° idle sweep. The per-entity phase offset keeps similar sites from
        /// sweeping in lock-step; visual only.
        /// </summary>
        public static float DefenseIdleYawDegrees(float time, long entityId)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
            {
                return 0f;
            }

            // The entity term is added in radians, and the modulo keeps it small enough for float
            // precision; negative ids give negative offsets, which is fine for sine.
            return Mathf.Sin(time * DefenseIdleRate + entityId % 10000L) * DefenseIdleSweepDegrees;
        }

        /// <summary>
        /// Exponential ease-to-target on the shortest path around the circle. The blend is
        /// clamped to [0,1] per step so a long frame can't overshoot the target.
        /// </summary>
        public static float SmoothAngleTowards(float current, float target, float dt, float gain)
        {
            if (float.IsNaN(current) || float.IsInfinity(current))
            {
                current = 0f;
            }

            if (float.IsNaN(target) || float.IsInfinity(target))
            {
                return current;
            }

            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                return current;
            }

            if (float.IsNaN(gain) || float.IsInfinity(gain) || gain <= 0f)
            {
                return current;
            }

            // Clamping to 1 means a step at or beyond 1/gain seconds lands exactly on target.
            float blend = Mathf.Clamp01(dt * gain);
            return current + Mathf.DeltaAngle(current, target) * blend;
        }

        /// <summary>
        /// Advance the angle toward the target by at most maxDegreesDelta, stopping exactly on a
        /// step that would overshoot. A negative delta is treated as 0, so the angle holds still.
        /// </summary>
        public static float StepAngleRate(float current, float target, float maxDegreesDelta)
        {
            if (float.IsNaN(current) || float.IsInfinity(current))
            {
                current = 0f;
            }

            if (float.IsNaN(target) || float.IsInfinity(target))
            {
                return current;
            }

            // Never overshoots and always takes the shortest way around.
            return Mathf.MoveTowardsAngle(current, target, Mathf.Max(0f, maxDegreesDelta));
        }
    }
}
