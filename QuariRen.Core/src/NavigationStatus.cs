/*
 * The state of a navigation path request, including failure and cancellation reasons.
 */
namespace QuariRen.Core;

public enum NavigationStatus
{
    Unknown = 0,
    Pending = 1,
    Complete = 2,
    NoPath = 3,
    Cancelled = 4,
    Invalidated = 5,
    PathLimit = 6,
}
