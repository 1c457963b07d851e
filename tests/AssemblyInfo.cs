using Xunit;

// The stand-ins keep engine state (time, scene objects, preferences, the player rig) in statics, as the
// hosts do, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
