/*
 * Shared base for the loading tests: Boot clears the static LoadSchedulerNotifier and
 * LoadScheduler flags left by an earlier test, chooses whether default pools are auto-created,
 * starts the game through GameHost and steps until idle, failing the test if either step does not
 * succeed. Parallel runs are disabled for the assembly because all of this state is static.
 */
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraDex.Tests
{
    /// <summary>Boots the example's game on the Unity stand-in, as the player would, with the notifier's flags fresh.</summary>
    public abstract class LoadingTest
    {
        protected static void Boot(bool autoCreateDefaultPools = false)
        {
            LoadSchedulerNotifier.IsReady = false;
            LoadSchedulerNotifier.PrepoolingDone = false;
            LoadSchedulerNotifier.isUnloading = false;
            LoadScheduler.shouldWaitSceneBeforeUnload = false;
            LoadingSettings.AutoCreateDefaultPools = autoCreateDefaultPools;
            Assert.True(GameHost.Boot(), "the loading system did not start");
            Assert.True(GameHost.StepUntilIdle());
        }

        protected static void Step(System.Func<bool> until)
        {
            Assert.True(EngineHost.StepUntil(until));
        }
    }
}
