/*
 * Loads, prepools and unloads addressable prefabs for levels and tracks each one by a reference
 * count keyed by GUID. LoadSingle, LoadMany and the two scene preload coroutines turn assets into
 * PrepoolData and pass them to PrePool. PrePool checks the shared ResourceManager collections
 * (CurrentlyPrepooling, PrepoolErrorList and References) and queues DoPrePoolAsync coroutines on
 * MagicSlicer. Each coroutine loads the asset, instantiates its pool copies a slice at a time
 * through InstantiatePool, then removes the data from CurrentlyPrepooling and notifies
 * LoadSchedulerNotifier. Update derives status from the shared lists, and that status decides when
 * queued prepools may start. Unload decrements the counters and releases assets and pools,
 * recursing into the dependencies that AssetMapper reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Magic;
using Magic.Helpers;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    /// <summary>
    /// Singleton component whose status field is shared by every prepool coroutine it queues, so
    /// all of them are gated together.
    /// </summary>
    public class ResourceLoader : SingletonNoEdit<ResourceLoader>
    {
        #region vars

        /// <summary>
        /// Only Preloading stops IsReadyForPrepool, and only Idle passes IsReadyToLoad. Init is the
        /// field's default value of 0, and it stays in place until a load or prepool has run.
        /// </summary>
        public enum ResourcesStatus
        {
            Init = 0,
            Idle = 1,
            Prepooling = 2,
            Preloading = 3
        }

        public GameObject errorPrefab;
        /// <summary>
        /// Filled by LoadSingle and LoadMany through AddUniqueList when addToUnloadList is true;
        /// nothing in this class reads it back.
        /// </summary>
        public List<PrepoolData> ToUnloadNextUnloadAll { get; set; } = new List<PrepoolData>();

        /// <summary>
        /// Written by Update and by DoPrePoolAsync, which sets Prepooling once its gate opens.
        /// </summary>
        public ResourcesStatus status;
        private Vector3 poolingPosition;

        #endregion


        #region life

        public override void Awake()
        {
            base.Awake();
            // Every prepooled copy is instantiated at -3000 on each axis, and InstantiatePool
            // creates these copies inactive.
            poolingPosition = new Vector3(-3000, -3000, -3000);
        }

        /// <summary>
        /// The prepooling check runs second, so Prepooling wins when both lists are non-empty.
        /// Status falls back to Idle only when both lists are empty and it was Preloading or
        /// Prepooling. Example: 2 loading and 0 prepooling gives Preloading, and a later frame with
        /// 0 and 0 gives Idle. Init is never changed here.
        /// </summary>
        private void Update()
        {
            if (ResourceManager.CurrentlyLoadingObjects.Count > 0)
            {
                status = ResourcesStatus.Preloading;
            }

            if (ResourceManager.CurrentlyPrepooling.Count > 0)
            {
                status = ResourcesStatus.Prepooling;
            }
            else if (ResourceManager.CurrentlyLoadingObjects.Count == 0 && (status == ResourcesStatus.Preloading || status == ResourcesStatus.Prepooling))
            {
                status = ResourcesStatus.Idle;
            }
        }

        #endregion


        #region API

        public Dictionary<string, MagicAssetRefCounter> GetReferences()
        {
            return ResourceManager.References;
        }

        /// <summary>
        /// Passes in Init, Idle and Prepooling, so queued DoPrePoolAsync coroutines wait only while
        /// status is Preloading.
        /// </summary>
        public bool IsReadyForPrepool()
        {
            return status == ResourcesStatus.Prepooling || status == ResourcesStatus.Idle ||
                   status == ResourcesStatus.Init;
        }

        public bool IsReadyToLoad()
        {
            return status == ResourcesStatus.Idle;
        }

        #endregion API


        #region Helpers

        //Simple helper for debug and custom names;
        public static string FriendlyName(MagicAsset reference)
        {
            if (reference == null)
            {
                return "[Unknown resource] : null reference!";
            }

            // Resolution order: the loaded asset's name, then "[Not Loaded]" plus AssetName when
            // the GUID is registered but the asset is not loaded, then this "[Unknown resource]"
            // text when the GUID has no counter.
            string name = $"[Unknown resource] {reference.AssetName}";
            if (ResourceManager.References.TryGetValue(reference.Guid, out var refCountSoResource))
            {
                if (refCountSoResource.reference.Asset != null)
                {
                    name = refCountSoResource.reference.Asset.name;
                }
                else
                {
                    name = $"[Not Loaded] {refCountSoResource.reference.AssetName}";
                }
            }

            return name;
        }

        //Simple helper for debug and custom names;
        public static string FriendlyName(string GUID)
        {
            if (string.IsNullOrEmpty(GUID))
            {
                return "[null GUID]";
            }

            // Same resolution as the MagicAsset overload, but the unregistered fallback shows the
            // raw GUID because no asset is available to name.
            string name = $"[Unknown resource] {GUID}";
            if (ResourceManager.References.TryGetValue(GUID, out var refCountSoResource))
            {
                if (refCountSoResource.reference.Asset != null)
                {
                    name = refCountSoResource.reference.Asset.name;
                }
                else
                {
                    name = $"[Not Loaded] {refCountSoResource.reference.AssetName}";
                }
            }

            return name;
        }

        #endregion


        #region Other API

        /// <summary>
        /// Nothing is queued for any entry while LoadSchedulerNotifier.isUnloading is set. Null
        /// entries are skipped, and GetPrepoolInfo is called once for PrePool and again for the
        /// unload list. No callback is available.
        /// </summary>
        public void LoadMany(List<MagicAsset> datas, bool addToUnloadList = true)
        {
            if(LoadSchedulerNotifier.isUnloading)
                return;
            for (int i = 0; i < datas.Count; i++)
            {
                if (datas[i] != null)
                {
                    PrePool(PoolingReference.GetPrepoolInfo(datas[i]), dependencies: true);
                    if (addToUnloadList)
                    {
                        ToUnloadNextUnloadAll.AddUniqueList(PoolingReference.GetPrepoolInfo(datas[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false while unloading or when the asset has no PrepoolData. The data's prefab is
        /// overwritten with the given asset before prepooling. chargeInstance is passed as
        /// PrePool's force flag, so true reloads even when the GUID already has a counter.
        /// Dependencies are always prepooled as well.
        /// </summary>
        public bool LoadSingle(MagicAsset data, bool chargeInstance = false, Action callBack = null, bool addToUnloadList = true)
        {
            if(LoadSchedulerNotifier.isUnloading)
                return false;
            PrepoolData prepool = PoolingReference.GetPrepoolInfo(data);
            if (prepool != null)
            {
                prepool.prefab = data;
                PrePool(prepool, callBack, chargeInstance);
                if (addToUnloadList)
                {
                    ToUnloadNextUnloadAll.AddUniqueList(prepool);
                }
            }
            return prepool != null;
        }

        public void InstantiateManually(MagicAsset asset, Action<GameObject> loadedCallback)
        {
            InstantiateManually(asset, Vector2.zero, loadedCallback);
        }

        public void InstantiateManually(MagicAsset asset, Vector2 position, Action<GameObject> loadedCallback)
        {
            InstantiateManually(asset, position, Quaternion.identity, loadedCallback);
        }

        /// <summary>
        /// Bypasses pooling and the reference counters and goes through Addressables
        /// InstantiateAsync. The Vector2 becomes a Vector3 with z = 0. The callback receives null
        /// on failure, so callers must check it, and the instance should be released with
        /// UnloadManually.
        /// </summary>
        public void InstantiateManually(MagicAsset asset, Vector2 position, Quaternion rotation, Action<GameObject> loadedCallback)
        {
            AsyncOperationHandle<GameObject> operation = asset.asset.InstantiateAsync(position, rotation);
            operation.Completed += (asyncOperationHandle) =>
            {
                GameObject resultGo = null;
                if (asyncOperationHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    resultGo = asyncOperationHandle.Result;
                }
                else
                {
                    Debug.LogError($"Error while instantiating {FriendlyName(asset)} : {asyncOperationHandle.OperationException}");
                }

                loadedCallback?.Invoke(resultGo);
            };
        }

        public void UnloadManually(MagicAsset reference, GameObject instance)
        {
            // Releases an instance created by InstantiateManually through the same Addressables
            // reference.
            reference.asset.ReleaseInstance(instance);
        }

        #endregion Other API


        #region Loading

        /// <summary>
        /// Runs in three phases: preloadables of each toLoadInScenes entry accepted by
        /// AddPreLoadReference, then toPrepool assets expanded through AssetMapper, then dynamic
        /// instances filtered by spawner IDs. It finishes only when CurrentlyPrepooling is empty,
        /// and that list also includes prepools started elsewhere.
        /// </summary>
        public IEnumerator PreLoadSceneAsync(LevelDescriptor scene, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            // PreLoad assets indicated as to preload
            if (scene.toLoadInScenes != null)
            {
                // Load all SO for this level
                foreach (var preload in scene.toLoadInScenes)
                {
                    if (ResourceManager.AddPreLoadReference(preload))
                    {
                        foreach (var preLoadable in preload.toPreLoad)
                        {
                            if (preLoadable == null)
                            {
                                Debug.LogError("Tried to load a null preloadable in level " + scene.name + " in prefab " + preload.prefab?.name);
                                continue;
                            }
                            if (LoadingSettings.Verbose)
                            {
                            }

                            var preloadRoutine = preLoadable.PreloadAsync();
                            // The nested enumerator is stepped by hand instead of being yielded
                            // whole, so a MagicSlicer slice can be inserted after any step that
                            // overruns the frame budget.
                            while (preloadRoutine.MoveNext())
                            {
                                yield return preloadRoutine.Current;
                                if (MagicSlicer.NeedSlice())
                                {
                                    yield return MagicSlicer.DoSlice();
                                }
                            }
                        }
                    }
                }
            }

            if (scene.toPrepool != null)
            {
                // No yield appears inside this try because C# forbids yield return in a try that
                // has a catch. An exception logs an error, drops the remaining prepool entries and
                // moves on to the dynamic instances.
                try
                {
                    var prepoolForAssets = PoolingReference.GetPrepoolForAssets(scene.toPrepool.SelectMany(asset => SingletonScriptableObject<AssetMapper>.Instance.GetResourceForAsset(asset)).ToList());
                    if (LoadingSettings.Verbose)
                    {
                    }

                    foreach (PrepoolData poolData in prepoolForAssets)
                    {
                        if (poolData != null)
                            PrePool(poolData, dependencies: true);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Preloading - Failed to prepool the assets of {scene.name}. EXCEPTION :\n{e}");
                }
            }

            foreach (DynamicReferenceInstance dynamicInstance in scene.toLoadDynamic)
            {
                if (!CheckInstanceGeneratedState(dynamicInstance, spawnerIDs, doNotSpawnIDs))
                    continue;

                if (!dynamicInstance.IsLoaded)
                {
                    // Waits for the Addressables load before Holder is read. If the load does not
                    // produce a holder, the instance is logged and skipped.
                    yield return LoadDynamicInstance(dynamicInstance);

                    if (dynamicInstance.Holder == null)
                    {
                        Debug.LogError("Preload - Failed to get IDynamicReferenceHolder for " + dynamicInstance.DebugName + " in scene " + scene.name + ".");
                        continue;
                    }
                }

                // The instance ID is applied before the holder is asked for its dynamic
                // references, and those references are prepooled together with their dependencies.
                dynamicInstance.Holder.SetIDAndRefresh(dynamicInstance.ID);
                foreach (PrepoolData p in PoolingReference.GetPrepoolForAssets(dynamicInstance.Holder.GetDynamicReferences()))
                {
                    if (p != null)
                        PrePool(p, dependencies: true);
                }
            }

            //Wait Prepooling done
            while (ResourceManager.CurrentlyPrepooling.Count > 0)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Only puts the prefab into the Addressables cache; nothing is instantiated or counted in
        /// References. An invalid handle ends silently, while a failed load is logged.
        /// </summary>
        private IEnumerator LoadDynamicInstance(DynamicReferenceInstance dynamicInstance)
        {
            if (dynamicInstance == null || dynamicInstance.AssetReference == null)
            {
                Debug.LogError("Preloading - Couldn't load a null DynamicReference.");
                yield break;
            }

            AsyncOperationHandle loading = dynamicInstance.AssetReference.LoadAssetAsync<GameObject>();
            if (LoadingSettings.Verbose)
            {
            }

            if (!loading.IsValid())
            {
                yield break;
            }

            yield return loading;

            //We don't prepool dynamic reference, we only load it, so it's in cache and we can GetInstantiate it when needed
            if (loading.Status == AsyncOperationStatus.Failed)
            {
                Debug.LogError($"Preloading - Failed to load DynamicRef {dynamicInstance.DebugName}. EXCEPTION :\n{loading.OperationException}");
                yield break;
            }

            if (LoadingSettings.Verbose)
            {
            }
        }

        /// <summary>
        /// Instances with Category above 0 must appear in spawnerIDs when that list is given, and
        /// null disables that filter. doNotSpawnIDs excludes an instance of any category. Example:
        /// Category 2 and ID 7 with spawnerIDs [3, 5] gives false, and Category 0 and ID 7 with
        /// doNotSpawnIDs [7] also gives false.
        /// </summary>
        private bool CheckInstanceGeneratedState(DynamicReferenceInstance dynamicInstance, List<int> spawnerIDs, List<int> doNotSpawnIDs)
        {
            if (dynamicInstance.Category > 0 && spawnerIDs != null)
            {
                if (!spawnerIDs.Contains(dynamicInstance.ID))
                {
                    return false;
                }
            }

            if (doNotSpawnIDs != null)
            {
                if (doNotSpawnIDs.Contains(dynamicInstance.ID))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Synchronous counterpart of PreLoadSceneAsync. Preload() runs without slicing, and the
        /// scene and dynamic prepool lists come from PoolingReference. The only part that waits is
        /// the final loop on CurrentlyPrepooling.
        /// </summary>
        public IEnumerator PreLoadScene(LevelDescriptor scene, List<int> spawnerIDs = null)
        {
            // PreLoad assets indicated as to preload
            if (scene.toLoadInScenes != null)
            {
                foreach (var preload in scene.toLoadInScenes)
                {
                    if (ResourceManager.AddPreLoadReference(preload))
                    {
                        foreach (var preLoadable in preload.toPreLoad)
                        {
                            if (preLoadable != null)
                                preLoadable.Preload();
                        }
                    }
                }
            }

            //PreLoad Prepool if not null
            if (scene.toPrepool != null)
            {
                foreach (PrepoolData ps in PoolingReference.GetPrepoolForScene(scene))
                {
                    if (ps != null)
                        PrePool(ps);
                }
            }

            //PreLoad DynamicPrepool if not null
            foreach (PrepoolData d in PoolingReference.GetDynamicPrepoolForScene(scene, spawnerIDs))
            {
                if (d != null)
                    PrePool(d);
            }

            //Wait Prepooling done
            while (ResourceManager.CurrentlyPrepooling.Count > 0)
            {
                yield return null;
            }

            yield break;
        }

        #endregion

        #region Prepool

        //This is where the game load items and instantiate them, it is surrounded with semaphore to transform theses
        //Instantiate into a one frame at a time operation. That way the CPU spike are decreased. 
        public void PrePool(
            PrepoolData reference,
            Action callback = null,
            bool force = false,
            List<PrepoolData> waitFor = null,
            bool dependencies = true)
        {
            if (LoadingSettings.Verbose)
            {
            }

            //Check if it's currently being prepooled, if so we wait for this operation to end or error.... this will avoid calling this runtime resource multiple fcking times for the same behavior
            if (!ResourceManager.CurrentlyPrepooling.Contains(reference) && !ResourceManager.PrepoolErrorList.Contains(reference))
            {
                // Null or prefab-less data is reported as a failed pooling, which only removes it
                // from CurrentlyPrepooling if it is there. The callback is never run on these
                // paths.
                if (reference == null)
                {
                    OnPooled(null, false);
                    return;
                }

                if (reference.prefab == null)
                {
                    OnPooled(reference, false);
                    return;
                }

                // Only the top-level call creates waitFor and registers the callback. Dependency
                // calls reuse the same list, so the callback waits for the main asset and every
                // dependency that starts a DoPrePoolAsync. Example: asset A depends on B and C,
                // and B is already counted, so waitFor holds [A, C] and the callback runs after
                // both finish plus one slice.
                if (waitFor == null)
                {
                    waitFor = new List<PrepoolData>();
                    if (callback != null)
                    {
                        MagicSlicer.AddCustom(WaitToBeLoaded(waitFor, callback));
                    }
                }

                // check if asset don't already have a reference =
                // Asset can already have a reference if it has been pooled and instantiate in scene,
                // but not unloaded because we count the nb of instance and unload only when all of them are unloaded
                if (!ResourceManager.References.TryGetValue(reference.prefab.Guid, out MagicAssetRefCounter value) || force)
                {
                    if (LoadingSettings.Verbose)
                    {
                    }
                    // The data is added before its coroutine is queued, so a repeated PrePool call
                    // for it takes the else branch below and only waits.
                    ResourceManager.CurrentlyPrepooling.Add(reference);
                    waitFor.AddUniqueList(reference);
                    MagicSlicer.AddCustom(DoPrePoolAsync(reference, waitFor));
                }
                else
                {
                    // The GUID is already loaded, so only its count rises. OnPooled with false
                    // just clears any CurrentlyPrepooling entry for this data.
                    value.AddReference();
                    OnPooled(reference, false);

                    //We need to pop one right now if we're in game to 0ms bug
                    CheckRefillNextFrame(reference.prefab);
                }

                if (dependencies)
                {
                    // Dependencies are handled one level deep because the recursive call passes
                    // false. A dependency that already has a counter gets AddReference and a pool
                    // refill instead of a new prepool.
                    if (SingletonScriptableObject<AssetMapper>.Instance != null)
                    {
                        foreach (MagicAsset m in SingletonScriptableObject<AssetMapper>.Instance.GetResourceForAsset(reference.prefab))
                        {
                            if (m == reference.prefab)
                                continue; //avoid loop
                            string guid = m.Guid;
                            if (!ResourceManager.References.TryGetValue(guid, out var refCounter))
                            {
                                PrepoolData poolDataAsset = PoolingReference.GetPrepoolInfo(m);
                                if (poolDataAsset != null)
                                {
                                    PrePool(poolDataAsset, null, false, waitFor, false);
                                }
                            }
                            else if (refCounter != null)
                            {
                                refCounter.AddReference();
                                CheckRefillNextFrame(m);
                            }
                        }
                    }
                }
            }
            else
            {
                // The data is already prepooling or is in the error list. Only the callback is
                // queued, and no count is changed. For errored data the wait ends at once and the
                // callback runs after one slice.
                if (callback != null)
                {
                    MagicSlicer.AddCustom(WaitToBeLoaded(reference, callback));
                }
            }
        }

        //Refill on next frame if we're in play
        private void CheckRefillNextFrame(MagicAsset m)
        {
            // Defers the pool refill by one frame through RunNextFrame.
            MagicUtility.RunNextFrame(() =>
            {
                PoolManager.RefillPoolIfNeeded(m);
            });
        }

        /// <summary>
        /// Polls once per frame until the data leaves CurrentlyPrepooling, then yields one slice
        /// before running the callback.
        /// </summary>
        private IEnumerator WaitToBeLoaded(PrepoolData reference, Action callback)
        {
            if (callback != null)
            {
                while (ResourceManager.CurrentlyPrepooling.Contains(reference))
                {
                    yield return null;
                }

                yield return MagicSlicer.DoSlice();

                callback();
            }
        }

        /// <summary>
        /// Polls the shared waitFor list, which is emptied by DoPrePoolAsync, so the callback runs
        /// once every tracked prepool has finished.
        /// </summary>
        private IEnumerator WaitToBeLoaded(List<PrepoolData> waitFor, Action callback)
        {
            if (callback != null)
            {
                while (waitFor.Count > 0)
                {
                    yield return null;
                }

                yield return MagicSlicer.DoSlice();

                callback();
            }
        }

        private IEnumerator DoPrePoolAsync(PrepoolData reference, List<PrepoolData> listLoad)
        {
            while (!IsReadyForPrepool())
            {
                yield return null;
            }

            // Set after the gate opens, so Update and other queued prepools see prepooling in
            // progress.
            status = ResourcesStatus.Prepooling;

            // Invalid data goes into PrepoolErrorList, so PrePool never queues it again. It is
            // still removed from listLoad so that callbacks waiting on the shared list can fire.
            if (reference == null || reference.prefab == null || !reference.prefab.RuntimeKeyIsValid())
            {
                PoolingEndedForData(reference);
                ResourceManager.PrepoolErrorList.Add(reference);
                listLoad.Remove(reference);
                yield break;
            }

            if (LoadingSettings.Verbose)
            {
            }

            string guid = reference.prefab.Guid;
            GameObject localGo = null;
            bool assetLoaded = false;
            if (!ResourceManager.References.TryGetValue(guid, out MagicAssetRefCounter refCounter))
            {
                // The counter is registered before the load completes, so a PrePool call for other
                // data with the same GUID adds a reference instead of starting a second load.
                refCounter = new MagicAssetRefCounter(reference.prefab);
                ResourceManager.References.Add(guid, refCounter);
                AsyncOperationHandle op = new AsyncOperationHandle();
                bool errorInLoadAsync = false;
                // A synchronous throw is caught here, away from the yield loop, because C# does
                // not allow yield inside a try that has a catch. The default handle is invalid,
                // which ends the wait loop immediately.
                try
                {
                    op = refCounter.Asset.LoadAssetAsync();
                }
                catch (Exception e)
                {
                    errorInLoadAsync = true;
                }

                while (!errorInLoadAsync && (op.IsValid() && !op.IsDone))
                {
                    if (LoadingSettings.Verbose)
                    {
                    }

                    yield return null;
                }

                try
                {
                    if (errorInLoadAsync || !op.IsValid() || op.Status != AsyncOperationStatus.Succeeded)
                    {
                        assetLoaded = false;
                    }
                    else
                    {
                        localGo = op.Result as GameObject;
                        assetLoaded = true;
                        if (LoadingSettings.Verbose)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    assetLoaded = false;
                }
            }
            else
            {
                // Reached when the GUID already has a counter, for example after PrePool with
                // force. The loaded asset is reused and one more reference is counted.
                refCounter.AddReference();
                localGo = refCounter.Asset.Asset as GameObject;
                if (LoadingSettings.Verbose)
                {
                }

                assetLoaded = true;
            }

            // A load that succeeds but does not yield a GameObject keeps its counter and is
            // reported as a failure. A load that fails removes its counter and releases the handle
            // when the handle is valid.
            if (assetLoaded && localGo != null)
            {
                if (LoadingSettings.Verbose)
                {
                }

                var routine = InstantiatePool(reference, localGo, guid);

                while (routine.MoveNext())
                {
                    yield return routine.Current;
                    if (MagicSlicer.NeedSlice())
                    {
                        yield return MagicSlicer.DoSlice();
                    }
                }
            }
            else
            {
                //If loading failed, remove the reference.
                if (!assetLoaded)
                {
                    ResourceManager.References.Remove(guid);
                    if (reference.prefab.asset.IsValid())
                        reference.prefab.asset.ReleaseAsset();
                }
                OnPooled(reference, false);
            }

            // Completion order: the data leaves the shared wait list, then CurrentlyPrepooling
            // (which may fire NotifyPrepoolOver), and then NotifyPrepooled is sent.
            listLoad.Remove(reference);
            PoolingEndedForData(reference);
            LoadSchedulerNotifier.NotifyPrepooled(reference.prefab);
        }


        /// <summary>
        /// Creates GetNbPrepool copies. The source is deactivated before each Instantiate so the
        /// copy starts inactive, and it is reactivated afterwards. A copy without PooledObject is
        /// destroyed, and no further copies are made.
        /// </summary>
        private IEnumerator InstantiatePool(PrepoolData poolInfo, GameObject prefab, string guid)
        {
            if (LoadingSettings.Verbose)
            {
            }

            for (int i = 0; i < poolInfo.GetNbPrepool(); i++)
            {
                prefab.SetActive(false);
                GameObject go = UnityEngine.Object.Instantiate(prefab, poolingPosition, Quaternion.identity);
                PooledObject refer = go.GetComponent<PooledObject>();
                if (refer != null)
                {
                    refer.ReferenceGUID = guid;
                    PoolManager.AddToPool(poolInfo.prefab, refer, out Pool p);
                    // The pool ID is left null when AddToPool returns no pool.
                    refer.poolID = p?.poolID;
                    refer.instanceIndex = i;
                    refer.instanceID = go.GetInstanceID();

                    var onAddRoutine = refer.OnAddToPool(poolInfo, OnPooled);
                    while (onAddRoutine.MoveNext())
                    {
                        yield return onAddRoutine.Current;

                        // With forced gameplay slicing on and a player in a loaded scene, slices
                        // happen on every step of OnAddToPool for copy indices divisible by the
                        // setting. Example: with a setting of 4, slices happen for indices 0, 4
                        // and 8. Otherwise slicing is adaptive through NeedSlice.
                        if (SingletonNoEdit<MagicSlicer>.singleton.forceSliceBetweenInstantiateDuringGameplay && SingletonNoEdit<LoadScheduler>.singleton.AtLeastOnePlayerInLoadedScenes)
                        {
                            if (i % SingletonNoEdit<MagicSlicer>.singleton.forceSliceBetweenInstantiateDuringGameplayEveryXInstance == 0)
                            {
                                yield return MagicSlicer.DoSlice();
                            }
                        }
                        else if (MagicSlicer.NeedSlice())
                        {
                            yield return MagicSlicer.DoSlice();
                        }
                    }

                    prefab.SetActive(true);
                    LoadingSettings.completeLoadingData.ObjectPooled();
                }
                else
                {
                    prefab.SetActive(true);
                    UnityEngine.Object.Destroy(go);
                    yield break;
                }
            }
        }


        /// <summary>
        /// Passed to OnAddToPool as its completion callback. Each success raises the per-prefab
        /// count in currentlyPooled, starting at 1, so two successes for one prefab leave 2. A
        /// failure only ends prepooling for the data.
        /// </summary>
        private void OnPooled(PrepoolData data, bool poolOk)
        {
            int nb = 1;
            if (poolOk)
            {
                if (SingletonNoEdit<ResourceManager>.singleton.currentlyPooled.TryGetValue(data.prefab, out nb))
                {
                    SingletonNoEdit<ResourceManager>.singleton.currentlyPooled[data.prefab] = ++nb;
                }
                else
                {
                    nb = 1;
                    SingletonNoEdit<ResourceManager>.singleton.currentlyPooled.Add(data.prefab, nb);
                }
                if (LoadingSettings.Verbose)
                {
                }
            }
            else
            {
                PoolingEndedForData(data);
            }
        }

        /// <summary>
        /// Removes the data only if it is present, so repeated calls for the same data trigger
        /// CheckPrepoolOver once per real removal.
        /// </summary>
        private void PoolingEndedForData(PrepoolData data)
        {
            if (ResourceManager.CurrentlyPrepooling.Contains(data))
            {
                ResourceManager.CurrentlyPrepooling.Remove(data);
                CheckPrepoolOver();
            }

            if (LoadingSettings.Verbose)
            {
            }
        }

        /// <summary>
        /// Clears the list without sending NotifyPrepoolOver. Coroutines polling the list stop
        /// waiting, while DoPrePoolAsync coroutines already running continue.
        /// </summary>
        public void CleanPrePoolingList()
        {
            ResourceManager.CurrentlyPrepooling.Clear();
        }

        /// <summary>
        /// Fires whenever a removal leaves the list empty, so it can fire more than once during a
        /// scene load.
        /// </summary>
        private void CheckPrepoolOver()
        {
            if (ResourceManager.CurrentlyPrepooling.Count <= 0)
            {
                LoadSchedulerNotifier.NotifyPrepoolOver();
            }
        }

        #endregion Prepool

        #region Unload

        public void Unload(List<PrepoolData> toUnload, Action callback = null, bool force = false)
        {
            PrepoolData lastData = null;

            // A null list still invokes the callback, synchronously.
            if (toUnload == null)
            {
                if (callback != null)
                {
                    callback();
                }

                return;
            }

            foreach (PrepoolData data in toUnload)
            {
                if (data == null)
                {
                    continue;
                }

                if (lastData == null || data.GetNbPrepool() > lastData.nbPrepool)
                {
                    lastData = data;
                }

                //Check if already unloaded
                if (SingletonNoEdit<LoadScheduler>.singleton.CanBeUnloaded(data))
                {
                    Unload(data, null, force);
                }
                else
                {
                    PoolManager.ReleaseUsedInPoolOfAsset(data.prefab);
                }
            }

            if (callback != null)
            {
                callback();
            }
        }

        /// <summary>
        /// The early returns skip the callback. RemoveReference runs before force is checked, so
        /// the count drops even on a forced unload. The asset, pool and counter are removed
        /// together when it returns true or force is set.
        /// </summary>
        public void Unload(PrepoolData poolInfo, Action callback = null, bool force = false)
        {
            if (poolInfo == null || poolInfo.prefab == null || !SingletonNoEdit<LoadScheduler>.singleton.CanBeUnloaded(poolInfo))
            {
                return;
            }

            if (!poolInfo.prefab.RuntimeKeyIsValid())
            {
                return;
            }

            string guid = poolInfo.prefab.Guid;
            if (!ResourceManager.References.ContainsKey(guid))
            {
                return;
            }

            if (LoadingSettings.Verbose)
            {
            }

            if (ResourceManager.References[guid].RemoveReference() || force)
            {
                poolInfo.prefab.asset.ReleaseAsset();
                PoolManager.DeletePool(poolInfo.prefab);
                ResourceManager.References.Remove(guid);
            }
            else
            {
                if (LoadingSettings.Verbose)
                {
                }
            }

            // Every dependency still in References is unloaded with the same force flag, whether
            // or not the main asset was released, and each of those recurses through AssetMapper
            // in turn.
            if (SingletonScriptableObject<AssetMapper>.Instance != null)
            {
                foreach (MagicAsset m in SingletonScriptableObject<AssetMapper>.Instance.GetResourceForAsset(poolInfo.prefab))
                {
                    if (m == poolInfo.prefab)
                        continue; //avoid loop
                    string dependencyGuid = m.Guid;
                    if (ResourceManager.References.TryGetValue(dependencyGuid, out _))
                    {
                        PrepoolData poolData = PoolingReference.GetPrepoolInfo(m);
                        Unload(poolData, null, force);
                    }
                }
            }

            if (callback != null)
            {
                callback();
            }
        }

        #endregion Unload
    }
}
