/*
 * A source of monotonic time in seconds.
 */
namespace QuariRen.Core;

public interface IMonotonicClock
{
    double NowSeconds { get; }
}
