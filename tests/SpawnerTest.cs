using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using MelraDexExample;
using UnityEngine;
using Xunit;

namespace MelraDex.Tests
{
    public class SpawnerTest : LoadingTest
    {
        /// <summary>
        /// Records every OnSpawned call so order, instance and index can be checked.
        /// </summary>
        public class RecordingSpawner : ObjectStaticSpawner
        {
            public List<(GameObject go, PooledObject pooled, int index)> spawned = new List<(GameObject, PooledObject, int)>();

            public override void OnSpawned(GameObject instance, PooledObject pooledComponent, int index)
            {
                spawned.Add((instance, pooledComponent, index));
            }
        }

        /// <summary>
        /// Minimal IDynamicSpawner; it only records OnSpawned calls and reports category -1.
        /// </summary>
        public class Chest : MonoBehaviour, IDynamicSpawner
        {
            public List<MagicAsset> toSpawn = new List<MagicAsset>();
            public List<(GameObject go, PooledObject pooled, int index)> spawned = new List<(GameObject, PooledObject, int)>();

            public List<MagicAsset> ToSpawn => toSpawn;
            public int ID { get; set; }
            public int GetCategory() => -1;
            public List<MagicAsset> GetDynamicReferences() => toSpawn;
            public void SetIDAndRefresh(int newID) => ID = newID;
            public IEnumerator OnPrePool() { yield break; }
            public void OnInstantiate() { }
            public void OnRelease() { }

            public void OnSpawned(GameObject instance, PooledObject pooledComponent, int index)
            {
                spawned.Add((instance, pooledComponent, index));
            }
        }

