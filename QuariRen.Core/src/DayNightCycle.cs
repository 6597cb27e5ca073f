namespace QuariRen.Core
{
    /// <summary>
    /// The match clock and the day/night cycle, as pure functions of authoritative time.
    /// One cycle is 8 real minutes: daylight from 06:30 to 18:30, dusk until 20:30, full night
    /// until 05:00 and dawn until 06:30. The match clock starts at 14:00.
    /// </summary>
    public static class DayNightCycle
    {
        public const double CycleSeconds = 8D * 60D;
        /// <summary>The multiplayer match clock starts at two in the afternoon.</summary>
        public const double StartHour = 14D;
        /// <summary>Sight loss at full darkness.</summary>
        public const double NightSightPenalty = 0.20D;

        /// <summary>The match clock, hour in [0, 24).</summary>
        public static double ClockHour(double serverSeconds)
        {
            if (!CoreLimits.Finite(serverSeconds) || serverSeconds < 0D) serverSeconds = 0D;
            // Example: 120 seconds is a quarter cycle, six clock hours, giving 20:00.
            double hour = (StartHour + serverSeconds / CycleSeconds * 24D) % 24D;
            return hour < 0D ? hour + 24D : hour;
        }

        /// <summary>Outdoor darkness for a clock hour: 0 at noon, 1 at three in the morning.</summary>
        public static double DarknessAtHour(double hour)
        {
            if (!CoreLimits.Finite(hour)) return 0D;
            hour %= 24D;
            if (hour < 0D) hour += 24D;
            // Boundaries are inclusive on the day side, so 06:30 and 18:30 are fully lit.
            if (hour >= 6.5D && hour <= 18.5D) return 0D;
            // Dusk darkens linearly over two hours; 19:30 gives 0.5.
            if (hour > 18.5D && hour < 20.5D) return (hour - 18.5D) / 2D;
            if (hour >= 20.5D || hour <= 5D) return 1D;
            // Dawn brightens linearly over 1.5 hours; 05:45 gives 0.5.
            return hour > 5D && hour < 6.5D ? 1D - (hour - 5D) / 1.5D : 0D;
        }

        public static double Darkness(double serverSeconds)
        {
            return DarknessAtHour(ClockHour(serverSeconds));
        }

        /// <summary>Multiplier applied to a unit's vision radius.</summary>
        public static double UnitSightMultiplier(double serverSeconds)
        {
            // Full darkness leaves 80% sight; noon leaves it unchanged.
            return 1D - NightSightPenalty * Darkness(serverSeconds);
        }
    }
}
