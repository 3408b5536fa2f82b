/*
 * Checks how PoolingReference turns levels, dynamic references and asset lists into PrepoolData,
 * how GetNbPrepool caps a requested count, and that prepool entries come through a serialize and
 * deserialize round trip. Every test boots with default pools, and each change to a shared
 * descriptor, flag or setting is undone in finally.
 */
using System.Collections.Generic;
using System.Reflection;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using Xunit;

namespace MelraDex.Tests
{
    public class PoolingReferenceTest : LoadingTest
    {
        static PrepoolData Info(string guid) => PoolingReference.GetPrepoolInfo(new MagicAsset(guid));

        [Fact]
        public void PrepoolInfoPerSceneDynamicReferenceAndAssets()
        {
            Boot(autoCreateDefaultPools: true);
            var level1 = Resources.Load<LevelDescriptor>("Level1");
            var dynamic = level1.toLoadDynamic[0];
            var load = dynamic.AssetReference.LoadAssetAsync<GameObject>();
            Step(() => load.IsDone);
            var crate = Info(GameHost.CrateGuid);

            // The scene's prepool list holds the crate and the spawner, while its dynamic part
            // holds only the crate.
            Assert.Equal(new[] { crate, Info(GameHost.SpawnerGuid) }, PoolingReference.GetPrepoolForScene(level1));
            Assert.Equal(new[] { crate }, PoolingReference.GetDynamicPrepoolForScene(level1));
            Assert.Equal(new[] { new MagicAsset(GameHost.CrateGuid) }, PoolingReference.GetDynamicAssetsForScene(level1));
            // An instance built from just a guid and a number has no holder, so it adds nothing to
            // the dynamic asset list.
            var noHolder = new DynamicReferenceInstance(GameHost.SparkGuid, 5);
            level1.toLoadDynamic.Add(noHolder);
            try
            {
                Assert.Equal(new[] { new MagicAsset(GameHost.CrateGuid) }, PoolingReference.GetDynamicAssetsForScene(level1));
            }
            finally
            {
                level1.toLoadDynamic.Remove(noHolder);
            }
            // With the category at -1, the ID list {1} drops the entry; with category 1, the list
            // {2} drops it and the list {1} keeps it.
            Assert.Empty(PoolingReference.GetDynamicPrepoolForScene(level1, doNotSpawnIDs: new List<int> { 1 }));
            dynamic.Category = 1;
            try
            {
                Assert.Empty(PoolingReference.GetDynamicPrepoolForScene(level1, new List<int> { 2 }));
                Assert.Equal(new[] { crate }, PoolingReference.GetDynamicPrepoolForScene(level1, new List<int> { 1 }));
            }
            finally
            {
                dynamic.Category = -1;
            }

            var assets = new List<MagicAsset> { new MagicAsset(GameHost.CrateGuid), new MagicAsset(GameHost.SparkGuid), new MagicAsset(GameHost.CrateGuid), new MagicAsset(GameHost.DispenserGuid) };
            // The duplicate crate appears once and results keep the order of first appearance; the
            // Dispenser has no prepool info and gives null.
            Assert.Equal(new[] { crate, Info(GameHost.SparkGuid), null }, PoolingReference.GetPrepoolForAssets(assets));
            // A default MagicAsset equals another default one and differs from one that has a
            // guid.
            Assert.False(new MagicAsset() == new MagicAsset(GameHost.CrateGuid));
            Assert.Equal(new MagicAsset(), new MagicAsset());
        }

        [Fact]
        public void GetNbPrepoolIsCappedOutsideBoostModeAndByMaxPoolSize()
        {
            Boot(autoCreateDefaultPools: true);
            // A request for 80 is capped at 50 outside boost mode, kept at 80 in boost mode, and
            // capped at 30 by maxPoolSize even in boost mode; maxPoolSize is private, so
            // reflection sets it.
            var data = new PrepoolData(new MagicAsset(GameHost.SparkGuid), 80, false);
            var maxPoolSize = typeof(PoolSettings).GetField("maxPoolSize", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                Assert.Equal(50, data.GetNbPrepool());
                MagicSlicer.BoostMode = true;
                Assert.Equal(80, data.GetNbPrepool());
                maxPoolSize.SetValue(PoolSettings.Instance, 30);
                Assert.Equal(30, data.GetNbPrepool());
            }
            finally
            {
                MagicSlicer.BoostMode = false;
                maxPoolSize.SetValue(PoolSettings.Instance, -1);
            }
        }

        [Fact]
        public void PrepoolInfosSurviveASerializationRoundTrip()
        {
            Boot(autoCreateDefaultPools: true);
            // The current map is saved so finally can put it back.
            var original = PoolingReference.GetPrepoolInfos();
            var changed = new PrepoolData(new MagicAsset(GameHost.CrateGuid), 9, true);
            try
            {
                // Even though the map is replaced with a crate entry alone, after the round trip
                // it holds a new crate object with the same fields plus the Spark and Spawner
                // entries, with counts 6 and 2.
                PoolingReference.SetPrepoolInfos(new() { [GameHost.CrateGuid] = changed });
                PoolingReference.Instance.OnBeforeSerialize();
                PoolingReference.Instance.OnAfterDeserialize();

                var infos = PoolingReference.GetPrepoolInfos();
                var crate = infos[GameHost.CrateGuid];
                Assert.NotSame(changed, crate);
                Assert.Equal((9, true, GameHost.CrateGuid), (crate.nbPrepool, crate.forbidDirectSpawn, crate.prefab.Guid));
                Assert.Equal((6, 2), (infos[GameHost.SparkGuid].nbPrepool, infos[GameHost.SpawnerGuid].nbPrepool));
            }
            finally
            {
                PoolingReference.SetPrepoolInfos(original);
            }
        }
    }
}
