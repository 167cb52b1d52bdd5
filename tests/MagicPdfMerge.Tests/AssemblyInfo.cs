// Core's Text.Resolver is one for the process, and Lang sets it: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
