/*
 * Credit checks, and reservations of building costs, for an owner within a match.
 */
namespace QuariRen.Core;

public interface IBuildingBudget
{
    bool HasCredits(long owner, double amount);
    bool TryReserve(MatchStamp stamp, long owner, double amount, out IBuildingReservation reservation);
}
