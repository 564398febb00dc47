using Xunit;

// The program keeps its state in statics (settings, session, caches) and its servers bind fixed
// ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
