using Xunit;

// The mod keeps process-wide state (speech, settings, hooks), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
