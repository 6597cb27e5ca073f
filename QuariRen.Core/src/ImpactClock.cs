using System;
using System.Collections.Generic;

namespace QuariRen.Core
{
    /// <summary>
    /// A delayed impact (a bomb in flight), bound to the match stamp it was fired under.
    /// </summary>
    public sealed class ImpactTicket
    {
        internal readonly Action Impact;
        public MatchStamp Stamp { get; }
        public double Deadline { get; }
        internal ImpactTicket(MatchStamp stamp, double deadline, Action impact) { Stamp = stamp; Deadline = deadline; Impact = impact; }
    }

    /// <summary>
    /// The combat rules' queue of delayed impacts, read against the match authority's clock. It
    /// holds at most MaxPending impacts; an impact whose stamp is no longer current is dropped
    /// unrun.
    /// </summary>
    public sealed class ImpactClock : IDisposable
    {
        public const int MaxPending = 256;
        readonly MatchAuthority authority;
        readonly List<ImpactTicket> pending = new List<ImpactTicket>();
        bool disposed;

        public ImpactClock(MatchAuthority authority)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        }

        public int Pending { get { return pending.Count; } }

        /// <summary>
        /// True when the clock reads a valid time and the match is still running after its
        /// deadline check.
        /// </summary>
        public bool Running(out double now)
        {
            if (disposed || !authority.TryNow(out now)) { now = 0.0; return false; }
            return authority.CheckDeadline(now);
        }

        public bool TrySchedule(MatchStamp stamp, double deadline, Action impact, out ImpactTicket ticket)
        {
            ticket = null;
            if (impact == null || pending.Count >= MaxPending || !CoreLimits.Finite(deadline) ||
                !Running(out double now) || deadline < now || !authority.IsCurrent(stamp)) return false;
            ticket = new ImpactTicket(stamp, deadline, impact);
            // Equal deadlines keep their firing order.
            int i = pending.Count;
            while (i > 0 && pending[i - 1].Deadline > deadline) i--;
            pending.Insert(i, ticket);
            return true;
        }

        /// <summary>
        /// Runs at most max due impacts in deadline order and returns how many it took off the
        /// queue, dropped stale ones included.
        /// </summary>
        public int Drain(int max)
        {
            int taken = 0;
            while (taken < max && pending.Count > 0)
            {
                if (!Running(out double now) || pending[0].Deadline > now) break;
                ImpactTicket ticket = pending[0];
                pending.RemoveAt(0);
                taken++;
                if (authority.IsCurrent(ticket.Stamp)) ticket.Impact();
            }
            return taken;
        }

        public void Dispose()
        {
            disposed = true;
            pending.Clear();
        }
    }
}
