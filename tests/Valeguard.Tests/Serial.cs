using Xunit;

// The engine stand-in's player loop and object lists are process-wide, as Unity's are: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
