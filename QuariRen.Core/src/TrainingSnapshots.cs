/*
 * Read-only records of a transport at a match stamp, with its owner, capacity and passengers. A
 * TransportSnapshot holds one PassengerSnapshot per list entry it was given, each carrying a
 * definition id and hit points.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    public sealed class PassengerSnapshot
    {
        public string DefinitionId { get; }
        public double HitPoints { get; }
        public double MaxHitPoints { get; }

        public PassengerSnapshot(string definitionId, double hitPoints, double maxHitPoints)
        {
            DefinitionId = definitionId;
            HitPoints = hitPoints;
            MaxHitPoints = maxHitPoints;
        }
    }

    public sealed class TransportSnapshot
    {
        public MatchStamp Stamp { get; }
        public EntityKey Transport { get; }
        public long Owner { get; }
        public int Capacity { get; }
        public ReadOnlyCollection<PassengerSnapshot> Passengers { get; }

        public TransportSnapshot(
            MatchStamp stamp,
            EntityKey transport,
            long owner,
            int capacity,
            IList<PassengerSnapshot> passengers)
        {
            Stamp = stamp;
            Transport = transport;
            Owner = owner;
            Capacity = capacity;
            // Copies the caller's list into a new read-only list so later changes to it do not
            // show through; null becomes an empty list.
            Passengers = new ReadOnlyCollection<PassengerSnapshot>(
                passengers != null ? new List<PassengerSnapshot>(passengers) : new List<PassengerSnapshot>());
        }
    }
}
