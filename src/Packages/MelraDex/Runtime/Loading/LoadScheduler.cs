/*
 * Coordinates scene loading and unloading, pairing each level's scene with the preloading and
 * prepooling of its resources. Startup runs in stages: InitToolScene brings up the tool scene and
 * sets toolReady, and Awake starts Addressables initialization. InitDone then waits for toolReady,
 * runs the startup preload, and finally preloads the scenes already open. The public LoadScene and
 * LoadScenes overloads lead to StartLoad, whose coroutine loads one batch at a time: it preloads
 * each level, loads the scene through SceneManager or Addressables, and shifts the scene's roots
 * by any offset registered in currentlyLoadingOffsets. Unloading is queued on MagicSlicer and
 * reverses this, dropping levels from ResourceManager's currentlyLoadedLevels, releasing preload
 * references and pools, and, for a general unload, switching 2D collisions off while scenes go
 * away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Magic.Helpers;
using Magic.SceneManagement;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [HelpURL("https://wiki.example/spaces/TOOL/pages/240746570/Magic+Loading")]
    public class LoadScheduler : SingletonNoEdit<LoadScheduler>
    {
        /// <summary>
        /// When true, LoadScenesWithCallbacks uses LoadScenesAsync, which preloads asynchronously
        /// and passes on the spawner ID lists; when false it uses LoadDirect, which preloads
        /// through ResourceLoader's synchronous path.
        /// </summary>
        public bool asyncPreload = true;
        /// <summary>
        /// Read only for scenes not loaded through Addressables: it picks
        /// SceneManager.LoadSceneAsync, polled each frame, over the blocking
        /// SceneManager.LoadScene.
        /// </summary>
        public bool asyncLoadScene = true;
        [Tooltip(" If false, will load scene before preload is done")]
        public bool waitForPreload = true;
        /// <summary>
        /// Checked only in UnloadScenesAsync for general unloads, where it triggers
        /// UnloadUnusedAssets before the callback and again after the level descriptors are
        /// released.
        /// </summary>
        [Tooltip(" If true, will call UnloadUnusedAssets after unloading all scenes (Default).")]
        public bool unloadUnusedAssetsAfterUnloadingAll = true; // don't forget that this won't do immediately

        /// <summary>
        /// Scenes loaded through Addressables, each with the descriptor it came from. DoLoadScene
        /// adds an entry after each Addressables load whatever its status, and UnloadScenesAsync
        /// uses the entries to pick Addressables.UnloadSceneAsync, pruning entries whose scene is
        /// no longer valid.
        /// </summary>
        public List<LevelDescAndSceneInst> loadedSceneRef = new List<LevelDescAndSceneInst>();

        /// <summary>
        /// Pending offsets keyed by scene path: a load registers one before the scene starts
        /// loading, and MoveAllRootObject consumes it when a scene with that path finishes loading.
        /// </summary>
        public List<KeyValuePair<string, Vector3>> currentlyLoadingOffsets;

        /// <summary>
        /// Startup data: StartUpLoad preloads toLoadAtStart and prepools the ExtendedToPrepool
        /// assets, CanBeUnloaded keeps those assets from unloading, and ReleasePersistentObjects
        /// releases them.
        /// </summary>
        public GameLoader loadAtStart;
        public bool logDuration;
        /// <summary>
        /// Set by StartLoad from the realtime clock; LoadFinished subtracts it to log the duration
        /// when logDuration is on.
        /// </summary>
        private float timeStamp;
        private float wantedSliceTiming;

        /// <summary>
        /// True from the moment a batch claims loading until LoadFinished; other batches wait on
        /// it, and EffectiveUnloadAll forces it false.
        /// </summary>
        public bool IsLoading { get; set; }

        public bool AtLeastOnePlayerInLoadedScenes { get; set; }


        /// <summary>
        /// One-shot request: it is honored only when LoadingSettings synchronousSceneLoading is
        /// also on, and it is reset after every Addressables scene load, whichever path ran.
        /// </summary>
        public bool ForceNextSceneLoadingSynchronous { get; set; } = false;

        /// <summary>
        /// Handle of the latest Addressables scene load; UnloadAll hooks its Completed event when a
        /// load is in flight.
        /// </summary>
        static AsyncOperationHandle<SceneInstance> currentlyLoadingScene;

        /// <summary>
        /// True only while DoLoadScene's Addressables branch runs, from before the load call until
        /// its result is recorded.
        /// </summary>
        public static bool shouldWaitSceneBeforeUnload;

        /// <summary>
        /// Pairs an Addressables SceneInstance with its LevelDescriptor, so unloading can match a
        /// Room's scene back to the instance it must release.
        /// </summary>
        public class LevelDescAndSceneInst
        {
            public SceneInstance instance;
            public LevelDescriptor ld;
        }

        #region tool scene Init

        /// <summary>
        /// Runs automatically when play starts. With AutoLoadToolScene off, the tool scene counts
        /// as ready at once; otherwise toolReady stays false until the tool scene, whether already
        /// open or loaded here, is loaded and made active.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static async void InitToolScene()
        {
            if (LoadingSettings.AutoLoadToolScene)
            {
                LoadSchedulerNotifier.toolReady = false;

                // An open tool scene found by name is reused instead of being loaded a second
                // time.
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    var scene = SceneManager.GetSceneAt(i);
                    if (scene.name == LevelDatabase.ToolScene.Name)
                    {
                        await SetToolSceneActive(scene);
                        return;
                    }
                }

                // LoadScene completes on the next frame, so the scene is fetched by build index
                // and SetToolSceneActive polls until it reports loaded.
                LoadToolScene();
                await SetToolSceneActive(SceneManager.GetSceneByBuildIndex(LevelDatabase.ToolScene.BuildIndex));
            }
            else
            {
                LoadSchedulerNotifier.toolReady = true;
            }
        }

        /// <summary>
        /// Polls about once a millisecond until the scene is loaded, since SetActiveScene needs a
        /// loaded scene; toolReady is set only after activation succeeds.
        /// </summary>
        static async Task SetToolSceneActive(Scene scene)
        {
            while (!scene.isLoaded)
            {
                await Task.Delay(1);
            }
            SceneManager.SetActiveScene(scene);
            LoadSchedulerNotifier.toolReady = true;
        }

        /// <summary>
        /// Acts only in play mode, adding the tool scene next to the open scenes rather than
        /// replacing them.
        /// </summary>
        public static void LoadToolScene(bool additive = true)
        {
            if (Application.isPlaying)
            {
                SceneManager.LoadScene(LevelDatabase.ToolScene.BuildIndex, LoadSceneMode.Additive); // Additive
            }
        }
        #endregion tool scene init
        /// <summary>
        /// BoostMode stays on from here until LoadOpenSceneDatas finishes. The sceneLoaded hook
        /// must be in place before any offset load so that MoveAllRootObject can shift root
        /// objects, and the completion of Addressables initialization drives the rest of startup
        /// through InitDone.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            MagicSlicer.BoostMode = true;
            LoadSchedulerNotifier.StartupDone = false;
            IsLoading = false;
            currentlyLoadingOffsets = new List<KeyValuePair<string, Vector3>>();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Addressables.InitializeAsync().Completed += InitDone;
        }

        /// <summary>
        /// Runs when Addressables initialization completes, whatever its status; the wait for the
        /// tool scene is then queued on MagicSlicer.
        /// </summary>
        private void InitDone(AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> obj)
        {
            LoadSchedulerNotifier.NotifyAddressablesReady();
            MagicSlicer.ExecuteWhenPossible(WaitForToolsAndStartEvent(), 0);
        }

        /// <summary>
        /// Checks once per frame, so startup cannot run ahead of InitToolScene. Without loadAtStart
        /// there is nothing to preload, and startup finishes directly.
        /// </summary>
        IEnumerator WaitForToolsAndStartEvent()
        {
            while (!LoadSchedulerNotifier.toolReady)
            {
                yield return null;
            }

            if (loadAtStart != null)
            {
                MagicSlicer.ExecuteWhenPossible(StartUpLoad(), 0);
            }
            else
            {
                StartupDone();
            }
        }

        /// <summary>
        /// With AutoCreateDefaultPools off, the first call only declares startup done. StartupDone
        /// then runs LoadOpenSceneDatas, which calls this again with StartupDone true, so the
        /// preloading below runs after the startup notification.
        /// </summary>
        IEnumerator StartUpLoad()
        {
            if (!LoadingSettings.AutoCreateDefaultPools && !LoadSchedulerNotifier.StartupDone)
            {
                StartupDone();
                yield break;
            }
            foreach (var data in loadAtStart.toLoadAtStart)
            {
                // Preload entries run only when AddPreLoadReference returns true, and each
                // non-null entry is awaited in turn through MagicSlicer.Execute.
                if (ResourceManager.AddPreLoadReference(data))
                {
                    foreach (var preload in data.toPreLoad)
                    {
                        if (preload != null)
                        {
                            yield return MagicSlicer.Execute(preload.PreloadAsync());
                        }
                    }
                }
            }
            // Assets listed for extended prepooling are prepooled once every preload above has
            // finished.
            foreach (var prepool in PoolingReference.GetPrepoolForAssets(loadAtStart.ExtendedToPrepool))
            {
                SingletonNoEdit<ResourceLoader>.singleton.PrePool(prepool, null, false, null, true);
            }
            // Guards the second pass from LoadOpenSceneDatas, where startup has already been
            // declared.
            if (!LoadSchedulerNotifier.StartupDone)
            {
                StartupDone();
            }
        }

        /// <summary>
        /// Returns false only for a prefab listed in loadAtStart's ExtendedToPrepool. If the lookup
        /// throws, for instance on a null data, the error is logged and true is returned.
        /// </summary>
        public bool CanBeUnloaded(PrepoolData data)
        {
            bool toReturn = true;

            try
            {
                toReturn = loadAtStart == null || !loadAtStart.ExtendedToPrepool.ContainsCustom(data.prefab);
            }
            catch (Exception)
            {
                Debug.LogError("LoadScheduler - Can't unload resource");
            }

            return toReturn;

        }

        /// <summary>
        /// The notification and flag come first, then LoadOpenSceneDatas is queued; it reports
        /// loading and marks the loader ready.
        /// </summary>
        private void StartupDone()
        {
            LoadSchedulerNotifier.NotifyStartupDone();
            LoadSchedulerNotifier.StartupDone = true;
            

            MagicSlicer.ExecuteWhenPossible(LoadOpenSceneDatas(), 0, true);


        }

        /// <summary>
        /// Preloads resources for every scene open at startup except the tool and entry scenes, one
        /// scene per frame, using the descriptor of the Room that has the scene's name; scenes with
        /// no Room are skipped. It ends by setting PrepoolingDone and IsReady and, a frame later,
        /// turning BoostMode off.
        /// </summary>
        IEnumerator LoadOpenSceneDatas()
        {
            // Second pass of StartUpLoad, for the case where its first call skipped the
            // preloading.
            if (!LoadingSettings.AutoCreateDefaultPools && loadAtStart != null)
            {
                yield return StartUpLoad();
            }
            LoadSchedulerNotifier.NotifyLoadingStarted();

            yield return null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (scene.name == LevelDatabase.ToolScene.Name || scene.name == LevelDatabase.EntryScene.Name)
                {
                    continue;
                }
                if (LevelDatabase.GetRoomByName(scene.name) != null)
                {
                    var ld = LevelDatabase.GetRoomByName(scene.name).levelDescriptor;
                    if (ld != null)
                    {
                        yield return MagicSlicer.Execute(StartPreLoadScene(ld));
                    }
                }
                yield return null;
            }
            LoadSchedulerNotifier.PrepoolingDone = true;
            LoadSchedulerNotifier.IsReady = true;
            LoadSchedulerNotifier.NotifyLoadingEnded();
            yield return null;

            MagicSlicer.BoostMode = false;
        }

        /// <summary>
        /// States are checked in startup order, so a loader still waiting for the tool scene never
        /// reports as loading. While loading, the string lists the scene paths that have pending
        /// offsets, one per line.
        /// </summary>
        public string DebugStatus()
        {
            if (!LoadSchedulerNotifier.toolReady)
            {
                return "LoadScheduler waiting for Tool scene to be loaded.";
            }
            if (!LoadSchedulerNotifier.StartupDone)
            {
                return "LoadScheduler initializing.";
            }
            if (IsLoading)
            {
                var toReturn = $"LoadScheduler is loading (AsyncLoading : {asyncPreload}) :" + Environment.NewLine;
                foreach (var offset in currentlyLoadingOffsets)
                {
                    toReturn += $"{offset.Key}{Environment.NewLine}";
                }
                return toReturn;
            }
            return $"LoadScheduler is idle. AsyncLoading : {asyncPreload}, AsyncSceneLoading : {asyncLoadScene} ";
        }

        /// <summary>
        /// Runs as a MagicSlicer task rather than at once. skipGeneralUnload skips physics
        /// freezing, notifications, pool unloading and the final asset cleanup. Scene unloading,
        /// removal of preload references, the callback and descriptor release still happen.
        /// </summary>
        public static void UnloadScenes(List<LevelDescriptor> levels, Action callback = null, bool skipGeneralUnload = false)
        {
            MagicSlicer.ExecuteWhenPossible(singletonNoGet.UnloadScenesAsync(levels, callback, skipGeneralUnload), 0, true);
        }

        public static void UnloadScene(LevelDescriptor level, Action callback = null)
        {
            List<LevelDescriptor> scenes = new List<LevelDescriptor> { level };
            UnloadScenes(scenes, callback);
        }

        /// <summary>
        /// If the GUID lookup yields null, UnloadScenesAsync skips that entry.
        /// </summary>
        public static void UnloadScene(SceneReference scene, Action callback = null)
        {
            List<LevelDescriptor> scenes = new List<LevelDescriptor> { LevelDatabase.GetDescriptor<LevelDescriptor>(scene.SceneGuid) };
            UnloadScenes(scenes, callback);
        }

        /// <summary>
        /// A name with no Room or descriptor is logged and nothing is queued, so the callback is
        /// never invoked.
        /// </summary>
        public static void UnloadScene(string sceneName, Action callback = null)
        {
            var roomLD = LevelDatabase.GetRoomByName(sceneName);
            if (roomLD == null || roomLD.levelDescriptor == null)
            {
                Debug.LogError("No LevelDescriptor found for scene " + sceneName);
                return;
            }
            List<LevelDescriptor> scenes = new List<LevelDescriptor> { roomLD.levelDescriptor };
            UnloadScenes(scenes, callback);
        }

        /// <summary>
        /// Returns at once while an unload is running, so a second UnloadAll in that time gets no
        /// callback. Pending slicer work is dropped before unloading starts.
        /// </summary>
        public static void UnloadAll(Action callback = null)
        {
            if (LoadSchedulerNotifier.isUnloading)
            {
                return;
            }
            MagicSlicer.ClearAllToSlice();
            LoadSchedulerNotifier.NotifyUnloadingStarted();

            List<string> scenesToUnload = new List<string>();
            var amount = SceneManager.sceneCount;
            for (int i = 0; i < amount; i++)
            {
                scenesToUnload.Add(SceneManager.GetSceneAt(i).name);
            }
            // find all level descriptors currently loaded
            for (int i = 0; i < scenesToUnload.Count; i++)
            {
                if (!string.IsNullOrEmpty(scenesToUnload[i]))
                {
                    var room = LevelDatabase.GetRoomByName(scenesToUnload[i]);
                    if (room != null)
                    {
                        // Every open scene with a Room is added to currentlyLoadedLevels once, so
                        // scenes opened by other means are unloaded as well.
                        SingletonNoEdit<Magic.Packages.MelraDex.Runtime.Loading.ResourceManager>.singleton.currentlyLoadedLevels.AddUniqueList(room.GetDescriptor<LevelDescriptor>());
                    }
                }
            }
            // While an Addressables scene load is in flight, the unload waits for its handle to
            // complete; only one deferred callback is kept.
            if (shouldWaitSceneBeforeUnload)
            {
                nextUnloadAllCallBack = callback;
                currentlyLoadingScene.Completed += DoEffectiveUnloadAll;
            }
            else
            {
                EffectiveUnloadAll(callback);
            }

        }

        /// <summary>
        /// Callback held for a deferred UnloadAll until DoEffectiveUnloadAll runs.
        /// </summary>
        static Action nextUnloadAllCallBack;

        /// <summary>
        /// Runs when the in-flight load completes: it drops slicer work queued meanwhile and waits
        /// one fixed frame before unloading.
        /// </summary>
        private static void DoEffectiveUnloadAll(AsyncOperationHandle<SceneInstance> param)
        {
            MagicSlicer.ClearAllToSlice();
            Magic.Helpers.MagicUtility.RunAfterOneFixedFrame(() =>
            {
                EffectiveUnloadAll(nextUnloadAllCallBack);
            });
        }

        /// <summary>
        /// Every non-null level is moved out of currentlyLoadedLevels, walking backward so removals
        /// do not shift entries still to visit; toUnload therefore holds the levels in reverse
        /// order, and null entries stay behind.
        /// </summary>
        static void EffectiveUnloadAll(Action callback)
        {
            singletonNoGet.IsLoading = false;
            // We need to copy the list, because unloading ld remove it from it
            List<LevelDescriptor> toUnload = new List<LevelDescriptor>();
            var loadedLevels = SingletonNoEdit<Magic.Packages.MelraDex.Runtime.Loading.ResourceManager>.singleton.currentlyLoadedLevels;
            for (int i = loadedLevels.Count - 1; i >= 0; i--)
            {
                var curLvl = loadedLevels[i];
                if (curLvl != null)
                {
                    toUnload.Add(curLvl);
                    loadedLevels.Remove(curLvl);
                }
            }

            // UnloadScenes only queues the unload, so ReleasePersistentObjects runs before any
            // scene is actually unloaded.
            SingletonNoEdit<ResourceLoader>.singleton.CleanPrePoolingList();
            UnloadScenes(toUnload, callback);
            ReleasePersistentObjects();
        }

        /// <summary>
        /// Wraps the descriptor in a one-item list for the private LoadScenes, which sets BoostMode
        /// and records the level as loaded.
        /// </summary>
        public static void LoadScene(LevelDescriptor scene, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            var scenes = new List<LevelDescriptor> { scene };
            LoadScenes(scenes, false, Vector3.zero, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScene(LevelDescriptor scene, Vector3 offset, Action<List<Scene>> callback = null, LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            var scenes = new List<LevelDescriptor> { scene };
            LoadScenes(scenes, true, offset, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        /// <summary>
        /// The SceneDescriptor is mapped to its LevelDescriptor through LevelDatabase; if that
        /// lookup yields null, the list holds a null entry that both load coroutines skip.
        /// </summary>
        public static void LoadScene(SceneDescriptor scene, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            var ld = LevelDatabase.GetDescriptor<LevelDescriptor>(scene);
            var scenes = new List<LevelDescriptor> { ld };
            LoadScenes(scenes, false, Vector3.zero, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScene(SceneDescriptor scene, Vector3 offset, Action<List<Scene>> callback = null, LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            var ld = LevelDatabase.GetDescriptor<LevelDescriptor>(scene);
            var scenes = new List<LevelDescriptor> { ld };
            LoadScenes(scenes, true, offset, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScene(string sceneGuid, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            LoadScene(LevelDatabase.GetDescriptor<LevelDescriptor>(sceneGuid), callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScene(SceneReference scene, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            LoadScene(LevelDatabase.GetDescriptor<LevelDescriptor>(scene.SceneGuid), callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScene(SceneReference scene, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            LoadScene(LevelDatabase.GetDescriptor<LevelDescriptor>(scene.SceneGuid), offset, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        /// <summary>
        /// Goes straight to StartLoad, so unlike the paths through the private LoadScenes it
        /// neither sets BoostMode nor adds the level to currentlyLoadedLevels.
        /// </summary>
        public static void LoadScenes(LevelDescriptor scene, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            var scenes = new List<LevelDescriptor> { scene };

            singletonNoGet.StartLoad(scenes, true, offset, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        /// <summary>
        /// A name with no Room gives a null list, which the private LoadScenes reports through
        /// callback(null) when a callback is given.
        /// </summary>
        public static void LoadSceneByName(string sceneName, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive)
        {
            var room = LevelDatabase.GetRoomByName(sceneName);
            var scenes = room == null ? null : new List<LevelDescriptor> { room.levelDescriptor };
            LoadScenes(scenes, false, Vector3.zero, callback, mode);
        }

        public static void LoadScenes(List<LevelDescriptor> scenes, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            singletonNoGet.StartLoad(scenes, false, Vector3.zero, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        public static void LoadScenes(List<LevelDescriptor> scenes, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            singletonNoGet.StartLoad(scenes, true, offset, callback, mode, spawnerIDs, doNotSpawnIDs);
        }

        /// <summary>
        /// Releases the pool usage of each asset in loadAtStart's ExtendedToPrepool; with no
        /// loadAtStart nothing is released, but the callback still runs.
        /// </summary>
        internal static void ReleasePersistentObjects(Action callback = null)
        {
            for (int i = 0; singletonNoGet.loadAtStart != null && i < singletonNoGet.loadAtStart.ExtendedToPrepool.Count; i++)
            {
                PoolManager.ReleaseUsedInPoolOfAsset(singletonNoGet.loadAtStart.ExtendedToPrepool[i]);
            }
            callback?.Invoke();
        }

        /// <summary>
        /// Unloads the static and dynamic prepools of unloadFrom, minus any that a level in
        /// CheckFrom also prepools. Example: unloadFrom prepools A, B and C, and one CheckFrom
        /// level prepools B, so only A and C are unloaded.
        /// </summary>
        public void UnloadPooledFromRoomIfNotInOthers(LevelDescriptor unloadFrom, List<LevelDescriptor> CheckFrom)
        {
            var toCleanPrepool = PoolingReference.GetPrepoolForScene(unloadFrom);
            var dynamicPrepool = PoolingReference.GetDynamicPrepoolForScene(unloadFrom);
            toCleanPrepool.AddRange(dynamicPrepool);
            for (int i = 0; i < CheckFrom.Count; i++)
            {

                dynamicPrepool = PoolingReference.GetPrepoolForScene(CheckFrom[i]);
                toCleanPrepool.RemoveFrom(dynamicPrepool);

                dynamicPrepool = PoolingReference.GetDynamicPrepoolForScene(CheckFrom[i]);
                toCleanPrepool.RemoveFrom(dynamicPrepool);

            }

            ResourceLoader.singleton.Unload(toCleanPrepool, null, true);
        }
        /// <summary>
        /// Handles levels one at a time: each is dropped from currentlyLoadedLevels and its preload
        /// references, its pools are unloaded, and its scene goes through Addressables if
        /// loadedSceneRef holds its instance, otherwise through SceneManager.
        /// </summary>
        IEnumerator UnloadScenesAsync(List<LevelDescriptor> levels, Action callback = null, bool skipGeneralUnload = false)
        {
            if (!skipGeneralUnload)
            {
                // 2D collisions are disabled and a frame is yielded before any scene goes away;
                // SpecialCasesAfterUnloadAll restores the masks.
                SpecialCasesBeforeUnloadAll();
                LoadSchedulerNotifier.NotifyUnloadingStarted();
                yield return null;
            }

            foreach (var ld in levels)
            {
                if (ld == null)
                {
                    continue; // invalid level
                }
                ResourceManager.singletonNoGet.currentlyLoadedLevels.Remove(ld);

                if (ld.toLoadInScenes != null)
                {
                    foreach (var preloaddata in ld.toLoadInScenes)
                    {
                        ResourceManager.RemovePreLoadRef(preloaddata);
                    }
                }

                if (!skipGeneralUnload)
                {
                    ResourceLoader.singleton.Unload(PoolingReference.GetPrepoolForScene(ld), null, true);
                    ResourceLoader.singleton.Unload(PoolingReference.GetDynamicPrepoolForScene(ld), null, true);
                }

                // try to get room from database
                bool doUnload = false;
                Magic.SceneManagement.Room r;
                Scene roomScene = new Scene();
                // A Room lookup that throws is swallowed and treated like a missing Room, which
                // logs an error below and moves on to the next level.
                try
                {
                    if (LevelDatabase.TryGetRoom(ld.SceneGuid, out r))
                    {
                        roomScene = SceneManager.GetSceneByName(r.Name);
                        doUnload = true;
                    }
                }
                catch { }
                if (doUnload)
                {
                    //wait for scene to load
                    float timer = 0.25f;
                    // A scene that is still being created gets up to 0.25 s of unscaled time to
                    // become valid; if it never does, the level is skipped without a log.
                    while (!roomScene.IsValid() && timer > 0)
                    {
                        timer -= Time.unscaledDeltaTime;
                        yield return null;
                    }

                    if (roomScene.IsValid())
                    {
                        // is it a adressable load ?
                        bool adressableUnload = false;
                        // Entries whose scene is no longer valid are pruned, with the index
                        // stepping back to stay on the next entry, and an entry matching this
                        // scene is unloaded through Addressables and removed.
                        for (int i = 0; i < loadedSceneRef.Count; i++)
                        {
                            if (!loadedSceneRef[i].instance.Scene.IsValid())
                            {
                                loadedSceneRef.RemoveAt(i);
                                i--;
                                continue;
                            }
                            if (loadedSceneRef[i].instance.Scene == roomScene)
                            {
                                adressableUnload = true;
                                yield return Addressables.UnloadSceneAsync(loadedSceneRef[i].instance, true);
                                loadedSceneRef.RemoveAt(i);
                            }
                        }
                        if (!adressableUnload)
                        {
                            AsyncOperation op = SceneManager.UnloadSceneAsync(roomScene);
                            yield return op;
                        }
                    }
                }
                else
                {
                    Debug.LogError("Couldn't unload opened scene. (LD=" + ld.name + ")");
                }
            }
            // Last unload to fix level descriptors loaded in scene but not in database
            if (!skipGeneralUnload)
            {
                // Requested levels still in loadedSceneRef after the first loop are unloaded here,
                // together with their pools; after each removal the index steps back so no entry
                // is skipped.
                for (int i = 0; i < loadedSceneRef.Count; i++)
                {
                    if (!loadedSceneRef[i].instance.Scene.IsValid())
                    {
                        loadedSceneRef.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (!levels.Contains(loadedSceneRef[i].ld))
                        continue;
                    yield return Addressables.UnloadSceneAsync(loadedSceneRef[i].instance, true);
                    ResourceLoader.singleton.Unload(PoolingReference.GetPrepoolForScene(loadedSceneRef[i].ld), null, true);
                    ResourceLoader.singleton.Unload(PoolingReference.GetDynamicPrepoolForScene(loadedSceneRef[i].ld), null, true);
                    loadedSceneRef.RemoveAt(i);
                    i--;
                }
            }

            // clean pre-pool list (should be done automatically)
            if (!skipGeneralUnload)
            {
                // Assets queued in ResourceLoader for the next general unload are released, and
                // the queue is emptied.
                ResourceLoader.singleton.Unload(ResourceLoader.singleton.ToUnloadNextUnloadAll, null, true);
                ResourceLoader.singleton.ToUnloadNextUnloadAll.Clear();
            }

            // One frame passes before physics is restored and listeners are told that unloading
            // ended.
            yield return null;

            if (!skipGeneralUnload)
            {
                SpecialCasesAfterUnloadAll();


                if (singleton.unloadUnusedAssetsAfterUnloadingAll)
                {
                    Resources.UnloadUnusedAssets();
                }

                // happens *before* callback
                LoadSchedulerNotifier.NotifyUnloadingEnded();
            }

            if (callback != null)
            {
                callback();
            }
            // unload Level Descriptors no more used
            StartCoroutine(UnloadLevelDescriptorsRun(levels));

            // StartCoroutine runs UnloadLevelDescriptors at once, up to its first yield, so this
            // second UnloadUnusedAssets comes after the descriptors' Addressables handles are
            // released.
            if (!skipGeneralUnload && singleton.unloadUnusedAssetsAfterUnloadingAll)
            {
                Resources.UnloadUnusedAssets();
            }
        }

        /// <summary>
        /// Runs on this component; all the work happens before the single yield.
        /// </summary>
        IEnumerator UnloadLevelDescriptorsRun(List<LevelDescriptor> levels)
        {
            UnloadLevelDescriptors(levels);
            yield return null;
        }

        /// <summary>
        /// Releases the Addressables handle of each descriptor loaded that way. The flag is cleared
        /// first, so a descriptor that reaches here again is not released twice, and any exception
        /// from the release is ignored.
        /// </summary>
        static void UnloadLevelDescriptors(List<LevelDescriptor> levels)
        {
            foreach (var ld in levels)
            {
                if (ld == null)
                {
                    continue; // invalid level
                }
                try
                {
                    if (ld.addressableLoaded)
                    {
                        ld.addressableLoaded = false;
                        Addressables.Release(ld);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Saved collision mask for each of the 32 physics layers, filled before an unload and
        /// written back after it.
        /// </summary>
        int[] bufferCollisionMask = new int[32];

        /// <summary>
        /// Stops automatic 2D simulation and zeroes every layer's collision mask so that nothing
        /// collides while scenes unload. It must be paired with SpecialCasesAfterUnloadAll.
        /// </summary>
        private void SpecialCasesBeforeUnloadAll()
        {
            Physics2D.simulationMode = SimulationMode2D.Script;
            for (int i = 0; i < 32; i++)
            {
                bufferCollisionMask[i] = Physics2D.GetLayerCollisionMask(i);
            }
            for (int i = 0; i < 32; i++)
            {
                Physics2D.SetLayerCollisionMask(i, 0);
            }
        }

        /// <summary>
        /// Sets simulation back to FixedUpdate whatever mode was in use before the unload, then
        /// writes back the saved masks.
        /// </summary>
        private void SpecialCasesAfterUnloadAll()
        {
            Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
            for (int i = 0; i < 32; i++)
            {
                Physics2D.SetLayerCollisionMask(i, bufferCollisionMask[i]);
            }
        }

        /// <summary>
        /// Entry point for the public LoadScene overloads. A null list with a callback is reported
        /// through callback(null); a null list without a callback, or an empty list, does nothing
        /// and calls no callback.
        /// </summary>
        private static void LoadScenes(List<LevelDescriptor> levelDescs, bool applyOffset, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            if (levelDescs == null && callback != null)
            {
                Debug.LogError("Can't load null descriptors.");
                callback(null);
                return;
            }

            if (levelDescs != null && levelDescs.Count > 0)
            {
                MagicSlicer.BoostMode = true;
                if (applyOffset)
                {
                    LoadScenes(levelDescs, offset, callback, mode, spawnerIDs, doNotSpawnIDs);
                }
                else
                {
                    LoadScenes(levelDescs, callback, mode, spawnerIDs, doNotSpawnIDs);
                }

                // Levels are recorded as loaded as soon as the load is started, before the
                // coroutine has loaded anything.
                SingletonNoEdit<Magic.Packages.MelraDex.Runtime.Loading.ResourceManager>.singletonNoGet.currentlyLoadedLevels.AddRange(levelDescs);
            }
        }

        /// <summary>
        /// Ignored while unloading. The coroutine runs on the MagicLibCoroutineHandler singleton
        /// rather than on this component.
        /// </summary>
        private void StartLoad(List<LevelDescriptor> scenes, bool offsetScene, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            if (LoadSchedulerNotifier.isUnloading)
            {
                return;
            }
            timeStamp = Time.realtimeSinceStartup;
            SingletonMagic<MagicLibCoroutineHandler>.singleton.StartCoroutine(LoadScenesWithCallbacks(scenes, offsetScene, offset, callback, mode, spawnerIDs, doNotSpawnIDs));
        }

        private IEnumerator LoadScenesWithCallbacks(List<LevelDescriptor> scenes, bool offsetScene, Vector3 offset, Action<List<Scene>> callback = null,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {

            // If unloading has begun, the batch is dropped from currentlyLoadedLevels, nothing is
            // loaded, and no callback is made.
            if (LoadSchedulerNotifier.isUnloading)
            {
                SingletonNoEdit<Magic.Packages.MelraDex.Runtime.Loading.ResourceManager>.singletonNoGet.currentlyLoadedLevels.RemoveFrom(scenes);
                yield break;
            }

            // Waiting batches recheck once per frame, and the first one to resume after
            // LoadFinished claims the flag.
            while (IsLoading)
            {
                yield return null;
            }

            IsLoading = true;
            LoadSchedulerNotifier.NotifyLoadingStarted();
            // Collects the scenes actually loaded; null levels, failed Addressables loads and
            // aborted loads add nothing, so the list can be shorter than scenes.
            var loadedScenes = new List<Scene>(scenes.Count);

            if (asyncPreload)
            {
                yield return LoadScenesAsync(scenes, offsetScene, offset, loadedScenes, mode, spawnerIDs, doNotSpawnIDs);
            }
            else
            {
                yield return LoadDirect(scenes, offsetScene, offset, loadedScenes, mode);
            }

            // An extra frame passes before the callback, which runs before LoadFinished clears
            // IsLoading.
            yield return null;

            if (callback != null)
            {
                callback(loadedScenes);
            }

            LoadFinished(scenes);
        }

        #region multiple scene loading

        private IEnumerator LoadScenesAsync(List<LevelDescriptor> scenes, bool offsetScene, Vector3 offset, List<Scene> loadedScenes,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            foreach (var scene in scenes)
            {
                yield return LoadSceneAsync(scene, offsetScene, offset, loadedScenes, mode, spawnerIDs, doNotSpawnIDs);
            }
        }

        /// <summary>
        /// Null levels are skipped. The offset is registered after the preload and before the scene
        /// load, so OnSceneLoaded finds it by path.
        /// </summary>
        private IEnumerator LoadSceneAsync(LevelDescriptor scene, bool offsetScene, Vector3 offset, List<Scene> loadedScenes,
            LoadSceneMode mode = LoadSceneMode.Additive, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            if (scene == null)
            {
                yield break;
            }

            // wait for preload to be done
            if (waitForPreload)
            {
                yield return StartPreLoadScene(scene, true, spawnerIDs, doNotSpawnIDs);
            }
            else
            {
                SingletonMagic<MagicLibCoroutineHandler>.singleton.StartCoroutine(StartPreLoadScene(scene, true, spawnerIDs, doNotSpawnIDs));
            }

            if (offsetScene)
            {
                currentlyLoadingOffsets.Add(new KeyValuePair<string, Vector3>(scene.ScenePath, offset));
            }


            // DoLoadScene is stepped by hand so that MagicSlicer can insert a slice after any step
            // for which NeedSlice reports one.
            var routine = DoLoadScene(loadedScenes, scene, mode);
            while (routine.MoveNext())
            {
                yield return routine.Current;
                if (MagicSlicer.NeedSlice())
                {
                    yield return MagicSlicer.DoSlice();
                }
            }

        }

        /// <summary>
        /// Builds the scene from ScenePath through SceneManager, or from SceneGuid through
        /// Addressables when the settings enable addressable scenes, and adds the result to
        /// loadedScenes.
        /// </summary>
        private IEnumerator DoLoadScene(List<Scene> loadedScenes, LevelDescriptor scene, LoadSceneMode mode = LoadSceneMode.Additive)
        {
            LoadingSettings.completeLoadingData.SceneLoadStarted();
            if (!LoadingSettings.Instance.adressableScenes)
            {
                if (asyncLoadScene)
                {
                    var async = SceneManager.LoadSceneAsync(scene.ScenePath, mode);

                    while (!async.isDone)
                    {
                        yield return null;
                        // If unloading starts during the load, activation is held back and the
                        // coroutine stops without recording the scene or reporting the load
                        // finished.
                        if (LoadSchedulerNotifier.isUnloading)
                        {
                            async.allowSceneActivation = false;
                            yield break;
                        }

                    }

                    // The scene just loaded is taken as the last entry in the scene list.
                    loadedScenes.Add(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));
                }
                else
                {
                    SceneManager.LoadScene(scene.ScenePath, mode);
                    loadedScenes.Add(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));
                }
                LoadingSettings.completeLoadingData.SceneLoadFinished();
            }
            else
            {
                // Lets UnloadAll defer itself until this load's handle completes; background
                // loading runs at high priority until the load ends.
                shouldWaitSceneBeforeUnload = true;
                Application.backgroundLoadingPriority = ThreadPriority.High;
                // Blocking path: WaitForCompletion finishes the load within this frame, and the
                // coroutine then yields on activation.
                if (LoadingSettings.Instance.synchronousSceneLoading && ForceNextSceneLoadingSynchronous)
                {
                    currentlyLoadingScene = Addressables.LoadSceneAsync(scene.SceneGuid, mode, true, 10000);
                    var instance = currentlyLoadingScene.WaitForCompletion();
                    yield return instance.ActivateAsync();
                    Application.backgroundLoadingPriority = ThreadPriority.Normal;
                    loadedSceneRef.AddUniqueList(new LevelDescAndSceneInst { instance = instance, ld = scene });
                    if (currentlyLoadingScene.Status != AsyncOperationStatus.Failed)
                    {
                        loadedScenes.Add(instance.Scene);
                    }
                }
                else
                {
                    // Default path: polls the handle once per frame.
                    currentlyLoadingScene = Addressables.LoadSceneAsync(scene.SceneGuid, mode, true, 10000);
                    while (!currentlyLoadingScene.IsDone)
                    {
                        yield return null;
                    }
                    Application.backgroundLoadingPriority = ThreadPriority.Normal;
                    loadedSceneRef.AddUniqueList(new LevelDescAndSceneInst { instance = currentlyLoadingScene.Result, ld = scene });
                    if (currentlyLoadingScene.Status != AsyncOperationStatus.Failed)
                    {
                        loadedScenes.Add(currentlyLoadingScene.Result.Scene);
                    }
                }
                // Both Addressables paths clear the wait flag and the one-shot synchronous request
                // here.
                shouldWaitSceneBeforeUnload = false;
                LoadingSettings.completeLoadingData.SceneLoadFinished();
                ForceNextSceneLoadingSynchronous = false;
            }
        }

        /// <summary>
        /// Marks prepooling as started, then awaits either ResourceLoader's asynchronous preload,
        /// which receives the spawner ID filters, or its synchronous one.
        /// </summary>
        IEnumerator StartPreLoadScene(LevelDescriptor scene, bool async = true, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            LoadingSettings.completeLoadingData.PrepoolStarted();
            if (async)
            {
                yield return SingletonNoEdit<ResourceLoader>.singleton.PreLoadSceneAsync(scene, spawnerIDs: spawnerIDs, doNotSpawnIDs);
            }
            else
            {
                yield return SingletonNoEdit<ResourceLoader>.singleton.PreLoadScene(scene);
            }
        }

        #endregion  multiple scene loading

        #region Direct loading

        /// <summary>
        /// Used when asyncPreload is off. It follows the same sequence as LoadSceneAsync, but the
        /// preload always finishes before the scene load, and no spawner ID filters are passed.
        /// </summary>
        private IEnumerator LoadDirect(List<LevelDescriptor> scenes, bool offsetScene, Vector3 offset, List<Scene> loadedScenes,
            LoadSceneMode mode = LoadSceneMode.Additive)
        {
            foreach (var scene in scenes)
            {
                if (scene == null)
                {
                    continue;
                }
                yield return StartPreLoadScene(scene, false);
                if (offsetScene)
                {
                    currentlyLoadingOffsets.Add(new KeyValuePair<string, Vector3>(scene.ScenePath, offset));
                }
                var routine = DoLoadScene(loadedScenes, scene, mode);
                while (routine.MoveNext())
                {
                    yield return routine.Current;
                    if (MagicSlicer.NeedSlice())
                    {
                        yield return MagicSlicer.DoSlice();
                    }
                }
            }
        }

        #endregion  Direct loading


        #region Callbacks

        /// <summary>
        /// Each scene loaded after Awake passes through MoveAllRootObject; scenes with no pending
        /// offset are left untouched.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            MoveAllRootObject(scene);
        }

        /// <summary>
        /// Takes the first pending offset whose key equals the scene path, removes it so it applies
        /// once, and adds it to every root object's position. Example: an offset of (10, 0, 0)
        /// moves a root at (2, 1, 0) to (12, 1, 0); two pending loads of the same path use their
        /// offsets in the order they were registered.
        /// </summary>
        public void MoveAllRootObject(Scene scene)
        {
            var index = currentlyLoadingOffsets.FindIndex(s => s.Key == scene.path);
            if (index >= 0)
            {
                var offset = currentlyLoadingOffsets[index].Value;
                currentlyLoadingOffsets.RemoveAt(index);
                var roots = scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    roots[i].transform.position += offset;
                }
            }
        }

        /// <summary>
        /// Clearing IsLoading releases the next waiting batch. The logged time runs from the most
        /// recent StartLoad call.
        /// </summary>
        private void LoadFinished(List<LevelDescriptor> scenes)
        {
            LoadSchedulerNotifier.NotifyLoadingEnded();

            if (logDuration)
            {
                var totalTime = Time.realtimeSinceStartup - timeStamp;
                Debug.LogFormat("Load over, loaded {0} scenes in {1}s while yielding every {2}ms", scenes.Count, totalTime, SingletonNoEdit<MagicSlicer>.singletonNoGet.maxDelayMs);
            }

            IsLoading = false;
            MagicSlicer.BoostMode = false;
        }

        #endregion callbacks
    }
}
