using QuariRen.Definitions;
using QuariRen.Input;

namespace QuariRen.Bootstrap
{
    /// <summary>The input reducer's only window into unit definitions. A missing id
    /// or unknown definition reads as "not special" so the default selection-size policy
    /// applies.</summary>
    public sealed class UnitTraits : IUnitTraitQuery
    {
        public static readonly UnitTraits Instance = new UnitTraits();

        public bool IsTransport(string definitionId)
        {
            UnitDefinition d = Get(definitionId);
            // The explicit == true allows IsTransport to be a nullable flag, with null read as not
            // a transport.
            return d != null && d.IsTransport == true;
        }

        public bool IsInfantry(string definitionId)
        {
            UnitDefinition d = Get(definitionId);
            return d != null && d.Category == UnitCategory.Infantry;
        }

        public bool HasAbility(string definitionId)
        {
            UnitDefinition d = Get(definitionId);
            // A supply truck counts as having an ability even when its definition is missing or
            // has none.
            return (d != null && d.Ability != null) || QuariRen.Core.SupplyConfig.IsTruck(definitionId);
        }

        private static UnitDefinition Get(string id)
        {
            // A null id is checked first, so the definition table is never queried with null.
            return id != null && UnitDefinitions.TryGet(id, out UnitDefinition d) ? d : null;
        }
    }
}