        [Fact]
        public void StaticSpawnerSpawnsPooledInstancesAndReportsThem()
        {
            Boot(autoCreateDefaultPools: true);
            var pool = PoolManager.Instances[GameHost.SparkGuid];
            var spawner = new GameObject("Spawner").AddComponent<RecordingSpawner>();
            spawner.toSpawn.Add(new MagicAsset(GameHost.SparkGuid));
            spawner.toSpawn.Add(new MagicAsset(GameHost.SparkGuid));
            var parent = new GameObject("Parent").transform;
            parent.position = new Vector3(10, 0, 0);

            var single = spawner.Spawn(0, new Vector3(1, 2, 0));
            var child = spawner.Spawn(1, new Vector3(5, 5, 0), parent);
            var all = spawner.SpawnAll(new List<Vector3> { new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
                new List<Transform> { parent, parent }, useRelativePosition: true);

            // Each spawn is reported exactly once, in call order, with the same pair it returned.
            Assert.Equal(new[] { single, child, all[0], all[1] }, spawner.spawned.Select(s => (s.go, s.pooled)));
            // The index is the entry's position in toSpawn, so SpawnAll reports 0 then 1.
            Assert.Equal(new[] { 0, 1, 0, 1 }, spawner.spawned.Select(s => s.index));
            Assert.All(spawner.spawned, s => Assert.Contains(s.pooled, pool.inUse.Values));
            // After four spawns the test expects two Spark instances still available.
            Assert.Equal(2, pool.available.Count);
            Assert.Equal(new Vector3(1, 2, 0), single.go.transform.position);
            // Without useRelativePosition the position is world space: (5,5,0) even under a parent
            // at (10,0,0).
            Assert.Equal(new Vector3(5, 5, 0), child.go.transform.position);
            // Relative positions add to the parent: (10,0,0) + (1,0,0) = (11,0,0), and + (0,1,0) =
            // (10,1,0).
            Assert.Equal(new Vector3(11, 0, 0), all[0].go.transform.position);
            Assert.Equal(new Vector3(10, 1, 0), all[1].go.transform.position);
            Assert.Same(parent, child.go.transform.parent);
            Assert.Same(parent, all[1].go.transform.parent);
        }

        [Fact]
        public void DynamicSpawnerReportsANullSpawn()
        {
            Boot(autoCreateDefaultPools: true);
            var chest = new GameObject("Chest").AddComponent<Chest>();
            chest.toSpawn.Add(new MagicAsset(GameHost.SparkGuid));
            chest.toSpawn.Add(new MagicAsset(GameHost.CrateGuid));
            Assert.True(PoolingReference.GetPrePoolInfo(GameHost.CrateGuid, out var crateInfo));
            // The prepool info is shared, so the flag is reset in finally to keep other tests
            // unaffected.
            crateInfo.forbidDirectSpawn = true;
            try
            {
                var spark = chest.Spawn(0, Vector3.zero);
                var crate = chest.Spawn(1, Vector3.zero);

                Assert.NotNull(spark.Item2);
                Assert.Null(crate.Item1);
                // A refused spawn is still reported, with null instance and pooled object and its
                // index.
                Assert.Equal(new[] { (spark.Item1, spark.Item2, 0), (null, null, 1) }, chest.spawned);
            }
            finally
            {
                crateInfo.forbidDirectSpawn = false;
            }
        }

        [Fact]
        public void SpawnAfterSpawnsOnceItsAssetIsPrepooledAndItsDelayHasPassed()
        {
            Boot(autoCreateDefaultPools: true);
            var early = new GameObject("EarlySpawner");
            early.transform.position = new Vector3(-3, 0, 0);
            early.AddComponent<ObjectStaticSpawner>().toSpawn.Add(new MagicAsset(GameHost.CrateGuid));
            early.AddComponent<SpawnAfter>().delayMs = 100;
            float levelLoadedAt = -1;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => levelLoadedAt = Time.time;

            LoadScheduler.LoadScene(GameHost.Level1Guid);
            Step(() => levelLoadedAt >= 0);
            // One crate comes from the early spawner, the other is the one at (2,1,0).
            Step(() => PoolManager.Instances[GameHost.CrateGuid].inUse.Count == 2);

            // The spawn waits for delayMs = 100, i.e. at least 0.1 s after load less 1e-4 of float
            // slack, and no more than 1 s.
            Assert.InRange(Time.time - levelLoadedAt, 0.1f - 1e-4f, 1f);
            var positions = PoolManager.Instances[GameHost.CrateGuid].inUse.Values.Select(c => c.transform.position);
            Assert.Equal(new[] { new Vector3(-3, 0, 0), new Vector3(2, 1, 0) }, positions.OrderBy(p => p.x));
        }

        [Fact]
        public void DynamicReferenceHolderAndCategory()
        {
            Boot(autoCreateDefaultPools: true);
            var level1 = LevelDatabase.GetDescriptor<LevelDescriptor>(GameHost.Level1Guid);
            var dispenser = new DynamicReferenceInstance(GameHost.DispenserGuid, 2);
            var noHolder = new DynamicReferenceInstance(GameHost.CrateGuid, 3);
            var errors = new List<string>();
            Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error) errors.Add(message); };
            Application.logMessageReceived += onLog;
            // The descriptor is shared, so both added references are removed in finally.
            level1.toLoadDynamic.Add(dispenser);
            level1.toLoadDynamic.Add(noHolder);
            try
            {
                bool loaded = false;
                LoadScheduler.LoadScene(GameHost.Level1Guid, scenes => loaded = true);
                Step(() => loaded);
            }
            finally
            {
                level1.toLoadDynamic.Remove(dispenser);
                level1.toLoadDynamic.Remove(noHolder);
                Application.logMessageReceived -= onLog;
            }

            Assert.Same(GameHost.Dispenser.GetComponent<Dispenser>(), dispenser.Holder);
            Assert.Null(noHolder.Holder);
            // A reference whose object has no holder leaves Holder null and logs this error.
            Assert.Contains(errors, e => e.StartsWith("Couldn't get 'IDynamicReferenceHolder'"));
            // Category keeps 1, while 2 and -5 both read back as -1.
            noHolder.Category = 1;
            Assert.Equal(1, noHolder.Category);
            noHolder.Category = 2;
            Assert.Equal(-1, noHolder.Category);
            noHolder.Category = -5;
            Assert.Equal(-1, noHolder.Category);
        }
    }
}
