using Xunit;

// The console, the RPC callbacks and the profiler are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
