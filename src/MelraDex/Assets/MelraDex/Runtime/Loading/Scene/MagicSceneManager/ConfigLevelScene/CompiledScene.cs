using System;
using UnityEngine;

namespace Magic.SceneManagement
{
    /// <summary>
    /// Holds the serialized data about a scene: its guid, name, path and build index.
    /// </summary>
    [Serializable]
    public class CompiledScene
    {
        /// <summary>
        /// Unity serializes these private fields. The setters are protected, so only subclasses can
        /// change them.
        /// </summary>
        [SerializeField]
        private string guid;
        [SerializeField]
        private string name;
        [SerializeField]
        private int buildIndex;
        [SerializeField]
        private string path;

        public string Guid { get => guid; protected set => guid = value; }
        public string Name { get => name; protected set => name = value; }
        public string Path { get => path; protected set => path = value; }
        public int BuildIndex { get => buildIndex; protected set => buildIndex = value; }
    }
}
