/*
 * Represents one human's connection to a multiplayer match: the issued actor, identity copied from
 * it, the match stamp and generation at connect time, and bounded queues that the host fills from
 * drained commands and polls back out. The host owns all mutable state here through internal
 * members.
 */
using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public sealed class MultiplayerRecipient
    {
        internal readonly ActorContext Actor;
        internal bool Ready;
        internal ViewProjection PreviousView;
        public long Owner { get; }
        public int Team { get; }
        public MatchStamp Stamp { get; }
        public string SessionId { get; }
        public long SessionGeneration { get; }
        internal readonly Queue<HostAcceptedCommand> Accepted = new Queue<HostAcceptedCommand>();
        internal readonly Queue<HostRefusal> Refusals = new Queue<HostRefusal>();
        internal readonly Queue<CommandResult> Results = new Queue<CommandResult>();
        internal MultiplayerRecipient(ActorContext actor, MatchStamp stamp, long generation)
        {
            Actor = actor;
            Owner = actor.Owner;
            Team = actor.Team;
            Stamp = stamp;
            SessionId = actor.SessionId;
            SessionGeneration = generation;
        }
        /// <summary>
        /// Leaves the readonly identity intact while clearing readiness, queued results and the
        /// view baseline.
        /// </summary>
        internal void Clear()
        {
            Ready = false;
            Accepted.Clear();
            Refusals.Clear();
            Results.Clear();
            PreviousView = null;
        }
    }
}
