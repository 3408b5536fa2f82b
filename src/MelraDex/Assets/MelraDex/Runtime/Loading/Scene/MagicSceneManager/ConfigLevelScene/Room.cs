using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Magic.SceneManagement
{
    /// <summary>
    /// An entry represents a scene that can be loaded.
    /// </summary>
    [Serializable]
    public class Room : LevelDatabase.AssetEntry
    {
        /// <summary>
        /// Unity does not serialize Dictionary, so this list is the persisted copy of descriptors.
        /// Serialize and Deserialize convert between the two.
        /// </summary>
        [SerializeField]
        private List<SceneDescriptor> serializedDescriptors;

        public LevelDescriptor levelDescriptor => GetDescriptor<LevelDescriptor>();

        /// <summary>
        /// Keyed by descriptor type name, so an entry holds at most one descriptor per type.
        /// </summary>
        private Dictionary<string, SceneDescriptor> descriptors = new Dictionary<string, SceneDescriptor>();

        /// <summary>
        /// Creates a new entry. Usually have to be done through <see cref="LevelDatabase.AddScene"/>.
        /// </summary>
        /// <param name="guid">The guid of the scene we wrap.</param>
        public Room(string guid) : base(guid)
        {
            descriptors = new Dictionary<string, SceneDescriptor>();
        }

        /// <summary>
        /// Adds a descriptor to the entry.
        /// </summary>
        public void AddDescriptor(SceneDescriptor descriptor)
        {
            // A null descriptor or one with an empty type name is logged and ignored. A descriptor
            // from another scene throws.
            if (descriptor == null)
            {
                Debug.LogError("Null descriptor.");
                return;
            }
            if (string.IsNullOrEmpty(descriptor.TypeName))
            {
                Debug.LogError("Couldn't get descriptor type name (" + descriptor.name + ")");
                return;
            }
            // A descriptor of an already present type replaces the earlier one.
            if (descriptor.SceneGuid == Guid)
                descriptors[descriptor.TypeName] = descriptor;
            else
            {
                throw new ArgumentException("The provided descriptor " + descriptor.name + " is not linked to the proper scene guid." +
                    "(descriptor type: " + descriptor.TypeName + ", descriptor scene guid: " + descriptor.SceneGuid + ", entry scene guid " + Guid + ")");
            }
        }

        /// <summary>
        /// Adds multiple descriptors to the entry.
        /// </summary>
        public void AddDescriptors(ICollection<SceneDescriptor> descriptors)
        {
            // Descriptors added before a mismatching one stay added when the exception is thrown.
            foreach (SceneDescriptor descriptor in descriptors)
            {
                if (descriptor.SceneGuid == Guid)
                    this.descriptors[descriptor.TypeName] = descriptor;
                else
                {
                    throw new ArgumentException("The provided descriptor " + descriptor.name + " is not linked to the proper scen guid. (descriptor scene guid: " + descriptor.SceneGuid + ", entry guid " + Guid + ")");
                }
            }
        }

        /// <summary>
        /// Clear all descriptors of the entry.
        /// </summary>
        public void RemoveDescriptors()
        {
            descriptors.Clear();
        }

        /// <summary>
        /// Removes one descriptor from the entry.
        /// </summary>
        public void RemoveDescriptor(SceneDescriptor descriptor)
        {
            if (descriptors.TryGetValue(descriptor.TypeName, out var value))
            {
                // Removes only when the stored descriptor is null or belongs to the same scene, so
                // a descriptor of that type from another scene is left in place.
                if (value == null || value.SceneGuid == descriptor.SceneGuid)
                {
                    descriptors.Remove(descriptor.TypeName);
                }
            }
        }
        /// <summary>
        /// Removes a specific type of descriptor from it's type name.
        /// </summary>
        public void RemoveDescriptor<T>()
        {
            string name = typeof(T).Name;
            if (descriptors.ContainsKey(name))
                descriptors.Remove(name);
        }
        /// <summary>
        /// Removes a specific type of descriptor from it's type name.
        /// </summary>
        public void RemoveDescriptor(string typeName)
        {
            if (descriptors.ContainsKey(typeName))
                descriptors.Remove(typeName);
        }

        /// <summary>
        /// Gets a descriptor of a specific type if it exists in the entry.
        /// </summary>
        public T GetDescriptor<T>() where T : SceneDescriptor
        {
            // The lookup uses the exact class name. Asking for a base class does not find a
            // descriptor stored under a derived class name.
            string name = typeof(T).Name;
            if (descriptors.TryGetValue(name, out SceneDescriptor descriptor))
            {
                return descriptor as T;
            }
            else
            {
                return default(T);
            }
        }
        /// <summary>
        /// Gets a descriptor of a specific type if it exists in the entry.
        /// </summary>
        public SceneDescriptor GetDescriptor(Type descriptorType)
        {
            string name = descriptorType.Name;
            if (descriptors.TryGetValue(name, out SceneDescriptor descriptor))
                return descriptor;
            else
            {
                return null;
            }
        }

        public bool TryGetDescriptor(Type descriptorType, out SceneDescriptor descriptor)
        {
            string name = descriptorType.Name;
            return descriptors.TryGetValue(name, out descriptor);
        }

        /// <summary>
        /// Gets all descriptors of the entry. 
        /// </summary>
        public SceneDescriptor[] GetDescriptors()
        {
            return descriptors.Values.ToArray();
        }


        public override void Serialize()
        {
            // With no dictionary, the previously serialized list is kept as is.
            if (descriptors == null) return;
            serializedDescriptors = new List<SceneDescriptor>();

            foreach (var descriptor in descriptors.Values)
            {
                serializedDescriptors.Add(descriptor);
            }
        }
        public override void Deserialize()
        {
            // With no serialized list, the current dictionary is kept.
            if (serializedDescriptors == null) return;
            descriptors = new Dictionary<string, SceneDescriptor>();

            foreach (var descriptor in serializedDescriptors)
            {
                if (descriptor == null) continue;
                // Null entries are skipped. For duplicate type names, the later entry wins.
                descriptors[descriptor.GetType().Name] = descriptor;
            }
        }

        internal override int GetTypeID()
        {
            return (int)LevelDatabase.ETypeID.Room;
        }
    }
}
