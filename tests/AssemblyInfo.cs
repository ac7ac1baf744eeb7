using Xunit;

// The TCP tests share port 8888 and the registry key, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
