/*
 * On Start, loads the configured level in the chosen LoadSceneMode, and once another scene
 * finishes loading, unloads the scene that holds this loader.
 */
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine.SceneManagement;

    /// <summary>
    /// Loads the level configured at start.
    /// </summary>
    public class LoadSceneAtStart : SceneLoaderBase
    {
        public bool destroyWhenLoaded = true;
        public LoadSceneMode mode;

        private void Start()
        {
            LoadLevel(mode);
            SceneManager.sceneLoaded += DestroyIfNeeded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= DestroyIfNeeded;
        }

        private void DestroyIfNeeded(Scene scene, LoadSceneMode mode)
        {
            // The transform check skips a destroyed loader, and a loaded scene named "Tool" does
            // not trigger the unload. Unsubscribing first keeps the unload to a single call.
            if (transform && scene.name != "Tool" && destroyWhenLoaded)
            {
                SceneManager.sceneLoaded -= DestroyIfNeeded;
                SceneManager.UnloadSceneAsync(gameObject.scene);
            }
        }
    }
