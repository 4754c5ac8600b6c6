using Xunit;

// Tests share process-wide state (OV_DATA_DIR, the OEM profile beside the test assembly, loopback
// ports), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
