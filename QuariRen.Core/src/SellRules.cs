/*
 * Handles the SellBuilding command. Validate and Commit both run the same Check, which requires a
 * running match, a matching stamp and request identity, an admitted actor, and a live building
 * owned by that actor. Commit clears the building's production queue, destroys the building
 * through BuildingRules and, only if that succeeds, credits half the definition cost, rounded
 * down, to the seller. The handler refuses every command once it is invalidated or the authority
 * moves off the stamp captured at construction.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public sealed class SellRules : ICommandHandler
    {
        /// <summary>
        /// Share of a building's cost that is returned on sale.
        /// </summary>
        public const double RefundFraction = 0.5;
        private readonly MatchAuthority authority;
        private readonly BuildingRules buildings;
        private readonly EconomyRules economy;
        private readonly ProductionRules production;
        private readonly MatchStamp stamp;
        private bool invalidated;

        public SellRules(MatchAuthority authority, BuildingRules buildings, EconomyRules economy, ProductionRules production)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.buildings = buildings ?? throw new ArgumentNullException("buildings");
            this.economy = economy ?? throw new ArgumentNullException("economy");
            this.production = production ?? throw new ArgumentNullException("production");
            stamp = authority.State.Stamp;
            // Each dependency must already be valid and bound to this authority instance and
            // stamp, otherwise construction throws.
            if (!buildings.IsValid || !buildings.Stamp.Equals(stamp) || !object.ReferenceEquals(buildings.Authority, authority)) throw new ArgumentException("Invalid buildings dependency.", "buildings");
            if (!economy.IsValid || !economy.Stamp.Equals(stamp) || !object.ReferenceEquals(economy.Authority, authority)) throw new ArgumentException("Invalid economy dependency.", "economy");
            if (!production.IsValid || !production.Stamp.Equals(stamp) || !object.ReferenceEquals(production.Authority, authority)) throw new ArgumentException("Invalid production dependency.", "production");
            authority.IdentityInvalidated += Invalidate;
        }

        public bool IsValid { get { return !invalidated && authority.IsCurrent(stamp); } }

        public static double RefundFor(BuildingDefinition definition)
        {
            // Example: cost 1500 gives 750, and cost 125 gives floor(62.5) = 62. A null definition
            // or a non-finite or non-positive cost gives 0.
            return definition != null && CoreLimits.Finite(definition.Cost) && definition.Cost > 0
                ? Math.Floor(definition.Cost * RefundFraction)
                : 0d;
        }

        public SafeRefusal Validate(CommandExecution execution)
        {
            EntityKey key;
            BuildingDefinition definition;
            return Check(execution, out key, out definition);
        }

        public void Commit(CommandExecution execution)
        {
            EntityKey key;
            BuildingDefinition definition;
            // Re-runs Check rather than relying on an earlier Validate, so the sale is refused if
            // state changed in between.
            if (Check(execution, out key, out definition) != SafeRefusal.None)
            {
                return;
            }
            double refund = RefundFor(definition);
            production.ClearQueue(key);
            if (!buildings.DestroyBuilding(key))
            {
                return;
            }
            // Reached only after DestroyBuilding returns true, so a failed destroy pays nothing.
            if (refund > 0d)
            {
                economy.AddCredits(execution.Actor.Owner, refund);
            }
        }

        public void Invalidate()
        {
            // Idempotent; it also removes the event handler, so the authority no longer references
            // this object through it.
            if (invalidated) return;
            invalidated = true;
            authority.IdentityInvalidated -= Invalidate;
        }

        private SafeRefusal Check(CommandExecution execution, out EntityKey key,
            out BuildingDefinition definition)
        {
            // Every refusal maps to InvalidPlacement; key and definition are meaningful only when
            // None is returned.
            key = default(EntityKey);
            definition = null;
            if (invalidated || execution == null || execution.Request == null || execution.Actor == null)
                return SafeRefusal.InvalidPlacement;
            if (!ReferenceEquals(execution.State, authority.State) || !authority.IsCurrent(stamp))
                return SafeRefusal.InvalidPlacement;
            // The request must carry the same match uid, compared ordinally, and the same epoch as
            // the stamp.
            if (!string.Equals(execution.Request.MatchUid, stamp.MatchUid, StringComparison.Ordinal)
                || execution.Request.Epoch != stamp.Epoch)
                return SafeRefusal.InvalidPlacement;
            if (authority.State.Phase != MatchPhase.Running) return SafeRefusal.InvalidPlacement;
            double now;
            if (!authority.TryNow(out now)) return SafeRefusal.InvalidPlacement;
            // A sale at or past the deadline is refused.
            if (authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value)
                return SafeRefusal.InvalidPlacement;
            if (!authority.Admitted(execution.Actor) || execution.Request.Kind != CommandKind.SellBuilding)
                return SafeRefusal.InvalidPlacement;
            if (!buildings.IsValid || !economy.IsValid || !production.IsValid) return SafeRefusal.InvalidPlacement;

            CommandPayload payload = execution.Request.Payload;
            if (payload == null || !payload.Target.IsValid || payload.Target.Kind != EntityKind.Building)
                return SafeRefusal.InvalidPlacement;
            EntityState state;
            // Ownership is checked twice, on the entity state and on the building snapshot, and
            // both must name the actor.
            if (!authority.State.TryGetEntity(payload.Target, out state) || state.HitPoints <= 0
                || state.Owner != execution.Actor.Owner)
                return SafeRefusal.InvalidPlacement;
            BuildingSnapshot building;
            if (!buildings.TryGetBuildingSnapshot(payload.Target, out building)
                || building.Owner != execution.Actor.Owner) return SafeRefusal.InvalidPlacement;
            // A ConstructionYard can never be sold.
            if (building.DefinitionId == "ConstructionYard") return SafeRefusal.InvalidPlacement;
            // The definition, and therefore the refund, is resolved for the owner through
            // FactionCatalog; an id it cannot resolve refuses the sale.
            if (!FactionCatalog.TryBuildingFor(authority.State, building.Owner, building.DefinitionId, out definition))
                return SafeRefusal.InvalidPlacement;
            key = payload.Target;
            return SafeRefusal.None;
        }
    }
}
