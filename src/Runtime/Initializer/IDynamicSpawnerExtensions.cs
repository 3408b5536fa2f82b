/*
 * Spawns a spawner's prefabs through PoolManager and reports every result back to the spawner.
 * Each call takes the prefab at an index of spawner.ToSpawn and instantiates it at a position and
 * rotation, optionally under a parent. It then calls spawner.OnSpawned with the instance, its
 * PooledObject and the same index. Overloads without a rotation fill in Quaternion.identity and
 * forward to the full versions; the SpawnAll variants repeat this per position and collect the
 * results in order.
 */
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;

namespace Magic.Packages.MelraDex.Runtime.Loading
{
    public static class IDynamicSpawnerExtensions
    {
        #region SpawnSingle
        public static (GameObject, PooledObject) Spawn(
            this IDynamicSpawner spawner,
            int index,
            Vector3 position)
        {
            return Spawn(spawner, index, position, Quaternion.identity);
        }

        public static (GameObject, PooledObject) Spawn(
            this IDynamicSpawner spawner,
            int index,
            Vector3 position,
            Quaternion rotation)
        {
            // When the pool returns no GameObject, the spawner is still notified, with null for
            // both the instance and its PooledObject, so OnSpawned runs once per call either way.
            var spawned = PoolManager.InstantiateAtPos(spawner.ToSpawn[index], position, rotation);
            if (spawned.Item1 != null)
            {
                spawner.OnSpawned(spawned.Item1, spawned.Item2, index);
            }
            else
            {
                spawner.OnSpawned(null, null, index);
            }
            return spawned;
        }

        public static (GameObject, PooledObject) Spawn(
            this IDynamicSpawner spawner,
            int index,
            Vector3 position,
            Transform parent,
            bool useRelativePosition = false)
        {
            return Spawn(spawner, index, position, Quaternion.identity, parent, useRelativePosition);
        }

        public static (GameObject, PooledObject) Spawn(
            this IDynamicSpawner spawner,
            int index,
            Vector3 position,
            Quaternion rotation,
            Transform parent,
            bool useRelativePosition = false)
        {
            (GameObject, PooledObject) spawned;
            // useRelativePosition picks PoolManager.InstantiateWithOffset instead of
            // InstantiateAtPos, with the same position, rotation and parent; unlike the unparented
            // overload, the result goes to OnSpawned exactly as returned.
            if (!useRelativePosition)
            {
                spawned = PoolManager.InstantiateAtPos(spawner.ToSpawn[index], position, rotation, parent);
            }
            else
            {
                spawned = PoolManager.InstantiateWithOffset(spawner.ToSpawn[index], position, rotation, parent);
            }
            spawner.OnSpawned(spawned.Item1, spawned.Item2, index);
            return spawned;
        }
        #endregion


        #region SpawnAll
        public static List<(GameObject, PooledObject)> SpawnAll(
            this IDynamicSpawner spawner,
            List<Vector3> positions)
        {
            // One identity rotation per position keeps the two lists the same length, e.g. 3
            // positions give 3 identity rotations.
            List<Quaternion> rotations = new List<Quaternion>(positions.Count);
            for (int i = 0; i < positions.Count; i++)
                rotations.Add(Quaternion.identity);
            return SpawnAll(spawner, positions, rotations);
        }

        public static List<(GameObject, PooledObject)> SpawnAll(
            this IDynamicSpawner spawner,
            List<Vector3> positions,
            List<Quaternion> rotations)
        {
            List<(GameObject, PooledObject)> list = new List<(GameObject, PooledObject)>();
            // The loop index is both the position index and the ToSpawn index, so position i
            // always spawns prefab i; ToSpawn and rotations need at least positions.Count entries.
            // An empty positions list returns an empty list without calling OnSpawned.
            for (int i = 0; i < positions.Count; i++)
            {
                var spawned = PoolManager.InstantiateAtPos(spawner.ToSpawn[i], positions[i], rotations[i]);
                spawner.OnSpawned(spawned.Item1, spawned.Item2, i);
                list.Add(spawned);
            }
            return list;
        }
        public static List<(GameObject, PooledObject)> SpawnAll(
            this IDynamicSpawner spawner,
            List<Vector3> positions,
            List<Transform> parents,
            bool useRelativePosition = false)
        {
            List<Quaternion> rotations = new List<Quaternion>(positions.Count);
            for (int i = 0; i < positions.Count; i++)
                rotations.Add(Quaternion.identity);
            return SpawnAll(spawner, positions, rotations, parents, useRelativePosition);
        }

        public static List<(GameObject, PooledObject)> SpawnAll(
            this IDynamicSpawner spawner,
            List<Vector3> positions,
            List<Quaternion> rotations,
            List<Transform> parents,
            bool useRelativePosition = false)
        {
            List<(GameObject, PooledObject)> list = new List<(GameObject, PooledObject)>();
            for (int i = 0; i < positions.Count; i++)
            {
                (GameObject, PooledObject) spawned;
                // Same pairing as above with parents[i] as the parent of item i, so parents also
                // needs an entry per position; results are appended unfiltered, in position order.
                if(!useRelativePosition)
                {
                    spawned = PoolManager.InstantiateAtPos(spawner.ToSpawn[i], positions[i], rotations[i], parents[i]);
                }
                else
                {
                    spawned = PoolManager.InstantiateWithOffset(spawner.ToSpawn[i], positions[i], rotations[i], parents[i]);
                }
                spawner.OnSpawned(spawned.Item1, spawned.Item2, i);
                list.Add(spawned);
            }
            return list;
        }

        #endregion
    }
}
