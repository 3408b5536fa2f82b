using UnityEngine.AddressableAssets;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    /// <summary>
    /// This property attribute ensures that an AssetReference instance will always have a valid AssetGUID, regardless
    /// of how the field is serialized in the derived class. Other attributes deriving from AssetRefAttribute can be
    /// used to restrict asset selection.
    /// </summary>
    public class AssetRefAttribute : PropertyAttribute
    {
        [SerializeField]
        private string assetGUID = "";

        /// <summary>
        /// Never null: a null guid is normalised to an empty string on read.
        /// </summary>
        public object RuntimeKey
        {
            get
            {
                if (assetGUID == null)
                    assetGUID = string.Empty;
                return assetGUID;
            }
        }

        /// <summary>
        /// The default accepts any path; the string is not inspected.
        /// </summary>
        public virtual bool ValidateAsset(string path)
        {
            return true;
        }
    }
}
