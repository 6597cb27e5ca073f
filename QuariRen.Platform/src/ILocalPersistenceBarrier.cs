using System;

namespace QuariRen.Platform
{
    /// <summary>
    /// Durable-storage sync around the local files. Begin(populate: true) restores the files before
    /// a load, Begin(populate: false) persists them after a write; the callback tells whether the
    /// storage is durable.
    /// </summary>
    public interface ILocalPersistenceBarrier
    {
        void Begin(bool populate, Action<bool> callback);
    }
}
