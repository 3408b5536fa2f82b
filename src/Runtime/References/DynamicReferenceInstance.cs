/*
 * Serializable record of one dynamic reference: an instance id, a MagicAsset built from a guid and
 * an optional spawner category, with lazy lookup of the IDynamicReferenceHolder on the referenced
 * prefab.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using Magic.Packages.MelraDex.Runtime;
using UnityEngine.AddressableAssets;
using System;
using UnityEngine.Serialization;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [Serializable]
    public class DynamicReferenceInstance
    {
        [SerializeField]
        private int id;
        [SerializeField]
        private MagicAsset asset;

        [SpawnerCategories]
        [SerializeField]
        private int category = -1;
        public DynamicReferenceInstance(string guid, int instanceID, int category = -1)
        {
            id = instanceID;
            asset = new MagicAsset(guid);
            this.category = category;
        }
        public string DebugName =>
            asset != null ? asset.Guid + " : " + asset.AssetName : "NullAsset";

        IDynamicReferenceHolder holder;
        public IDynamicReferenceHolder Holder
        {
            get
            {
                if (holder == null)
                {
                    // The explicit cast needs the asset to be a GameObject or null; a holder found
                    // in any child, inactive ones included, is cached, while a failed search is
                    // logged and retried on each later access.
                    var gm = (GameObject)asset.Asset;
                    if (gm != null)
                    {
                        holder = gm.GetComponentInChildren<IDynamicReferenceHolder>(true);
                        if (holder == null)
                        {
                            Debug.LogError("Couldn't get 'IDynamicReferenceHolder' ($" + DebugName + ")");
                        }
                    }
                }
                return holder;
            }
        }
        public IDynamicReferenceHolder EditorHolder
        {
            get => null;
        }
        /// <summary>
        /// True only after Holder has found and cached a component.
        /// </summary>
        public bool IsLoaded => holder != null;
        public AssetReference AssetReference => asset.asset;
        public int ID => id;
        public string Guid => asset.Guid;
        public int Category
        {
            get => category;
            set
            {
                // Values outside the category name list become -1: with three names, 2 is kept
                // while 3 or -5 give -1; the constructor sets the field without this check.
                if (value >= SpawnerCategories.GetInstance().categoryNames.Count || value < 0)
                    category = -1;
                else
                    category = value;
            }
        }
        private bool ShowCanSpawnIfCategory()
        {
            return Category != -1;
        }
    }
}
