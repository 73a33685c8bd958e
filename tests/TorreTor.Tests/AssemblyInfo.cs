// The tests share one engine (scene, data folder, signed-in service player): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
