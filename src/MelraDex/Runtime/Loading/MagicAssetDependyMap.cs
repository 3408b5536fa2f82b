/*
 * Abstract base for dictionaries that Unity can serialize. Before serialization every pair is
 * flattened into a MagicAssetDependency holding a string key and a string list, and after
 * deserialization the dictionary is rebuilt from that list. Subclasses supply the conversions, and
 * DeserializeDependency must insert each rebuilt entry itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public abstract class MagicAssetDependyMap<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        [SerializeField, HideInInspector]
        List<MagicAssetDependency> serializedEntries = new List<MagicAssetDependency>();

        protected abstract string SerializeKey(TKey key);
        protected abstract List<string> SerializeValue(TValue value);

        protected abstract void DeserializeDependency(MagicAssetDependency dependency);

        public virtual void OnAfterDeserialize()
        {
            this.Clear();

            for (int i = 0; i < this.serializedEntries.Count; ++i)
            {
                DeserializeDependency(this.serializedEntries[i]);
            }
        }

        public virtual void OnBeforeSerialize()
        {
            this.serializedEntries.Clear();
            foreach (var kvp in this)
            {
                this.serializedEntries.Add(new MagicAssetDependency(SerializeKey(kvp.Key), SerializeValue(kvp.Value)));
            }
            // Sorting makes the saved order independent of dictionary enumeration order.
            this.serializedEntries.Sort();
        }
    }
}
