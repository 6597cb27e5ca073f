namespace QuariRen.Core
{
    /// <summary>
    /// The ion storm as the hazard rules report it for one match stamp.
    /// </summary>
    public sealed class IonStormSnapshot
    {
        public MatchStamp Stamp { get; }
        public bool Active { get; }
        public double StartedAt { get; }
        public double EndsAt { get; }

        public IonStormSnapshot(MatchStamp stamp, bool active, double startedAt, double endsAt)
        {
            Stamp = stamp; Active = active; StartedAt = startedAt; EndsAt = endsAt;
        }
    }
}
