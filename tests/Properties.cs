using Xunit;

// Mono makes the key behind the trial files' protection on first use; tests that start trials at
// the same moment would each make one, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
