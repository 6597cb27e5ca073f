/*
 * Immutable description of one training reset: why it happened, which run and attempt it belongs
 * to, the steps to retry and resume, and flags for which scenario entities to restore, recreate or
 * remove.
 */
namespace QuariRen.Core
{
    /// <summary>Intent of one training reset: which entities to restore or recreate and which step to resume.</summary>
    public sealed class TrainingResetPlan
    {
        public TrainingResetReason Reason { get; }
        public string RunId { get; }
        public int Attempt { get; }
        /// <summary>Step to retry after the reset.</summary>
        public int RetryStep { get; }
        /// <summary>Step to resume afterwards.</summary>
        public int ResumeStep { get; }
        public bool EnsureBase { get; }
        public bool RemoveCombatUnits { get; }
        public int SpawnSquad { get; }
        public bool RespawnTarget { get; }
        public bool RestoreTargetHp { get; }
        public bool RecreateOutpost { get; }
        public bool RestoreOutpostHp { get; }
        /// <summary>
        /// Only code in the same assembly can build a plan; arguments are stored as given with no
        /// checks, so a null RunId or negative step passes through.
        /// </summary>
        internal TrainingResetPlan(TrainingResetReason reason, string runId, int attempt, int retryStep,
            int resumeStep, bool ensureBase, bool removeCombatUnits, int spawnSquad, bool respawnTarget,
            bool restoreTargetHp, bool recreateOutpost, bool restoreOutpostHp)
        {
            Reason = reason; RunId = runId; Attempt = attempt; RetryStep = retryStep; ResumeStep = resumeStep;
            EnsureBase = ensureBase; RemoveCombatUnits = removeCombatUnits; SpawnSquad = spawnSquad;
            RespawnTarget = respawnTarget; RestoreTargetHp = restoreTargetHp;
            RecreateOutpost = recreateOutpost; RestoreOutpostHp = restoreOutpostHp;
        }
    }
}
