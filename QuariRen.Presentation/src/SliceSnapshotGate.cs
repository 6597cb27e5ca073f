using System;
using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Ordering/authority gate for C2 presentation snapshots. Evaluate has no
    /// side effects, so the gate can be unit-tested without a UnityEngine.Scene.
    ///
    /// Decision order is deliberate: a stale match (older epoch or generation of
    /// an actually-applied stamp) is rejected; a new, non-stale authoritative
    /// stamp resets the session; a same-stamp snapshot is monotonic in revision
    /// and timestamp and also resets when its content identity, rules version
    /// or viewer team changes.
    /// </summary>
    public sealed class SliceSnapshotGate
    {
        /// <summary>
        /// Upper bound on remembered retired stamps; the oldest is dropped first.
        /// </summary>
        public const int MaxRetiredStamps = 16;

        public bool HasApplied { get; private set; }
        public MatchStamp Stamp { get; private set; }
        public string ContentIdentity { get; private set; }
        public string RulesVersion { get; private set; }
        public int ViewerTeam { get; private set; }
        public long Revision { get; private set; }
        public double ServerTime { get; private set; }
        public bool HasBoundStamp { get; private set; }
        public MatchStamp BoundStamp { get; private set; }

        readonly List<MatchStamp> retired = new List<MatchStamp>();

        public SliceSnapshotGate()
        {
        }

        /// <summary>
        /// Accepts only stamps that pass CoreLimits.MatchUid/PositiveId.
        /// </summary>
        public static bool IsValidStamp(MatchStamp stamp)
        {
            return CoreLimits.MatchUid(stamp.MatchUid)
                && CoreLimits.PositiveId(stamp.Epoch)
                && CoreLimits.PositiveId(stamp.Generation);
        }

        public void Bind(MatchStamp stamp)
        {
            if (!IsValidStamp(stamp))
            {
                throw new ArgumentException("Invalid match stamp.", nameof(stamp));
            }
            // Binding a different stamp retires the previously applied one, so its late snapshots
            // are ignored after the rebind.
            if (HasApplied && !Stamp.Equals(stamp))
            {
                Retire(Stamp);
            }
            // Rebinding the client-local filter grants new send authority: clear
            // any prior retirement of this exact stamp so a legitimately
            // re-entered generation can apply again. The Retire() branch above
            // still retires a *different* old stamp and is unaffected by this clear.
            retired.RemoveAll(r => r.Equals(stamp));
            HasBoundStamp = true;
            BoundStamp = stamp;
            ResetApplied();
        }

        public void Unbind()
        {
            HasBoundStamp = false;
            BoundStamp = default(MatchStamp);
        }

        public SliceSnapshotDecision Evaluate(ViewProjection projection)
        {
            if (projection == null)
            {
                return SliceSnapshotDecision.Ignore;
            }
            MatchStamp stamp = projection.Stamp;
            if (CoreLimits.MatchUid(stamp.MatchUid) == false
                || CoreLimits.PositiveId(stamp.Epoch) == false
                || CoreLimits.PositiveId(stamp.Generation) == false)
            {
                return SliceSnapshotDecision.Ignore;
            }
            if (CoreLimits.Finite(projection.ServerTime) == false)
            {
                return SliceSnapshotDecision.Ignore;
            }
            if (projection.Revision < 0 || projection.ViewerTeam < 0)
            {
                return SliceSnapshotDecision.Ignore;
            }
            // While bound, only snapshots carrying exactly the bound stamp can pass; any other
            // match, epoch or generation is ignored.
            if (HasBoundStamp && !BoundStamp.Equals(stamp))
            {
                return SliceSnapshotDecision.Ignore;
            }
            // Retired stamps stay rejected even when they would otherwise look newer; only Bind or
            // Reset clears them.
            if (IsRetired(stamp))
            {
                return SliceSnapshotDecision.Ignore;
            }
            if (!HasApplied)
            {
                return SliceSnapshotDecision.ResetAndApply;
            }
            // A different stamp in the same match is stale only when it is older by epoch, or by
            // generation within the same epoch. A stamp from another match uid always resets.
            if (!Stamp.Equals(stamp))
            {
                string uidAlive = stamp.MatchUid;
                if (string.Equals(uidAlive, Stamp.MatchUid, StringComparison.Ordinal))
                {
                    if (stamp.Epoch < Stamp.Epoch)
                    {
                        return SliceSnapshotDecision.Ignore;
                    }
                    if (stamp.Epoch == Stamp.Epoch && stamp.Generation < Stamp.Generation)
                    {
                        return SliceSnapshotDecision.Ignore;
                    }
                }
                // Newer epoch or generation in the same match, or any other match, starts a fresh
                // session. Commit retires the replaced stamp.
                return SliceSnapshotDecision.ResetAndApply;
            }
            // A change of content identity, rules version or viewer team on the same stamp resets
            // even when revision and time go backwards.
            if (!string.Equals(projection.ContentIdentity, ContentIdentity, StringComparison.Ordinal)
                || !string.Equals(projection.RulesVersion, RulesVersion, StringComparison.Ordinal)
                || projection.ViewerTeam != ViewerTeam)
            {
                return SliceSnapshotDecision.ResetAndApply;
            }
            // Equal revision and equal server time still apply, so a repeated snapshot is accepted
            // as Apply.
            if (projection.Revision < Revision)
            {
                return SliceSnapshotDecision.Ignore;
            }
            if (projection.ServerTime < ServerTime)
            {
                return SliceSnapshotDecision.Ignore;
            }
            return SliceSnapshotDecision.Apply;
        }

        public void Commit(ViewProjection projection)
        {
            if (projection == null)
            {
                throw new ArgumentNullException(nameof(projection));
            }
            // Retiring happens before the fields are overwritten, because Retire reads the old
            // Stamp.
            if (HasApplied && !Stamp.Equals(projection.Stamp))
            {
                Retire(Stamp);
            }
            HasApplied = true;
            Stamp = projection.Stamp;
            ContentIdentity = projection.ContentIdentity;
            RulesVersion = projection.RulesVersion;
            ViewerTeam = projection.ViewerTeam;
            Revision = projection.Revision;
            ServerTime = projection.ServerTime;
        }

        public void ResetApplied()
        {
            HasApplied = false;
            Stamp = default(MatchStamp);
            ContentIdentity = null;
            RulesVersion = null;
            // These zero values only matter while HasApplied is false, and Evaluate checks that
            // before comparing against them.
            ViewerTeam = 0;
            Revision = 0;
            ServerTime = 0;
        }

        public void Reset()
        {
            ResetApplied();
            retired.Clear();
            Unbind();
        }

        public void RetireApplied()
        {
            if (HasApplied)
            {
                Retire(Stamp);
            }
        }

        public bool IsRetired(MatchStamp stamp)
        {
            for (int a = 0; a < retired.Count; a++)
            {
                if (retired[a].Equals(stamp))
                {
                    return true;
                }
            }
            return false;
        }

        void Retire(MatchStamp stamp)
        {
            // Invalid or default stamps, such as the one left by ResetApplied, are never recorded,
            // and duplicates are skipped.
            if (!IsValidStamp(stamp) || IsRetired(stamp))
            {
                return;
            }
            // Oldest-first eviction: with 16 entries, retiring a 17th drops the first one added,
            // which can then apply again.
            if (retired.Count >= MaxRetiredStamps)
            {
                retired.RemoveAt(0);
            }
            retired.Add(stamp);
        }
    }
}
