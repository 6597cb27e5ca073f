/*
 * Command entry point bound to one session and one actor, which restamps that actor's requests
 * with its own rising sequence before passing them to the session.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public sealed class LocalCommandIngress : ICommandIngress
    {
        /// <summary>
        /// Upper bound for the counter; once reached, sequence stops growing and later submissions
        /// all carry this value.
        /// </summary>
        private const long MaxSequence = 9007199254740991L;

        private readonly MatchSession session;
        private readonly ActorContext actor;
        private long sequence;

        public string MatchUid { get; }
        public long Epoch { get; }
        public MatchStamp Stamp { get; }
        public ActorContext Actor => actor;
        public bool IsCurrent => !session.Retired;
        public long LastSequence => sequence;

        internal LocalCommandIngress(MatchSession session, ActorContext actor)
        {
            this.session = session;
            this.actor = actor;
            Stamp = session.Authority.State.Stamp;
            MatchUid = Stamp.MatchUid;
            Epoch = Stamp.Epoch;
        }

        public CommandResult Submit(ActorContext submitter, CommandRequest request)
        {
            // Requests from any other actor, and null requests, skip stamping and go to the router
            // with a null actor.
            if (!ReferenceEquals(submitter, actor) || ReferenceEquals(request, null))
                return session.Router.Submit((ActorContext)null, request);
            // The request's own sequence, including the 1L from the shorthand overload, is
            // replaced by this counter; it advances even if the session rejects the command, and
            // the first stamped request gets 1.
            if (sequence < MaxSequence) sequence++;
            var stamped = new CommandRequest(request.MatchUid, request.Epoch, sequence, request.Kind, request.Payload, request.ProtocolVersion);
            return session.SubmitHuman(actor, stamped);
        }

        public CommandResult Submit(CommandKind kind, CommandPayload payload) =>
            Submit(actor, new CommandRequest(MatchUid, Epoch, 1L, kind, payload, 1));
    }
}
