/*
 * Abstract descriptor asset, serialized through Odin, that ties scene-specific data to one
 * addressable scene. Subclasses supply the type name, which is cached in a hidden serialized field
 * on first read. LevelDatabase.GetDescriptor uses the scene GUID to find the owning room.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace Magic.SceneManagement
{
    /// <summary>
    /// ScriptableObject containing specific data about a scene.
    /// </summary>
    public abstract class SceneDescriptor : SerializedScriptableObject, ISceneDescriptor
    {
        public const string LABEL = nameof(SceneDescriptor);

        [SerializeField]
        private SceneReference sceneReference;

        [SerializeField, HideInInspector]
        private string typeName;

        [SerializeField, HideInInspector]
        private string scenePath;

        protected abstract string GetDescriptorTypeName();

        /// <summary>
        /// An empty cached name triggers GetDescriptorTypeName, and its result is stored so later
        /// reads skip the call.
        /// </summary>
        public string TypeName
        {
            get
            {
                if (string.IsNullOrEmpty(typeName))
                {
                    typeName = GetDescriptorTypeName();
                }

                return typeName;
            }
            private set => typeName = value;
        }

        public SceneReference SceneReference => sceneReference;
        /// <summary>
        /// Gives an empty string rather than null when no reference is assigned.
        /// </summary>
        public string SceneGuid => sceneReference == null ? string.Empty : sceneReference.AssetGUID;
        public string ScenePath => scenePath;
    }
}
