/*
 * Bundles a match stamp with three world positions handed out as fixed points for training mode;
 * every value is set once at construction.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public sealed class TrainingAnchors
    {
        public MatchStamp Stamp { get; }
        public WorldPosition Squad { get; }
        public WorldPosition Target { get; }
        public WorldPosition Outpost { get; }
        internal TrainingAnchors(MatchStamp stamp, WorldPosition squad,
            WorldPosition target, WorldPosition outpost)
        {
            Stamp = stamp; Squad = squad; Target = target; Outpost = outpost;
        }
    }
}
