/*
 * Level-database container entry for a generator, built from a guid and reporting the Generator
 * type id.
 */
using UnityEngine;

namespace Magic.SceneManagement
{
    [System.Serializable]
    public class Generator : LevelDatabase.ContainerEntry
    {
        public Generator(string guid) : base(guid)
        {
        }

        internal override int GetTypeID()
        {
            return (int)LevelDatabase.ETypeID.Generator;
        }
    }
}
