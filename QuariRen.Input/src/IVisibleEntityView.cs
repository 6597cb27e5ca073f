/*
 * Read-only view of one entity: key, owner, team, kind, position, selection radius, alive flag and
 * definition id.
 */
using QuariRen.Core;

namespace QuariRen.Input
{
    public interface IVisibleEntityView
    {
        EntityKey Key { get; }

        long Owner { get; }

        int Team { get; }

        EntityKind Kind { get; }

        WorldPosition Position { get; }

        double SelectionRadius { get; }

        bool IsAlive { get; }

        string DefinitionId { get; }
    }
}
