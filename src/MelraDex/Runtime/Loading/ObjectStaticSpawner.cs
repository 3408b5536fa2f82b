/*
 * Scene component that exposes its toSpawn list to the static-spawner extension methods, which
 * pick assets by index and call back into OnSpawned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public class ObjectStaticSpawner : MonoBehaviour, IStaticSpawner, IStaticReferenceHolder
    {
        public List<MagicAsset> toSpawn;

        void EditorTest()
        {
            this.Spawn(0, this.transform.position);
        }

        void EditorTestRandomPos()
        {
            // insideUnitCircle scaled by 30 gives an offset of up to 30 units in X and Y, with Z
            // left at 0.
            this.Spawn(0, this.transform.position + (Vector3)Random.insideUnitCircle * 30);
        }

        public virtual void OnSpawned(GameObject instance, PooledObject pooledComponent, int index)
        { }

        public List<PooledObject> References => null;

        public List<MagicAsset> ToSpawn { get => this.toSpawn; private set => this.toSpawn = value; }
    }
}
