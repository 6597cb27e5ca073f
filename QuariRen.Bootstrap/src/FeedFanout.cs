/*
 * Each method builds a new list on every call, returns it empty rather than null when the
 * projection or its source list is null, skips null items, and stamps every entry with the
 * projection's Stamp; no state is kept between calls.
 */
using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Bootstrap
{
    // Copies the projection's ability readouts into renderer feeds: an own readout is
    // given the viewer's owner, any other readout owner 0. Support lists only the
    // viewer's own support entries.
    public static class FeedFanout
    {
        public static List<AbilityReadout> Abilities(ViewProjection view, long viewerOwner)
        {
            List<AbilityReadout> result = new List<AbilityReadout>();
            // The null-conditional covers both a null view and a null readout list, so callers can
            // always iterate the result.
            if (view?.AbilityReadouts == null)
            {
                return result;
            }
            foreach (ProjectedAbilityReadoutDto item in view.AbilityReadouts)
            {
                if (item == null)
                {
                    continue;
                }
                // With viewerOwner 1001, an own readout carries 1001 and every other readout
                // carries 0L, so foreign readouts cannot be told apart by owner.
                result.Add(new AbilityReadout(
                    view.Stamp,
                    item.Kind,
                    item.IsOwn ? viewerOwner : 0L,
                    item.Position,
                    item.StartedAt,
                    item.ImpactAt,
                    item.CueId,
                    item.LaunchOrigin));
            }
            return result;
        }

        public static List<SupportSnapshot> Support(ViewProjection view)
        {
            List<SupportSnapshot> result = new List<SupportSnapshot>();
            if (view?.OwnSupport == null)
            {
                return result;
            }
            foreach (ViewSupportDto item in view.OwnSupport)
            {
                if (item == null)
                {
                    continue;
                }
                // Fields are copied unchanged; RemainingSeconds is passed through without
                // clamping.
                result.Add(new SupportSnapshot(
                    view.Stamp,
                    item.Recipient,
                    item.Provider,
                    item.IsRepairing,
                    item.IsHealing,
                    item.RemainingSeconds));
            }
            return result;
        }
    }
}
