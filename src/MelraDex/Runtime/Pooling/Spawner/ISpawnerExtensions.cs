/*
 * Extension methods that let any IStaticSpawner spawn entries of its ToSpawn list through
 * PoolManager. Every overload calls InstantiateAtPos, or InstantiateWithOffset when
 * useRelativePosition is true. It then calls the spawner's OnSpawned with the instance, its
 * PooledObject and the index, and returns the same pair. Overloads without a rotation use
 * Quaternion.identity.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public static class ISpawnerExtensions
    {
        public static (GameObject go, PooledObject pooledComponent) Spawn(this IStaticSpawner spawner, int index, Vector3 position)
        {
            return Spawn(spawner, index, position, Quaternion.identity);
        }

        public static (GameObject go, PooledObject pooledComponent) Spawn(this IStaticSpawner spawner, int index, Vector3 position, Quaternion rotation)
        {
            // index selects the asset in ToSpawn, so it must be within that list's range.
            var res = PoolManager.InstantiateAtPos(spawner.ToSpawn[index], position, rotation);

            // OnSpawned runs before the caller receives the result, so spawner setup is already
            // done when the pair is returned.
            spawner.OnSpawned(res.go, res.pooledComponent, index);

            return res;
        }

        public static (GameObject go, PooledObject pooledComponent) Spawn(this IStaticSpawner spawner, int index, Vector3 position, Transform parent, bool useRelativePosition = false)
        {
            return Spawn(spawner, index, position, Quaternion.identity, parent, useRelativePosition);
        }

        public static (GameObject go, PooledObject pooledComponent) Spawn(this IStaticSpawner spawner, int index, Vector3 position, Quaternion rotation, Transform parent, bool useRelativePosition = false)
        {
            (GameObject go, PooledObject pooledComponent) res;

            // By default the arguments go to InstantiateAtPos; with useRelativePosition the same
            // arguments go to InstantiateWithOffset instead.
            if (!useRelativePosition)
            {
                res = PoolManager.InstantiateAtPos(spawner.ToSpawn[index], position, rotation, parent);
            }
            else
            {
                res = PoolManager.InstantiateWithOffset(spawner.ToSpawn[index], position, rotation, parent);
            }

            spawner.OnSpawned(res.go, res.pooledComponent, index);

            return res;
        }

        public static List<(GameObject go, PooledObject pooledComponent)> SpawnAll(this IStaticSpawner spawner, List<Vector3> positions)
        {
            // Builds one identity rotation per position so the rotation-taking overload can index
            // both lists in step.
            List<Quaternion> rotations = new List<Quaternion>(positions.Count);
            for (int i = 0; i < positions.Count; i++)
            {
                rotations.Add(Quaternion.identity);
            }

            return spawner.SpawnAll(positions, rotations);
        }

        public static List<(GameObject go, PooledObject pooledComponent)> SpawnAll(this IStaticSpawner spawner, List<Vector3> positions, List<Quaternion> rotations)
        {
            List<(GameObject go, PooledObject pooledComponent)> spawneds = new List<(GameObject go, PooledObject pooledComponent)>();

            // Element i uses ToSpawn[i], positions[i] and rotations[i], so ToSpawn and rotations
            // need at least as many entries as positions; for example, three positions spawn
            // ToSpawn[0], [1] and [2] once each.
            for (int i = 0; i < positions.Count; i++)
            {
                var res = PoolManager.InstantiateAtPos(spawner.ToSpawn[i], positions[i], rotations[i]);

                // The loop index is reported as the spawn index, matching the ToSpawn entry used.
                spawner.OnSpawned(res.go, res.pooledComponent, i);
                spawneds.Add(res);
            }

            return spawneds;
        }

        public static List<(GameObject go, PooledObject pooledComponent)> SpawnAll(this IStaticSpawner spawner, List<Vector3> positions, List<Transform> parents, bool useRelativePosition = false)
        {
            // Identity rotations fill in for the missing list, as in the overload without parents.
            List<Quaternion> rotations = new List<Quaternion>(positions.Count);
            for (int i = 0; i < positions.Count; i++)
            {
                rotations.Add(Quaternion.identity);
            }

            return spawner.SpawnAll(positions, rotations, parents, useRelativePosition);
        }

        public static List<(GameObject go, PooledObject pooledComponent)> SpawnAll(this IStaticSpawner spawner, List<Vector3> positions, List<Quaternion> rotations, List<Transform> parents, bool useRelativePosition = false)
        {
            List<(GameObject go, PooledObject pooledComponent)> spawneds = new List<(GameObject go, PooledObject pooledComponent)>();

            // As above, but parents[i] also sets each instance's parent, and one flag picks the
            // placement call for the whole batch.
            for (int i = 0; i < positions.Count; i++)
            {
                (GameObject go, PooledObject pooledComponent) res;
                if (!useRelativePosition)
                {
                    res = PoolManager.InstantiateAtPos(spawner.ToSpawn[i], positions[i], rotations[i], parents[i]);
                }
                else
                {
                    res = PoolManager.InstantiateWithOffset(spawner.ToSpawn[i], positions[i], rotations[i], parents[i]);
                }

                spawner.OnSpawned(res.go, res.pooledComponent, i);
                spawneds.Add(res);
            }

            return spawneds;
        }

    }
}
