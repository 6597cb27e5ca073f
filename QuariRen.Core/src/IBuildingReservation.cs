/*
 * A held credit reservation that can be committed, cancelled or rolled back, and is disposable.
 */
using System;

namespace QuariRen.Core;

public interface IBuildingReservation : IDisposable
{
    MatchStamp Stamp { get; }
    long Owner { get; }
    double Amount { get; }
    bool IsActive { get; }
    bool IsCommitted { get; }
    bool TryCommit();
    void Cancel();
    void Rollback();
}
