using System;

namespace QuariRen.Core
{
    /// <summary>
    /// Whole-match veterancy readout. A thin predicate over existing host
    /// truth: CombatRules owns ranks, so this only gates access to the rank
    /// by the bound match generation, phase and deadline.
    /// </summary>
    public sealed class VeterancyRules
    {
        /// <summary>Authority for the running generation.</summary>
        private readonly MatchAuthority authority;
        /// <summary>Combat truth that owns ranks.</summary>
        private readonly CombatRules combat;
        /// <summary>
        /// The generation captured at construction; every later read must still match it, or ranks
        /// read as 0.
        /// </summary>
        private readonly MatchStamp stamp;

        /// <summary>Binds the running generation's authority and combat truth.</summary>
        public VeterancyRules(MatchAuthority authority, CombatRules combat)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.combat = combat ?? throw new ArgumentNullException("combat");
            this.stamp = authority.State.Stamp;
        }

        /// <summary>
        /// Current materialised rank; 0 while the generation is ended/ineligible
        /// or when the key does not resolve to a living unit.
        /// </summary>
        public int Rank(EntityKey key)
        {
            // Any clock failure, a changed generation, a phase other than Running, or a passed
            // deadline gives 0 instead of a stale rank.
            double now; if (!authority.TryNow(out now) || !stamp.Equals(authority.State.Stamp) || authority.State.Phase != MatchPhase.Running || (authority.State.Deadline != null && now >= authority.State.Deadline.Value)) return 0;
            // A key from another match, even one with the same local id, never resolves here.
            if (!key.IsValid || key.Kind != EntityKind.Unit ||
                !string.Equals(key.MatchUid, stamp.MatchUid, StringComparison.Ordinal))
                return 0;
            EntityState state;
            if (!authority.State.TryGetEntity(key, out state) || state.HitPoints <= 0)
                return 0;
            // Any exception from the combat rules shows as rank 0 instead of reaching the display.
            try { return combat.Rank(key); } catch { return 0; }
        }

    }
}
