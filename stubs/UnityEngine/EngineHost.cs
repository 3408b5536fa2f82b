// Stand-in for the Unity engine (not Unity itself): what the player does for the game, called by the host (the
// example or a test), not a Unity API: registering build scenes, scene contents, the Addressables catalogue and
// Resources assets, starting the player, stepping frames and pressing keys.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Registers a scene and the code that makes its content when it loads.</summary>
        public static void AddScene(string path, Action content = null) => SceneManager.contents[path] = content;

        public static void SetBuildScenes(params string[] paths)
        {
            SceneManager.buildScenes.Clear();
            SceneManager.buildScenes.AddRange(paths);
        }

        public static void AddAddressable(string guid, Object asset) => Addressables.assets[guid] = asset;

        public static void AddAddressableScene(string guid, string scenePath) => Addressables.scenes[guid] = scenePath;

        public static void AddResource(string path, Object asset) => Resources.loaded[path] = asset;

        /// <summary>A prefab asset: a game object outside every scene, never awake nor updated.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, null);

        /// <summary>Starts the player: loads the first build scene, then runs the [RuntimeInitializeOnLoadMethod] methods.</summary>
        public static void Start()
        {
            SynchronizationContext.SetSynchronizationContext(EngineSynchronizationContext.Instance);
            // Timers (Task.Delay) post their continuations from the thread pool: keep it from starving when the
            // host itself runs on a pool thread, as a test does.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 16), ports);
            SceneManager.LoadScene(0, LoadSceneMode.Single);
            Step();
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
            foreach (var method in methods) method.Invoke(null, null);
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            SynchronizationContext.SetSynchronizationContext(EngineSynchronizationContext.Instance);
            Engine.Frame();
        }

        /// <summary>Runs frames until the condition holds; false if it still doesn't after maxFrames.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 20000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step();
                if (i % 100 == 99) Thread.Sleep(1); // lets timers (Task.Delay) post their continuations
            }
            return condition();
        }

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);

        /// <summary>Unloads every scene and forgets the registrations, running work and keys; loaded assets stay.</summary>
        public static void Reset()
        {
            SceneManager.Reset();
            SceneManager.contents.Clear();
            SceneManager.buildScenes.Clear();
            Addressables.Reset();
            Addressables.assets.Clear();
            Addressables.scenes.Clear();
            Engine.Reset();
            Input.held.Clear();
        }
    }
}
