/*
 * Level-database container entry for a layout, built from a guid and reporting the Layout type id.
 */
using UnityEngine;

namespace Magic.SceneManagement
{
    [System.Serializable]
    public class Layout : LevelDatabase.ContainerEntry
    {
        public Layout(string guid) : base(guid)
        {
        }

        internal override int GetTypeID()
        {
            return (int)LevelDatabase.ETypeID.Layout;
        }
    }
}
