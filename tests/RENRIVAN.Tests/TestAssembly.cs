// The device stand-ins (USB tree, FTDI boards) are process-wide, as the real devices are: the test classes run
// one after another so that no two of them plug or open the same stand-in at once.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
