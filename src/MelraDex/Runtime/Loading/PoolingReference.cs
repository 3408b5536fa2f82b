/*
 * Keeps one project-wide table of PrepoolData, keyed by asset GUID string, and works out which
 * prepool entries a level needs. Unity cannot serialize the dictionary, so OnBeforeSerialize
 * copies it into a GUID-sorted list of entries and OnAfterDeserialize rebuilds it, recreating each
 * MagicAsset from its GUID. The static queries read through Instance. Pool, also defined here, is
 * the runtime container for one asset's instances, split between an available stack and an in-use
 * map.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [CreateAssetMenu(fileName = "PoolingReference", menuName = "Magic/Loading/Pooling Reference", order = 0)]
    public class PoolingReference : SingletonScriptableObject<PoolingReference>, ISerializationCallbackReceiver
    {
        [Serializable]
        class SerializedPoolEntry
        {
            [SerializeField]
            string guid;
            [SerializeField]
            int poolSize;

            public bool forbidDirectSpawn;

            public string Guid => this.guid;
            public int PoolSize => this.poolSize;

            public SerializedPoolEntry(string guid, int poolSize, bool forbidDirectSpawn)
            {
                this.guid = guid;
                this.poolSize = poolSize;
                this.forbidDirectSpawn = forbidDirectSpawn;
            }
        }

        [Serializable]
        class SerializedPoolMap : Dictionary<string, PrepoolData>
        {
            [SerializeField, HideInInspector]
            List<SerializedPoolEntry> serializedContent = new List<SerializedPoolEntry>();

            public void Serialize()
            {
                this.serializedContent.Clear();
                foreach (var kvp in this)
                {
                    // Only nbPrepool and forbidDirectSpawn are stored; the prefab reference is
                    // rebuilt from the key on load.
                    this.serializedContent.Add(new SerializedPoolEntry(kvp.Key, kvp.Value.nbPrepool, kvp.Value.forbidDirectSpawn));
                }

                this.serializedContent.Sort((entryA, entryB) => entryA.Guid.CompareTo(entryB.Guid));
            }

            public void Deserialize()
            {
                this.Clear();
                for (int i = 0; i < this.serializedContent.Count; i++)
                {
                    MagicAsset asset = new MagicAsset(this.serializedContent[i].Guid);
                    // Assigning through the indexer means a GUID repeated in the list keeps its
                    // last entry instead of throwing.
                    this[this.serializedContent[i].Guid] = new PrepoolData(asset, this.serializedContent[i].PoolSize, this.serializedContent[i].forbidDirectSpawn);

                }
            }
        }

        [SerializeField]
        private SerializedPoolMap prepoolList = new SerializedPoolMap();

        public int defaultPoolSize = 5;

        public static Dictionary<string, PrepoolData> GetPrepoolInfos()
        {
            PoolingReference self = Instance;

            if (self == null)
            {
                // When there is no singleton asset, callers get an empty dictionary rather than
                // null.
                return new Dictionary<string, PrepoolData>();
            }
            
            // Returns a copy, so callers can edit the result without changing the stored table.
            return new Dictionary<string, PrepoolData>(self.prepoolList);
        }

        public static void SetPrepoolInfos(Dictionary<string, PrepoolData> prepoolDatas)
        {
            foreach (var kvp in prepoolDatas)
            {
                // Merges: keys already present are overwritten, others are added, and nothing is
                // removed.
                Instance.prepoolList[kvp.Key] = kvp.Value;
            }
        }

        public static PrepoolData GetPrepoolInfo(MagicAsset asset)
        {
            // Keyed by the runtime key's text; an asset with no entry yields null.
            string key = asset.RuntimeKey.ToString();
            PrepoolData prepoolData = null;

            Instance.prepoolList.TryGetValue(key, out prepoolData);

            return prepoolData;
        }

        public static bool GetPrePoolInfo(string guid, out PrepoolData prepoolData)
        {
            return Instance.prepoolList.TryGetValue(guid, out prepoolData);
        }

        static Predicate<PrepoolData> Match(MagicAsset asset)
        {
            return p => p.prefab == (asset);
        }

        public static bool HasPrepoolInfos()
        {
            return (Instance != null && Instance.prepoolList != null && Instance.prepoolList.Count > 0);
        }

        public static List<PrepoolData> GetPrepoolForScene(LevelDescriptor scene)
        {
            return GetPrepoolForAssets(scene.toPrepool);      
        }

        public static List<PrepoolData> GetDynamicPrepoolForScene(LevelDescriptor scene, List<int> spawnerIDs = null, List<int> doNotSpawnIDs = null)
        {
            List<MagicAsset> assetsToPrepool = new List<MagicAsset>();
            //Fetch list assets to pre pool
            for (int i = 0; i < scene.toLoadDynamic.Count; i++)
            {
                DynamicReferenceInstance toSpawn = scene.toLoadDynamic[i];

                if (toSpawn == null || toSpawn.Holder == null)
                {
                    continue;
                }

                // Entries with a Category above 0 are kept only if their ID is in spawnerIDs; when
                // spawnerIDs is null this filter is off. For example, Category 2 with ID 7 and
                // spawnerIDs {3} is skipped.
                if(toSpawn.Category > 0 && spawnerIDs != null && !spawnerIDs.Contains(toSpawn.ID))
                {
                    continue;
                }

                if (doNotSpawnIDs != null && doNotSpawnIDs.Contains(toSpawn.ID))
                {
                    continue;
                }

                // SetIDAndRefresh runs before GetDynamicReferences on each kept entry, so the
                // references are read after the holder has been set to this ID.
                scene.toLoadDynamic[i].Holder.SetIDAndRefresh(toSpawn.ID);
                
                List<MagicAsset> possibleAssets = toSpawn.Holder.GetDynamicReferences();

                assetsToPrepool.AddRange(possibleAssets);
            }

            return GetPrepoolForAssets(assetsToPrepool);
        }

        public static List<MagicAsset> GetDynamicAssetsForScene(LevelDescriptor scene)
        {
            // Unlike GetDynamicPrepoolForScene, this applies no ID filtering and does not call
            // SetIDAndRefresh; duplicates are removed using MagicAsset equality.
            return scene.toLoadDynamic.Where(t => t != null && t.Holder != null).SelectMany(t => t.Holder.GetDynamicReferences()).Distinct().ToList();
        }

        public static List<PrepoolData> GetPrepoolForAssets(List<MagicAsset> assets)
        {
            List<PrepoolData> assetsPrepool = new List<PrepoolData>(assets.Count);

            foreach (var asset in assets)
            {
                // Assets missing from the table add null here.
                assetsPrepool.Add(GetPrepoolInfo(asset));
            }

            // Distinct collapses repeats, so assets sharing one PrepoolData appear once, and any
            // number of unknown assets leave a single null.
            return assetsPrepool.Distinct().ToList();
        }

        public void OnBeforeSerialize()
        {
            this.prepoolList.Serialize();
        }

        public void OnAfterDeserialize()
        {
            this.prepoolList.Deserialize();
        }
    }

    public class Pool
    {
        public string poolID { get; private set; }

        public bool isPersistent;

        public bool HaveAvailable => this.available != null && this.available.Count > 0;
        public bool HaveUsed => this.inUse != null && this.inUse.Count > 0;

        public MagicAsset reference;

        public UnityEngine.Object prefab;

        public readonly Stack<PooledObject> available = new Stack<PooledObject>();

        public readonly Dictionary<int, PooledObject> inUse = new Dictionary<int, PooledObject>();

        /// <summary>
        /// Total instances owned by the pool: idle plus handed out.
        /// </summary>
        public int CurrentSize
        {
            get
            {
                int availableCount = this.available != null ? this.available.Count : 0;
                int used = this.inUse != null ? this.inUse.Count : 0;

                return availableCount + used;
            }
        }

        public int currentCpt { get; set; }

        public Pool()
        {
            // Keeps only the first 8 characters of a fresh GUID string, the hex digits before the
            // first hyphen, as a short pool label.
            this.poolID = System.Guid.NewGuid().ToString().Remove(8);
        }
    }
}
