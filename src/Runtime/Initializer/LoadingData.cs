using Magic.Helpers;
using UnityEngine;

namespace Magic.Packages.MelraDex
{
    /// <summary>
    /// Timestamps of each loading stage in Time.unscaledTime, so a changed timeScale does not skew
    /// them; 0 means the stage has not been reached yet.
    /// </summary>
    public class CompleteLoadingData
    {
        private float timeLoadStarted = 0.0f;
        private float timeUnloadAllStarted = 0.0f;
        private float timeLoadGenDescStarted = 0.0f;
        private float timeGenerationStarted = 0.0f;
        private float timeLoadLayoutStarted = 0.0f;
        private float timePrepoolStarted = 0.0f;
        private float timeSceneLoadStarted = 0.0f;
        private float timeSceneLoadFinished = 0.0f;

        private float timePlayerSpawnAwake = 0.0f;

        private int prefabPooledCount = 0;

        /// <summary>
        /// Resets every mark. Call it before LoadStarted, because the scene marks only record while
        /// still 0 and would otherwise keep the previous load's values.
        /// </summary>
        public void Init()
        {
            timeLoadStarted = 0.0f;
            timeUnloadAllStarted = 0.0f;
            timeGenerationStarted = 0.0f;
            timeLoadLayoutStarted = 0.0f;
            timePrepoolStarted = 0.0f;
            timeSceneLoadStarted = 0.0f;
            timeSceneLoadFinished = 0.0f;
            prefabPooledCount = 0;
            timePlayerSpawnAwake = 0.0f;
            timeLoadGenDescStarted = 0.0f;
        }

        public void ObjectPooled()
        {
            prefabPooledCount++;
        }

        public void LoadStarted()
        {
            timeLoadStarted = Time.unscaledTime;
        }
        public void UnloadAllStarted()
        {
            timeUnloadAllStarted = Time.unscaledTime;
        }
        public void LoadGenDescStarted()
        {
            timeLoadGenDescStarted = Time.unscaledTime;
        }
        public void LoadLayoutStarted()
        {
            timeLoadLayoutStarted = Time.unscaledTime;
        }
        public void GenerationStarted()
        {
            timeGenerationStarted = Time.unscaledTime;
        }
        public void PrepoolStarted()
        {
            timePrepoolStarted = Time.unscaledTime;
        }
        public void SceneLoadStarted()
        {
            // Only the first call per load counts; later calls keep the original start.
            if (timeSceneLoadStarted == 0)
            {
                timeSceneLoadStarted = Time.unscaledTime;
            }
        }
        public void SceneLoadFinished()
        {
            if (timeSceneLoadFinished == 0)
            {
                timeSceneLoadFinished = Time.unscaledTime;
            }
            // If PlayerSpawnAwake never ran, this fills its mark so "Player Awake spawn duration"
            // reads 0 instead of a negative value.
            if (timePlayerSpawnAwake == 0)
            {
                timePlayerSpawnAwake = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Overwrites unconditionally, unlike the scene marks.
        /// </summary>
        public void PlayerSpawnAwake()
        {
            timePlayerSpawnAwake = Time.unscaledTime;
        }

        public void LogAllInfos()
        {
            if (!LoadingSettings.CompleteLoadTimeverbose)
                return;

            // Deferred until SceneLoadFinished has set its mark; nothing is logged when
            // CompleteLoadTimeverbose is off.
            MagicLibCoroutineHandler.singleton.StartCoroutine(MagicUtility.RunWhenTrue(() =>
            {
                float currentTime = Time.unscaledTime;
                // Each duration is the gap between consecutive marks. For example, PrepoolStarted
                // 5.5 minus LoadStarted 2.0 gives first inits 3.5. A stage never marked stays 0
                // and makes its neighbours' durations negative.
                string infos = " Complete loading infos : \n" + " TOTAL LOAD DURATION : " + (currentTime - timeLoadStarted) + " \n"
                + "--------------------------------------- \n"
                + " Unload all Duration : " + (timeLoadGenDescStarted - timeUnloadAllStarted) + " \n"
                + " Load descriptor : " + (timeGenerationStarted - timeLoadGenDescStarted) + " \n"
                + " Generation : " + (timeLoadLayoutStarted - timeGenerationStarted) + " \n"
                + " Load layout : " + (timePrepoolStarted - timeLoadLayoutStarted) + " \n"
                + " TOTAL first Inits Duration : " + (timePrepoolStarted - timeLoadStarted) + " \n"
                + "--------------------------------------- \n"
                + " Prepool Duration  : " + (timeSceneLoadStarted - timePrepoolStarted) + " \n"
                + " Prepool Count  : " + prefabPooledCount + " \n"
                + "--------------------------------------- \n"
                + " Scene load Duration  : " + (timeSceneLoadFinished - timeSceneLoadStarted) + " \n"
                + "--------------------------------------- \n"
                + " Player Awake spawn duration  : " + (timePlayerSpawnAwake - timeSceneLoadFinished) + " \n"
                + " Player spawn duration  : " + (currentTime - timePlayerSpawnAwake) + " \n"
                + " Complete  Player spawn duration  : " + (currentTime - timeSceneLoadFinished) + " \n"
                + "--------------------------------------- \n"
                + " TOTAL LOAD DURATION : " + (currentTime - timeLoadStarted) + " \n";
                Debug.Log(infos);

            }, ()=>timeSceneLoadFinished!=0));
        }
    }
}
