/*
 * Runs LoadScheduler end to end on a booted game. Each test loads or unloads levels through
 * LoadScheduler's static calls, advances frames with GameHost.StepUntilIdle or Step until the work
 * settles, and then inspects PoolManager, ResourceManager, the loaded scenes or the
 * LoadSchedulerNotifier events. Event handlers and changes to shared settings and singletons are
 * removed or restored in finally blocks, because this state is static and lasts from one test into
 * the next.
 */
using System.Collections.Generic;
using System.Linq;
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using MelraDexExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelraDex.Tests
{
    /// <summary>Start-up, loading, unloading, the loading report and the notifications, as LoadScheduler runs them.</summary>
    public class LoadingFlowTest : LoadingTest
    {
        /// <summary>
        /// Looks up a room by name in the database and returns its descriptor, which the tests pass
        /// to the load and unload calls.
        /// </summary>
        static LevelDescriptor Level(string name) => LevelDatabase.GetRoomByName(name).levelDescriptor;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartUpIsAnnouncedOnceAndPrepoolsTheGameLoaderAssets(bool autoCreateDefaultPools)
        {
            // The first preloadable of the GameLoader's first start entry; its loaded flag is
            // reset because the asset keeps its state from earlier boots.
            var bank = (SoundBank)Resources.Load<GameLoader>("GameLoader").toLoadAtStart[0].toPreLoad[0];
            bank.loaded = false;
            int starts = 0, addressablesReady = 0;
            bool preloadedAtStart = false;
            // Records whether the bank had already loaded at the moment start-up was announced.
            System.Action started = () => { starts++; preloadedAtStart = bank.loaded; };
            System.Action ready = () => addressablesReady++;
            LoadSchedulerNotifier.OnStartUpDone += started;
            LoadSchedulerNotifier.OnAddressablesReady += ready;
            try
            {
                Boot(autoCreateDefaultPools);
                GameHost.StepUntilIdle();
            }
            finally
            {
                LoadSchedulerNotifier.OnStartUpDone -= started;
                LoadSchedulerNotifier.OnAddressablesReady -= ready;
            }

            Assert.Equal(1, starts);
            Assert.Equal(1, addressablesReady);
            // Only with default pools on is the bank loaded when OnStartUpDone fires; otherwise it
            // loads later, which the next check confirms.
            Assert.Equal(autoCreateDefaultPools, preloadedAtStart);
            Assert.True(bank.loaded);
            // The Spark pool holds 6 available objects after start-up in both cases.
            Assert.Equal(6, PoolManager.Instances[GameHost.SparkGuid].available.Count);
        }

        [Fact]
        public void WithoutAGameLoaderTheLoadingSystemStartsAndUnloadsAll()
        {
            LoadSchedulerNotifier.IsReady = false;
            LoadingSettings.AutoCreateDefaultPools = false;
            // The game starts without Boot so the sceneLoaded handler is in place before the Tool
            // scene appears; the handler clears loadAtStart, so the scheduler runs without a
            // GameLoader.
            GameHost.Start();
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "Tool") LoadScheduler.singleton.loadAtStart = null;
            };
            Step(() => LoadSchedulerNotifier.IsReady);
            LoadScheduler.LoadScene(Level("Level1"));
            Assert.True(GameHost.StepUntilIdle());
            bool unloaded = false;

            LoadScheduler.UnloadAll(() => unloaded = true);
            Step(() => unloaded);

            // With nothing loaded at start, UnloadAll leaves no Spark pool behind.
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.SparkGuid));
        }

        [Fact]
        public void LevelsLoadedByDescriptorAndByNameAreRecordedAndGetTheirScene()
        {
            Boot();
            List<Scene> byDescriptor = null, byName = null;
            var dynamic = Level("Level1").toLoadDynamic[0];
            if (dynamic.Holder is Dispenser earlier)
            {
                earlier.ID = 0; // the descriptor keeps its holder from an earlier boot
            }

            // Both loads are queued before any frame runs; each callback receives the list of
            // scenes loaded for its own request.
            LoadScheduler.LoadScene(Level("Level1"), s => byDescriptor = s, doNotSpawnIDs: new List<int> { 1 });
            LoadScheduler.LoadSceneByName("Level2", s => byName = s);
            Assert.True(GameHost.StepUntilIdle());

            Assert.True(ResourceManager.IsLevelCurrentlyLoaded(Level("Level1")));
            Assert.True(ResourceManager.IsLevelCurrentlyLoaded(Level("Level2")));
            Assert.Equal("Level1", Assert.Single(byDescriptor).name);
            Assert.Equal("Level2", Assert.Single(byName).name);
            Assert.Equal(0, (dynamic.Holder as Dispenser)?.ID ?? 0); // dynamic reference 1 was not to spawn
        }

        [Fact]
        public void ALevelLoadedWithAnOffsetHasItsRootsMoved()
        {
            Boot();
            Scene scene = default;

            // The expected spawner position (12, 1, 0) is the root's own position in the scene
            // plus the offset (10, 0, 0).
            LoadScheduler.LoadScene(Level("Level1"), new Vector3(10, 0, 0), s => scene = s[0]);
            Assert.True(GameHost.StepUntilIdle());

            var spawner = scene.GetRootGameObjects().Single(g => g.name == "CrateSpawner");
            Assert.Equal(new Vector3(12, 1, 0), spawner.transform.position);
        }

        [Fact]
        public void UnloadingDeletesTheLevelPoolsAndPreloadsAndOnlyEmptiesTheGameLoaderPool()
        {
            Boot();
            var level = Level("Level1");
            var bank = (SoundBank)level.toLoadInScenes[0].toPreLoad[0];
            // Loading the same level twice gives it two preload references, so the first
            // UnloadScene only drops one of them.
            LoadScheduler.LoadScene(level);
            LoadScheduler.LoadScene(level);
            Assert.True(GameHost.StepUntilIdle());
            var crate = ResourceManager.References[GameHost.CrateGuid].Asset;
            var spark = PoolManager.Instances[GameHost.SparkGuid];
            // Takes one instance from the GameLoader's first prepool entry so that a pool which is
            // not the level's has an object in use when UnloadAll runs.
            var (used, _) = PoolManager.Instantiate(LoadScheduler.singleton.loadAtStart.ExtendedToPrepool[0]);
            int unloads = bank.unloads;

            LoadScheduler.UnloadScene(level);
            Assert.True(GameHost.StepUntilIdle());
            Assert.Equal(unloads, bank.unloads); // one reference left
            LoadScheduler.UnloadAll();
            Assert.True(GameHost.StepUntilIdle());

            Assert.False(PoolManager.Instances.ContainsKey(GameHost.CrateGuid));
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.SpawnerGuid));
            // The crate reference's asset is no longer valid once the level is fully unloaded.
            Assert.False(crate.IsValid());
            Assert.Same(spark, PoolManager.Instances[GameHost.SparkGuid]);
            Assert.Empty(spark.inUse);
            // Unity's overloaded equality makes a destroyed object compare equal to null.
            Assert.True(used == null);
            Assert.Equal(unloads + 1, bank.unloads);
            Assert.False(ResourceManager.IsLevelCurrentlyLoaded(level));
        }

        [Fact]
        public void ALevelLoadsThroughSceneManagerDirectAndSynchronousPaths()
        {
            Boot();
            var scheduler = LoadScheduler.singleton;
            var settings = LoadingSettings.Instance;
            try
            {
                // Each pass sets the four switches for one path: addressable scenes for all but
                // the two sceneManager paths, async scene loading only for the first, async
                // preload for all but "direct", and forced synchronous loading only for the last.
                foreach (var path in new[] { "sceneManagerAsync", "sceneManager", "direct", "synchronous" })
                {
                    settings.adressableScenes = !path.StartsWith("sceneManager");
                    scheduler.asyncLoadScene = path == "sceneManagerAsync";
                    scheduler.asyncPreload = path != "direct";
                    settings.synchronousSceneLoading = scheduler.ForceNextSceneLoadingSynchronous = path == "synchronous";
                    List<Scene> loaded = null;

                    LoadScheduler.LoadScene(Level("Level1"), s => loaded = s);
                    Assert.True(GameHost.StepUntilIdle());

                    Assert.True(Assert.Single(loaded).isLoaded, path);
                    Assert.Equal("Level1", loaded[0].name);
                    // On every path the crate's available and in-use objects add up to 4.
                    Assert.Equal(4, PoolManager.AvailableInPool(new MagicAsset(GameHost.CrateGuid)) + PoolManager.Instances[GameHost.CrateGuid].inUse.Count);
                    LoadScheduler.UnloadAll();
                    Assert.True(GameHost.StepUntilIdle());
                    Assert.False(loaded[0].IsValid(), path);
                }
            }
            finally
            {
                // Puts back the defaults: addressable scenes, async scene loading and async
                // preload on, synchronous loading off.
                settings.adressableScenes = scheduler.asyncLoadScene = scheduler.asyncPreload = true;
                settings.synchronousSceneLoading = false;
            }
        }

        [Fact]
        public void UnloadAllWhileALevelLoadsWaitsForItThenRestoresTheCollisionMasks()
        {
            Boot();
            // Sets a known mask on layer 3 so the check after UnloadAll shows the masks are back
            // as they were before the load.
            Physics2D.SetLayerCollisionMask(3, 5);
            bool unloaded = false;

            LoadScheduler.LoadScene(Level("Level1"));
            // Stepping stops as soon as the Level1 scene is valid, so UnloadAll is called while
            // the load is still running.
            Step(() => SceneManager.GetSceneByName("Level1").IsValid());
            LoadScheduler.UnloadAll(() => unloaded = true);
            Step(() => unloaded);

            Assert.False(SceneManager.GetSceneByName("Level1").IsValid());
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.CrateGuid));
            Assert.Equal(5, Physics2D.GetLayerCollisionMask(3));
            Assert.Equal(SimulationMode2D.FixedUpdate, Physics2D.simulationMode);
        }

        [Fact]
        public void PoolsOfARoomStayWhileAnotherRoomUsesThem()
        {
            Boot();
            LoadScheduler.LoadScene(Level("Level1"));
            LoadScheduler.LoadScene(Level("Level2"));
            Assert.True(GameHost.StepUntilIdle());

            // The Crate pool survives because Level2 also uses it; the Spawner pool, used only by
            // Level1, is removed.
            LoadScheduler.singleton.UnloadPooledFromRoomIfNotInOthers(Level("Level1"), new List<LevelDescriptor> { Level("Level2") });

            Assert.True(PoolManager.Instances.ContainsKey(GameHost.CrateGuid));
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.SpawnerGuid));
        }

        [Fact]
        public void LoadAndUnloadAreNotified()
        {
            Boot();
            var calls = new List<string>();
            System.Action loadStart = () => calls.Add("load"), loadEnd = () => calls.Add("loaded");
            System.Action unloadStart = () => calls.Add("unload"), unloadEnd = () => calls.Add("unloaded");
            LoadSchedulerNotifier.OnLoadStart += loadStart;
            LoadSchedulerNotifier.OnLoadEnd += loadEnd;
            LoadSchedulerNotifier.OnUnloadStart += unloadStart;
            LoadSchedulerNotifier.OnUnloadEnd += unloadEnd;
            try
            {
                LoadScheduler.LoadScene(Level("Level1"));
                Assert.True(GameHost.StepUntilIdle());
                float before = Time.unscaledTime;
                LoadScheduler.UnloadScene("Level1");
                Assert.True(GameHost.StepUntilIdle());

                Assert.Equal(new[] { "load", "loaded", "unload", "unloaded" }, calls);
                Assert.False(LoadSchedulerNotifier.isUnloading);
                // A time taken before the unload counts as earlier than the last unload; the
                // current time and zero do not.
                Assert.True(LoadSchedulerNotifier.WasBeforeLastUnload(before));
                Assert.False(LoadSchedulerNotifier.WasBeforeLastUnload(Time.unscaledTime));
                Assert.False(LoadSchedulerNotifier.WasBeforeLastUnload(0));
            }
            finally
            {
                LoadSchedulerNotifier.OnLoadStart -= loadStart;
                LoadSchedulerNotifier.OnLoadEnd -= loadEnd;
                LoadSchedulerNotifier.OnUnloadStart -= unloadStart;
                LoadSchedulerNotifier.OnUnloadEnd -= unloadEnd;
            }
        }

        [Fact]
        public void LoadingPhasesTellWhenTheyStartAndComplete()
        {
            var calls = new List<string>();
            System.Action toolStarted = () => calls.Add("tool"), toolCompleted = () => calls.Add("tool done"), managersStarted = () => calls.Add("managers");
            var tool = LoadSchedulerNotifier.ToolSceneLoadingPhase;
            tool.OnStarted += toolStarted;
            tool.OnCompleted += toolCompleted;
            LoadSchedulerNotifier.GlobalManagerLoadingPhase.OnStarted += managersStarted;
            try
            {
                // No boot is needed here. Setting a phase fires its OnStarted; moving to another
                // phase completes the previous one before the next starts, which gives the order
                // checked below.
                LoadSchedulerNotifier.CurrentLoadingPhase = tool;
                LoadSchedulerNotifier.CurrentLoadingPhase = LoadSchedulerNotifier.GlobalManagerLoadingPhase;
            }
            finally
            {
                tool.OnStarted -= toolStarted;
                tool.OnCompleted -= toolCompleted;
                LoadSchedulerNotifier.GlobalManagerLoadingPhase.OnStarted -= managersStarted;
            }

            Assert.Equal(new[] { "tool", "tool done", "managers" }, calls);
            Assert.True(tool.IsCompleted);
        }

        [Fact]
        public void TheLoadingReportIsLoggedOnceTheSceneIsLoadedOnlyWhenAskedFor()
        {
            Boot();
            var reports = new List<string>();
            Application.LogCallback log = (message, stack, type) =>
            {
                if (message.Contains("Complete loading infos"))
                {
                    reports.Add(message);
                }
            };
            Application.logMessageReceived += log;
            try
            {
                // The first pass loads Level2 without verbose mode and the second loads Level1
                // with it; LogAllInfos right after Init logs nothing, so the single report must
                // come from the verbose load once its scene is in.
                foreach (var (verbose, level) in new[] { (false, "Level2"), (true, "Level1") })
                {
                    LoadingSettings.CompleteLoadTimeverbose = verbose;
                    LoadingSettings.completeLoadingData.Init();
                    LoadingSettings.completeLoadingData.LogAllInfos();
                    GameHost.StepUntilIdle();
                    Assert.Empty(reports);
                    LoadScheduler.LoadSceneByName(level);
                    Assert.True(GameHost.StepUntilIdle());
                }
                Assert.Single(reports);
            }
            finally
            {
                Application.logMessageReceived -= log;
                LoadingSettings.CompleteLoadTimeverbose = false;
            }
        }
    }
}
