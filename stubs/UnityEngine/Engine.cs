// Stand-in for the Unity engine (not Unity itself): the player loop. The host (example or test) calls
// EngineHost.Step() to run one frame: time, posted continuations, scene loads, async operations, Start, Update,
// coroutines, end of frame and delayed destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal float resumeAt;
        internal Coroutine waitCoroutine;
        internal AsyncOperation waitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Waiting => waitCoroutine != null && !waitCoroutine.done
            || waitOperation != null && !waitOperation.isDone
            || resumeAt > Time.time;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        internal void Finish()
        {
            isDone = true;
        }
    }

    internal static class Engine
    {
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        internal static readonly List<(int frame, Action action)> pendingActions = new List<(int, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Reset()
        {
            coroutines.Clear();
            pendingDestroys.Clear();
            pendingActions.Clear();
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return methods[(type, name)] = found;
        }

        internal static object Invoke(object target, string message)
        {
            var method = FindMethod(target.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        static bool IsLive(GameObject go) => go.sceneData != null && go.sceneData.isLoaded && go.activeInHierarchy;

        internal static void AwakeIfLive(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.awoken && IsLive(component.gameObject))
            {
                behaviour.awoken = true;
                Invoke(behaviour, "Awake");
            }
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!IsLive(go)) return;
            foreach (var component in go.components.ToList()) AwakeIfLive(component);
            foreach (var child in go.transform.children.ToList()) AwakeHierarchy(child.gameObject);
        }

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            go.sceneData = scene;
            foreach (var child in go.transform.children) MoveToScene(child.gameObject, scene);
        }

        // ---- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var coroutine = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                coroutine.done = true;
                return coroutine;
            }
            Advance(coroutine);
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }

        static void Advance(Coroutine co)
        {
            co.waitCoroutine = null;
            co.waitOperation = null;
            co.endOfFrame = false;
            while (co.stack.Count > 0 && !co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        co.resumeAt = Time.time + wait.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.endOfFrame = true;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        co.waitCoroutine = other;
                        return;
                    case AsyncOperation operation:
                        if (operation.isDone) continue;
                        co.waitOperation = operation;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            co.done = true;
        }

        static bool Alive(Coroutine co) => !co.done && co.owner && co.owner.gameObject.activeInHierarchy;

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => c.owner == (Object)owner)) co.done = true;
        }

        internal static void StopCoroutinesUnder(GameObject go)
        {
            // The go argument is not used here: every coroutine whose owner is destroyed or
            // inactive anywhere is stopped, while Unity stops only the coroutines of the object
            // being deactivated and its children.
            foreach (var co in coroutines.Where(c => !c.owner || !c.owner.gameObject.activeInHierarchy)) co.done = true;
        }

        // ---- destroy

        internal static void DestroyLater(Object target, float delay)
        {
            if (!target) return;
            pendingDestroys.Add((target, Time.time + delay));
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject go:
                    go.destroyed = true;
                    foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (var component in go.components.ToList()) DestroyNow(component);
                    if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                    else go.sceneData?.roots.Remove(go);
                    break;
                case Transform transform when !transform.gameObject.destroyed:
                    DestroyNow(transform.gameObject);
                    return;
                case Component component:
                    if (component is MonoBehaviour behaviour && behaviour.awoken)
                    {
                        Invoke(behaviour, "OnDestroy");
                        StopCoroutines(behaviour);
                    }
                    component.gameObject.components.Remove(component);
                    break;
            }
            target.destroyed = true;
            Object.live.Remove(target);
        }

        // ---- the frame

        internal static void Frame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            EngineSynchronizationContext.Instance.RunPosted();
            SceneManager.ProcessPending();
            AddressableAssets.Addressables.ProcessPending();
            foreach (var pending in pendingActions.Where(p => p.frame <= Time.frameCount).ToList())
            {
                pendingActions.Remove(pending);
                pending.action();
            }

            var behaviours = SceneManager.LoadedRoots().SelectMany(go => go.GetComponentsInChildren<MonoBehaviour>(false)).ToList();
            foreach (var behaviour in behaviours.Where(b => b && b.enabled && b.awoken && !b.started))
            {
                behaviour.started = true;
                if (Invoke(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (var behaviour in behaviours.Where(b => b && b.enabled && b.started && b.gameObject.activeInHierarchy))
            {
                Invoke(behaviour, "Update");
            }

            foreach (var co in coroutines.ToList())
            {
                if (!Alive(co)) co.done = true;
                else if (!co.endOfFrame && !co.Waiting) Advance(co);
            }
            foreach (var co in coroutines.ToList().Where(c => c.endOfFrame))
            {
                if (Alive(co)) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var pending in pendingDestroys.Where(p => p.at <= Time.time).ToList())
            {
                pendingDestroys.Remove(pending);
                DestroyNow(pending.target);
            }
        }

        // ---- instantiate

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            Object result;
            switch (original)
            {
                case GameObject go:
                    result = CloneHierarchy(go, map);
                    break;
                case Component component:
                    result = ((GameObject)Clone(component.gameObject, position, rotation, parent)).components[component.gameObject.components.IndexOf(component)];
                    return result;
                default:
                    result = (Object)Activator.CreateInstance(original.GetType(), true);
                    map[original] = result;
                    Serializer.CopyFields(original, result, map);
                    result.name = original.name + "(Clone)";
                    return result;
            }
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component source && !(source is Transform)) Serializer.CopyFields(source, pair.Value, map);
            }
            var root = (GameObject)result;
            root.name = original.name + "(Clone)";
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            else
            {
                root.sceneData = SceneManager.SceneForNewObjects();
                MoveToScene(root, root.sceneData);
                root.sceneData?.roots.Add(root);
            }
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            AwakeHierarchy(root);
            return root;
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name, null) { tag = source.tag };
            if (!source.activeSelf) clone.SetActive(false);
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.rotation = source.transform.rotation;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParent(clone.transform, false);
            }
            return clone;
        }
    }

    /// <summary>The main thread's synchronization context: continuations posted to it run during the next frame.</summary>
    internal sealed class EngineSynchronizationContext : SynchronizationContext
    {
        internal static readonly EngineSynchronizationContext Instance = new EngineSynchronizationContext();
        readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (posted) posted.Enqueue((d, state));
        }

        /// <summary>
        /// Runs the callback at once on whichever thread calls it, unlike Unity's main-thread
        /// context, which, when called from another thread, queues the callback for the main thread
        /// and blocks until it has run.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state) => d(state);

        internal void RunPosted()
        {
            while (true)
            {
                (SendOrPostCallback callback, object state) item;
                lock (posted)
                {
                    if (posted.Count == 0) return;
                    item = posted.Dequeue();
                }
                item.callback(item.state);
            }
        }
    }
}
