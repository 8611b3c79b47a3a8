using Xunit;

// Builds go through native stand-ins that keep global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
