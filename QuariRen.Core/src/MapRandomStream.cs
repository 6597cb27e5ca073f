/*
 * Deterministic xorshift32 generator: the state starts at the non-zero seed, each NextRaw applies
 * shifts 13, 17 and 5 and counts the draw, and Fraction and Inclusive derive values from raw
 * draws.
 */
using System;

namespace QuariRen.Core
{
    public sealed class MapRandomStream
    {
        public uint Seed { get; }
        public uint State { get; private set; }
        public long DrawOrdinal { get; private set; }

        public const string AlgorithmName = "xorshift32-v1";
        private const uint ModulusM = uint.MaxValue;
        private const int MaxRejections = 1024;

        public MapRandomStream(uint seed)
        {
            if (seed == 0) throw new ArgumentException("Seed must be non-zero for xorshift32-v1.", nameof(seed));
            Seed = seed;
            State = seed;
            DrawOrdinal = 0;
        }

        public uint NextRaw()
        {
            if (DrawOrdinal == long.MaxValue) throw new InvalidOperationException("Raw draw ordinal exhausted.");
            // A non-zero state never becomes zero under these shifts, so raw values lie in 1 to
            // 4294967295.
            uint x = State; x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            State = x; DrawOrdinal++; return x;
        }

        /// <summary>
        /// Subtracting one maps raw values to 0 to 4294967294, so the result is at least 0 and
        /// below 1.
        /// </summary>
        public double Fraction() => (NextRaw() - 1u) / 4294967295.0;

        public int Inclusive(int lo, int hi)
        {
            if (lo > hi) throw new ArgumentException($"Invalid range: lo ({lo}) > hi ({hi})");
            long span = (long)hi - lo + 1; 
            if (span > ModulusM) throw new ArgumentOutOfRangeException(nameof(hi), "Range exceeds the raw sampling domain.");
            
            ulong spanU = (ulong)span;
            // Accepts only a multiple of span of the 4294967295 possible values, so each result is
            // equally likely. For the range 1 to 10, span 10 gives a limit of 4294967290, and the
            // five highest values are redrawn.
            ulong limit = ModulusM - (ModulusM % spanU); // Bounded rejection threshold
            
            for (int attempt = 0; attempt < MaxRejections; attempt++)
            {
                ulong rawZero = NextRaw() - 1ul;
                if (rawZero < limit)
                {
                    // The offset is below span, so the sum is at most hi and fits in an int.
                    return checked((int)(lo + (long)(rawZero % spanU)));
                }
            }
            
            throw new InvalidOperationException($"Exceeded rejection limit of {MaxRejections} candidates without finding valid sample.");
        }
    }
}
