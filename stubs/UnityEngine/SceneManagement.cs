// Stand-in for the Unity engine (not Unity itself): scenes. Build settings and each scene's content come from
// the host (EngineHost.AddScene / SetBuildScenes); a scene started by a load is there, not yet loaded, until
// the next frame builds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are SceneData records in a list. A load adds an unloaded record, and ProcessPending
    /// later builds it once activation is allowed: it runs the host's content action with new
    /// objects routed to that scene, awakes its roots, raises sceneLoaded and, in Single mode,
    /// unloads every other scene. Unload requests wait for the same pass.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal string name, path;
        internal int buildIndex = -1;
        internal bool isLoaded, unloaded;
        internal LoadSceneMode mode;
        internal AsyncOperation loading;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        internal SceneData Data => data;

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public string path => data?.path;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded && !data.unloaded;

        public bool IsValid() => data != null && !data.unloaded;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.ToArray();

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> contents = new Dictionary<string, Action>();
        internal static readonly List<string> buildScenes = new List<string>();
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly List<(SceneData scene, AsyncOperation operation)> unloads = new List<(SceneData, AsyncOperation)>();
        static SceneData active, building;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => scenes.Count;

        internal static void Reset()
        {
            foreach (var scene in scenes.ToList()) Unload(scene);
            scenes.Clear();
            unloads.Clear();
            active = building = null;
            sceneLoaded = null;
        }

        internal static SceneData SceneForNewObjects() => building ?? active ?? scenes.FirstOrDefault(s => s.isLoaded);

        internal static IEnumerable<GameObject> LoadedRoots() => scenes.Where(s => s.isLoaded).SelectMany(s => s.roots).ToList();

        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name || s.path == name));
        public static Scene GetSceneByBuildIndex(int index) => new Scene(scenes.FirstOrDefault(s => s.buildIndex == index));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            active = scene.Data;
            return true;
        }

        static string PathOf(string nameOrPath)
        {
            return contents.Keys.FirstOrDefault(p => p == nameOrPath || Path.GetFileNameWithoutExtension(p) == nameOrPath);
        }

        public static void LoadScene(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(buildIndex, mode);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (buildIndex < 0 || buildIndex >= buildScenes.Count)
            {
                Debug.LogError($"Scene with build index {buildIndex} couldn't be loaded because it is not in the build settings.");
                return null;
            }
            return LoadSceneAsync(buildScenes[buildIndex], mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var data = StartLoad(sceneName, mode);
            if (data == null)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            return data.loading;
        }

        internal static SceneData StartLoad(string sceneName, LoadSceneMode mode)
        {
            // The name is looked up among scenes registered with content, not in the build list. A
            // registered scene outside the build settings therefore still loads here with build
            // index -1, where Unity would refuse it.
            var path = PathOf(sceneName);
            if (path == null) return null;
            var data = new SceneData
            {
                name = Path.GetFileNameWithoutExtension(path),
                path = path,
                buildIndex = buildScenes.IndexOf(path),
                mode = mode,
                loading = new AsyncOperation(),
            };
            scenes.Add(data);
            return data;
        }

        /// <summary>Builds a started scene now: its content, Awake, sceneLoaded.</summary>
        internal static void FinishLoad(SceneData data)
        {
            if (data.isLoaded || data.unloaded) return;
            building = data;
            try
            {
                contents[data.path]?.Invoke();
            }
            finally
            {
                building = null;
            }
            data.isLoaded = true;
            if (data.mode == LoadSceneMode.Single)
            {
                foreach (var other in scenes.Where(s => s != data).ToList()) Unload(other);
                active = data;
            }
            active ??= data;
            foreach (var root in data.roots.ToList()) Engine.AwakeHierarchy(root);
            sceneLoaded?.Invoke(new Scene(data), data.mode);
            data.loading.Finish();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene.Data);

        internal static AsyncOperation UnloadSceneAsync(SceneData data)
        {
            // Nothing here checks for the last loaded scene, which Unity declines to unload.
            if (data == null || data.unloaded || !scenes.Contains(data)) return null;
            var operation = new AsyncOperation();
            unloads.Add((data, operation));
            return operation;
        }

        static void Unload(SceneData data)
        {
            foreach (var root in data.roots.ToList()) Engine.DestroyNow(root);
            data.unloaded = true;
            scenes.Remove(data);
            if (active == data) active = scenes.FirstOrDefault(s => s.isLoaded);
        }

        internal static void ProcessPending()
        {
            foreach (var data in scenes.Where(s => !s.isLoaded && s.loading.allowSceneActivation).ToList()) FinishLoad(data);
            foreach (var (data, operation) in unloads.ToList())
            {
                unloads.Remove((data, operation));
                Unload(data);
                operation.Finish();
            }
        }
    }
}
