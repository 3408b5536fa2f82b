/*
 * Tests AssetMapper on a machine prefab loaded through Addressables. The prefab has a static
 * spawner of Spark and, on an inactive child, a dispenser with chosen contents. The first test
 * checks what a scan records, the inspect log, GameLoader's extended prepool list, a serialization
 * round trip and deletion. The second test checks how OnFixContent treats broken keys and missing
 * dependencies, and how a rescan reports changes.
 */
using System.Collections.Generic;
using System.Linq;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using Xunit;

namespace MelraDex.Tests
{
    public class AssetMapperTest : LoadingTest
    {
        /// <summary>
        /// GameHost never registers this key; LoadMachine does it for each test.
        /// </summary>
        const string MachineGuid = "d0000000000000000000000000000001";

        /// <summary>A loaded prefab with a static spawner and, on an inactive child, a dispenser.</summary>
        static MagicAsset LoadMachine(string guid, out Dispenser dispenser, params string[] contents)
        {
            var prefab = EngineHost.CreatePrefab("Machine");
            prefab.AddComponent<ObjectStaticSpawner>().toSpawn.Add(new MagicAsset(GameHost.SparkGuid));
            var tray = EngineHost.CreatePrefab("Tray");
            tray.transform.SetParent(prefab.transform);
            // The dispenser is inactive, yet the tests expect its contents in the scan, so the
            // scan has to reach inactive children.
            tray.SetActive(false);
            dispenser = tray.AddComponent<Dispenser>();
            dispenser.contents.AddRange(contents.Select(c => new MagicAsset(c)));
            EngineHost.AddAddressable(guid, prefab);
            var asset = new MagicAsset(guid);
            asset.asset.LoadAssetAsync();
            // Step comes from LoadingTest and runs frames until the load has finished.
            Step(() => asset.Asset != null);
            return asset;
        }

        static string[] Guids(List<MagicAsset> assets)
        {
            // Sorting makes the comparisons independent of the mapper's order, so expected arrays
            // are written in sorted order.
            return assets.Select(a => a.Guid).OrderBy(g => g).ToArray();
        }

        [Fact]
        public void ScanRecordsReferencesThatGameLoaderPrepools()
        {
            Boot(autoCreateDefaultPools: true);
            var machine = LoadMachine(MachineGuid, out _, GameHost.CrateGuid);
            var mapper = AssetMapper.Instance;
            var logs = new List<string>();
            Application.LogCallback log = (message, stack, type) => logs.Add(message);
            Application.logMessageReceived += log;
            try
            {
                // The entry holds the machine itself, Spark from the static spawner and Crate from
                // the inactive dispenser. The MagicAsset lookup and the string lookup give the
                // same result.
                mapper.OnScan(machine);
                var expected = new[] { GameHost.CrateGuid, GameHost.SparkGuid, MachineGuid };
                Assert.Equal(expected, Guids(mapper.GetResourceForAsset(new MagicAsset(MachineGuid))));
                Assert.Equal(expected, Guids(mapper.GetResourceForAsset(MachineGuid)));

                mapper.OnInspect(machine);
                Assert.Contains(logs, l => l.Contains(MachineGuid) && l.Contains(GameHost.CrateGuid) && l.Contains(GameHost.SparkGuid));

                var loader = ScriptableObject.CreateInstance<GameLoader>();
                loader.toPrepool = new List<MagicAsset> { new MagicAsset(MachineGuid), new MagicAsset(GameHost.SpawnerGuid) };
                // The machine's mapped keys are merged with Spawner, and each key appears once.
                Assert.Equal(new[] { GameHost.CrateGuid, GameHost.SparkGuid, GameHost.SpawnerGuid, MachineGuid }, Guids(loader.ExtendedToPrepool));

                mapper.OnBeforeSerialize();
                mapper.OnAfterDeserialize();
                // The entry survives OnBeforeSerialize followed by OnAfterDeserialize.
                Assert.Equal(expected, Guids(mapper.GetResourceForAsset(machine)));
            }
            finally
            {
                // This runs in finally so that the mapper from Instance, which other tests also
                // use, loses the machine entry even when an assertion fails.
                mapper.OnDelete(machine);
                Application.logMessageReceived -= log;
            }
            // Checked after the finally block; the handler is detached by then but the logs list
            // is kept.
            Assert.Empty(mapper.GetResourceForAsset(machine));
            Assert.Contains(logs, l => l.Contains(MachineGuid) && l.Contains("removed"));
        }

        [Fact]
        public void FixContentRemovesBrokenKeysAndDependenciesAndRescansLoadedEntries()
        {
            Boot(autoCreateDefaultPools: true);
            // A fresh instance, so fixes here do not touch the shared Instance.
            var mapper = ScriptableObject.CreateInstance<AssetMapper>();
            var broken = LoadMachine("broken", out _);
            var machine = LoadMachine(MachineGuid, out var dispenser, GameHost.CrateGuid, "missing", GameHost.SparkGuid);
            mapper.OnScan(broken);
            mapper.OnScan(machine);

            var issues = new List<string>();
            // Returns true because something changed. There are two issues: the entry for
            // "broken", and the machine's "missing" dependency. The broken entry is dropped and
            // "missing" leaves the machine's list.
            Assert.True(mapper.OnFixContent(EResourceMapFixType.BrokenDependencies | EResourceMapFixType.ID_Migration, issues));
            Assert.Equal(2, issues.Count);
            Assert.Contains(issues, i => i.Contains("broken"));
            Assert.Contains(issues, i => i.Contains(MachineGuid) && i.Contains("missing"));
            Assert.Empty(mapper.GetResourceForAsset(broken));
            Assert.Equal(new[] { GameHost.CrateGuid, GameHost.SparkGuid, MachineGuid }, Guids(mapper.GetResourceForAsset(machine)));
            // A second pass finds nothing left to fix.
            Assert.False(mapper.OnFixContent(EResourceMapFixType.BrokenDependencies, issues));

            // ID_Migration rescans the loaded asset and answers whether its dependencies changed.
            dispenser.contents.RemoveAt(1);
            Assert.False(mapper.OnFixContent(EResourceMapFixType.ID_Migration, issues));
            dispenser.contents.Add(new MagicAsset(GameHost.SpawnerGuid));
            Assert.True(mapper.OnFixContent(EResourceMapFixType.ID_Migration, issues));
            Assert.Contains(GameHost.SpawnerGuid, Guids(mapper.GetResourceForAsset(machine)));
            // Neither ID_Migration pass added an issue.
            Assert.Equal(2, issues.Count);
        }
    }
}
