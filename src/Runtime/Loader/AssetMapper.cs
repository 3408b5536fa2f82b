/*
 * Keeps a persistent map from each MagicAsset to the MagicAssets it depends on, built by scanning
 * prefabs. OnScan walks a prefab's spawner, dynamic-reference and deep-referencer components to
 * rebuild one entry, and GetResourceForAsset reads entries back. OnFixContent sweeps all entries
 * to drop invalid keys or dependencies, or to rescan assets, adding a line to the issues list for
 * each removal. Unity's serialization callbacks are forwarded to the map so it is saved with the
 * asset.
 */
using Magic.Packages.MagicDebug;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class AssetMapper : SingletonScriptableObject<AssetMapper>, IScannableResourceMap, ISerializationCallbackReceiver
    {
        [SerializeField]
        // Mapping of an asset to its asset dependencies.
        protected SerializedMagicAssetMap map = new SerializedMagicAssetMap();
        
        List<MagicAsset> emptyList = new List<MagicAsset>();
        static List<MagicAsset> EMPTY_LIST = new List<MagicAsset>();

        public void OnInspect(MagicAsset asset)
        {
            Debug.Log($"AssetMapper - " + asset.ToString() + " depends on " + string.Join(", ", GetResourceForAsset(asset)));
        }

        public List<MagicAsset> GetResourceForAsset(MagicAsset asset)
        {
            if (map.TryGetValue(asset, out var list))
            {
                // Returns a copy, so callers can change the result without editing the stored
                // entry; every miss returns the same shared EMPTY_LIST instance.
                return list.ToList();
            }
            return EMPTY_LIST;
        }
        public List<MagicAsset> GetResourceForAsset(string guid)
        {
            List<MagicAsset> res = null;
            try
            {
                res = map.FirstOrDefault(entry => entry.Key.Guid == guid).Value;
            }
            catch
            {
                return EMPTY_LIST;
            }
            return res;
        }


        private bool FixBrokenEntryKey(KeyValuePair<MagicAsset, List<MagicAsset>> entry, List<string> issues)
        {
            bool modified = false;
            if (!entry.Key.RuntimeKeyIsValid())
            {
                OnDelete(entry.Key);
                issues.Add($"AssetMapper - " + entry.Key.ToString() + " has no valid runtime key, entry removed");
                modified = true;
            }
            return modified;
        }

        private bool FixBrokenEntryContent(KeyValuePair<MagicAsset, List<MagicAsset>> entry, List<string> issues)
        {
            bool modified = false;
            // Invalid dependencies are gathered into a separate list first, because removing from
            // map[entry.Key] while enumerating it would break the enumeration.
            foreach (var dependency in map[entry.Key].Where(dependency => !dependency.RuntimeKeyIsValid()).ToList())
            {
                map[entry.Key].Remove(dependency);
                issues.Add($"AssetMapper - " + entry.Key.ToString() + " : dependency " + dependency.ToString() + " has no valid runtime key, removed");
                modified = true;
            }
            return modified;
        }

        private bool UpdateEntry(KeyValuePair<MagicAsset, List<MagicAsset>> entry, List<string> issues)
        {
            bool modified = false;
            if (entry.Key.Asset != null)
            {
                // OnScan stores a new list in the map while entry still holds the list from before
                // the scan, so the two are compared as sets: old [A, B] against new [A, B, C]
                // counts as modified, a mere reordering does not.
                OnScan(entry.Key);
                modified = !new HashSet<MagicAsset>(map[entry.Key]).SetEquals(entry.Value);
            }
            return modified;
        }


        public bool OnFixContent(EResourceMapFixType fixType, List<string> issues)
        {
            bool didFix = false;

            // Iterates a snapshot because fixes remove and replace entries during the loop. Per
            // entry at most one branch takes effect: key removal first, then a rescan, and
            // dependency cleanup only when neither earlier branch changed anything. Flags are
            // tested with bitwise AND, so a combined fixType enables several branches.
            foreach (var item in map.ToList())
            {
                if ((fixType & EResourceMapFixType.BrokenDependencies) > 0 && FixBrokenEntryKey(item, issues))
                {
                    didFix = true;
                }
                else if ((fixType & EResourceMapFixType.ID_Migration) > 0 && UpdateEntry(item, issues))
                {
                    didFix = true;
                }
                else if ((fixType & EResourceMapFixType.BrokenDependencies) > 0)
                {
                    if (FixBrokenEntryContent(item, issues))
                        didFix = true;
                }
            }

            return didFix;
        }


        public void OnScan(MagicAsset asset)
        {
            GameObject gameObject = asset.Asset as GameObject;
            // Only GameObject assets are scanned; anything else, including a null asset, leaves
            // the map unchanged.
            if (gameObject == null)
            {
                return;
            }

            // The scanned asset is always part of its own dependency list; components are searched
            // in all children, inactive ones included, and Distinct drops repeats before the entry
            // is replaced.
            List<MagicAsset> dependencies = new List<MagicAsset> { asset };
            foreach (var spawner in gameObject.GetComponentsInChildren<IStaticSpawner>(true))
            {
                dependencies.AddRange(spawner.ToSpawn);
            }
            foreach (var holder in gameObject.GetComponentsInChildren<IDynamicReferenceHolder>(true))
            {
                dependencies.AddRange(holder.GetDynamicReferences());
            }
            foreach (var referencer in gameObject.GetComponentsInChildren<ICustomDeepReferencer>(true))
            {
                dependencies.AddRange(referencer.GetMagicAssetsDependencies());
            }
            map[asset] = dependencies.Distinct().ToList();
        }


        #region ISerializationCallbackReceiver implementation
        public void OnBeforeSerialize()
        {
            map.OnBeforeSerialize();
        }

        public void OnAfterDeserialize()
        {
            map.OnAfterDeserialize();
        }
        #endregion

        public void OnDelete(MagicAsset asset)
        {
            // Removing an asset that has no entry does nothing and logs nothing.
            if (map.TryGetValue(asset, out var list))
            {
                map.Remove(asset);
                Debug.Log($"AssetMapper - " + asset.ToString() + " removed");
            }
        }
    }
}
