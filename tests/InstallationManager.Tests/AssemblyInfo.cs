using Xunit;

// The view models keep static tables and singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
