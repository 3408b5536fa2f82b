/*
 * Registers CUDLR console commands for inspecting and driving the loading system at runtime. Each
 * method tagged with Command either reads state from LoadScheduler, ResourceLoader,
 * ResourceManager, PoolManager or MagicSlicer, builds one string and prints it with Console.Log,
 * or passes its arguments to those singletons to load, unload or reconfigure. Full reloads go
 * through LoadScheduler.UnloadAll, whose callback queues LoadScenesDelayed on MagicSlicer. That
 * coroutine records the levels in ResourceManager, loads them and raises onDebugSceneLoaded with
 * the resulting scenes. Every command that takes string[] checks the argument count before
 * indexing and prints a message instead when arguments are missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CUDLR;

using Magic.Helpers;

using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime;
using Magic.Packages.MelraDex.Runtime.Loading;

using Magic.Packages.MagicDebug.Runtime.DebugMenuInGame;

using SceneReference = Magic.SceneManagement.SceneReference;
using Room = Magic.SceneManagement.Room;
using LevelDatabase = Magic.SceneManagement.LevelDatabase;
using Console = CUDLR.Console;
using System.Collections;
using UnityEngine.SceneManagement;

namespace Magic.Packages.Melradex.Runtime.Debug
{
    public static class DebugCommands
    {
        /// <summary>
        /// Action triggered when scene are loaded from debug command line
        /// </summary>
        public static event Action<List<Scene>, List<LevelDescriptor>> onDebugSceneLoaded;

        #region Loading system
        [Command("loaderStatus", "print status of all parts of loading system", true)]
        public static void LoaderStatus()
        {
            Console.Log(GetStatusLog(), true);
        }
        /// <summary>
        /// Joins four sections with newlines: the scheduler's own debug text, the ResourceLoader
        /// status, the prepooling list from PoolingStatusString and the MagicSlicer boost mode.
        /// </summary>
        public static string GetStatusLog()
        {
            return LoadScheduler.singleton.DebugStatus() + Environment.NewLine
                    + $"ResourceLoader status : {Magic.Packages.MelraDex.Runtime.Loading.ResourceLoader.singleton.status}" + Environment.NewLine
                    + PoolingStatusString() + Environment.NewLine
                    + "MagicSlicer boost mode : " + MagicSlicer.BoostMode.ToString();
        }
        [Command("getLoadedSceneGroups", "returns all loaded scenegroups", true)]
        public static void GetLoadedSceneGroups()
        {
            List<LevelDescriptor> levels = Magic.Packages.MelraDex.Runtime.Loading.ResourceManager.singleton.currentlyLoadedLevels;
            // currentlyLoadedLevels is only created in ResourceManager.Awake, so null means that
            // has not happened yet; an empty list falls through and prints just the header line.
            if(levels == null)
            {
                Console.Log("No scenegroups loaded", true);
                return;
            }
            string log = "Loaded scene groups : " + Environment.NewLine;
            foreach (LevelDescriptor l in levels)
            {
                // One line per level, name then ScenePath in brackets, e.g. "Forest
                // (Assets/Forest.unity )" with the space before the closing bracket as written.
                log += l.name + " (" + l.ScenePath + " )" + Environment.NewLine;
            }
            Console.Log(log, true);
        }
        [Command("getLoadingAssets", "returns list of loading assets", true)]
        public static void GetLoadingAssets()
        {
            // Addressables handles for GameObject loads still tracked by ResourceManager; the
            // backing list is readonly and created with the instance, so it is iterated without a
            // null check.
            List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>> ao
                = Magic.Packages.MelraDex.Runtime.Loading.ResourceManager.CurrentlyLoadingObjects;

            string log = "Loading assets : " + Environment.NewLine;
            foreach (var task in ao)
            {
                log += task.DebugName + " : " + task.Status.ToString() + Environment.NewLine;
            }
            Console.Log(log, true);
        }
        [Command("getResourcesStatus", "returns ResourceLoader status", true)]
        public static void GetResourcesStatus()
        {
            Console.Log($"ResourceLoader status : {Magic.Packages.MelraDex.Runtime.Loading.ResourceLoader.singleton.status}", true);
        }
        [Command("getPoolingStatus", "returns ResourceLoader pooling status", true)]
        public static void GetPoolingStatus()
        {
            Console.Log(PoolingStatusString(), true);
        }
        /// <summary>
        /// Produces "Prepooling : N" followed by one "&gt; assetName : count" line per PrepoolData;
        /// with nothing prepooling the result is just "Prepooling : 0" and a newline. Shared by
        /// getPoolingStatus and GetStatusLog.
        /// </summary>
        static string PoolingStatusString()
        {
            var data = Magic.Packages.MelraDex.Runtime.Loading.ResourceManager.CurrentlyPrepooling;

            string status = "Prepooling : " + data.Count + Environment.NewLine;
            foreach (var item in data)
            {
                status += "> " +item.prefab.AssetName + " : " + item.nbPrepool + Environment.NewLine;
            }
            return status;
        }
        [Command("loadScenegroup", "loads the scenegroup passed in argument, use -e to unload the rest", true)]
        public static void LoadScene(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Log("Invalid command, you should pass the name of the scenegroup you want to load as argument", true);
                return;
            }

            string sceneName = args[0];
            bool unloadRest = false;
            // Every argument that is not -e overwrites sceneName, so the flag may sit anywhere and
            // the last non-flag argument wins: ["-e","Forest"] unloads everything then loads
            // Forest, ["A","B"] loads B additively, and ["-e"] alone looks up a room literally
            // named "-e".
            foreach (var arg in args)
            {
                if (arg == "-e")
                {
                    unloadRest = true;
                }
                else
                {
                    sceneName = arg;
                }
            }

            // Scene groups are resolved by room name through LevelDatabase; a null Room means the
            // name is unknown and leads to the error message below.
            Room sceneToLoad = LevelDatabase.GetRoomByName(sceneName);
            if (sceneToLoad != null)
            {
                if (unloadRest == false)
                {
                    // Without -e the group is added on top of what is already loaded, and the null
                    // callback means onDebugSceneLoaded is not raised.
                    LoadScheduler.LoadScene(sceneToLoad.levelDescriptor, null, LoadSceneMode.Additive);
                }
                else
                {
                    // With -e, loading waits for UnloadAll's callback and goes through
                    // LoadScenesDelayed, so the level is also appended to currentlyLoadedLevels
                    // before it loads.
                    LoadScheduler.UnloadAll(() =>
                    {
                        List<LevelDescriptor> levelToLoad = new List<LevelDescriptor>();
                        levelToLoad.Add(sceneToLoad.levelDescriptor) ;
                        MagicSlicer.Queue(LoadScenesDelayed(levelToLoad));
                    });
                }
            }
            else
            {
                Console.Log("Invalid command, check that the name you passed is a valid, loadable scenegroup", true);
            }
        }
        [Command("unloadScenegroup", "unloads the scenegroup passed in argument", true)]
        public static void UnloadScenegroup(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Log("Invalid command, you should pass the name of the scenegroup you want to unload as argument", true);
                return;
            }

            // Only the first argument is used; any extra arguments are ignored.
            Room sceneToUnload = LevelDatabase.GetRoomByName(args[0]);
            if (sceneToUnload != null)
            {
                LoadScheduler.UnloadScene(sceneToUnload.levelDescriptor);
            }
            else
            {
                Console.Log("Invalid command, check that the name you passed is a valid, loaded scenegroup", true);
            }
        }
        [Command("unloadAllScenes", "unload all loaded scenegroups", true)]
        public static void UnloadAllScenes()
        {
            Console.Log("Unloading all...", true);
            // GetLoadedSceneGroups is the completion callback, so whatever scene groups remain are
            // printed once unloading finishes.
            LoadScheduler.UnloadAll(GetLoadedSceneGroups);
        }
        [Command("reloadScenes", "reload all loaded levelDescriptors", true)]
        public static void ReloadAllScenes()
        {
            // The copy fixes which levels to restore before UnloadAll runs, and keeps the list
            // handed to LoadScenesDelayed separate from the currentlyLoadedLevels list it later
            // appends to.
            List<LevelDescriptor> levels = new List<LevelDescriptor>(Magic.Packages.MelraDex.Runtime.Loading.ResourceManager.singleton.currentlyLoadedLevels);
            Console.Log("Reloading all...", true);
            LoadScheduler.UnloadAll(() =>
            {
                MagicSlicer.Queue(LoadScenesDelayed(levels));
            });
        }
        /// <summary>
        /// Yields null three times before doing any work, then appends the levels to
        /// currentlyLoadedLevels and asks LoadScheduler to load them together; the null-conditional
        /// invoke skips the event when nobody subscribes.
        /// </summary>
        static IEnumerator LoadScenesDelayed(List<LevelDescriptor> levels)
        {
            yield return null;
            yield return null;
            yield return null;

            // Levels are recorded as loaded before LoadScenes is called, not inside its completion
            // callback.
            ResourceManager.singleton.currentlyLoadedLevels.AddRange(levels);
            LoadScheduler.LoadScenes(levels, (scenes) =>
            {
                onDebugSceneLoaded?.Invoke(scenes, levels);
            });
        }
        [Command("getLoadedAssets", "returns list of all loaded MagicAssets. Use -g to show guids",true)]
        public static void GetLoadedAssets(string[] args)
        {
            var data = Magic.Packages.MelraDex.Runtime.Loading.ResourceManager.References;

            string status = "Loaded assets : " + Environment.NewLine;
            // References are keyed by guid string and each value carries the asset reference and a
            // Counter of holding sources; only "-g" as the first argument appends the guid, any
            // other argument is ignored.
            foreach (var asset in data)
            {
                status += Magic.Packages.MelraDex.Runtime.Loading.ResourceLoader.FriendlyName(asset.Value.reference) + $" loaded by {asset.Value.Counter} sources ";
                if(args.Length > 0)
                {
                    if(args[0] == "-g")
                    {
                        status += "( guid: " + asset.Key + " )";
                    }
                }
                status += Environment.NewLine;
            }
            Console.Log(status, true);
        }
        [Command("getPools", "returns detail on all active pools. Use -g to show guids", true)]
        public static void GetPools(string[] args)
        {
            var data = Magic.Packages.MelraDex.Runtime.Loading.PoolManager.Instances;

            string status = "Loaded assets : " + Environment.NewLine;
            foreach (var pool in data)
            {
                // available and inUse counts come straight from each Pool in
                // PoolManager.Instances, whose key is the same guid passed to FriendlyName and
                // shown with -g.
                status += $"Pool for {Magic.Packages.MelraDex.Runtime.Loading.ResourceLoader.FriendlyName(pool.Key)} : {pool.Value.available.Count} available, {pool.Value.inUse.Count} in use.";
                if (args.Length > 0)
                {
                    if (args[0] == "-g")
                    {
                        status += "( guid: " + pool.Key + " )";
                    }
                }
                status += Environment.NewLine;
            }
            Console.Log(status, true);
        }
        [Command("isReadyToSpawn", "Look for MagicAsset with assetname passed as argument and check if it is ready to be spawned", true)]
        public static void IsReadyToSpawn(string[] args)
        {
            if (args.Length > 0)
            {
                string assetName = args[0];
                MagicAsset foundAsset = null;
                // Search is by AssetName over the keys of currentlyPooled only, so an asset never
                // pooled reports as not found; the loop does not break, so with duplicate names
                // the last match wins, and every key checked is written to the Unity log.
                foreach (var mAsset in ResourceManager.singleton.currentlyPooled.Keys)
                {
                    UnityEngine.Debug.Log("Checking : " + mAsset.AssetName);
                    if(mAsset.AssetName == assetName)
                    {
                        foundAsset = mAsset;
                    }
                }
                if(foundAsset == null)
                {
                    Console.Log("No asset found with the name : " + assetName, true);
                    return;
                }
                // Readiness is delegated to PoolManager.CanInstantiate through IsAssetReadyToSpawn
                // with its default editorCheck of true.
                if (ResourceManager.IsAssetReadyToSpawn(foundAsset))
                {
                    Console.Log("The asset can be spawned", true);
                }
                else
                {
                    Console.Log("The asset can't be spawned", true);

                    Pool pool;
                    // When the asset cannot spawn, its pool is looked up by Guid so the available
                    // and in-use counts can be shown, or a missing pool reported.
                    if (PoolManager.Instances.TryGetValue(foundAsset.Guid, out pool))
                    {
                        Console.Log("Available instances for this asset : " + pool.available.Count, true);
                        Console.Log("Used instances for this asset : " + pool.inUse.Count, true);
                    }
                    else
                    {
                        Console.Log("No pool found for this asset", true);
                    }
                }
                
            }
            else
            {
                Console.Log("Invalid command, check that you passed a valid guid aas argument", true);
            }
        }
        [Command("loadasset", "Force load the MagicAsset with assetname passed as argument", true)]
        public static void LoadAsset(string[] args)
        {
            if (args.Length > 0)
            {
                string assetName = args[0];
                MagicAsset foundAsset = null;
                // Same AssetName lookup over currentlyPooled keys as isReadyToSpawn, with the last
                // match winning.
                foreach (var mAsset in ResourceManager.singleton.currentlyPooled.Keys)
                {
                    UnityEngine.Debug.Log("Checking : " + mAsset.AssetName);
                    if (mAsset.AssetName == assetName)
                    {
                        foundAsset = mAsset;
                    }
                }
                if (foundAsset == null)
                {
                    Console.Log("No asset found with the name : " + assetName, true);
                    return;
                }

                // The callback captures foundAsset and prints its name once ResourceLoader reports
                // the load finished.
                Magic.Packages.MelraDex.Runtime.Loading.ResourceLoader.singleton.LoadSingle(foundAsset, true, () => Console.Log("Load over for " + foundAsset.AssetName, true), true);
            }
            else
            {
                Console.Log("Invalid command, check that you passed a valid guid aas argument", true);
            }
        }
        [Command("setAssetSettings", "Set async speed (param 1, int between 1 and 33) and async buffer (param 2,int,  optionnal)", true)]
        public static void SetAsyncSettings(string[] args)
        {
            // The first integer goes straight to Unity's asyncUploadTimeSlice and an optional
            // second one to asyncUploadBufferSize, without clamping; a non-numeric second argument
            // is skipped while the first is still applied.
            if (args.Length > 0 && int.TryParse(args[0],out int speed))
            {
                QualitySettings.asyncUploadTimeSlice = speed;
                if(args.Length > 1 && int.TryParse(args[1],out int buffer))
                {
                    QualitySettings.asyncUploadBufferSize = buffer;
                }
            }
            else
            {
                Console.Log("Invalid command, check that you passed a valid int as argument", true);
            }
        }
        [Command("toggleVerboseLoading", "Toggle logs for loading system. Second param should be either 'true' or 'false' (whithout '' )", true)]
        public static void ToggleVerbose(string[] args)
        {
            // bool.TryParse accepts "true" or "false" in any letter case; anything else prints the
            // error and leaves LoadingSettings.Verbose unchanged.
            if (args.Length > 0 && bool.TryParse(args[0], out bool canverbose))
            {
                LoadingSettings.Verbose = canverbose;
            }
            else
            {
                Console.Log("Invalid command, check that you passed a valid bool as argument", true);
            }
        }
        [Command("toggleAsyncSceneLoading", "Toggle loading of scenes as async or not. Second param should be either 'true' or 'false' (whithout '' )", true)]
        public static void ToggleSyncLoad(string[] args)
        {
            if (args.Length > 0 && bool.TryParse(args[0], out bool asyncLoad))
            {
                // Writes the flag onto the LoadScheduler singleton; parsing follows the same rule
                // as toggleVerboseLoading.
                LoadScheduler.singleton.asyncLoadScene = asyncLoad;
            }
            else
            {
                Console.Log("Invalid command, check that you passed a valid bool as argument", true);
            }
        }
        [Command("TextBoxCommand", "launch a command linked to a textbox", true)]
        public static void TextBoxCommand(string[] args)
        {
            if (args.Length > 0)
            {
                // FindObjectsOfType returns only active DebugMenuTextBox objects; the command
                // stored on the first whose textBoxName equals the first argument is run. If
                // textboxes exist but none matches, the method ends without printing, and the
                // not-found message appears only when no textbox exists at all.
                var textboxes = GameObject.FindObjectsOfType<DebugMenuTextBox>();
                if (textboxes.Length > 0)
                {
                    foreach (var textbox in textboxes)
                    {
                        if (textbox.textBoxName == args[0])
                        {
                            textbox.ApplyCommand(textbox.command);
                            return;
                        }
                    }
                }
                else
                {
                    Console.Log($"Can't find TextBox with this name : {args[0]}",true);
                    return;
                }
            }
            else
            {
                Console.Log("Invalid TextBox Name", true);
                return;
            }
        }
        #endregion
    }
}
