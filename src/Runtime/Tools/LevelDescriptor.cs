/*
 * Defines a level asset and the data used to preload and prepool its contents. LevelDescriptor
 * extends SceneDescriptor with lists of prefabs to preload, assets to prepool and references
 * resolved at runtime. PrepoolData clamps its requested pool count against PoolSettings and
 * compares entries by the string runtime key of their prefab. The two ref counter classes wrap a
 * PreLoadData or a MagicAsset with a count that starts at 1 and report when that count drops to
 * zero.
 */
using System.Collections.Generic;
using Magic.Packages.MelraDex.Runtime.Loading;
using Magic.SceneManagement;
using Sirenix.Serialization;
using UnityEngine;

[CreateAssetMenu(menuName = "Magic/Scene Management/Level Descriptor")]
public class LevelDescriptor : SceneDescriptor, ILevelGenerator
{
    public bool addressableLoaded { get; set; }

    [Space]
    [Tooltip("Actions done before loading the scene")]
    public List<PreLoadData> toLoadInScenes = new List<PreLoadData>();

    [Tooltip("Instances to prepool, if any.")]
    public List<MagicAsset> toPrepool = new List<MagicAsset>();

    [Tooltip("Items where the actual data to load is determined at runtime")]
    public List<DynamicReferenceInstance> toLoadDynamic = new List<DynamicReferenceInstance>();

    protected override string GetDescriptorTypeName()
    {
        // GetType returns the runtime type, so a subclass reports its own name rather than
        // LevelDescriptor.
        return GetType().Name;
    }
}

public class PreLoadData
{
    public GameObject prefab;
    /// <summary>
    /// OdinSerialize lets Odin serialize this interface-typed list, which Unity's own serializer
    /// does not handle.
    /// </summary>
    [OdinSerialize]
    public List<IPreLoadable> toPreLoad;

    public PreLoadData(GameObject prefabToLoad)
    {
        prefab = prefabToLoad;
        toPreLoad = new List<IPreLoadable>();
    }

    public PreLoadData(GameObject prefabToLoad, List<IPreLoadable> actionsToPreLoad)
    {
        prefab = prefabToLoad;
        // The passed list is copied, so later changes to the caller's list do not affect this
        // entry.
        toPreLoad = new List<IPreLoadable>(actionsToPreLoad);
    }
}

[System.Serializable]
public class PrepoolData
{
    public MagicAsset prefab;
    public int nbPrepool = 1;
    public bool forbidDirectSpawn = false;

    public int GetNbPrepool()
    {
        // Outside boost mode the runtime cap returns at once, and the size cap is checked only
        // when that cap did not apply. Example: nbPrepool 50 with a runtime max of 10 gives 10; in
        // boost mode with CappedPoolSize and MaxPoolSize 20 it gives 20, and without capping it
        // gives 50.
        if (!MagicSlicer.BoostMode)
            if (nbPrepool > SingletonScriptableObject<PoolSettings>.Instance.maxPoolAtSameTimeDuringRuntime)
                return SingletonScriptableObject<PoolSettings>.Instance.maxPoolAtSameTimeDuringRuntime;

        if (SingletonScriptableObject<PoolSettings>.Instance.CappedPoolSize)
        {
            if (nbPrepool > SingletonScriptableObject<PoolSettings>.Instance.MaxPoolSize)
            {
                return SingletonScriptableObject<PoolSettings>.Instance.MaxPoolSize;
            }
        }

        return nbPrepool;
    }

    public PrepoolData()
    {
    }

    public PrepoolData(MagicAsset asset, int nb, bool forbidDirectSpawn)
    {
        prefab = asset;
        nbPrepool = nb;
        this.forbidDirectSpawn = forbidDirectSpawn;
    }

    public static bool operator ==(PrepoolData a, PrepoolData b)
    {
        if (ReferenceEquals(a, null))
        {
            return ReferenceEquals(b, null);
        }

        if (ReferenceEquals(b, null))
        {
            return false;
        }

        // Only the prefab's RuntimeKey cast to string is compared, while nbPrepool and
        // forbidDirectSpawn are ignored; a key that is not a string becomes null here.
        var aKey = a.prefab.RuntimeKey as string;
        var bKey = b.prefab.RuntimeKey as string;

        return aKey == bKey;
    }

    public static bool operator !=(PrepoolData a, PrepoolData b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        if (obj is not PrepoolData)
        {
            return false;
        }

        // Equals delegates to the operator, so Equals and == give the same result.
        return this == (PrepoolData)obj;
    }
}

public class PreLoadableRefCounter
{
    public PreLoadData reference;

    public PreLoadableRefCounter(PreLoadData preLoadData)
    {
        reference = preLoadData;
        // Construction counts as the first reference.
        Counter = 1;
    }

    public int Counter { get; private set; }

    public void AddReference()
    {
        Counter++;
    }

    public bool RemoveReference()
    {
        Counter--;
        // This returns true once the count is zero or below, telling the caller that no references
        // remain.
        return Counter <= 0;
    }
}

public class MagicAssetRefCounter
{
    public MagicAsset reference;

    public MagicAssetRefCounter(MagicAsset asset)
    {
        reference = asset;
        Counter = 1;
    }

    /// <summary>
    /// The null-conditional yields null when no MagicAsset is set.
    /// </summary>
    public UnityEngine.AddressableAssets.AssetReferenceGameObject Asset => reference?.asset;
    public int Counter { get; private set; }

    public void AddReference()
    {
        Counter++;
    }

    public bool RemoveReference()
    {
        Counter--;
        return Counter <= 0;
    }
}
