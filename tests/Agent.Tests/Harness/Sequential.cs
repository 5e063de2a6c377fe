// Each test starts real processes (the agent and its stand-ins); they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
