/*
 * Summarises a selection against a view's entity list by counting selected units that are alive,
 * of unit kind and owned by the given owner, and noting whether any is a vehicle that is not air.
 * From copies the selected keys into one static set, scans the entities once, and clears the set
 * before returning.
 */
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Bootstrap
{
    /// <summary>What the current selection implies: how many selected units
    /// belong to the owner, and whether one of them is a ground vehicle.</summary>
    public readonly struct TouchActionContext
    {
        public readonly int OwnUnits;
        public readonly bool HasGroundVehicle;

        public TouchActionContext(int ownUnits, bool hasGroundVehicle)
        {
            OwnUnits = ownUnits;
            HasGroundVehicle = hasGroundVehicle;
        }

        /// <summary>
        /// True when at least one selected unit matched.
        /// </summary>
        public bool HasOwnUnits => OwnUnits > 0;

        /// <summary>Counts the live selected units of the given owner in the
        /// view's entity list.</summary>
        public static TouchActionContext From(IReadOnlyList<EntityKey> selectedUnits, ViewProjection view, long owner)
        {
            // A null or empty selection, or a missing view or entity list, yields None.
            if (selectedUnits == null || selectedUnits.Count == 0 || view?.Entities == null)
            {
                return None;
            }
            Selected.Clear();
            for (var i = 0; i < selectedUnits.Count; i++)
            {
                Selected.Add(selectedUnits[i]);
            }
            var ownUnits = 0;
            var hasGroundVehicle = false;
            var entities = view.Entities;
            // Duplicate keys collapse in the set, and the scan stops once every distinct key has
            // been matched, e.g. after three hits for three keys.
            for (var i = 0; i < entities.Count && ownUnits < Selected.Count; i++)
            {
                var entity = entities[i];
                if (entity == null || !entity.IsAlive || entity.Kind != EntityKind.Unit
                    || entity.Owner != owner || !Selected.Contains(entity.Key))
                {
                    continue;
                }
                ownUnits++;
                // Any Vehicle-category definition whose IsAir is not true counts as ground; an
                // unknown definition id never does.
                if (!hasGroundVehicle && UnitDefinitions.TryGet(entity.DefinitionId, out var definition)
                    && definition != null && definition.Category == UnitCategory.Vehicle
                    && definition.IsAir != true)
                {
                    hasGroundVehicle = true;
                }
            }
            // Cleared so no keys are held between calls.
            Selected.Clear();
            return new TouchActionContext(ownUnits, hasGroundVehicle);
        }

        /// <summary>
        /// Zero units and no ground vehicle, returned for empty input.
        /// </summary>
        public static readonly TouchActionContext None = new TouchActionContext(0, false);

        private static readonly HashSet<EntityKey> Selected = new HashSet<EntityKey>();
    }
}
