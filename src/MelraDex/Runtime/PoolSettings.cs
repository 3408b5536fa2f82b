/*
 * Serialized settings asset, reached through the singleton Instance, that PoolManager reads to
 * decide whether missing pools may be created, whether empty pools may spawn new objects, and when
 * to request refills.
 */
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    [CreateAssetMenu(fileName = "PoolSettings", menuName = "Magic/Settings/Pool", order = 0)]
    public class PoolSettings : SingletonScriptableObject<PoolSettings>
    {
        /// <summary>
        /// When true, an empty available stack makes PoolManager return its placeholder; a false
        /// allowCreateNewPool makes it refuse assets that have no pool.
        /// </summary>
        [SerializeField] bool fixedSizePool = true;
        [SerializeField] bool allowCreateNewPool = false;
        [SerializeField] bool skipPoolInEditor = false;
        
        public static bool FixedSizePool
        {
            get => Instance.fixedSizePool;
            set => Instance.fixedSizePool = value;
        }

        public static bool AllowCreateNewPool
        {
            get => Instance.allowCreateNewPool;
            set => Instance.allowCreateNewPool = value;

        }

        public bool SkipPoolInEditor
        {
            get => skipPoolInEditor;
            set => skipPoolInEditor = value;

        }
        public int maxPoolAtSameTimeDuringRuntime = 50;
        private int maxPoolSize = -1;


        /// <summary>
        /// the ratio of remaining pool size allow by pool when pool are filled
        /// </summary>
        [Range(0.1f, 0.9f)] public float ratioRemainingPoolSizeLoadMore = 0.4f;

        public int ignoreRefillForSizeUnder = 5;


        /// <summary>
        /// The default of -1 leaves CappedPoolSize false.
        /// </summary>
        public int MaxPoolSize => maxPoolSize;

        /// <summary>
        /// Get if the instance has been defined been cap
        /// </summary>
        public bool CappedPoolSize => maxPoolSize > 0;
    }
}
