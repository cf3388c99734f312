using Xunit;

// The parts keep process-wide state (registry, relay, singletons), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
