/*
 * Turns variable frame time into fixed-period ticks: each Advance adds the elapsed time to a
 * remainder that starts at minus the phase, delaying the first tick by that phase, and works out
 * how many whole periods are due. Capped schedulers emit at most MaxSteps ticks of one period and
 * record the rest as dropped; uncapped ones emit a single tick carrying all time since their
 * previous tick.
 */
using System;

namespace QuariRen.Core
{
    /// <summary>Result of one deterministic advance, with the time dropped by catch-up saturation.</summary>
    public readonly struct TickAdvance
    {
        public int Count { get; }
        public double StepSeconds { get; }
        public double DroppedSeconds { get; }
        internal TickAdvance(int count, double step, double dropped)
        { Count = count; StepSeconds = step; DroppedSeconds = dropped; }
    }

    /// <summary>
    /// Pacing scheduler with a real accumulator: the sub-tick remainder is preserved, catch-up is
    /// finite and saturated, and invalid elapsed time is rejected.
    /// </summary>
    public sealed class TickScheduler
    {
        public const double MaxAdvanceSeconds = 86400.0;
        public const double MaxLifetimeSeconds = 315360000.0;
        /// <summary>
        /// Total time ever accepted; CanAdvance refuses any dt that would push it past
        /// MaxLifetimeSeconds.
        /// </summary>
        private double acceptedSeconds;
        private double elapsed;
        public double Period { get; }
        public double Phase { get; }
        public int? MaxSteps { get; }
        public double Remainder { get; private set; }
        public double DroppedSeconds { get; private set; }
        public TickScheduler(double period, double phase = 0, int? maxSteps = null)
        {
            if (!CoreLimits.Finite(period) || period < 1e-6 || period > MaxAdvanceSeconds || !CoreLimits.Finite(phase)
                || phase < 0 || phase > MaxAdvanceSeconds || maxSteps is < 1 or > 2)
                throw new ArgumentOutOfRangeException(nameof(period));
            Period = period; Phase = phase; MaxSteps = maxSteps; Remainder = -phase;
        }
        public bool CanAdvance(double dt) => CoreLimits.Finite(dt) && dt >= 0
            && dt <= MaxAdvanceSeconds && acceptedSeconds <= MaxLifetimeSeconds - dt;
        public TickAdvance Advance(double dt)
        {
            if (!CanAdvance(dt)) throw new ArgumentOutOfRangeException(nameof(dt), "Finite bounded nonnegative elapsed time required.");
            acceptedSeconds += dt;
            Remainder += dt; elapsed += dt;
            // The 1e-9 slack counts a remainder a hair under a whole period as due. Period 0.1,
            // remainder 0 and dt 0.35 give 3 due ticks and keep 0.05; with MaxSteps 2 that yields
            // 2 ticks and 0.1 s dropped.
            var pending = Math.Floor((Remainder + 1e-9) / Period);
            if (pending < 1) return new TickAdvance(0, 0, 0);
            Remainder -= pending * Period;
            if (MaxSteps.HasValue)
            {
                var count = (int)Math.Min(pending, MaxSteps.Value);
                var dropped = (pending - count) * Period; DroppedSeconds += dropped; elapsed = 0;
                return new TickAdvance(count, Period, dropped);
            }
            var step = elapsed; elapsed = 0; return new TickAdvance(1, step, 0);
        }
        /// <summary>
        /// Returns to the starting -Phase offset and discards any partial tick.
        /// </summary>
        public void Reset() { Remainder = -Phase; elapsed = 0; }
        public void ClearElapsed() { elapsed = 0; }
    }
}
