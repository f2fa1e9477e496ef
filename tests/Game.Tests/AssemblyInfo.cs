// The engine stand-in keeps one player loop and one set of scenes per process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
