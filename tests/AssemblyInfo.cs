using Xunit;

// the program keeps its state in static Variables, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]
