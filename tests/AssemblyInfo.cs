using Xunit;

// The protocol classes are process-wide singletons over one simulated unit, so test classes run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
