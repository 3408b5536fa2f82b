/*
 * Declares an empty property attribute for spawner categories, and a component that spawns the
 * first asset of its sibling IStaticSpawner after a delay. In Awake it checks whether that asset
 * is ready; if not, it waits for the prepool event that names that asset. A coroutine then waits
 * until startup is done or a resource loader exists, waits delayMs milliseconds, and spawns at the
 * object's position.
 */
using System.Collections;
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine;
using UnityEngine.UI;

public class SpawnerCategoriesAttribute : PropertyAttribute { }
public class SpawnAfter : MonoBehaviour
{
    public float delayMs;
    IStaticSpawner staticSpawner;
    private void Awake()
    {
        staticSpawner = GetComponent<IStaticSpawner>();

        if(ResourceManager.IsAssetReadyToSpawn(staticSpawner.ToSpawn[0], true))
        {
            StartLoadInit();
        }
        else // Not loaded yet wait for it
        {
            LoadSchedulerNotifier.OnPrepooled += StartLoad;
        }
    }

    private void StartLoadInit()
    {
        StartCoroutine(WaitForLoad());
    }

    private void OnDestroy()
    {
        LoadSchedulerNotifier.OnPrepooled -= StartLoad;
        LoadSchedulerNotifier.OnStartUpDone -= StartLoadInit;
    }

    void StartLoad(MagicAsset pooled)
    {
        if (staticSpawner.ToSpawn[0] == pooled)
        {
            StartLoadInit();
        }
    }

    IEnumerator WaitForLoad()
    {
        while(!LoadSchedulerNotifier.StartupDone && ResourceLoader.singleton == null)
        {
            yield return null;
        }

        // Converts milliseconds to seconds, so a delayMs of 250 waits 0.25 s.
        yield return new WaitForSeconds(delayMs / 1000f);

        staticSpawner?.Spawn(0, transform.position);
    }
}
