using System.Collections.Generic;
using UnityEngine;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public interface IStaticSpawner
    {
        List<MagicAsset> ToSpawn { get; }

        void OnSpawned(GameObject instance, PooledObject pooledComponent, int index);
    }
}
