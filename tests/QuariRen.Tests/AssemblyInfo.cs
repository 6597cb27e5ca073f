using Xunit;

// The engine stand-in keeps its scene in static lists: tests that build scenes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRen.Tests
{
    // The match clock, set by hand.
    sealed class Clock : QuariRen.Core.IMonotonicClock { public double NowSeconds { get; set; } }
}
