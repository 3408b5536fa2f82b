// Stand-in for the Unity engine (not Unity itself): objects, game objects, components and their life cycle,
// as plain C# objects ticked by EngineHost.Step().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every constructed Object joins a live set, and one whose destroyed flag is set compares
    /// equal to null. A GameObject owns its components and a Transform tree whose roots sit in a
    /// scene. Activation, cloning, destruction and Awake are handed to Engine.
    /// </summary>
    public class Object
    {
        static int nextInstanceId;
        internal static readonly HashSet<Object> live = new HashSet<Object>();

        readonly int instanceId = ++nextInstanceId;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else objectName = value;
            }
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode() => instanceId;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, position, rotation, parent);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Engine.Clone(original, position, rotation, parent);

        public static void Destroy(Object obj, float t = 0f) => Engine.DestroyLater(obj, t);

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T[] FindObjectsOfType<T>() where T : Object
            => SceneManager.LoadedRoots().SelectMany(go => go.GetComponentsInChildren<T>(false)).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool active = true;

        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, SceneManager.SceneForNewObjects()) { }

        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            sceneData = scene;
            sceneData?.roots.Add(this);
        }

        public Scene scene => new Scene(sceneData);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Engine.AwakeHierarchy(this);
            else Engine.StopCoroutinesUnder(this);
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Serializer.FillNullFields(component);
            Attach(component);
            Engine.AwakeIfLive(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            // World position is only the sum of local positions up the parent chain, so parent
            // rotation and scale are ignored, unlike Unity. The rotation property above is a
            // stored value that is not combined with the parent's.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            var go = gameObject;
            if (parent != null) parent.children.Remove(this);
            else go.sceneData?.roots.Remove(go);
            parent = newParent;
            if (parent != null)
            {
                parent.children.Add(this);
                Engine.MoveToScene(go, parent.gameObject.sceneData);
            }
            else
            {
                go.sceneData ??= SceneManager.SceneForNewObjects();
                go.sceneData?.roots.Add(go);
            }
            if (worldPositionStays) position = world;
            if (go.activeInHierarchy) Engine.AwakeHierarchy(go);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag: setting it calls neither OnEnable nor OnDisable, which Unity would
        /// call.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Serializer.FillNullFields(instance);
            // Only Awake is invoked here, while Unity also calls OnEnable on a new
            // ScriptableObject.
            Engine.Invoke(instance, "Awake");
            return instance;
        }
    }
}
