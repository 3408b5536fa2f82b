/*
 * Tests the scene-loading components by comparing a string log of their events after frames are
 * stepped. Each test boots the host, and most build a LoadScene through Loader, which writes
 * OnStarted and OnFinished into the log. The finished entry records whether Level2 and Level1 are
 * loaded at that moment, so "finished True False" means Level2 is in and Level1 is out. The last
 * test uses a LoadSceneAtStart placed inside a registered scene instead.
 */
using System.Collections.Generic;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using MelraDexExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelraDex.Tests
{
    public class SceneLoaderTest : LoadingTest
    {
        static bool IsLoaded(string name)
        {
            return SceneManager.GetSceneByName(name).isLoaded;
        }

        static LoadScene Loader(string toLoad, List<string> log)
        {
            var loader = new GameObject("Loader").AddComponent<LoadScene>();
            loader.sceneToLoad = new SceneReference(toLoad);
            loader.OnStarted += () => log.Add("started");
            // The two scene names are fixed here rather than taken from toLoad, so the finished
            // entry reads the same two levels whatever scene a test loads.
            loader.OnFinished += () => log.Add("finished " + IsLoaded("Level2") + " " + IsLoaded("Level1"));
            return loader;
        }

        [Fact]
        public void LoadSceneLoadsOneLevelAndUnloadsAnother()
        {
            Boot(autoCreateDefaultPools: true);
            bool loaded = false;
            // Level1 is loaded first through the scheduler so that the loader has a loaded scene
            // to unload.
            LoadScheduler.LoadScene(GameHost.Level1Guid, scenes => loaded = true);
            Step(() => loaded);
            var log = new List<string>();
            var loader = Loader(GameHost.Level2Guid, log);
            loader.sceneToUnload = new SceneReference(GameHost.Level1Guid);

            loader.Load();
            // "started" is already logged when Load returns, before any frame is stepped, while
            // "finished" comes only after later frames.
            Assert.Equal(new[] { "started" }, log);
            Step(() => log.Count == 2);
            Assert.Equal(new[] { "started", "finished True False" }, log);
        }

        [Fact]
        public void ASecondLoadIsRefusedWhileLoadingOrWhenOnlyOnce()
        {
            Boot(autoCreateDefaultPools: true);
            var log = new List<string>();
            var loader = Loader(GameHost.Level2Guid, log);

            loader.Load();
            // This call comes while the first load is still running and adds nothing; otherwise
            // the log would hold four entries instead of two.
            loader.Load();
            Step(() => log.Count == 2);
            loader.onlyLoadOnce = true;
            // With onlyLoadOnce set after one completed load, this call also adds no entry, so the
            // log still holds just the first pair.
            loader.Load();
            Assert.Equal(new[] { "started", "finished True False" }, log);
        }

        [Fact]
        public void LoadSceneAtStartLoadsItsLevelThenUnloadsItsOwnScene()
        {
            Boot(autoCreateDefaultPools: true);
            // Registers a scene whose setup places a LoadSceneAtStart aimed at Level1 in Additive
            // mode.
            EngineHost.AddScene("Assets/Scenes/Starter.unity", () =>
            {
                var atStart = new GameObject("Starter").AddComponent<LoadSceneAtStart>();
                atStart.sceneToLoad = new SceneReference(GameHost.Level1Guid);
                atStart.mode = LoadSceneMode.Additive;
            });

            SceneManager.LoadScene("Assets/Scenes/Starter.unity", LoadSceneMode.Additive);
            Step(() => IsLoaded("Starter"));
            // When Starter first shows as loaded, Level1 is not loaded yet.
            Assert.False(IsLoaded("Level1"));
            // Starter then unloads itself once Level1 is in.
            Step(() => !IsLoaded("Starter"));
            Assert.True(IsLoaded("Level1"));
        }
    }
}
