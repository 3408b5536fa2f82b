/*
 * Types debug console commands into the CUDLR console on the booted example and checks what they
 * print and what they change. Run collects every line logged by the command and by the frames
 * stepped until loading is idle. Tests cover loader status, loading and unloading scene groups,
 * pool and asset listings, settings toggles, the text box command and the message for each
 * malformed line.
 */
using System.Collections.Generic;
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelraDex.Tests
{
    /// <summary>The debug console commands, typed into the CUDLR console on the booted example.</summary>
    public class DebugCommandsTest : LoadingTest
    {
        static string Run(string line)
        {
            var printed = new List<string>();
            // The handler stays attached through StepUntilIdle, so lines logged on later frames
            // are captured too.
            CUDLR.Console.logged += printed.Add;
            CUDLR.Console.Run(line);
            GameHost.StepUntilIdle();
            CUDLR.Console.logged -= printed.Add;
            return string.Join("\n", printed);
        }

        static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        [Fact]
        public void LoaderStatusPrintsEveryPartOfTheLoadingSystem()
        {
            Boot(autoCreateDefaultPools: true);

            string status = Run("loaderStatus");

            // The status must contain the scheduler's own DebugStatus text besides the lines for
            // the other parts.
            Assert.Contains(LoadScheduler.singleton.DebugStatus(), status);
            Assert.Contains("ResourceLoader status : Idle", status);
            Assert.Contains("Prepooling : 0", status);
            Assert.Contains("MagicSlicer boost mode : False", status);
        }

        [Fact]
        public void ScenegroupCommandsLoadAndUnloadByName()
        {
            Boot(autoCreateDefaultPools: true);

            // Level1 and Level2 exist only as Addressables scenes registered by GameHost.
            Run("loadScenegroup Level1");
            Assert.True(Loaded("Level1"));
            Run("unloadScenegroup Level1");
            Assert.False(Loaded("Level1"));
            Assert.DoesNotContain("Level1", Run("getLoadedSceneGroups"));

            Run("loadScenegroup Level2");
            Assert.True(Loaded("Level2"));
            // With -e, loading Level1 also unloads the Level2 that was loaded.
            Run("loadScenegroup -e Level1");
            Assert.True(Loaded("Level1"));
            Assert.False(Loaded("Level2"));
            Run("reloadScenes");
            Assert.True(Loaded("Level1"));
            // The format is the name, then the path inside parentheses, with a space before the
            // closing one.
            Assert.Contains("Level1 (Assets/Scenes/Level1.unity )", Run("getLoadedSceneGroups"));
            Run("unloadAllScenes");
            Assert.False(Loaded("Level1"));
        }

        [Fact]
        public void PoolAndAssetCommandsListAndFindAssetsByName()
        {
            Boot(autoCreateDefaultPools: true);

            // After a boot with default pools, the Spark pool holds six objects and none are in
            // use.
            Assert.Contains($"Pool for Spark : 6 available, 0 in use.( guid: {GameHost.SparkGuid} )", Run("getPools -g"));
            string assets = Run("getLoadedAssets");
            Assert.Contains("Spark loaded by", assets);
            // Without -g the listing shows no guid text at all.
            Assert.DoesNotContain("guid", assets);
            Assert.Contains($"( guid: {GameHost.SparkGuid} )", Run("getLoadedAssets -g"));
            Assert.Contains("The asset can be spawned", Run("isReadyToSpawn Spark"));
            Assert.Contains("Load over for Spark", Run("loadasset Spark"));
        }

        [Fact]
        public void SettingCommandsChangeTheirOwnSetting()
        {
            Boot(autoCreateDefaultPools: true);
            // Settings are static, so finally restores them for the tests that follow.
            try
            {
                Run("setAssetSettings 5 32");
                Assert.Equal(5, QualitySettings.asyncUploadTimeSlice);
                Assert.Equal(32, QualitySettings.asyncUploadBufferSize);

                Run("toggleVerboseLoading true");
                Assert.True(LoadingSettings.Verbose);
                // Turning verbose loading on also turns on async scene loading.
                Assert.True(LoadScheduler.singleton.asyncLoadScene);

                Run("toggleAsyncSceneLoading false");
                Assert.False(LoadScheduler.singleton.asyncLoadScene);
                // Turning async scene loading off leaves verbose loading as it was.
                Assert.True(LoadingSettings.Verbose);
            }
            finally
            {
                LoadingSettings.Verbose = false;
                QualitySettings.asyncUploadTimeSlice = 2;
                QualitySettings.asyncUploadBufferSize = 16;
            }
        }

        [Fact]
        public void TextBoxCommandRunsTheTextBoxCommand()
        {
            Boot(autoCreateDefaultPools: true);

            // "loadLevel" is the text box built in the Tool scene, and its command and text load
            // Level2.
            Run("TextBoxCommand loadLevel");

            Assert.True(Loaded("Level2"));
        }

        [Fact]
        public void WrongArgumentsGetTheCommandsOwnMessage()
        {
            Boot(autoCreateDefaultPools: true);
            // Each malformed line is mapped to a fragment of the message its command prints.
            var lines = new Dictionary<string, string>
            {
                ["loadScenegroup"] = "name of the scenegroup you want to load",
                ["loadScenegroup Nowhere"] = "valid, loadable scenegroup",
                ["unloadScenegroup"] = "name of the scenegroup you want to unload",
                ["unloadScenegroup Nowhere"] = "valid, loaded scenegroup",
                ["isReadyToSpawn"] = "valid guid aas argument",
                ["loadasset Nothing"] = "No asset found with the name : Nothing",
                ["setAssetSettings fast"] = "valid int as argument",
                ["toggleVerboseLoading yes"] = "valid bool as argument",
                ["toggleAsyncSceneLoading yes"] = "valid bool as argument",
                ["TextBoxCommand"] = "Invalid TextBox Name",
            };

            foreach (var line in lines)
            {
                Assert.Contains(line.Value, Run(line.Key));
            }
            // Only the two scenes loaded at boot remain, so no malformed line loaded anything.
            Assert.Equal(2, SceneManager.sceneCount);
        }
    }
}
