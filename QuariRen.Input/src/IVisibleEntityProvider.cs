/*
 * Supplies visible entities as an enumerable sequence of IVisibleEntityView.
 */
using QuariRen.Core;
using System.Collections.Generic;

namespace QuariRen.Input
{
    public interface IVisibleEntityProvider
    {
        IEnumerable<IVisibleEntityView> GetVisibleEntities();
    }
}
