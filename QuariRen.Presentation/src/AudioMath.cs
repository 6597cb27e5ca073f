/*
 * Pure float helpers for audio levels: a distance falloff gain, a linear-to-decibel conversion and
 * a finite clamp to 0..1. Each returns a fixed fallback for NaN, infinity or invalid ranges
 * instead of passing them on.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class AudioMath
    {
        public static float InverseTaperedGain(float distance, float minDistance, float maxDistance)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance) ||
                float.IsNaN(minDistance) || float.IsInfinity(minDistance) ||
                float.IsNaN(maxDistance) || float.IsInfinity(maxDistance))
            {
                return 0f;
            }

            if (minDistance <= 0f || maxDistance <= minDistance)
            {
                return 0f;
            }

            if (distance <= minDistance)
            {
                return 1f;
            }

            if (distance >= maxDistance)
            {
                return 0f;
            }

            // Gain is minDistance/distance times a taper that falls linearly to 0 at maxDistance.
            // With min 15, max 140 and distance 30: 0.5 × (1 − 15/125) = 0.5 × 0.88 = 0.44.
            float inverse = minDistance / distance;
            float taper = 1f - (distance - minDistance) / (maxDistance - minDistance);
            float gain = inverse * taper;

            if (float.IsNaN(gain) || float.IsInfinity(gain) || gain < 0f)
            {
                return 0f;
            }

            return gain > 1f ? 1f : gain;
        }

        public static float LinearToDecibels(float linear01)
        {
            if (float.IsNaN(linear01) || float.IsInfinity(linear01) || linear01 <= 0.0001f)
            {
                return -80f;
            }

            // For example, 0.5 gives about -6.02 dB. Inputs at or below 0.0001 take the -80 floor,
            // and values above 1 are capped at 0 dB.
            float db = 20f * Mathf.Log10(linear01);
            if (db < -80f)
            {
                return -80f;
            }

            return db > 0f ? 0f : db;
        }

        public static float Clamp01Finite(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // A non-finite fallback becomes 0, and a finite one is clamped like the value.
                return float.IsNaN(fallback) || float.IsInfinity(fallback) ? 0f : Mathf.Clamp01(fallback);
            }

            return Mathf.Clamp01(value);
        }
    }
}
