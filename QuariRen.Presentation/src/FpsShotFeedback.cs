using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Pure, headless aggregation of the impact events this unit's own shots produced this
    /// tick. Reads <see cref="ProjectedReadoutDto"/> (the presentation read model) only —
    /// never the simulation — and mutates nothing, so the actionable-feedback contract is
    /// measurable under EditMode without a scene.
    /// </summary>
    public struct FpsShotFeedback
    {
        /// <summary>Shots the possessed unit actually fired this tick (emitted muzzle).</summary>
        public int Shots;
        /// <summary>Shots that landed damage this tick.</summary>
        public int Hits;
        /// <summary>
        /// Counted once per Destroyed readout from this attacker; no damage check is applied here,
        /// unlike Hits.
        /// </summary>
        public int Kills;
        public WorldPosition? LastShotPosition;
        public EntityKey? LastShotTarget;

        /// <summary>
        /// Folds the readouts that are attributable to <paramref name="attacker"/> (the
        /// possessed unit) into one feedback summary. Readouts with no attacker, or a
        /// different unit, are ignored.
        /// </summary>
        public static FpsShotFeedback Collect(IReadOnlyList<ProjectedReadoutDto> readouts, EntityKey attacker)
        {
            var summary = default(FpsShotFeedback);
            if (readouts == null || !attacker.IsValid)
            {
                return summary;
            }
            for (int i = 0; i < readouts.Count; i++)
            {
                var readout = readouts[i];
                // Readouts without an attacker come from sources other than a unit's shot, so they
                // never count toward the possessed unit.
                if (readout == null || !readout.Attacker.HasValue || !readout.Attacker.Value.Equals(attacker))
                {
                    continue;
                }
                switch (readout.Kind)
                {
                    case CombatReadoutKind.Shot:
                        summary.Shots++;
                        // A Shot readout without a position still counts in Shots, but leaves the
                        // previous LastShotPosition and LastShotTarget in place, so the pair
                        // always comes from the same readout.
                        if (readout.Position.HasValue)
                        {
                            summary.LastShotPosition = readout.Position;
                            summary.LastShotTarget = readout.Target;
                        }
                        break;
                    case CombatReadoutKind.Hit:
                        // A Hit readout with zero or negative damage is not counted, so Hits
                        // counts only shots that actually landed damage.
                        if (readout.Damage > 0d)
                        {
                            summary.Hits++;
                        }
                        break;
                    case CombatReadoutKind.Destroyed:
                        summary.Kills++;
                        break;
                }
            }
            return summary;
        }
    }
}
