/*
 * Exposes training-mode controls for one local match session, forwarding reports, retries and
 * completion handling to that session. Mutating calls and IsRetireDue first check IsCurrent, so a
 * control held past a host restart or retirement returns false instead of acting.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public sealed class LocalTrainingControl
    {
        private readonly LocalMatchHost host; private readonly MatchSession session;
        internal LocalTrainingControl(LocalMatchHost host, MatchSession session) { this.host = host; this.session = session; }
        public MatchStamp Stamp { get { return session.InitialStamp; } }
        public bool IsCurrent { get { return host.IsSession(session) && !session.Retired; } }
        public bool SetupFailed { get { return session.TrainingSetupFailed; } }
        /// <summary>
        /// Returns false rather than throwing when the session has no training state.
        /// </summary>
        public bool IsCompleted { get { return session.Training != null && session.Training.Completed; } }
        /// <summary>
        /// A stale control never reports a due retire, even if the old session flagged one.
        /// </summary>
        public bool IsRetireDue { get { return IsCurrent && session.TrainingRetireDue; } }
        public TrainingSnapshot Snapshot() { return session.Training.Snapshot(); }
        public TrainingAnchors Anchors() { return session.TrainingAnchors(); }
        public bool ReportSelection(string runId, int attempt, EntityKey unit) { return IsCurrent && session.ReportTrainingSelection(runId, attempt, unit); }
        public bool RequestRetry(string runId, int attempt) { return IsCurrent && session.RequestTrainingRetry(runId, attempt); }
        public bool TryTakeCompletion() { return IsCurrent && session.TryTakeTrainingCompletion(); }
        /// <summary>
        /// The restart goes through the host, so on success this control's session is no longer
        /// current.
        /// </summary>
        public bool RequestRestart() { return IsCurrent && host.Restart(true); }
    }
}
