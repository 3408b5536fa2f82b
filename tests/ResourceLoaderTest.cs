/*
 * Tests ResourceLoader's prepool, load and unload calls and the reference counts and lists that
 * ResourceManager keeps for them, on booted games with default pools. Each test queues work
 * through the loader and then steps frames until idle before checking pool contents, reference
 * counters, loader status or logged errors.
 */
using System.Collections.Generic;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelraDex.Tests
{
    public class ResourceLoaderTest : LoadingTest
    {
        static ResourceLoader Loader => ResourceLoader.singleton;

        [Fact]
        public void PrePoolFillsThePoolThenCallsBackAndUnloadsOnTheLastReference()
        {
            Boot(autoCreateDefaultPools: true);
            var crate = new MagicAsset(GameHost.CrateGuid);
            var info = PoolingReference.GetPrepoolInfo(crate);
            int calls = 0, filled = -1;

            // One frame after PrePool the loader reports Prepooling; once idle, the callback has
            // run exactly once with 4 crates available and the status is back to Idle.
            Loader.PrePool(info, () => { calls++; filled = PoolManager.AvailableInPool(crate); });
            EngineHost.Step();
            Assert.Equal(ResourceLoader.ResourcesStatus.Prepooling, Loader.status);
            Assert.True(GameHost.StepUntilIdle());
            Assert.Equal((1, 4), (calls, filled));
            Assert.Equal(ResourceLoader.ResourcesStatus.Idle, Loader.status);

            // A pending load in CurrentlyLoadingObjects makes the next frame report Preloading and
            // not ready; clearing it and stepping again makes the loader ready.
            ResourceManager.CurrentlyLoadingObjects.Add(crate.asset.LoadAssetAsync());
            EngineHost.Step();
            Assert.Equal(ResourceLoader.ResourcesStatus.Preloading, Loader.status);
            Assert.False(Loader.IsReadyToLoad());
            ResourceManager.CurrentlyLoadingObjects.Clear();
            EngineHost.Step();
            Assert.True(Loader.IsReadyToLoad());

            // Prepooling an asset that is already pooled queues nothing and only raises its
            // reference counter to 2.
            Loader.PrePool(info);
            Assert.DoesNotContain(info, ResourceManager.CurrentlyPrepooling);
            Assert.Equal(2, ResourceManager.References[GameHost.CrateGuid].Counter);

            // Each Unload drops one reference: the first leaves the 4 crates pooled, the second
            // removes the pool, the reference and the prefab's asset.
            Loader.Unload(info);
            Assert.Equal(4, PoolManager.AvailableInPool(crate));
            Loader.Unload(info);
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.CrateGuid));
            Assert.False(ResourceManager.References.ContainsKey(GameHost.CrateGuid));
            Assert.Null(info.prefab.Asset);
        }

        [Fact]
        public void PrePoolDropsAssetsThatCannotLoad()
        {
            Boot(autoCreateDefaultPools: true);
            // One key is not a guid at all, the other is well formed but has no addressable behind
            // it; only the first ends up in PrepoolErrorList, and neither stays in
            // CurrentlyPrepooling.
            var badKey = new PrepoolData(new MagicAsset("not-a-guid"), 2, false);
            var missing = new PrepoolData(new MagicAsset("d0000000000000000000000000000009"), 2, false);

            Loader.PrePool(badKey);
            Loader.PrePool(missing);
            Assert.True(GameHost.StepUntilIdle());
            Assert.Contains(badKey, ResourceManager.PrepoolErrorList);
            Assert.DoesNotContain(missing, ResourceManager.PrepoolErrorList);
            Assert.Empty(ResourceManager.CurrentlyPrepooling);

            // A key already in the error list is not queued again.
            Loader.PrePool(badKey);
            Assert.Empty(ResourceManager.CurrentlyPrepooling);

            // A failed load is forgotten, so a later prepool loads it again.
            Assert.False(ResourceManager.References.ContainsKey(missing.prefab.Guid));
            // A prefab with no PooledObject is now registered under the missing key and prepooled
            // again.
            var plain = EngineHost.CreatePrefab("Plain");
            EngineHost.AddAddressable(missing.prefab.Guid, plain);
            Loader.PrePool(missing);
            Assert.True(GameHost.StepUntilIdle());
            // Without a PooledObject it is not pooled, and leaves the prefab and the scene as they were.
            Assert.True(ResourceManager.References.ContainsKey(missing.prefab.Guid));
            Assert.True(plain.activeSelf);
            Assert.DoesNotContain(SceneManager.GetSceneByName("Tool").GetRootGameObjects(), go => go.name == "Plain(Clone)");
        }

        [Fact]
        public void LoadSingleAndLoadManyPrepoolAndMarkForUnload()
        {
            Boot(autoCreateDefaultPools: true);
            var spawner = new MagicAsset(GameHost.SpawnerGuid);
            var crate = new MagicAsset(GameHost.CrateGuid);

            // The Dispenser has no prepool info, so LoadSingle returns false for it.
            Assert.False(Loader.LoadSingle(new MagicAsset(GameHost.DispenserGuid)));
            Assert.True(Loader.LoadSingle(spawner));
            Loader.LoadMany(new List<MagicAsset> { crate });
            Assert.True(GameHost.StepUntilIdle());

            Assert.Equal((2, 4), (PoolManager.AvailableInPool(spawner), PoolManager.AvailableInPool(crate)));
            // Unloading the spawner below takes the Spark counter from 2 to 1 and calls the
            // callback once.
            Assert.Equal(2, ResourceManager.References[GameHost.SparkGuid].Counter);
            // Assets loaded through LoadSingle and LoadMany are recorded for removal at the next
            // UnloadAll.
            Assert.Contains(PoolingReference.GetPrepoolInfo(spawner), Loader.ToUnloadNextUnloadAll);
            Assert.Contains(PoolingReference.GetPrepoolInfo(crate), Loader.ToUnloadNextUnloadAll);

            LoadScheduler.singleton.loadAtStart = null; // lets the Spark dependency unload too
            int calls = 0;
            Loader.Unload(PoolingReference.GetPrepoolInfo(spawner), () => calls++);
            Assert.Equal(1, calls);
            Assert.Equal(1, ResourceManager.References[GameHost.SparkGuid].Counter);
        }

        [Fact]
        public void InstantiateManuallyAndUnloadManually()
        {
            Boot(autoCreateDefaultPools: true);
            var crate = new MagicAsset(GameHost.CrateGuid);
            GameObject made = null;
            bool missed = false;

            // The prefab is loaded and instantiated at the given Vector2, so z is 0; an unknown
            // key calls back with null.
            Loader.InstantiateManually(crate, new Vector2(3, 4), go => made = go);
            Loader.InstantiateManually(new MagicAsset("d0000000000000000000000000000009"), go => missed = go == null);
            Step(() => made != null && missed);
            Assert.Equal("Crate(Clone)", made.name);
            Assert.Equal(new Vector3(3, 4, 0), made.transform.position);

            // The instance is destroyed one frame after UnloadManually.
            Loader.UnloadManually(crate, made);
            EngineHost.Step();
            Assert.True(made == null);
        }

        [Fact]
        public void ResourceManagerCountsPreloadReferences()
        {
            Boot(autoCreateDefaultPools: true);
            var first = new PreLoadData(GameHost.Crate, new List<IPreLoadable> { new SoundBank() });
            var second = new PreLoadData(GameHost.Crate, new List<IPreLoadable> { new SoundBank() });

            // A second PreLoadData for the same asset only adds a reference and returns false;
            // preloadables are unloaded once the last reference goes, and it is the first data's
            // bank that is unloaded.
            Assert.True(ResourceManager.AddPreLoadReference(first));
            Assert.False(ResourceManager.AddPreLoadReference(second));
            ResourceManager.RemovePreLoadRef(first);
            Assert.Equal(0, ((SoundBank)first.toPreLoad[0]).unloads);
            ResourceManager.RemovePreLoadRef(second);
            Assert.Equal(1, ((SoundBank)first.toPreLoad[0]).unloads);
        }

        [Fact]
        public void ResourceManagerTellsPoolingAndReadiness()
        {
            Boot(autoCreateDefaultPools: true);
            var crate = new MagicAsset(GameHost.CrateGuid);
            var errors = new List<string>();
            // Collects messages of every log type, so the error text from IsAssetCurrentlyPooling
            // can be matched.
            Application.LogCallback log = (message, trace, type) => errors.Add(message);
            Application.logMessageReceived += log;
            try
            {
                // An asset is not ready before loading; it counts as pooling right after
                // LoadSingle and as ready, no longer pooling, once idle.
                Assert.False(ResourceManager.IsAssetReadyToSpawn(crate));
                Loader.LoadSingle(crate);
                Assert.True(ResourceManager.IsAssetCurrentlyPooling(crate));
                Assert.True(GameHost.StepUntilIdle());
                Assert.False(ResourceManager.IsAssetCurrentlyPooling(crate));
                Assert.True(ResourceManager.IsAssetReadyToSpawn(crate));

                // An asset with no pool and a null asset both return false and log an error.
                Assert.False(ResourceManager.IsAssetCurrentlyPooling(new MagicAsset(GameHost.DispenserGuid)));
                Assert.Contains(errors, e => e.StartsWith("IsAssetCurrentlyPooling : no pool for asset"));
                Assert.False(ResourceManager.IsAssetCurrentlyPooling(null));
                Assert.Contains("IsAssetCurrentlyPooling : null asset", errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
        }
    }
}
