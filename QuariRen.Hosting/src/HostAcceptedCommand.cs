/*
 * Immutable record of a command the host accepted: the match stamp, the request's kind, payload
 * and sequence, and a receive ordinal, built only inside the hosting assembly.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public readonly struct HostAcceptedCommand
    {
        public MatchStamp Stamp { get; }
        public CommandKind Kind { get; }
        public CommandPayload Payload { get; }
        public long Sequence { get; }
        public long ReceiveOrdinal { get; }

        internal HostAcceptedCommand(MatchStamp stamp, CommandRequest request, long receiveOrdinal)
        {
            Stamp = stamp;
            Kind = request.Kind;
            Payload = request.Payload;
            Sequence = request.Sequence;
            ReceiveOrdinal = receiveOrdinal;
        }
    }
}
