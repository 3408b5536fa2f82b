using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    /// <summary>
    /// Dependencies for a given AssetID, stored as a list of AssetIDs.
    /// </summary>
    [System.Serializable]
    public class MagicAssetDependency : IComparable<MagicAssetDependency>
    {
        /// <summary>
        /// Hidden in the inspector but still serialized, so it persists with the asset.
        /// </summary>
        [SerializeField][UnityEngine.HideInInspector]
        protected string owner;
        [SerializeField]
        protected List<string> dependencies;

        /// <summary>
        /// The owner AssetID of this entry.
        /// </summary>
        public string Owner { get { return owner; } }

        /// <summary>
        /// The number of other AssetIDs that this entry depends on.
        /// </summary>
        public int Count { get { return dependencies.Count; } }

        public string this[int index]
        {
            get { return dependencies[index]; }
            // Writes straight into the stored list with no re-sort, so a list built sorted can
            // lose its order.
            set { dependencies[index] = value; }
        }

        /// <summary>
        /// Create a new, empty entry for a given owner AssetID.
        /// </summary>
        public MagicAssetDependency(string owner)
        {
            this.owner = owner;
            this.dependencies = new List<string>();
        }

        /// <summary>
        /// Create an entry with the given list of dependencies.
        /// </summary>
        public MagicAssetDependency(string owner, List<string> sourceList)
        {
            // Keeps the source order; only the MagicAsset constructor sorts, so indexing differs
            // between the two constructors.
            this.owner = owner;
            dependencies = new List<string>();
            foreach(var s in sourceList)
            {
                dependencies.Add(s);
            }
        }

        /// <summary>
        /// Create an entry with the given list of dependencies.
        /// </summary>
        public MagicAssetDependency(string owner, List<MagicAsset> magicAssets)
        {
            this.owner = owner;
            dependencies = magicAssets.Select(asset => asset.Guid).ToList();
            // Sorted with the default culture-sensitive string comparer, so entries are ordered by
            // guid text.
            dependencies.Sort();
        }

        /// <summary>
        /// Get a copy of all dependency guids.
        /// </summary>
        public List<string> GetDependenciesGuids()
        {
            return new List<string>(dependencies);
        }

        /// <summary>
        /// Get a copy of all dependency AssetIDs.
        /// </summary>
        public List<MagicAsset> GetDependencies()
        {
            List<MagicAsset> res = new List<MagicAsset>();
            foreach(var dependencyGuid in dependencies)
            {
                MagicAsset asset = new MagicAsset(dependencyGuid);
                res.Add(asset);
            }
            return res;
        }

        /// <summary>
        /// Check if a given AssetID is in the dependencies list for this owner.
        /// </summary>
        public bool Contains(string asset)
        {
            // Linear scan with exact, case-sensitive string equality.
            return dependencies.Contains(asset);
        }

        public int CompareTo(MagicAssetDependency other)
        {
            // Any entry sorts after null.
            if (other == null)
                return 1;

            // Orders by owner using culture-sensitive comparison; dependencies are ignored.
            return String.Compare(owner, other.Owner);
        }
    }
}
