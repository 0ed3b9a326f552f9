using Xunit;

// Impersonation switches the whole process's user, and several tests share the registry, the
// working folder's c:/temp and loopback ports, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
