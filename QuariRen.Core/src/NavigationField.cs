/*
 * Read-only records for navigation. NavigationResult ties a status and waypoint list to a request
 * id, the match stamp and the occupancy revision it was computed against. NavigationMetrics
 * reports running totals and current sizes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public sealed class NavigationResult
    {
        public long RequestId { get; } public MatchStamp Stamp { get; }
        public long OccupancyRevision { get; } public NavigationStatus Status { get; }
        public IReadOnlyList<WorldPosition> Waypoints { get; } public long LatencySlices { get; }
        /// <summary>
        /// The waypoint array is wrapped in a read-only view, not copied, so later writes to that
        /// array would show through.
        /// </summary>
        internal NavigationResult(long id, MatchStamp stamp, long revision, NavigationStatus status, WorldPosition[] points, long latency)
        {
            RequestId=id; Stamp=stamp; OccupancyRevision=revision; Status=status;
            Waypoints=new ReadOnlyCollection<WorldPosition>(points); LatencySlices=latency;
        }
    }

    /// <summary>
    /// Value snapshot whose fields are set once in the constructor.
    /// </summary>
    public readonly struct NavigationMetrics
    {
        public long WorkOperations { get; } public long SchedulingVisits { get; }
        public long ProcessSlices { get; } public long FieldsBuilt { get; }
        public long CacheHits { get; } public long Invalidations { get; }
        public int LastWork { get; } public int Pending { get; }
        public int RetainedResults { get; } public int CachedFields { get; }
        internal NavigationMetrics(long work,long visits,long slices,long fields,long hits,long invalidations,int last,int pending,int results,int cached)
        {
            WorkOperations=work; SchedulingVisits=visits; ProcessSlices=slices;
            FieldsBuilt=fields; CacheHits=hits; Invalidations=invalidations;
            LastWork=last; Pending=pending; RetainedResults=results; CachedFields=cached;
        }
    }
}
