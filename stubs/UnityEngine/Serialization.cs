// Stand-in for the Unity engine (not Unity itself): its serializer. Which fields are serialized, empty lists and
// serializable classes instead of null, field copies for Instantiate, and assets read from Resources/<path>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// A field counts as serialized when it is public, carries [SerializeField], or carries Odin's
    /// attribute on an Odin asset, and it is not readonly, [NonSerialized] or a delegate. Copies
    /// follow those fields recursively and remap Unity objects through the map passed in. JSON
    /// assets are populated by field name and then receive OnAfterDeserialize.
    /// </summary>
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    internal static class Serializer
    {
        /// <summary>
        /// Nesting is cut off past this depth, which is lower than Unity's serialization depth
        /// limit of 10.
        /// </summary>
        const int MaxDepth = 7;
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        static bool IsOdin(object owner) => owner is Sirenix.OdinInspector.SerializedScriptableObject;

        static IEnumerable<FieldInfo> SerializedFields(object owner)
        {
            bool odin = IsOdin(owner);
            for (var t = owner.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)) || odin && field.IsDefined(typeof(Sirenix.Serialization.OdinSerializeAttribute)))
                    {
                        yield return field;
                    }
                }
            }
        }

        static bool IsList(Type type) => type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        static bool IsSerializableClass(Type type) => type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false)
            && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type) && type != typeof(string);

        static object New(Type type) => type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true)
            : RuntimeHelpers.GetUninitializedObject(type);

        static object Empty(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (IsList(type)) return Activator.CreateInstance(type);
            if (!IsSerializableClass(type) || depth > MaxDepth) return null;
            var value = New(type);
            FillNullFields(value, depth + 1);
            return value;
        }

        /// <summary>As Unity does for a new component or asset: serialized lists, arrays, strings and serializable classes are never null.</summary>
        internal static void FillNullFields(object owner, int depth = 0)
        {
            foreach (var field in SerializedFields(owner))
            {
                if (field.GetValue(owner) == null) field.SetValue(owner, Empty(field.FieldType, depth));
            }
        }

        // ---- copies (Instantiate)

        internal static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            // Neither OnBeforeSerialize on the source nor OnAfterDeserialize on the copy is called
            // here, though Unity's Instantiate calls both on receivers.
            foreach (var field in SerializedFields(source))
            {
                field.SetValue(target, Copy(field.GetValue(source), field.FieldType, map, 0));
            }
        }

        static object Copy(object value, Type type, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
                case string _:
                    return value;
            }
            var valueType = value.GetType();
            if (valueType.IsValueType || depth > MaxDepth) return value;
            if (valueType.IsArray)
            {
                var source = (Array)value;
                var array = Array.CreateInstance(valueType.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++) array.SetValue(Copy(source.GetValue(i), valueType.GetElementType(), map, depth + 1), i);
                return array;
            }
            if (IsList(valueType))
            {
                var list = (IList)Activator.CreateInstance(valueType);
                foreach (var item in (IList)value) list.Add(Copy(item, ElementType(valueType), map, depth + 1));
                return list;
            }
            // An instance of a class that is not serializable is shared by reference with the
            // original. Unity does not serialize such a field, so a Unity clone would not get this
            // value.
            if (!IsSerializableClass(valueType)) return value;
            var copy = New(valueType);
            foreach (var field in SerializedFields(value)) field.SetValue(copy, Copy(field.GetValue(value), field.FieldType, map, depth + 1));
            return copy;
        }

        // ---- assets from JSON (Resources)

        internal static Type FindType(string name)
        {
            if (types.TryGetValue(name, out var found)) return found;
            found = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => t.FullName == name || t.Name == name);
            return types[name] = found;
        }

        internal static ScriptableObject ReadAsset(string path, Type requested)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var json = document.RootElement;
            var type = json.TryGetProperty("m_Script", out var script) ? FindType(script.GetString()) : requested;
            // Only ScriptableObject assets can be read this way, while Unity's Resources.Load also
            // returns prefabs, textures and other kinds of asset.
            if (type == null || !requested.IsAssignableFrom(type) || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var asset = (ScriptableObject)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileName(path);
            Resources.loaded[path] = asset;
            Populate(asset, json, 0);
            Engine.Invoke(asset, "Awake");
            return asset;
        }

        static void Populate(object target, JsonElement json, int depth)
        {
            foreach (var field in SerializedFields(target))
            {
                // Only the field's current name is matched, so old names given by
                // [FormerlySerializedAs], which Unity also reads, are ignored.
                if (json.TryGetProperty(field.Name, out var property)) field.SetValue(target, Read(property, field.FieldType, depth));
                else if (field.GetValue(target) == null) field.SetValue(target, Empty(field.FieldType, depth));
            }
            if (target is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
        }

        static object Read(JsonElement json, Type type, int depth)
        {
            if (json.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return json.GetString();
            if (type == typeof(bool)) return json.GetBoolean();
            if (type.IsEnum) return json.ValueKind == JsonValueKind.String ? Enum.Parse(type, json.GetString()) : Enum.ToObject(type, json.GetInt32());
            if (type.IsPrimitive) return Convert.ChangeType(json.GetDouble(), type);
            if (json.ValueKind == JsonValueKind.String && (typeof(Object).IsAssignableFrom(type) || type.IsInterface))
            {
                return Resources.Load(json.GetString(), typeof(Object));
            }
            if (json.ValueKind == JsonValueKind.Array && IsList(type))
            {
                var items = json.EnumerateArray().Select(item => Read(item, ElementType(type), depth + 1)).ToList();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(type.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (json.ValueKind != JsonValueKind.Object) return null;
            var concrete = json.TryGetProperty("$type", out var typeName) ? FindType(typeName.GetString()) : type;
            var value = New(concrete);
            Populate(value, json, depth + 1);
            return value;
        }
    }
}
