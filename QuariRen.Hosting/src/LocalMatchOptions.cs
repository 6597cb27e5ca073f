/*
 * Immutable, validated settings for a local match; the constructor checks each bounded argument
 * and throws on the first that is out of range, so an instance always holds accepted values.
 * Default is one shared instance built with every default.
 */
using System;

namespace QuariRen.Hosting
{
    public sealed class LocalMatchOptions
    {
        /// <summary>
        /// maxFrameSeconds must lie in the range from above zero up to this cap: 1.0 is allowed,
        /// 1.5 throws.
        /// </summary>
        public const double MaxAllowedFrameSeconds = 1.0;

        /// <summary>
        /// LocalMatchHost.Advance clamps each frame's requested time to this value.
        /// </summary>
        public double MaxFrameSeconds { get; }

        public int NavigationWorkPerFrame { get; }

        public double? DeadlineSeconds { get; }

        public string AiDifficulty { get; }

        public int? Seed { get; }

        /// <summary>
        /// When null, LocalMatchHost.Create requires exactly one participating human in the roster.
        /// </summary>
        public long? LocalHumanOwner { get; }

        public Func<HostAiContext, IHostAiDriver> AiFactory { get; }

        public bool NeutralDerricks { get; }

        public bool ScriptedSandboxOpponent { get; }

        public bool? IonStorms { get; }

        public static LocalMatchOptions Default { get; } = new LocalMatchOptions();

        public LocalMatchOptions(
            double maxFrameSeconds = 0.2,
            int navigationWorkPerFrame = 8192,
            double? deadlineSeconds = null,
            string aiDifficulty = "normal",
            int? seed = null,
            long? localHumanOwner = null,
            Func<HostAiContext, IHostAiDriver> aiFactory = null,
            bool neutralDerricks = true,
            bool scriptedSandboxOpponent = false,
            bool? ionStorms = null)
        {
            if (!QuariRen.Core.CoreLimits.Finite(maxFrameSeconds) || maxFrameSeconds <= 0d || maxFrameSeconds > MaxAllowedFrameSeconds)
                throw new ArgumentOutOfRangeException(nameof(maxFrameSeconds));
            // Allowed range is 1 to 65536 inclusive.
            if (navigationWorkPerFrame < 1 || navigationWorkPerFrame > 65536) throw new ArgumentOutOfRangeException(nameof(navigationWorkPerFrame));
            // A deadline is optional, but when given it must be finite, above zero and at most
            // 86400.
            if (deadlineSeconds.HasValue && (!QuariRen.Core.CoreLimits.Finite(deadlineSeconds.Value) || deadlineSeconds.Value <= 0d || deadlineSeconds.Value > 86400d))
                throw new ArgumentOutOfRangeException(nameof(deadlineSeconds));
            // Only the length is checked, from 1 to 32 characters; the content is not validated
            // here.
            if (aiDifficulty == null || aiDifficulty.Length == 0 || aiDifficulty.Length > 32)
                throw new ArgumentException("Bounded AI difficulty required.", nameof(aiDifficulty));

            MaxFrameSeconds = maxFrameSeconds;
            NavigationWorkPerFrame = navigationWorkPerFrame;
            DeadlineSeconds = deadlineSeconds;
            AiDifficulty = aiDifficulty;
            Seed = seed;
            LocalHumanOwner = localHumanOwner;
            AiFactory = aiFactory;
            NeutralDerricks = neutralDerricks;
            ScriptedSandboxOpponent = scriptedSandboxOpponent;
            IonStorms = ionStorms;
        }
    }
}
