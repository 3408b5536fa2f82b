// Stand-in for Unity's Addressables and ResourceManager packages (not the packages themselves): a catalogue that
// the host fills (guid -> asset, guid -> scene), asset references, and handles that finish on a later frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Operation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal bool isDone, released;
        internal string debugName;
        internal Func<object> work;
        internal Func<bool> ready = () => true;
        internal Action<Operation> completed;

        internal void Finish()
        {
            if (isDone) return;
            try
            {
                result = work();
                status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception e)
            {
                exception = e;
                status = AsyncOperationStatus.Failed;
            }
            isDone = true;
            completed?.Invoke(this);
            completed = null;
        }

        /// <summary>Starts an operation that finishes on a later frame.</summary>
        internal static Operation Start(string name, Func<object> work, Func<bool> ready = null)
        {
            var op = new Operation { debugName = name, work = work, ready = ready ?? (() => true) };
            UnityEngine.AddressableAssets.Addressables.running.Add(op);
            return op;
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op != null && op.isDone;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public object Result => op?.result;
        public Exception OperationException => op?.exception;
        public string DebugName => op?.debugName;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op != null && op.isDone;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public TObject Result => op?.result is TObject value ? value : default;
        public Exception OperationException => op?.exception;
        public string DebugName => op?.debugName;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                var handle = this;
                if (op.isDone) value(handle);
                else op.completed += _ => value(handle);
            }
            // Removing a handler does nothing in this stub, unlike Addressables, where it
            // unsubscribes the handler.
            remove { }
        }

        public TObject WaitForCompletion()
        {
            op?.Finish();
            return Result;
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal SceneInstance(Scene scene) { Scene = scene; }
        public Scene Scene { get; }

        public AsyncOperation ActivateAsync()
        {
            var operation = new AsyncOperation();
            if (Scene.Data != null) SceneManager.FinishLoad(Scene.Data);
            operation.Finish();
            return operation;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : base($"No Location found for Key={key}") { }
    }

    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static readonly Dictionary<string, string> scenes = new Dictionary<string, string>();
        internal static readonly List<Operation> running = new List<Operation>();

        sealed class Catalogue : IResourceLocator
        {
            public string LocatorId => "AddressablesMainContentCatalog";
        }

        internal static void Reset() => running.Clear();

        internal static void ProcessPending()
        {
            foreach (var op in running.Where(o => o.ready()).ToList())
            {
                running.Remove(op);
                op.Finish();
            }
        }

        internal static Object Find(object key)
        {
            if (key != null && assets.TryGetValue(key.ToString(), out var asset) && asset) return asset;
            throw new InvalidKeyException(key);
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            return new AsyncOperationHandle<IResourceLocator>(Operation.Start("InitializeAsync", () => new Catalogue()));
        }

        /// <summary>
        /// activateOnLoad and priority are ignored in this stub, so the scene is always activated
        /// when the load finishes, unlike Addressables, where false leaves it waiting for
        /// SceneInstance.ActivateAsync.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            SceneData data = null;
            if (key != null && scenes.TryGetValue(key.ToString(), out var path)) data = SceneManager.StartLoad(path, loadMode);
            var op = Operation.Start(key?.ToString(), () =>
            {
                if (data == null) throw new InvalidKeyException(key);
                SceneManager.FinishLoad(data);
                return new SceneInstance(new Scene(data));
            }, () => data == null || data.isLoaded);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            var unload = SceneManager.UnloadSceneAsync(scene.Scene.Data);
            var op = Operation.Start("UnloadSceneAsync", () => scene, () => unload == null || unload.isDone);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release<TObject>(TObject obj)
        {
            // A boxed typed handle does not match this test, so releasing an
            // AsyncOperationHandle<T> or a loaded asset logs this error in this stub, while
            // Addressables releases both.
            if (obj is AsyncOperationHandle handle && handle.op != null)
            {
                handle.op.released = true;
                return;
            }
            Debug.LogError("Addressables.Release was called on an object that Addressables was not previously aware of.");
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField]
        string m_AssetGUID = "";
        [NonSerialized]
        Operation operation;

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid; }

        public string AssetGUID => m_AssetGUID ?? "";
        public virtual object RuntimeKey => AssetGUID;
        public bool IsDone => operation != null && operation.isDone;
        public bool IsValid() => operation != null && !operation.released;
        public Object Asset => IsValid() && operation.isDone ? operation.result as Object : null;

        public bool RuntimeKeyIsValid() => System.Guid.TryParseExact(AssetGUID, "N", out _);

        AsyncOperationHandle<T> Load<T>(Func<object> work, Func<bool> ready = null)
        {
            if (!IsValid()) operation = Operation.Start(AssetGUID, work, ready);
            return new AsyncOperationHandle<T>(operation);
        }

        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var key = AssetGUID;
            return Load<TObject>(() => Addressables.Find(key) is TObject asset ? asset : throw new InvalidKeyException(key));
        }

        public AsyncOperationHandle<SceneInstance> LoadSceneAsync(LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            var handle = Addressables.LoadSceneAsync(AssetGUID, loadMode, activateOnLoad, priority);
            var key = AssetGUID;
            Load<Object>(() => handle.Status == AsyncOperationStatus.Succeeded ? new Object { name = handle.Result.Scene.name } : throw new InvalidKeyException(key), () => handle.IsDone);
            return handle;
        }

        public AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var key = AssetGUID;
            var op = Operation.Start(key, () => Object.Instantiate((GameObject)Addressables.Find(key), position, rotation, parent));
            return new AsyncOperationHandle<GameObject>(op);
        }

        public bool ReleaseInstance(GameObject instance)
        {
            // Any live GameObject is destroyed and reported as released in this stub, unlike
            // Addressables, which returns false for objects it did not instantiate.
            if (!instance) return false;
            Object.Destroy(instance);
            return true;
        }

        public void ReleaseAsset()
        {
            if (operation == null)
            {
                Debug.LogWarning("Cannot release a null or unloaded asset.");
                return;
            }
            operation.released = true;
            operation = null;
        }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }

        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
