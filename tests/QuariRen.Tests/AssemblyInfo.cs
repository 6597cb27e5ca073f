using Xunit;

// The engine stand-in keeps its scene in static lists: tests that build scenes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
