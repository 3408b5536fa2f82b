// Stand-in for Odin Inspector / Odin Serializer (Sirenix), not Odin itself: the types MelraDex names. The Unity
// stand-in's serializer also reads [OdinSerialize] fields and interface-typed fields of these assets.
using System;
using UnityEngine;

namespace Sirenix.OdinInspector
{
    public abstract class SerializedScriptableObject : ScriptableObject { }
}

namespace Sirenix.Serialization
{
    public enum DataFormat { Binary = 0, JSON = 1, Nodes = 2 }

    public interface IOverridesSerializationFormat
    {
        DataFormat GetFormatToSerializeAs(bool isPlayer);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OdinSerializeAttribute : Attribute { }
}
