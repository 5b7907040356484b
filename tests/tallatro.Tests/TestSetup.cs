using Xunit;

// The service, the adapter and their tests share one data folder and fixed pipe names, so the
// tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
