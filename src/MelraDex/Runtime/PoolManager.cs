/*
 * Keeps one Pool per asset Guid in a static dictionary and hands out reusable GameObjects that
 * carry a PooledObject component. When no instance can be supplied, it returns a placeholder
 * "error" object, or null. Spawn requests go through InstantiateWithOffset or InstantiateAtPos
 * into EffectiveInstantiate, which pops an inactive object from the pool's available stack and
 * asks ResourceLoader for more when the stack runs low. When the stack is empty and PoolSettings
 * allow it, EffectiveInstantiate spawns directly or asynchronously instead. SetupInstance records
 * each handed-out object in the pool's inUse map under an incrementing counter stored on the
 * object as IndexInCurrentPool, and Release uses that index to push the object back onto the
 * available stack.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Magic.Helpers;
using UnityEngine;
namespace Magic.Packages.MelraDex.Runtime.Loading
{
    using System;
    using UnityEngine.AddressableAssets;
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class PoolManager
    {

        public static Dictionary<string, Pool> Instances => instances;

        /// <summary>
        /// Shared by every method here and exposed through Instances; keys are MagicAsset Guids,
        /// entries are added by EffectiveInstantiate, RefillPoolIfNeeded or AddToPool, and removed
        /// here only by DeletePool.
        /// </summary>
        private static readonly Dictionary<string, Pool> instances = new Dictionary<string, Pool>();

        /// <summary>
        /// Spawn a new instance of the reference prefab
        /// </summary>
        /// <param name="reference">the prefab referecence</param>
        /// <param name="parent">a parent to it (maps position before setting it)</param>
        /// <returns>the instantiated object</returns>
        public static (GameObject, PooledObject) Instantiate(MagicAsset reference, Transform parent = null)
        {
            return Instantiate(reference, Vector3.zero, parent);
        }


        /// <summary>
        /// Through InstantiateWithOffset the position becomes an offset from the parent's world
        /// position, so a parent at (10,0,0) and position (1,2,0) spawn the object at (11,2,0).
        /// </summary>
        public static (GameObject, PooledObject) Instantiate(MagicAsset reference,
            Vector3 position,
            Transform parent = null)
        {
            return InstantiateWithOffset(reference, position, Quaternion.identity, parent);

        }


        /// <summary>
        /// Unlike InstantiateWithOffset, the position is used as a world position unchanged.
        /// </summary>
        public static (UnityEngine.GameObject go, PooledObject pooledComponent) InstantiateAtPos(MagicAsset reference,
            Vector3 position, Quaternion rotation, Transform parent = null)
        {
            if (!reference.RuntimeKeyIsValid())
            {
              return (ErrorPrefab(position, rotation, parent, reference),null);
            }

            return EffectiveInstantiate(reference, position, rotation, parent);

        }
        public static (UnityEngine.GameObject, PooledObject) InstantiateWithOffset(MagicAsset reference,
            Vector3 offset, Quaternion rotation, Transform parent = null)
        {
            var totalOffset = offset;
            if (parent != null)
            {
                // Only the parent's position is added; its rotation and scale do not affect where
                // the offset lands.
                totalOffset += parent.position;
            }
           

            if (!reference.RuntimeKeyIsValid())
            {

                return (ErrorPrefab(totalOffset, Quaternion.identity, parent,reference), null);
            }


            return EffectiveInstantiate(reference, totalOffset, rotation, parent);

        }

        /// <summary>
        /// Returns the spawned object with its PooledObject, or the ErrorPrefab placeholder with a
        /// null component, which lets callers tell the two outcomes apart.
        /// </summary>
        private static (GameObject, PooledObject) EffectiveInstantiate(MagicAsset reference,
            Vector3 position,
            Quaternion rotation, Transform parent = null)
        {
            if (reference == null ||
                string.IsNullOrEmpty(reference.Guid)) return (ErrorPrefab(position, rotation, parent,reference), null);
            bool newPoolCreated = false;
            GameObject errorPrefab = null;
            if (!instances.TryGetValue(reference.Guid, out var pool))
            {
                // Created up front because the not-allowed, fixed-size and asynchronous branches
                // below all return this same placeholder for a pool that did not exist yet.
                errorPrefab = ErrorPrefab(position, rotation, parent, reference);
                if (!PoolSettings.AllowCreateNewPool)
                {
                    return (errorPrefab, null);
                }
                pool = new Pool();
                pool.reference = reference;
                // The pool is registered before the load is requested, so later calls for the same
                // Guid find it and skip this branch while loading is still pending.
                instances.Add(reference.Guid, pool);

                _ = ResourceLoader.singleton.LoadSingle(reference, chargeInstance: false);

                newPoolCreated = true;
            }

            PooledObject instance = null;
            if (pool.available.Count != 0)
            {
                //first check the already available 
                while (instance == null && pool.HaveAvailable)
                {
                    // Popped entries are dropped for good. A destroyed object keeps the loop
                    // going. One still active in the hierarchy is discarded too, such as an object
                    // tagged CleanRelease that Release left active. Only inactive, live objects
                    // are handed out.
                    instance = pool.available.Pop();
                    if (instance && instance.gameObject.activeInHierarchy)
                    {
                        instance = null;
                    }
                }

                // Checked after the pop, so the counts already exclude the object just taken.
                EffectiveRefillPoolIfNeeded(reference, pool);
            }
            else
            {
                // Empty stack: a fixed-size pool spawns nothing new and the caller gets the
                // placeholder.
                if (PoolSettings.FixedSizePool)
                {
                    return (newPoolCreated ? errorPrefab : ErrorPrefab(position, rotation, parent, reference), null);

                }
                // For a pool created by this call the prefab is instantiated asynchronously and
                // InstantiatedRuntime later records it as in use, while the caller immediately
                // receives the placeholder.
                if (newPoolCreated)
                {
                    reference.asset.InstantiateAsync(position, rotation, parent).Completed +=
                        (handle) =>
                        {
                            InstantiatedRuntime(handle.Result, reference);
                        };

                    return (errorPrefab, null);

                }

                // Requests one more charged instance for later calls, then tries a synchronous
                // spawn for this one.
                _ = ResourceLoader.singleton.LoadSingle(reference, chargeInstance: true);
                // Direct spawn needs prepool info for the Guid without forbidDirectSpawn. The
                // loaded asset is preferred over the pool's stored prefab. The identity rotation
                // used here is replaced by the requested rotation in SetupInstance.
                if (PoolingReference.GetPrePoolInfo(reference.Guid, out var prepool) && !prepool.forbidDirectSpawn)
                {
                    if (reference.asset != null
                        && reference.asset.Asset)
                    {
                        instance = ((UnityEngine.GameObject)UnityEngine.Object.Instantiate(reference.asset.Asset, position,
                            Quaternion.identity, parent)).GetComponent<PooledObject>();
                    }
                    else if (pool.prefab)
                    {
                        instance = ((UnityEngine.GameObject)UnityEngine.Object.Instantiate(pool.prefab, position,
                            Quaternion.identity, parent)).GetComponent<PooledObject>();
                    }
                    else
                    {
                        return (ErrorPrefab(position, rotation, parent, reference), null);

                    }

                }
                else
                {
                    return (ErrorPrefab(position, rotation, parent, reference), null);

                }

            }

            // Reached when every popped entry was discarded or the spawned prefab has no
            // PooledObject component.
            if (instance == null)
            {
                return (ErrorPrefab(position, rotation, parent, reference), null);

            }
            // If setup throws, the partly set-up object is passed to Release and the placeholder
            // is returned instead.
            try
            {
                return SetupInstance(position, rotation, parent, instance, pool);

            }
            catch (Exception e)
            {
                Magic.Helpers.MagicDebug.DebugLogError(e.ToString());
                Release(instance);

            }

            return (ErrorPrefab(position, rotation, parent, reference), null);
        }
        /// <summary>
        /// Refills the pool from cache if needed
        /// </summary>
        /// <param name="reference">the reference object</param>
        /// <param name="pool">the pool of the object</param>
        private static void EffectiveRefillPoolIfNeeded(MagicAsset reference, Pool pool)
        {
            //refill pool if needed
            int total = pool.available.Count + pool.inUse.Count + 1; // add +1 as we assume we will use one more
            // Small pools are not topped up: with the default ignoreRefillForSizeUnder of 5, a
            // pool with 2 available and 2 in use gives a total of 5 and returns here.
            if (total <= PoolSettings.Instance.ignoreRefillForSizeUnder)
            {
                return;//nothing to do;
            }
            // With the default ratio 0.4, 3 available and 7 in use give a total of 11 and a
            // threshold of 4.4, so a load is requested. With 5 available and 5 in use the
            // threshold is the same, 5 is above it, and nothing is loaded.
            if (pool.available.Count <= 0 ||
                pool.available.Count <= total * PoolSettings.Instance.ratioRemainingPoolSizeLoadMore)
            {
                _ = ResourceLoader.singleton.LoadSingle(reference, chargeInstance: true);
            }
        }

        /// <summary>
        /// Unlike EffectiveInstantiate, this creates a missing pool regardless of
        /// PoolSettings.AllowCreateNewPool and only starts an uncharged load for it.
        /// </summary>
        public static void RefillPoolIfNeeded(MagicAsset reference)
        {

            if (instances.TryGetValue(reference.Guid, out var pool))
            {
                EffectiveRefillPoolIfNeeded(reference, pool);
            }
            else
            {
                pool = new Pool();
                pool.reference = reference;
                instances.Add(reference.Guid, pool);

                 _=ResourceLoader.singleton.LoadSingle(reference,false);

            }



        }

        /// <summary>
        /// Completion handler for the asynchronous spawn: a result with a PooledObject is recorded
        /// as in use, and a result without one stays in the scene untracked.
        /// </summary>
        private static void InstantiatedRuntime(UnityEngine.GameObject spawned, MagicAsset reference)
        {
            if (spawned && reference != null)
            {
                var pooled = spawned.GetComponent<PooledObject>();
                if (pooled != null)
                {
                    _ = AddToPool(reference, pooled, out _);

                }

            }


        }

        private static (UnityEngine.GameObject, PooledObject) SetupInstance(Vector3 position, Quaternion rotation, Transform parent,
            PooledObject pooledObject, Pool pool)
        {
            var go = pooledObject.gameObject;
            // SetParent keeps the world position by default, and position and rotation are then
            // set in world space, so the object lands at the requested world pose whatever the
            // parent.
            go.transform.SetParent(parent);
            go.transform.position = position;
            go.transform.rotation = rotation;
            // The counter only grows here and in AddToPool, so each handed-out object gets a
            // distinct key that Release later removes; it is reset to 0 only where inUse is
            // cleared.
            pool.inUse[pool.currentCpt] = pooledObject;
            pooledObject.IndexInCurrentPool=pool.currentCpt;

            pool.currentCpt += 1;
            // Activation comes before the OnInstantiate callbacks, so IPooled handlers run on an
            // active object; null entries in AllIPooled are skipped.
            go.SetActive(true);

            for (var i = 0; i < pooledObject.AllIPooled.Count; i++)
            {
                if (pooledObject.AllIPooled[i] != null)
                {
                    (pooledObject.AllIPooled[i] as IPooled).OnInstantiate();
                }
            }

            OnInstantiateSpecialCases(pooledObject);
            return (go, pooledObject);
        }

        /// <summary>
        /// Does the same placement, activation and callbacks as SetupInstance, but adds nothing to
        /// inUse and leaves IndexInCurrentPool unchanged; FakeRelease is its counterpart and
        /// likewise skips the pools.
        /// </summary>
        public static void FakeInstantiate(Vector3 position, Quaternion rotation, Transform parent,
               PooledObject pooledObject)
        {
            
            var go = pooledObject.gameObject;
            go.transform.SetParent(parent);
            go.transform.position = position;
            go.transform.rotation = rotation;
          
            go.SetActive(true);

         

            for (var i = 0; i < pooledObject.AllIPooled.Count; i++)
            {
                if (pooledObject.AllIPooled[i] != null)
                {
                    (pooledObject.AllIPooled[i] as IPooled).OnInstantiate();
                }
            }

            OnInstantiateSpecialCases(pooledObject);
           
        }

        /// <summary>
        /// Returns null when the asset's prepool info sets forbidDirectSpawn. Otherwise it returns
        /// a new empty GameObject named "error" at the scene root with a default transform, because
        /// the position, rotation and parent arguments are not applied.
        /// </summary>
        private static UnityEngine.GameObject ErrorPrefab(Vector3 position, Quaternion rotation, Transform parent, MagicAsset asset)
        {
           
            if (asset!=null)
            {
                if (PoolingReference.GetPrePoolInfo(asset.Guid, out var info))
                {
                    if (info.forbidDirectSpawn)
                    {
                        //should not be spawned
                        return null;
                    }
                }
                
            }
            var go = new UnityEngine.GameObject("error");

            return go;
        }

        /// <summary>
        /// Runs last on spawn, so a recycled object's old trail is wiped once it has been moved;
        /// disabled or destroyed trails are skipped.
        /// </summary>
        private static void OnInstantiateSpecialCases(PooledObject instance)
        {
            //if not cleared : trail renderer show ugly traces
            if (instance.AllTrail == null )
                return;
            for (int i = 0; i < instance.AllTrail.Count; i++)
            {
                if (instance.AllTrail[i] == null)
                    continue;
                if (instance.AllTrail[i].enabled)
                {
                    instance.AllTrail[i].Clear();
                }
            }
        }



        /// <summary>
        /// Add asset to a specific pool outside of instantiating
        /// </summary>
        public static bool AddToPool(MagicAsset reference, PooledObject pooledObject,
            out Pool associatedPool)
        {
            // Returns true only when this call created the pool, which then takes reference.Asset
            // as its prefab. The object is only recorded as in use, not moved or activated.
            // AllowCreateNewPool is not consulted.
            if (pooledObject == null)
            {
                associatedPool = null;
                return false;
            }

            bool firstInit = false;
            if (!instances.TryGetValue(reference.Guid, out var pool))
            {
                pool = new Pool();
                pool.reference = reference;
                pool.prefab = reference.Asset;
                instances[reference.Guid] = pool;
                firstInit = true;
            }


            // Same key scheme as SetupInstance, so a later Release can push this object onto the
            // available stack.
            pool.inUse[pool.currentCpt] = pooledObject;
            pooledObject.IndexInCurrentPool=pool.currentCpt;

            pool.currentCpt += 1;
            associatedPool = pool;
            return firstInit;
        }

        [System.Obsolete("This calls GetComponent to get the pooledObject component. If you already have a reference to the PooledObject it's better to call Release(PooledObject)")]
        public static void Release(GameObject instance, bool forceDestroy = false)
        {
            if (!instance) return;

            // Objects without a PooledObject are destroyed outright; pooled ones go through
            // Release(PooledObject) with the same forceDestroy flag.
            var pooledObject = instance.GetComponent<PooledObject>();
            if (pooledObject == null)
            {
                //normal gameobject
                MagicGameObject.Destroy(instance);
            }
            else
            {
                Release(pooledObject, forceDestroy);
            }

        }
        /// <summary>
        /// Returns true only when IndexInCurrentPool is not -1 and ReferenceGUID maps to a
        /// registered pool; the destroy or deactivate step at the end runs whether or not a pool
        /// was found.
        /// </summary>
        public static bool Release(PooledObject instance, bool forceDestroy = false, bool removeFromInUse = true)
        {
            if (!instance) return false;

            bool foundPool = false;

            if (instances != null)
            {
                if (instance != null)
                {



                    if (instance.IndexInCurrentPool != -1
                        && instance.ReferenceGUID != null
                        && instances.TryGetValue(instance.ReferenceGUID, out var pool) &&
                        pool != null)
                    {
                        // Resetting the index to -1 makes a second Release of the same object fail
                        // the check above, so it is not pushed twice; ReleaseInUseInPool passes
                        // false and clears inUse itself.
                        if (removeFromInUse)
                        {
                            pool.inUse.Remove(instance.IndexInCurrentPool);
                            instance.IndexInCurrentPool = -1;
                        }

                        foundPool = true;
                        if (!forceDestroy)
                        {
                            pool.available.Push(instance);
                        }

                        // Handler exceptions are swallowed so one failing IPooled or onRelease
                        // handler cannot stop the rest of the release; all callbacks run before
                        // deactivation.
                        for (int i = 0; i < instance.AllIPooled.Count; i++)
                        {
                            try
                            {
                                if (instance.AllIPooled[i] != null)
                                {
                                    (instance.AllIPooled[i] as IPooled).OnRelease();
                                }
                            }
                            catch (Exception)
                            {
                                //ignore
                            }
                        }

                        if (instance.onRelease != null)
                        {
                            try
                            {
                                instance.onRelease(instance);
                            }
                            catch (Exception)
                            {
                                //ignore
                            }
                        }



                    }

                    if (forceDestroy)
                    {
                        MagicGameObject.Destroy(instance.gameObject);

                    }
                    else if (instance.tag != "CleanRelease")
                    {
                        // Objects tagged CleanRelease stay active, and EffectiveInstantiate
                        // discards them when they are popped while still active in the hierarchy.
                        instance.gameObject.SetActive(false);
                    }



                }


            }


            return foundPool;
        }


        public static void FakeRelease(PooledObject instance)
        {
            // Runs Release's callbacks and deactivation without touching any pool, so the object
            // is neither removed from inUse nor pushed onto the available stack.
            if (!instance) return;

          

          

                        for (int i = 0; i < instance.AllIPooled.Count; i++)
                        {
                            try
                            {
                                if (instance.AllIPooled[i] != null)
                                {
                                    (instance.AllIPooled[i] as IPooled).OnRelease();
                                }
                            }
                            catch (Exception)
                            {
                                //ignore
                            }
                        }

                        if (instance.onRelease != null)
                        {
                            try
                            {
                                instance.onRelease(instance);
                            }
                            catch (Exception)
                            {
                                //ignore
                            }
                        }

              
               
                    if (instance.tag != "CleanRelease")
                    {
                        
                        
                        instance.gameObject.SetActive(false);
                        
                    }



               

           
        }

        /// <summary>
        /// Force-destroys the in-use objects, destroys everything on the available stack, resets
        /// the pool and removes its Guid; the key removal also runs when no entry existed.
        /// </summary>
        internal static void DeletePool(MagicAsset instance)
        {
            if (instances != null)
            {
                if (instance != null)
                {


                    if (instance.Guid != null
                        && instances.TryGetValue(instance.Guid, out var pool) && pool != null)
                    {
                        ReleaseInUseInPool(pool);


                        // release all
                        foreach (var spawned in pool.available)
                        {
                            if (spawned)
                            {
                                MagicGameObject.Destroy(spawned.gameObject);
                            }
                        }

                        pool.available.Clear();
                        pool.inUse.Clear();
                        pool.currentCpt = 0;
                    }

                    instances.Remove(instance.Guid);
                }


            }


        }

        /// <summary>
        /// Destroys the asset's in-use objects but keeps its available stack and dictionary entry,
        /// so the pool can keep serving spawns.
        /// </summary>
        public static void ReleaseUsedInPoolOfAsset(MagicAsset instance)
        {
            if (instances != null)
            {
                if (instance != null)
                {


                    if (instance.Guid != null
                        && instances.TryGetValue(instance.Guid, out var pool) && pool != null)
                    {
                        ReleaseInUseInPool(pool);

                        // Repeated because ReleaseInUseInPool resets only when inUse was
                        // non-empty, while the counter can be above 0 after every object was
                        // released normally.
                        pool.inUse.Clear();
                        pool.currentCpt = 0;
                    }
                }



            }
        }

        private static void ReleaseInUseInPool(Pool pool)
        {
            if (pool == null || pool.inUse == null) return;

            if (pool.inUse.Count > 0)
            {
                // Iterates a snapshot, so changes to inUse made by release callbacks cannot break
                // the loop; each object is force-destroyed and inUse is cleared once at the end.
                var spawnedArray = pool.inUse.Values.ToArray();
                foreach (var spawned in spawnedArray)
                {
                    PoolManager.Release(spawned, forceDestroy:true, removeFromInUse: false);
                }

                pool.inUse.Clear();
                pool.currentCpt = 0;
            }
        }

        /// <summary>
        /// Check with pool manager if instantiate is possible
        /// </summary>
        public static bool CanInstantiate(MagicAsset reference, bool checkDependencies = true,
            bool nullMeanFalse = true, bool editorCheck = true)
        {
            // A missing reference or empty Guid yields !nullMeanFalse, false by default; nested
            // dependency checks pass false, so such dependencies count as satisfied.
            if (reference == null ||
                string.IsNullOrEmpty(reference.Guid)) return !nullMeanFalse;

            if (!instances.TryGetValue(reference.Guid, out var pool))
            {
                return false;
            }

            

            // Every asset AssetMapper lists for this reference, other than the reference itself,
            // must pass the same check recursively.
            if (checkDependencies && AssetMapper.Instance != null)
            {
                var allAssetJoined = AssetMapper.Instance.GetResourceForAsset(reference);
                for (int i = 0; i < allAssetJoined.Count; i++)
                {
                    if (allAssetJoined[i] == reference)
                        continue; //avoid loop
                    if (!CanInstantiate(allAssetJoined[i], checkDependencies, nullMeanFalse: false, editorCheck: true))
                    {
                        return false;
                    }
                }

            }

            // True only when objects wait on the available stack, even though EffectiveInstantiate
            // could sometimes spawn directly.
            return pool.available.Count > 0;

        }

        /// <summary>
        /// Get the number of instances available in pool
        /// </summary>
        public static int AvailableInPool(MagicAsset reference)
        {
            // Counts the whole available stack, including entries that would be discarded when
            // popped; returns 0 for a null reference, empty Guid or unregistered asset.
            if (reference == null ||
                string.IsNullOrEmpty(reference.Guid)) return 0;

            if (!instances.TryGetValue(reference.Guid, out var pool))
            {
                return 0;
            }
            return pool.available.Count;
        }

        /// <summary>
        /// Get the pool information 
        /// </summary>
        public static string GetPoolInformations()
        {
            // Lists only pools with prepool info, largest first by available plus in-use count,
            // and only those pools add to the total.
            if (Instances == null || Instances.Count <= 0)
                return "=== NO POOL===";
            int totalCapacity = 0;
            var str = new StringBuilder();

            foreach (var keyValuePair in Instances.OrderBy(pool => pool.Value.available.Count + pool.Value.inUse.Count).Reverse().ToList())
            {
              
                try
                {
                    string name = null;
                    // The name comes from the top available object, else the first in-use one,
                    // else the prepool prefab's asset, else "NULL ASSET".
                    if (keyValuePair.Value.HaveAvailable)
                        name = keyValuePair.Value.available.Peek().name;
                    else if (keyValuePair.Value.HaveUsed) name = keyValuePair.Value.inUse.Values.First().name;

                    if (PoolingReference.GetPrePoolInfo(keyValuePair.Key, out var info))
                    {
                        totalCapacity += keyValuePair.Value.CurrentSize;

                        if (string.IsNullOrEmpty(name) && info.prefab.RuntimeKeyIsValid())
                        {
                            name = info.prefab.asset.Asset.name;
                        }
                        else if (string.IsNullOrEmpty(name))
                        {
                            name = "NULL ASSET";
                        }

                        // A CurrentSize of 12 against a GetNbPrepool of 10 produces a POOLWARNING
                        // line instead of a normal one.
                        if (keyValuePair.Value.CurrentSize > info.GetNbPrepool())
                        {
                            //WARNING Pool size is bigger than what was planned.
                            str.Append(
                           $"POOLWARNING : [{keyValuePair.Key} - {name}] has exceeded its assigned pool size ({keyValuePair.Value.CurrentSize}/{info.GetNbPrepool()})\n");

                        }
                        else
                        {
                            str.Append(
                            $"[{keyValuePair.Key} - {name}] ({keyValuePair.Value.CurrentSize}/{info.GetNbPrepool()})\n");

                        }
                      
                    }
                }
                catch (Exception e)
                {
                    // Errors are caught per pool, so one bad entry adds an error line and the
                    // report continues.
                    str.Append("Error during get info : " + e.Message + e.StackTrace);
                }
            }

            // Inserted after the loop because the total is known only then; inserting the total
            // and then the header at index 0 puts the header first.
            str.Insert(0, $"Total Size : {totalCapacity} \n");
            str.Insert(0, "=== Pool Logs === \n");
            return str.ToString();
        }
    }
}
