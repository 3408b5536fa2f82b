using Magic.Packages.MelraDex.Runtime.Loading;
using Sirenix.Serialization;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A categories to classify spawners in a pool.
/// </summary>
[CreateAssetMenu(menuName = "Magic/Loading/Create SpawnerCategories", order = 1000)]
public class SpawnerCategories : SingletonSerializedScriptableObject<SpawnerCategories>
{
    /// <summary>
    /// The category names that spawners in a pool are classified by.
    /// </summary>
    public List<string> categoryNames;

    /// <summary>
    /// Returns the asset held by the serialized scriptable object singleton base.
    /// </summary>
    public static SpawnerCategories GetInstance()
    {
        return Instance;
    }
}
