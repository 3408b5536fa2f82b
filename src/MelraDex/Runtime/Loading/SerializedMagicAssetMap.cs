/*
 * Serializes a map from each asset to its dependency assets. Before saving, it flattens the map
 * into MagicAssetDependency entries keyed by the owner's GUID and sorts them. After loading, it
 * rebuilds each key as a new MagicAsset from that GUID.
 */
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [System.Serializable]
    public class SerializedMagicAssetMap : Dictionary<MagicAsset, List<MagicAsset>>, ISerializationCallbackReceiver
    {
        [SerializeField, HideInInspector]
        List<MagicAssetDependency> serializedEntries = new List<MagicAssetDependency>();

        public void OnAfterDeserialize()
        {
            this.Clear();

            for (int i = 0; i < this.serializedEntries.Count; ++i)
            {
                MagicAsset asset = new MagicAsset(this.serializedEntries[i].Owner);

                // MagicAsset compares by runtime key, so entries with the same owner GUID collapse
                // and the last one wins.
                this[asset] = this.serializedEntries[i].GetDependencies();
            }
        }

        public void OnBeforeSerialize()
        {
            this.serializedEntries.Clear();
            foreach (var kvp in this)
            {
                this.serializedEntries.Add(new MagicAssetDependency(kvp.Key.Guid, kvp.Value));
            }
            this.serializedEntries.Sort();
        }
    }
}
