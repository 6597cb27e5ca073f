/*
 * Holds two immutable value carriers for training mode: the three entity keys that make up a
 * scenario, and a snapshot of a run's progress, retry and reset state together with its match
 * stamp and those keys.
 */
namespace QuariRen.Core
{
    /// <summary>Entities of a training scenario: the marked unit, the target and the outpost.</summary>
    public readonly struct TrainingScenario
    {
        public EntityKey MarkedUnit { get; }
        public EntityKey Target { get; }
        public EntityKey Outpost { get; }
        /// <summary>
        /// Keys are stored unchecked, and a default TrainingScenario holds three default keys.
        /// </summary>
        public TrainingScenario(EntityKey markedUnit, EntityKey target, EntityKey outpost)
        { MarkedUnit = markedUnit; Target = target; Outpost = outpost; }
    }

    /// <summary>Snapshot of a training run.</summary>
    public sealed class TrainingSnapshot
    {
        public MatchStamp Stamp { get; }
        /// <summary>Identifier of the current run.</summary>
        public string RunId { get; }
        public int Attempt { get; }
        public int Step { get; }
        public bool Completed { get; }
        public bool Valid { get; }
        public bool HasScenario { get; }
        public int CurrentStep { get; }
        public bool NeedAttack { get; }
        public bool Retrying { get; }
        public bool ResetFailed { get; }
        public bool HasPendingReset { get; }
        public TrainingResetReason PendingReset { get; }
        public EntityKey MarkedUnit { get; }
        public EntityKey Target { get; }
        public EntityKey Outpost { get; }
        /// <summary>Training never declares victory.</summary>
        public bool AllowsVictory => false;
        /// <summary>Training never grants rewards.</summary>
        public bool GrantsRewards => false;
        /// <summary>
        /// Only code in the same assembly creates snapshots. Every argument is copied as given and
        /// nothing ties HasScenario to the keys, HasPendingReset to PendingReset or Step to
        /// CurrentStep, so a snapshot can carry a PendingReset value while HasPendingReset is
        /// false.
        /// </summary>
        internal TrainingSnapshot(MatchStamp stamp, string runId, int attempt, int step,
            bool completed, bool valid, bool hasScenario, int currentStep, bool needAttack,
            bool retrying, bool resetFailed, bool hasPendingReset, TrainingResetReason pendingReset,
            EntityKey markedUnit, EntityKey target, EntityKey outpost)
        {
            Stamp = stamp; RunId = runId; Attempt = attempt; Step = step;
            Completed = completed; Valid = valid; HasScenario = hasScenario;
            CurrentStep = currentStep; NeedAttack = needAttack;
            Retrying = retrying; ResetFailed = resetFailed;
            HasPendingReset = hasPendingReset; PendingReset = pendingReset;
            MarkedUnit = markedUnit; Target = target; Outpost = outpost;
        }
    }
}
