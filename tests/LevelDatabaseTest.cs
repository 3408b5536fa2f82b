/*
 * Exercises LevelDatabase lookups by guid, name and type, dependency lists kept across a serialize
 * and deserialize round trip, and the coroutines that load generator, layout and scene references.
 * It also reads the scene data held by LevelDescriptor and SceneReference. Both tests boot with
 * default pools; the first also collects error-level log messages so it can check which calls log
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Magic.Helpers;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using MelraDexExample;
using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Xunit;
using ETypeID = Magic.SceneManagement.LevelDatabase.ETypeID;

namespace MelraDex.Tests
{
    public class LevelDatabaseTest : LoadingTest
    {
        /// <summary>
        /// Keys for the database's generator and layout entries; the test also registers
        /// addressable prefabs under them.
        /// </summary>
        const string GeneratorGuid = "b3000000000000000000000000000003";
        const string LayoutGuid = "b2000000000000000000000000000002";

        /// <summary>
        /// Builds the (type id, guid) pair in the form GetFriendlyDependencies returns, so expected
        /// lists can be written inline.
        /// </summary>
        static Tuple<int, string> Friendly(ETypeID type, string guid) => Tuple.Create((int)type, guid);

        [Fact]
        public void DatabaseFindsLevelsKeepsDependenciesAndLoadsThem()
        {
            Boot(autoCreateDefaultPools: true);
            var errors = new List<string>();
            // Only LogType.Error messages are kept, so the Single and Empty checks below count
            // errors alone.
            Application.LogCallback onLog = (text, trace, type) => { if (type == LogType.Error) errors.Add(text); };
            Application.logMessageReceived += onLog;
            try
            {
                Room level1 = LevelDatabase.GetRoom(GameHost.Level1Guid), level2 = LevelDatabase.GetRoomByName("Level2");
                Assert.Equal(GameHost.Level2Guid, level2.Guid);
                Assert.Equal(2, LevelDatabase.GetRoomsCount());
                Assert.Equal(1, LevelDatabase.GetEntriesCount((int)ETypeID.Generator));
                Assert.True(LevelDatabase.TryGetEntry((int)ETypeID.Layout, LayoutGuid, out var layout));
                Assert.True(LevelDatabase.GetGenerator(GeneratorGuid, out Generator generator));
                Assert.True(LevelDatabase.GetWorld("Overworld", out World world));

                // Dependencies, also one added since the load, survive a save and load of the database.
                var database = (ISerializationCallbackReceiver)Resources.Load<LevelDatabase>("LevelDatabase");
                world.dependencies.Add(generator);
                generator.dependencies.Add(layout); // a layout, filled after the generators
                database.OnBeforeSerialize();
                database.OnAfterDeserialize();
                // The generator already depends on Level1; the layout added before the round trip
                // follows it.
                Assert.Equal(new LevelDatabase.Entry[] { level1, layout }, generator.GetDependencies());
                generator.dependencies.Remove(layout);
                // The friendly list is read without another round trip: the world's layout and
                // Level2 come first, then the generator added above.
                Assert.Equal(new[] { Friendly(ETypeID.Layout, LayoutGuid), Friendly(ETypeID.Room, GameHost.Level2Guid), Friendly(ETypeID.Generator, GeneratorGuid) },
                    world.GetFriendlyDependencies());
                world.dependencies.Remove(generator);
                database.OnBeforeSerialize();
                database.OnAfterDeserialize();
                // With the generator removed and the round trip repeated, only the world's direct
                // layout and Level2 remain.
                Assert.Equal(new LevelDatabase.Entry[] { layout, level2 }, world.GetDependencies());
                // The recursive list also contains entries reached only through other
                // dependencies, here the generator and Level1, so it is longer than the direct
                // one.
                Assert.Equal(new LevelDatabase.Entry[] { layout, generator, level1, level2 }, world.GetDependenciesRecursively());

                // A null descriptor logs one error instead of throwing; the list is cleared so the
                // final Empty check covers only the loads below.
                level1.AddDescriptor(null);
                Assert.Equal("Null descriptor.", errors.Single());
                errors.Clear();
                // A room that already has a descriptor rejects a second one with ArgumentException
                // and keeps its own, as the Same check confirms.
                Assert.Throws<ArgumentException>(() => level1.AddDescriptor(level2.levelDescriptor));
                Assert.Same(Resources.Load<LevelDescriptor>("Level1"), level1.levelDescriptor);

                // Two new prefabs are registered as addressables under the generator and layout
                // keys so the reference loaders have something to load.
                var forest = EngineHost.CreatePrefab("Forest");
                var cave = EngineHost.CreatePrefab("Cave");
                EngineHost.AddAddressable(GeneratorGuid, forest);
                EngineHost.AddAddressable(LayoutGuid, cave);
                UnityEngine.Object loaded = null;
                var handler = MagicLibCoroutineHandler.singleton;
                // The load runs as a coroutine on the handler's singleton; Step advances frames
                // until the callback has set loaded.
                handler.StartCoroutine(LevelDatabase.LoadGeneratorReference(GeneratorGuid, (asset, entry) => loaded = asset));
                Step(() => loaded != null);
                Assert.Same(forest, generator.Reference.Asset);
                loaded = null;
                handler.StartCoroutine(LevelDatabase.LoadLayoutReference(LayoutGuid, (asset, entry) => loaded = asset));
                Step(() => loaded != null);
                Assert.Same(cave, loaded);
                // Once the layout has loaded, the generator's reference holds no asset;
                // ReleaseAllLoadedLevels then clears the layout's too.
                Assert.Null(generator.Reference.Asset);
                LevelDatabase.ReleaseAllLoadedLevels();
                Assert.Null(((Layout)layout).Reference.Asset);
                // A key that has no layout entry ends in ArgumentException.
                Assert.Throws<ArgumentException>(() => LevelDatabase.LoadLayoutReference("unknown", null).MoveNext());

                string loadedGuid = null;
                SceneInstance scene = default;
                // The scene loads additively; the callback gets the SceneInstance and the guid
                // that was asked for.
                handler.StartCoroutine(LevelDatabase.LoadSceneReference(GameHost.Level2Guid, LoadSceneMode.Additive, (s, guid) => { scene = s; loadedGuid = guid; }));
                Step(() => loadedGuid != null);
                Assert.Equal(GameHost.Level2Guid, loadedGuid);
                Assert.True(scene.Scene.isLoaded);
                Assert.Equal("Level2", scene.Scene.name);
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
        }

        [Fact]
        public void DescriptorsAndReferencesReadTheirScene()
        {
            Boot(autoCreateDefaultPools: true);
            var descriptor = Resources.Load<LevelDescriptor>("Level2");
            Assert.Equal("LevelDescriptor", descriptor.TypeName);
            Assert.Equal(GameHost.Level2Guid, descriptor.SceneGuid);
            Assert.Equal("Assets/Scenes/Level2.unity", descriptor.ScenePath);

            SceneReference reference = descriptor.SceneReference;
            // A SceneReference made from a bare guid already knows its scene name before anything
            // is loaded.
            Assert.Equal("Level2", new SceneReference(GameHost.Level2Guid).SceneName);
            var task = reference.LoadSceneAsync(LoadSceneMode.Additive);
            // Both the returned operation and the reference itself must report done before the
            // name is checked.
            Step(() => task.IsDone && reference.IsDone);
            Assert.Equal("Level2", reference.SceneName);
            reference.ReleaseAsset();
            Assert.Equal("", new AssetRefAttribute().RuntimeKey);
        }
    }
}
