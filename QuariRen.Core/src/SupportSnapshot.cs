using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// How this unit is helping itself right now, for the roster (Rule 19.08): the live repair
    /// pad, the short healing window after one, or the absence of either.
    /// </summary>
    public sealed class SupportSnapshot
    {
        public MatchStamp Stamp { get; }
        public EntityKey Recipient { get; }
        /// <summary>
        /// Null when neither a repair pad nor a healing window applies.
        /// </summary>
        public EntityKey? Provider { get; }
        public bool IsRepairing { get; }
        public bool IsHealing { get; }
        /// <summary>
        /// Time left in the current repair or healing window.
        /// </summary>
        public double RemainingSeconds { get; }

        public SupportSnapshot(MatchStamp stamp, EntityKey recipient, EntityKey? provider,
            bool isRepairing, bool isHealing, double remainingSeconds)
        {
            Stamp = stamp;
            Recipient = recipient;
            Provider = provider;
            IsRepairing = isRepairing;
            IsHealing = isHealing;
            RemainingSeconds = remainingSeconds;
        }
    }
}
