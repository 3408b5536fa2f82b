/*
 * Tests PoolManager's instance handling on booted games with default pools: taking objects from a
 * pool and releasing them, what Instantiate returns when no pool can serve, refilling a pool that
 * runs low and reporting its overflow, and emptying or deleting pools. Pool contents are checked
 * through the available and inUse collections, and destroyed objects are checked one frame after
 * the call.
 */
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using Xunit;

namespace MelraDex.Tests
{
    public class PoolingTest : LoadingTest
    {
        /// <summary>
        /// Loads one asset through ResourceLoader and steps until idle, so its pool is filled
        /// before the asset is returned.
        /// </summary>
        static MagicAsset Prepooled(string guid)
        {
            var asset = new MagicAsset(guid);
            ResourceLoader.singleton.LoadSingle(asset);
            Assert.True(GameHost.StepUntilIdle());
            return asset;
        }

        [Fact]
        public void InstantiateTakesFromThePoolAndReleasePutsBack()
        {
            Boot(autoCreateDefaultPools: true);
            var crate = Prepooled(GameHost.CrateGuid);
            var pool = PoolManager.Instances[GameHost.CrateGuid];
            var parent = new GameObject("Parent").transform;
            parent.position = new Vector3(10, 0, 0);

            // The position is relative to the parent: (1, 2, 0) under a parent at (10, 0, 0) ends
            // up at (11, 2, 0).
            var (go, pooled) = PoolManager.Instantiate(crate, new Vector3(1, 2, 0), parent);

            var game = go.GetComponent<Crate>();
            Assert.True(go.activeInHierarchy);
            Assert.Equal(new Vector3(11, 2, 0), go.transform.position);
            Assert.Same(parent, go.transform.parent);
            Assert.Equal(1, game.instantiated);
            Assert.Equal((3, 1), (pool.available.Count, pool.inUse.Count));

            // Release deactivates the object, calls the component's release hook, fires onRelease
            // and moves it from inUse back to available, so 3 and 1 become 4 and 0.
            int released = game.released, onRelease = 0;
            pooled.onRelease += p => onRelease++;
            Assert.True(PoolManager.Release(pooled));
            Assert.False(go.activeSelf);
            Assert.Equal((released + 1, 1), (game.released, onRelease));
            Assert.Equal((4, 0), (pool.available.Count, pool.inUse.Count));
        }

        [Fact]
        public void InstantiateGivesAnErrorObjectWhenNoPoolCanServe()
        {
            Boot(autoCreateDefaultPools: true);
            var crateInfo = PoolingReference.GetPrepoolInfo(new MagicAsset(GameHost.CrateGuid));
            bool fixedSize = PoolSettings.FixedSizePool, allowNew = PoolSettings.AllowCreateNewPool;
            try
            {
                // With fixed-size pools and no new pools allowed, an asset without a pool yields
                // an object named "error" with no pooled handle, and no pool is created.
                PoolSettings.FixedSizePool = true;
                PoolSettings.AllowCreateNewPool = false;
                var (noPool, none) = PoolManager.Instantiate(new MagicAsset(GameHost.CrateGuid));
                Assert.Equal(("error", null), (noPool.name, none));
                Assert.False(PoolManager.Instances.ContainsKey(GameHost.CrateGuid));

                // With forbidDirectSpawn set on the crate's entry, Instantiate returns no object
                // at all.
                PoolingReference.SetPrepoolInfos(new() { [GameHost.CrateGuid] = new PrepoolData(crateInfo.prefab, 4, true) });
                Assert.Equal((null, null), PoolManager.Instantiate(new MagicAsset(GameHost.CrateGuid)));

                // Once new pools are allowed, the first spawner request still returns the error
                // object but starts a pool of 2; after stepping, two instances succeed and the
                // third returns the error object again.
                PoolSettings.AllowCreateNewPool = true;
                var spawner = new MagicAsset(GameHost.SpawnerGuid);
                Assert.Equal("error", PoolManager.Instantiate(spawner).Item1.name);
                Assert.True(GameHost.StepUntilIdle());
                PoolManager.Instantiate(spawner);
                Assert.Equal("Spawner(Clone)", PoolManager.Instantiate(spawner).Item1.name);
                Assert.Equal("error", PoolManager.Instantiate(spawner).Item1.name);
            }
            finally
            {
                PoolingReference.SetPrepoolInfos(new() { [GameHost.CrateGuid] = crateInfo });
                PoolSettings.FixedSizePool = fixedSize;
                PoolSettings.AllowCreateNewPool = allowNew;
            }
        }

        [Fact]
        public void PoolRefillsWhenLowAndReportsItsOverflow()
        {
            Boot(autoCreateDefaultPools: true);
            var spark = new MagicAsset(GameHost.SparkGuid);
            Assert.Contains($"[{GameHost.SparkGuid} - Spark(Clone)] (6/6)", PoolManager.GetPoolInformations());

            // Taking 4 of the 6 sparks leaves 2, which makes the pool refill; stepping waits for
            // more than 2 to become available.
            for (int i = 0; i < 4; i++)
            {
                PoolManager.Instantiate(spark);
            }
            Step(() => PoolManager.AvailableInPool(spark) > 2);
            Assert.True(GameHost.StepUntilIdle());

            // After the refill 8 are available and 4 are in use, 12 objects for an assigned size
            // of 6, which the POOLWARNING line reports.
            Assert.Equal(8, PoolManager.AvailableInPool(spark));
            Assert.Contains($"POOLWARNING : [{GameHost.SparkGuid} - Spark(Clone)] has exceeded its assigned pool size (12/6)", PoolManager.GetPoolInformations());
        }

        [Fact]
        public void CanInstantiateFollowsDependenciesAndPoolsAreEmptied()
        {
            Boot(autoCreateDefaultPools: true);
            var spark = new MagicAsset(GameHost.SparkGuid);
            var spawner = Prepooled(GameHost.SpawnerGuid);
            var used = PoolManager.Instantiate(spark).Item1;
            var idle = PoolManager.Instances[GameHost.SparkGuid].available.Peek().gameObject;

            // Used instances are destroyed rather than returned: one frame later the taken spark
            // is gone, leaving 5 available and none in use.
            PoolManager.ReleaseUsedInPoolOfAsset(spark);
            EngineHost.Step();
            Assert.True(used == null);
            Assert.Equal((5, 0), (PoolManager.AvailableInPool(spark), PoolManager.Instances[GameHost.SparkGuid].inUse.Count));

            // Deleting the pool destroys its idle objects one frame later and removes the pool
            // entry.
            PoolManager.DeletePool(spark);
            EngineHost.Step();
            Assert.True(idle == null);
            Assert.False(PoolManager.Instances.ContainsKey(GameHost.SparkGuid));
            // The spawner pool still has 2 objects, but CanInstantiate says no because its Spark
            // dependency lost its pool; skipping the dependency check gives yes.
            Assert.Equal(2, PoolManager.AvailableInPool(spawner));
            Assert.False(PoolManager.CanInstantiate(spawner));
            Assert.True(PoolManager.CanInstantiate(spawner, checkDependencies: false));
        }
    }
}
