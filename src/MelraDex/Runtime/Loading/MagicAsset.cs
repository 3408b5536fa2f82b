/*
 * Wraps an addressable GameObject reference so it can be serialized, copied and compared by
 * runtime key. Inequality and Equals both funnel into operator ==, which treats two nulls as equal
 * and otherwise compares the keys read as strings. GetHashCode hashes the same key, so instances
 * can serve as dictionary keys.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [Serializable]
    public class MagicAsset
    {
        public AssetReferenceGameObject asset;
        public UnityEngine.Object Asset => this.asset?.Asset;
        public object RuntimeKey => this.asset?.RuntimeKey;

        public string AssetName
        {
            get
            {
                if (this.asset != null && this.asset.Asset != null)
                {
                    return this.asset.Asset.name;
                }
                // Returned when there is no reference or its asset has not been loaded, so
                // ToString still works before loading.
                return "unknown asset name (not loaded)";
            }
        }

        public string Guid => this.asset?.RuntimeKey.ToString();

        public static bool operator ==(MagicAsset a, MagicAsset b)
        {
            if (ReferenceEquals(a, null) && ReferenceEquals(b, null))
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            var aKey = a.asset?.RuntimeKey as string;
            var bKey = b.asset?.RuntimeKey as string;

            return aKey == bKey;
        }

        public static bool operator !=(MagicAsset a, MagicAsset b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj is MagicAsset)
            {
                return (this == (MagicAsset)obj);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // A null wrapped reference hashes to 0.
            return this.asset?.RuntimeKey.GetHashCode() ?? 0;
        }
        public MagicAsset()
        {
            this.asset = null;
        }

        public MagicAsset(MagicAsset reference)
        {
            // The copy gets its own AssetReferenceGameObject built from the source GUID instead of
            // sharing the source's reference object; a null source, or one with no reference,
            // leaves asset null.
            if (reference != null && reference.asset != null)
            {
                this.asset = new AssetReferenceGameObject(reference.Guid);
            }
        }

        public override string ToString()
        {
            return "[" + Guid + "] : " + AssetName;
        }

        public MagicAsset(string guid, string assetName)
        {
            this.asset = new AssetReferenceGameObject(guid);
        }

        public MagicAsset(string guid)
        {
            this.asset = new AssetReferenceGameObject(guid);
        }

        public bool RuntimeKeyIsValid()
        {
            // False when there is no wrapped reference; otherwise defers to the addressable
            // reference's own key check.
            return this.asset != null && this.asset.RuntimeKeyIsValid();
        }
    }
}
