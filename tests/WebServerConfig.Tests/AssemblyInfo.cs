using Xunit;

// The runtime stand-in is one per process, as the plug-in is: one UI thread, one Application, one
// clipboard. So the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
