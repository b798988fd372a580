// The programs under test share process-wide state (log4net, the registry store, the current
// folder), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
