/*
 * Project-wide loading flags kept on a singleton ScriptableObject asset; each static property
 * reads or writes the matching field of LoadingSettings.Instance, so changes through it edit the
 * shared asset.
 */
using UnityEngine;

namespace Magic.Packages.MelraDex
{
    [CreateAssetMenu(fileName = "LoadingSettings", menuName = "Magic/Settings/Loading", order = 0)]
    public class LoadingSettings : SingletonScriptableObject<LoadingSettings>
    {
        public bool autoCreateDefaultPools;
        public bool synchronousSceneLoading;
        public bool verbose;
        public bool completeLoadTimeverbose;
        public bool verboseImport;
        public static bool AutoLoadToolScene { get => Instance.autoLoadToolScene;
            set => Instance.autoLoadToolScene = value;
        }
        public static bool AutoCreateDefaultPools { get => Instance.autoCreateDefaultPools;
            set => Instance.autoCreateDefaultPools = value;
        }
        public static bool Verbose { get => Instance.verbose; 
            set => Instance.verbose = value;
        }
        public static bool CompleteLoadTimeverbose { get => Instance.completeLoadTimeverbose;
            set => Instance.completeLoadTimeverbose = value;
        }
        public static bool VerboseImport { get => Instance.verboseImport; 
            set => Instance.verboseImport = value;
        }

        public bool autoLoadToolScene = true;
        public bool adressableScenes = true;
        public bool doSpecialImports = true;

        /// <summary>
        /// Static, so it belongs to the type rather than to the asset and is not saved with the
        /// asset's serialized fields.
        /// </summary>
        public static CompleteLoadingData completeLoadingData = new CompleteLoadingData();
    }
}
