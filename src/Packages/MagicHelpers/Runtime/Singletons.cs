using Sirenix.OdinInspector;
using UnityEngine;

/// <summary>
/// Scene singleton: the live instance, found in the loaded scenes or created when there is none.
/// </summary>
public class SingletonNoEdit<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;

    public static T singleton
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<T>();
            }
            if (instance == null)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return instance;
        }
    }

    public static T singletonNoGet => instance;

    public virtual void Awake()
    {
        instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>
/// Asset singleton: the asset of the type's name in Resources, or null when there is none.
/// </summary>
public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
{
    public static T Instance => SingletonAsset<T>.Instance;
}

public class SingletonSerializedScriptableObject<T> : SerializedScriptableObject where T : ScriptableObject
{
    public static T Instance => SingletonAsset<T>.Instance;
}

internal static class SingletonAsset<T> where T : ScriptableObject
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Resources.Load<T>(typeof(T).Name);
            }
            return instance;
        }
    }
}
