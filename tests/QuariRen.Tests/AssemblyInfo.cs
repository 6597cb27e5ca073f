using System.Collections.Generic;
using QuariRen.Core;
using Xunit;

// The engine stand-in keeps its scene in static lists: tests that build scenes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRen.Tests
{
    // The match clock, set by hand.
    sealed class Clock : IMonotonicClock { public double NowSeconds { get; set; } }

    // A command handler that accepts every command and keeps what it committed.
    sealed class Accepting : ICommandHandler
    {
        public readonly List<CommandRequest> Committed = new();
        public SafeRefusal Validate(CommandExecution execution) => SafeRefusal.None;
        public void Commit(CommandExecution execution) => Committed.Add(execution.Request);
    }
}
