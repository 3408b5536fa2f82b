/*
 * An addressable scene reference whose name comes from the loaded asset or, before loading, from
 * the room registered in LevelDatabase under the same GUID.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Magic.SceneManagement
{
    [System.Serializable]
    public class SceneReference : AssetReference
    {
        public string SceneGuid => AssetGUID;
        public string SceneName => Asset != null ? Asset.name : LevelDatabase.TryGetRoom(SceneGuid, out Room room) ? room.Name : null;

        public SceneReference(string guid) : base(guid) { }
    }
}
