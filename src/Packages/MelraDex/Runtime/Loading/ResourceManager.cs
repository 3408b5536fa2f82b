/*
 * Keeps the loading system's shared bookkeeping on one singleton: guid-keyed counters for loaded
 * assets, reference-counted preload entries, loaded level descriptors, pool counts per MagicAsset,
 * registered dynamic-reference keys, and the lists of in-flight Addressables loads and prepool
 * jobs. Static members reach this state through singleton or singletonNoGet. The guid dictionary,
 * the dynamic-reference set and the loading and prepool lists exist from construction, but the
 * preload, level and pooled containers exist only after Awake, so those calls must come after it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using SceneReference = Magic.SceneManagement.SceneReference;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    /// <summary>
    /// Singleton keeping track of loaded resources, levels and pools.
    /// </summary>
    public class ResourceManager : SingletonNoEdit<ResourceManager>
    {
        /// <summary>
        /// Container for all of the objects that are currently loaded.
        /// </summary>
        public static Dictionary<string, MagicAssetRefCounter> References => singleton.references;
        /// <summary>
        /// Keyed by guid string; each value pairs the asset reference with a Counter of how many
        /// sources hold it.
        /// </summary>
        private readonly Dictionary<string, MagicAssetRefCounter> references = new Dictionary<string, MagicAssetRefCounter>();

        /// <summary>
        /// One PreLoadableRefCounter per distinct prefab, matched with == on prefab in both
        /// AddReference and RemoveRef.
        /// </summary>
        private List<PreLoadableRefCounter> currentlyLoaded;

        /// <summary>
        /// Container for all of the LevelDescriptors that are currently loaded.
        /// </summary>
        public List<LevelDescriptor> currentlyLoadedLevels;

        /// <summary>
        /// Container for all of the MagicAssets that are currently pooled.
        /// </summary>
        internal Dictionary<MagicAsset, int> currentlyPooled;

        /// <summary>
        /// Keys built by GetDynamicReferenceID from a reference's Guid and ID.
        /// </summary>
        private HashSet<string> alreadyLoadedDynamicRefs = new HashSet<string>();

        private readonly List<AsyncOperationHandle<GameObject>> currentlyLoadingObjects = new List<AsyncOperationHandle<GameObject>>();
        internal static List<AsyncOperationHandle<GameObject>> CurrentlyLoadingObjects => singleton.currentlyLoadingObjects;

        private readonly List<PrepoolData> currentlyPrepooling = new List<PrepoolData>();
        internal static List<PrepoolData> CurrentlyPrepooling => singleton.currentlyPrepooling;

        private readonly List<PrepoolData> prepoolErrorList = new List<PrepoolData>();

        internal static List<PrepoolData> PrepoolErrorList => singleton.prepoolErrorList;

        public const string groupSaveEditor = "EditorOpenSceneGroup";
        
        /// <summary>
        /// Initializes the loaded, level and pooled containers.
        /// </summary>
        [Magic.SceneManagement.SceneManagement("Maybe a ref loading is missing here")]
        public override void Awake()
        {
            base.Awake();
            currentlyLoaded = new List<PreLoadableRefCounter>();
            currentlyLoadedLevels = new List<LevelDescriptor>();
            currentlyPooled = new Dictionary<MagicAsset, int>();
        }
        public static bool IsLevelCurrentlyLoaded(LevelDescriptor level)
        {
            // Any exception while reaching the singleton or its list, such as a null reference
            // before Awake, is swallowed and reported as false.
            try
            {
                if (singletonNoGet.currentlyLoadedLevels.Contains(level)) return true;
            }
            catch (System.Exception)
            {
                
            }
            return false;
        }
        internal static bool AddPreLoadReference(PreLoadData preLoadData)
        {
            return singletonNoGet.AddReference(preLoadData);
        }
        /// <summary>
        /// Returns true only when the prefab had no counter yet and a new one was added; a repeat
        /// call for the same prefab increments the existing counter and returns false, so two calls
        /// with one prefab give true then false.
        /// </summary>
        private bool AddReference(PreLoadData preLoadData)
        {
            int i = currentlyLoaded.FindIndex(r => r.reference.prefab == preLoadData.prefab);

            if(i >= 0)
            {
                currentlyLoaded[i].AddReference();
            }
            else
            {
                currentlyLoaded.Add(new PreLoadableRefCounter(preLoadData));
                return true;
            }

           
            return false;
        }
        internal static void RemovePreLoadRef(PreLoadData preLoadData)
        {
            singletonNoGet.RemoveRef(preLoadData);
        }
        internal void RemoveRef(PreLoadData preLoadData)
        {
            bool removeRef = false;

            int index = currentlyLoaded.FindIndex(r => r.reference.prefab == preLoadData.prefab);
            if(index >= 0)
            {
                // The argument is replaced with the stored PreLoadData so the unload below walks
                // the toPreLoad list registered on first add, not the caller's copy; an unknown
                // prefab leaves removeRef false and nothing happens.
                preLoadData = currentlyLoaded[index].reference;
                removeRef = currentlyLoaded[index].RemoveReference();
            }

            // The counter's RemoveReference result decides removal; when true the entry is dropped
            // and each non-null IPreLoadable it listed gets DoUnload.
            if (removeRef)
            {
                currentlyLoaded.RemoveAt(index);

                foreach (IPreLoadable item in preLoadData.toPreLoad)
                {
                    if (item != null) item.DoUnload();
                }
            }
        }
        static string GetDynamicReferenceID(DynamicReferenceInstance dynamicReference)
        {
            // String concatenation with no separator, so a Guid rendered as "ab" with ID 12 gives
            // "ab12".
            return dynamicReference.Guid + dynamicReference.ID;
        }
        internal static bool IsDynamicReferenceRegistered(DynamicReferenceInstance dynamicReference)
        {
            return singletonNoGet.alreadyLoadedDynamicRefs.Contains(GetDynamicReferenceID(dynamicReference));
        }
        internal static bool RegisterDynamicReference(DynamicReferenceInstance dynamicReference)
        {
            string id = GetDynamicReferenceID(dynamicReference);
            // HashSet.Add returns false when the key is already present, so this reports whether
            // the reference was newly registered; Remove below likewise returns false for an
            // unknown key.
            return singletonNoGet.alreadyLoadedDynamicRefs.Add(id);
        }
        internal static bool UnregisterDynamicReference(DynamicReferenceInstance dynamicReference)
        {
            string id = GetDynamicReferenceID(dynamicReference);
            return singletonNoGet.alreadyLoadedDynamicRefs.Remove(id);
        }

        /// <summary>
        /// Fetches the asset's PrepoolData from PoolingReference and reports whether
        /// CurrentlyPrepooling contains it; a null asset or one without prepool info logs an error
        /// and returns false.
        /// </summary>
        public static bool IsAssetCurrentlyPooling(MagicAsset asset)
        {
            if (asset != null)
            {
                PrepoolData d = PoolingReference.GetPrepoolInfo(asset);
                if(d != null)
                {
                    return CurrentlyPrepooling.Contains(d); 
                }
                else
                {
                    Magic.Helpers.MagicDebug.DebugLogError($"IsAssetCurrentlyPooling : no pool for asset {asset}");
                }
            }
            else
            {
                Magic.Helpers.MagicDebug.DebugLogError($"IsAssetCurrentlyPooling : null asset");
            }
            return false;
        }

        /// <summary>
        /// Forwards to PoolManager.CanInstantiate with its first two flags set to true and the
        /// caller's editorCheck, which defaults to true.
        /// </summary>
        public static bool IsAssetReadyToSpawn(MagicAsset asset, bool editorCheck = true)
        {
            return PoolManager.CanInstantiate(asset, true, true, editorCheck);
        }   
    }
}
