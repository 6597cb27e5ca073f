/*
 * Read-only match, win and loss counts, set only through the internal constructor.
 */
namespace QuariRen.Networking {
    public sealed class OnlineCommanderStats {
        public long Matches { get; }
        public long Wins { get; }
        public long Losses { get; }
        internal OnlineCommanderStats(long matches,long wins,long losses){Matches=matches;Wins=wins;Losses=losses;}
    }
}
