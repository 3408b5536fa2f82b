/*
 * Asset listing what to preload at start and which assets to prepool, always serialized by Odin in
 * binary. ExtendedToPrepool widens toPrepool with each asset's dependencies from AssetMapper.
 */
using System.Collections.Generic;
using UnityEngine;
using Magic.Helpers;
using UnityEngine.AddressableAssets;
using Sirenix.OdinInspector;
using Sirenix.Serialization;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class GameLoader : SerializedScriptableObject, IOverridesSerializationFormat
    {
        [OdinSerialize]
        public List<PreLoadData> toLoadAtStart;

        public List<MagicAsset> toPrepool;
        public List<MagicAsset> ExtendedToPrepool
        {
            get
            {
                // The list is cleared and rebuilt on every read, so changes to toPrepool or
                // AssetMapper show up at the next access.
                InitExtendedToPrepool();
                return extendedToPrepool;
            }
        }
        List<MagicAsset> extendedToPrepool = new List<MagicAsset>();

        public DataFormat GetFormatToSerializeAs(bool isPlayer)
        {
            return DataFormat.Binary;
        }

        void InitExtendedToPrepool()
        {
            extendedToPrepool.Clear();
            extendedToPrepool.AddRangeUniqueList(toPrepool);
            for (int i = 0; i < toPrepool.Count; i++)
            {
                var res = AssetMapper.Instance.GetResourceForAsset(toPrepool[i]);
                extendedToPrepool.AddRangeUniqueList(res);
            }
        }

        private void Awake()
        {
            InitExtendedToPrepool();
        }
    }
}
