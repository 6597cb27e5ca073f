/*
 * Answers three yes-or-no trait questions about a unit, each keyed by its definition id string.
 */
namespace QuariRen.Input
{
    public interface IUnitTraitQuery
    {
        bool IsTransport(string definitionId);

        bool IsInfantry(string definitionId);

        bool HasAbility(string definitionId);
    }
}
