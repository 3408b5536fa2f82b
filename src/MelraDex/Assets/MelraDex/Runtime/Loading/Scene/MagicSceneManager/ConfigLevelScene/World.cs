/*
 * Represents a world entry in the level database that also acts as a container of other entries.
 * Its dependencies are held in a serialized reference map. GetDependencies resolves each one
 * through LevelDatabase.TryGetEntry by type id and guid and drops any that cannot be found.
 * GetDependenciesRecursively flattens nested containers depth-first. Serialize and Deserialize
 * forward to the map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Magic.SceneManagement
{
    [Serializable]
    public class World : LevelDatabase.Entry, LevelDatabase.IContainer
    {
        /// <summary>
        /// The stored guid has spaces replaced with underscores while Name keeps the given text, so
        /// "Forest Level" becomes guid "Forest_Level" with Name "Forest Level".
        /// </summary>
        public World(string guid) : base(guid.Replace(' ', '_'))
        {
            this.dependencies = new LevelDatabase.SerializedReferenceMap();
            Name = guid;
        }

        [SerializeField]
        public LevelDatabase.SerializedReferenceMap dependencies;

        internal override int GetTypeID()
        {
            return (int)LevelDatabase.ETypeID.World;
        }

        public LevelDatabase.Entry GetEntry()
        {
            return this;
        }
        public LevelDatabase.Entry[] GetDependencies()
        {
            List<LevelDatabase.Entry> entries = new List<LevelDatabase.Entry>();

            foreach (LevelDatabase.Entry entry in dependencies)
            {
                if (LevelDatabase.TryGetEntry(entry.GetTypeID(), entry.Guid, out var value))
                {
                    entries.Add(value);
                }
            }

            return entries.ToArray();
        }
        /// <summary>
        /// Each dependency is followed directly by its own nested dependencies, and an entry
        /// reachable by several paths appears once per path.
        /// </summary>
        public LevelDatabase.Entry[] GetDependenciesRecursively()
        {
            List<LevelDatabase.Entry> entries = new List<LevelDatabase.Entry>();

            foreach (LevelDatabase.Entry entry in GetDependencies())
            {
                entries.Add(entry);
                if (entry is LevelDatabase.IContainer container)
                {
                    var deps = container.GetDependenciesRecursively();
                    if (deps != null)
                    {
                        entries.AddRange(deps);
                    }
                }
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Lists the stored type id and guid pairs without resolving them, so dependencies missing
        /// from the database are still included.
        /// </summary>
        public Tuple<int, string>[] GetFriendlyDependencies()
        {
            List<Tuple<int, string>> entries = new List<Tuple<int, string>>();

            foreach (LevelDatabase.Entry entry in dependencies)
            {
                entries.Add(new Tuple<int, string>(entry.GetTypeID(), entry.Guid));
            }

            return entries.ToArray();
        }

        public void Serialize()
        {
            dependencies.Serialize();
        }
        public void Deserialize()
        {
            dependencies.Deserialize();
        }
    }
}
