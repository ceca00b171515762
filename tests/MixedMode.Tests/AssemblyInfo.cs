// The modules keep process-wide state (the compiler's globals, the log): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
