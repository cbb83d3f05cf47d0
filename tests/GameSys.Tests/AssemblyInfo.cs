using Xunit;

// Static state is everywhere in the game code: every test runs in one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]
