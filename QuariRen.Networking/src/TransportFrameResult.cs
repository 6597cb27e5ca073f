/*
 * Immutable outcome of passing one frame to the receiver: a status plus, depending on which
 * factory built it, a revision, an acknowledgement frame, the committed projection or a diagnostic
 * text. The constructor is private, so instances come only from the four factories. Each factory
 * fills just the fields its status needs and leaves the rest at 0 or null.
 */
using QuariRen.Core;

namespace QuariRen.Networking
{
    public sealed class TransportFrameResult
    {
        public enum ResultStatus
        {
            Ignored = 0,
            Rejected = 1,
            ChunkAccepted = 2,
            SnapshotCommitted = 3
        }

        private TransportFrameResult(ResultStatus status, long rev = 0L, byte[] ack = null, ViewProjection proj = null, string diag = null)
        {
            Status = status;
            Revision = rev;
            AckFrame = ack;
            CommittedProjection = proj;
            DiagnosticMessage = diag;
        }

        public ResultStatus Status { get; }

        public long Revision { get; }

        public byte[] AckFrame { get; }

        public ViewProjection CommittedProjection { get; }

        public string DiagnosticMessage { get; }

        public static TransportFrameResult Ignored(string diag = null)
        {
            return new TransportFrameResult(ResultStatus.Ignored, diag: diag);
        }

        public static TransportFrameResult Rejected(string diag = null)
        {
            return new TransportFrameResult(ResultStatus.Rejected, diag: diag);
        }

        public static TransportFrameResult ChunkAccepted(long rev)
        {
            return new TransportFrameResult(ResultStatus.ChunkAccepted, rev);
        }

        /// <summary>
        /// Only the commit outcome carries an ack frame and a projection; the other factories leave
        /// both null.
        /// </summary>
        public static TransportFrameResult Committed(long rev, byte[] ack, ViewProjection proj)
        {
            return new TransportFrameResult(ResultStatus.SnapshotCommitted, rev, ack, proj);
        }
    }
}
