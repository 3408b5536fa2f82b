using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Magic.SceneManagement
{
    [System.Serializable]
    public class SceneReference : AssetReference
    {
        public string SceneGuid => AssetGUID;
        public string SceneName => Asset.name;

        public SceneReference(string guid) : base(guid) { }
    }
}
