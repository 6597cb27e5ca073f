using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>Pure health-bar visibility and color-band policy, unit-testable with no Unity scene. Selection or hover always shows. Non-finite LastDamageAt means no reveal; otherwise the bar shows for the 4 seconds after damage. BandFor classes a health fraction above 0.66 as Green, from 0.33 through 0.66 as Yellow, and below 0.33 (or NaN) as Red. Band color alpha is 1.</summary>
    public static class HealthBarPolicy
    {
        private const float RevealSeconds = 4f;
        private const float HighFraction = 0.66f;
        private const float LowFraction = 0.33f;

        public static bool ShouldShow(bool selected, bool hovered, float now, float lastDamageAt)
        {
            if (selected || hovered) return true;
            // A timestamp of NaN or infinity means there has never been damage, so the bar stays
            // hidden unless the unit is selected or hovered.
            if (float.IsNaN(lastDamageAt) || float.IsInfinity(lastDamageAt)) return false;
            float age = now - lastDamageAt;
            // Both ends are inclusive. A negative age, meaning damage stamped in the future, does
            // not reveal the bar.
            return age >= 0f && age <= RevealSeconds;
        }

        public static HealthBarBand BandFor(double fraction)
        {
            if (double.IsNaN(fraction)) return HealthBarBand.Red;

            // The fraction is compared as a float against float thresholds, so a value exactly at
            // 0.66f or 0.33f falls into the higher band.
            float f = (float)fraction;
            if (f > HighFraction) return HealthBarBand.Green;
            if (f >= LowFraction) return HealthBarBand.Yellow;
            return HealthBarBand.Red;
        }

        public static Color ColorFor(HealthBarBand band)
        {
            switch (band)
            {
                case HealthBarBand.Green: return new Color(0.25f, 0.9f, 0.3f, 1f);
                case HealthBarBand.Yellow: return new Color(1f, 0.85f, 0.15f, 1f);
                default: return new Color(0.95f, 0.2f, 0.15f, 1f);
            }
        }
    }
}
