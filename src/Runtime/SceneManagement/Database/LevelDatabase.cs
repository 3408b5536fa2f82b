/*
 * Keeps one asset-backed catalogue of rooms, generators, layouts and worlds, each keyed by GUID,
 * and exposes it through static accessors that load the asset from Resources on first use. Before
 * Unity saves the asset, the four sorted collections are flattened into serialized lists, and they
 * are rebuilt from those lists after loading. Container entries store their dependencies as
 * "guid:typeID" keys, which are resolved against the rebuilt collections once all four are filled.
 * Rooms load as scenes through Addressables. Generators and layouts load as assets and, on
 * success, are recorded in a shared static set so that ReleaseAllLoadedLevels can release them
 * together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Magic.SceneManagement
{
    /// <summary>
    /// Instance finds the asset with Resources.Load using the type name, so the asset must be named
    /// LevelDatabase and sit in a Resources folder; the default fileName matches that.
    /// </summary>
    [CreateAssetMenu(menuName = "Magic/Scene Management/Level Database", fileName = "LevelDatabase")]
    public class LevelDatabase : ScriptableObject, ISerializationCallbackReceiver
    {
        // ---
        #region Instantiation
        // ---

        private static LevelDatabase _instance;
        /// <summary>
        /// Lazily loads and caches the asset. The `!_instance` test uses Unity's overloaded bool,
        /// so a destroyed asset also triggers a reload. Yields null when no asset exists at that
        /// Resources path.
        /// </summary>
        protected static LevelDatabase Instance
        {
            get
            {
                if (!_instance) _instance = Resources.Load<LevelDatabase>(nameof(LevelDatabase));
                return _instance;
            }
        }

        /// <summary>
        /// Like the Generators, Layouts and Worlds properties below, the getter gives null when no
        /// database is found, while the setter dereferences Instance directly and so needs a loaded
        /// database.
        /// </summary>
        protected static LevelCollection<Room> Rooms
        {
            get => !Instance ? null : Instance.rooms;
            set => Instance.rooms = value;
        }

        protected static LevelCollection<Generator> Generators
        {
            get => !Instance ? null : Instance.generators;
            set => Instance.generators = value;
        }

        protected static LevelCollection<Layout> Layouts
        {
            get => !Instance ? null : Instance.layouts;
            set => Instance.layouts = value;
        }

        protected static LevelCollection<World> Worlds
        {
            get => Instance?.worlds;
            set => Instance.worlds = value;
        }

        [SerializeField]
        protected CompiledScene toolScene;
        public static CompiledScene ToolScene
        {
            get => Instance.toolScene;
            protected set => Instance.toolScene = value;
        }

        [SerializeField]
        protected CompiledScene entryScene;
        public static CompiledScene EntryScene
        {
            get => Instance.entryScene;
            protected set => Instance.entryScene = value;
        }

        [SerializeField]
        protected string gymGuid;
        /// <summary>
        /// Only the GUID is stored. The getter resolves it through TryGetRoom, giving null for an
        /// empty GUID or an unregistered room. The setter reads value.Guid, so it needs a non-null
        /// room.
        /// </summary>
        public static Room Gym
        {
            get => TryGetRoom(Instance.gymGuid, out Room room) ? room : null;
            protected set => Instance.gymGuid = value.Guid;
        }

        /// <summary>
        /// Claims the static slot only when it is empty, so an instance already cached by
        /// Resources.Load or by OnAfterDeserialize keeps priority.
        /// </summary>
        private void Awake()
        {
            if (_instance == null) _instance = this;
        }

        /// <summary>
        /// Clearing the cache makes the next Instance access call Resources.Load again.
        /// </summary>
        protected static void ForceReload()
        {
            _instance = null;
        }

        /// <summary>
        /// The per-type accessors below call this guard, so a missing database gives them null, -1
        /// or false plus one logged error instead of an exception.
        /// </summary>
        public static bool IsDatabaseValid()
        {
            if (Instance == null)
            {
                Debug.LogError("No LevelDatabase.");
                return false;
            }

            return true;
        }

        // ---
        #endregion

        // Generic content accessors
        #region Generic content accessors

        public enum ETypeID
        {
            /// <summary>
            /// Layout, Generator and World implicitly take 2, 3 and 4. These numbers are written
            /// into SerializedReference keys and parsed back in SerializedReferenceMap.Deserialize,
            /// so reordering the members changes how existing keys are read.
            /// </summary>
            Invalid = -1,
            Room = 1,
            Layout,
            Generator,
            World,
        }

        /// <summary>
        /// Dispatches on the numeric ETypeID, for example 3 counts Generators; any other value
        /// returns -1.
        /// </summary>
        public static int GetEntriesCount(int typeID)
        {
            switch (typeID)
            {
                case (int)ETypeID.Room: return Rooms.Count;
                case (int)ETypeID.Layout: return Layouts.Count;
                case (int)ETypeID.Generator: return Generators.Count;
                case (int)ETypeID.World: return Worlds.Count;
                default: return -1;
            }
        }

        /// <summary>
        /// Arrays come from LevelCollection.ToArray, so entries are ordered by GUID key; an unknown
        /// type ID returns null.
        /// </summary>
        public static Entry[] GetEntries<T>(int typeID)
        {
            switch (typeID)
            {
                case (int)ETypeID.Room: return Rooms.ToArray();
                case (int)ETypeID.Layout: return Layouts.ToArray();
                case (int)ETypeID.Generator: return Generators.ToArray();
                case (int)ETypeID.World: return Worlds.ToArray();
                default: return null;
            }
        }

        /// <summary>
        /// Each case looks up the typed collection and then widens the typed out value to Entry. An
        /// unknown type ID returns false with entry left null.
        /// </summary>
        public static bool TryGetEntry(int typeID, string guid, out Entry entry)
        {
            entry = null;

            switch (typeID)
            {
                case (int)ETypeID.Room:
                    bool foundRoom = Rooms.TryGetValue(guid, out Room room);
                    entry = room;
                    return foundRoom;
                case (int)ETypeID.Layout:
                    bool foundLayout = Layouts.TryGetValue(guid, out Layout layout);
                    entry = layout;
                    return foundLayout;
                case (int)ETypeID.Generator:
                    bool foundGenerator = Generators.TryGetValue(guid, out Generator generator);
                    entry = generator;
                    return foundGenerator;
                case (int)ETypeID.World:
                    bool foundWorld = Worlds.TryGetValue(guid, out World world);
                    entry = world;
                    return foundWorld;
                default: return false;
            }
        }

        // ---
        #endregion

        // ---
        #region Level accessors (room, generator, layout)
        // ---

        // ROOMS

        [NonSerialized]
        private LevelCollection<Room> rooms = new LevelCollection<Room>();

        /// <summary>
        /// Returns a copy of the values ordered by GUID, so changing the array does not change the
        /// database.
        /// </summary>
        public static Room[] GetRooms()
        {
            if (!IsDatabaseValid()) return null;
            return Instance.rooms.Values.ToArray();
        }

        public static int GetRoomsCount()
        {
            if (!IsDatabaseValid()) return -1;
            return Instance.rooms.Count;
        }

        /// <summary>
        /// The SortedList indexer throws KeyNotFoundException for an unknown GUID; that is caught
        /// and logged, and null is returned. TryGetRoom is the variant that does not log.
        /// </summary>
        public static Room GetRoom(string guid)
        {
            if (!IsDatabaseValid()) return null;

            try
            {
                return Instance.rooms[guid];
            }
            catch (KeyNotFoundException e)
            {
                Debug.LogError($"LevelDatabase - Rooms KeyNotFoundException (GUID={guid}).\n EXCEPTION : {e}");
                return null;
            }
        }

        public static bool TryGetRoom(string guid, out Room room)
        {
            room = null;

            if (!IsDatabaseValid()) return false;
            // SortedList rejects null keys, so null and empty GUIDs are turned away before the
            // lookup.
            if (string.IsNullOrEmpty(guid)) return false;

            return Instance.rooms.TryGetValue(guid, out room);
        }

        public static bool HasRoom(string guid)
        {
            return TryGetRoom(guid, out _);
        }

        /// <summary>
        /// Scans the rooms in GUID order and returns the first whose Name matches, or null when
        /// none does.
        /// </summary>
        public static Room GetRoomByName(string name)
        {
            if (!IsDatabaseValid()) return null;

            return Instance.rooms.GetByName(name);
        }

        /// <summary>
        /// Resolves the room by GUID, then lets the room pick its descriptor of the requested type;
        /// any failed step yields null.
        /// </summary>
        public static TDescriptor GetDescriptor<TDescriptor>(string guid) where TDescriptor : SceneDescriptor
        {
            if (!IsDatabaseValid()) return null;
            if (string.IsNullOrEmpty(guid)) return null;
            if (!Instance.rooms.TryGetValue(guid, out Room room)) return null;

            return room.GetDescriptor<TDescriptor>();
        }

        public static TDescriptor GetDescriptor<TDescriptor>(ISceneDescriptor descriptor) where TDescriptor : SceneDescriptor
        {
            if (!IsDatabaseValid()) return null;
            // The key is the descriptor's own scene GUID, so the descriptor and its SceneReference
            // must be non-null.
            if (!Instance.rooms.TryGetValue(descriptor.SceneReference.AssetGUID, out Room room)) return null;
            return room.GetDescriptor<TDescriptor>();
        }

        /// <summary>
        /// A coroutine that polls the Addressables handle once per frame. For an unknown GUID it
        /// logs an error and ends without calling the callback. On a failed load the callback still
        /// runs, with a default SceneInstance, so callers must check the result.
        /// </summary>
        public static IEnumerator LoadSceneReference(string guid, LoadSceneMode loadingMode, Action<SceneInstance, string> callback)
        {
            if (!Rooms.TryGetValue(guid, out Room room))
            {
                Debug.LogError("Failed to load scene reference (Guid=" + guid + ")");
                yield break;
            }

            AsyncOperationHandle<SceneInstance> task = room.Reference.LoadSceneAsync(loadingMode);

            while (!task.IsDone)
                yield return null;

            if (task.Status == AsyncOperationStatus.Succeeded)
                callback.Invoke(task.Result, guid);
            else
            {
                callback.Invoke(default, guid);
                Debug.LogErrorFormat("Failed to load scene reference {0}", room.Name);
            }
        }

        /// <summary>
        /// Shared across all entries, this holds the containers that LoadReferenceAsync loaded
        /// successfully. Entries compare by GUID, so one container is tracked at most once.
        /// </summary>
        private static HashSet<ContainerEntry> loadedLevels = new HashSet<ContainerEntry>();

        /// <summary>
        /// Iterates over a snapshot because each Release removes its entry from loadedLevels;
        /// enumerating the set directly while it changes would throw InvalidOperationException.
        /// </summary>
        public static void ReleaseAllLoadedLevels()
        {
            if (loadedLevels == null) return;

            foreach (ContainerEntry level in loadedLevels.ToArray())
                level.Release();
        }


        // GENERATORS

        [NonSerialized]
        private LevelCollection<Generator> generators = new LevelCollection<Generator>();

        public static bool HasGenerator(string guid)
        {
            if (!IsDatabaseValid()) return false;
            return Instance.generators.ContainsKey(guid);
        }

        public static Generator[] GetGenerators()
        {
            if (!IsDatabaseValid()) return null;
            return Instance.generators.Values.ToArray();
        }

        public static int GetGeneratorsCount()
        {
            if (!IsDatabaseValid()) return -1;
            return Instance.generators.Count;
        }

        public static bool GetGenerator(string guid, out Generator generator)
        {
            generator = null;

            if (!IsDatabaseValid()) return false;
            // Null and empty GUIDs are rejected before the lookup, as in TryGetRoom.
            if (string.IsNullOrEmpty(guid)) return false;

            return Instance.generators.TryGetValue(guid, out generator);
        }

        /// <summary>
        /// Because this is an iterator, the release and the ArgumentException for an unknown GUID
        /// both happen on the first MoveNext, not at the call. The nested load is yielded with
        /// exclusif false so the release is not repeated.
        /// </summary>
        public static IEnumerator LoadGeneratorReference(string guid, Action<Object, AssetEntry> callback, bool exclusif = true)
        {
            if (exclusif) ReleaseAllLoadedLevels();

            if (!Generators.TryGetValue(guid, out Generator generator))
            {
                throw new ArgumentException("LevelDatabase - No Generator found for the given guid. (GUID=" + guid + ")");
            }

            yield return generator.LoadReferenceAsync(callback, false);
        }


        // LAYOUTS

        [NonSerialized]
        private LevelCollection<Layout> layouts = new LevelCollection<Layout>();

        public static bool HasLayout(string guid)
        {
            if (!IsDatabaseValid()) return false;
            return Instance.layouts.ContainsKey(guid);
        }

        public static Layout[] GetLayouts()
        {
            if (!IsDatabaseValid()) return null;
            return Instance.layouts.Values.ToArray();
        }

        public static int GetLayoutsCount()
        {
            if (!IsDatabaseValid()) return -1;
            return Instance.layouts.Count;
        }

        public static bool GetLayout(string guid, out Layout layout)
        {
            layout = null;

            if (!IsDatabaseValid()) return false;
            if (string.IsNullOrEmpty(guid)) return false;

            return Instance.layouts.TryGetValue(guid, out layout);
        }

        /// <summary>
        /// Follows the same steps as LoadGeneratorReference, using the layouts collection instead.
        /// </summary>
        public static IEnumerator LoadLayoutReference(string guid, Action<Object, AssetEntry> callback, bool exclusif = true)
        {
            if (exclusif) ReleaseAllLoadedLevels();

            if (!Layouts.TryGetValue(guid, out Layout layout))
            {
                throw new ArgumentException("LevelDatabase - No Layout found for the given guid. (GUID=" + guid + ")");
            }

            yield return layout.LoadReferenceAsync(callback, false);
        }


        // WORLDS

        [NonSerialized]
        private LevelCollection<World> worlds = new LevelCollection<World>();

        public static bool HasWorld(string guid)
        {
            if (!IsDatabaseValid()) return false;
            return Instance.worlds.ContainsKey(guid);
        }

        public static World[] GetWorlds()
        {
            if (!IsDatabaseValid()) return null;
            return Instance.worlds.Values.ToArray();
        }

        public static int GetWorldsCount()
        {
            if (!IsDatabaseValid()) return -1;
            return Instance.worlds.Count;
        }

        public static bool GetWorld(string guid, out World world)
        {
            world = null;

            if (!IsDatabaseValid()) return false;
            if (string.IsNullOrEmpty(guid)) return false;

            return Instance.worlds.TryGetValue(guid, out world);
        }

        // ---
        #endregion

        // ---
        #region Serialization
        // ---

        [SerializeField]
        private List<Room> serializedRooms;

        [SerializeField]
        private List<Generator> serializedGenerators;

        [SerializeField]
        private List<Layout> serializedLayouts;

        [SerializeField]
        private List<World> serializedWorlds;

        /// <summary>
        /// Rebuilds all four lists from scratch on each save, in GUID order. Null entries are
        /// skipped, and each entry's Serialize runs first so that its dependencies are stored as
        /// keys in the same write.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            serializedRooms = new List<Room>();
            serializedGenerators = new List<Generator>();
            serializedLayouts = new List<Layout>();
            serializedWorlds = new List<World>();

            // Without a rooms collection, all four lists are saved empty.
            if (rooms == null) return;

            foreach (Room room in rooms.Values)
            {
                if (room == null) continue;
                room.Serialize();
                serializedRooms.Add(room);
            }

            foreach (Generator generator in generators.Values)
            {
                if (generator == null) continue;
                generator.Serialize();
                serializedGenerators.Add(generator);
            }

            foreach (Layout layout in layouts.Values)
            {
                if (layout == null) continue;
                layout.Serialize();
                serializedLayouts.Add(layout);
            }

            foreach (World world in worlds.Values)
            {
                if (world == null) continue;
                world.Serialize();
                serializedWorlds.Add(world);
            }
        }

        /// <summary>
        /// When no instance is cached, this object becomes it, so the static Rooms, Generators,
        /// Layouts and Worlds lookups made by the dependency deserialization below resolve against
        /// the collections filled here.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (_instance == null)
            {
                Debug.Log("Deserializing LevelDatabase, instance is null.");
                _instance = this;
            }

            // A collection is replaced only when its serialized list exists; otherwise the
            // in-memory one is kept.
            if (serializedRooms != null)
            {
                rooms = new LevelCollection<Room>(serializedRooms.Count);

                foreach (Room room in serializedRooms)
                {
                    room.Deserialize();
                    // Indexer assignment means a GUID listed twice keeps the last entry instead of
                    // throwing.
                    rooms[room.Guid] = room;
                }
            }

            if (serializedGenerators != null)
            {
                generators = new LevelCollection<Generator>(serializedGenerators.Count);

                foreach (Generator generator in serializedGenerators)
                {
                    generators[generator.Guid] = generator;
                }
            }

            if (serializedLayouts != null)
            {
                layouts = new LevelCollection<Layout>(serializedLayouts.Count);

                foreach (Layout layout in serializedLayouts)
                {
                    layouts[layout.Guid] = layout;
                }
            }

            if (serializedWorlds != null)
            {
                worlds = new LevelCollection<World>(serializedWorlds.Count);

                foreach (World world in serializedWorlds)
                {
                    worlds[world.Guid] = world;
                }
            }

            // Dependencies are looked up in the collections: restore them once all are filled.
            foreach (Generator generator in generators.Values) generator.Deserialize();
            foreach (Layout layout in layouts.Values) layout.Deserialize();
            foreach (World world in worlds.Values) world.Deserialize();
        }

        // ---
        #endregion

        // ---
        #region Structures stuff
        // ---

        public class LevelCollection<TEntry> : SortedList<string, TEntry> where TEntry : Entry
        {
            /// <summary>
            /// The capacity overload is used during deserialization to presize each collection to
            /// its serialized list's length.
            /// </summary>
            public LevelCollection() : base() { }
            public LevelCollection(int capacity) : base(capacity) { }

            /// <summary>
            /// A linear scan in GUID order: the first entry with an equal Name wins, and null means
            /// no match.
            /// </summary>
            public TEntry GetByName(string name)
            {
                foreach (TEntry entry in Values)
                    if (entry.Name == name)
                        return entry;
                return null;
            }

            /// <summary>
            /// Array covariance lets TEntry[] be returned as Entry[], which is how GetEntries hands
            /// back one array type for all four kinds.
            /// </summary>
            public Entry[] ToArray()
            {
                return Values.ToArray();
            }
        }

        /// <summary>
        /// The key is built as GUID, a colon, then the type ID. For a layout with a 32-character
        /// Addressables GUID this is 32 characters, ':', then '2', which matches the Substring
        /// offsets 0–31 and 33 used in Deserialize.
        /// </summary>
        [Serializable]
        public class SerializedReference
        {
            [SerializeField]
            private string key;
            public string Key => key;

            public override int GetHashCode()
            {
                return key.GetHashCode();
            }

            public SerializedReference(AssetEntry entry)
            { key = entry.Guid + ":" + entry.GetTypeID(); }
            
        }

        /// <summary>
        /// Holds the live dependency entries in a HashSet, where equality is by GUID, and mirrors
        /// them as an array of keys for Unity to save. Serialize fills the array from the set.
        /// Deserialize rebuilds the set from the static collections, so it must run after those are
        /// filled.
        /// </summary>
        [Serializable]
        public class SerializedReferenceMap : IEnumerable<Entry>, ICollection<Entry>
        {
            [SerializeField]
            SerializedReference[] serializedContent;

            public HashSet<Entry> content = new HashSet<Entry>();

            /// <summary>
            /// The array is sized to Count. An entry with an empty GUID leaves a null slot, but i
            /// still advances. Any exception, including the cast of each Entry to AssetEntry, is
            /// logged rather than propagated.
            /// </summary>
            internal void Serialize()
            {
                int i = 0;
                serializedContent = new SerializedReference[Count];

                try
                {
                    foreach (AssetEntry entry in content)
                    {
                        if (serializedContent == null)
                            serializedContent = new SerializedReference[Count];

                        if (!string.IsNullOrEmpty(entry.Guid))
                            serializedContent[i] = new SerializedReference(entry);

                        i++;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Couldn't serialize LevelDatabase." + e);
                }
            }

            /// <summary>
            /// Each key is split at fixed offsets. A key that is too short, or a null slot left by
            /// Serialize, throws inside the first try and is logged as an invalid format. A GUID
            /// absent from its collection throws KeyNotFoundException from the indexer and is
            /// logged as a missing dependency.
            /// </summary>
            internal void Deserialize()
            {
                content = new HashSet<Entry>();

                foreach (SerializedReference assetEntry in serializedContent)
                {
                    string guid, type;

                    try
                    {
                        guid = assetEntry.Key.Substring(0, 32);
                        type = assetEntry.Key.Substring(33, 1);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Invalid dependency format. EXCEPTION:\n{e}");
                        continue;
                    }

                    try
                    {
                        // Enum.Parse accepts a digit string, so "2" becomes Layout. A digit
                        // matching no member, such as "7", yields an undefined value that no case
                        // handles, so the key is dropped silently. Text that is neither a digit
                        // nor a member name throws and is logged.
                        if (Enum.Parse(typeof(ETypeID), type) is ETypeID typeID)
                        {
                            switch (typeID)
                            {
                                case ETypeID.Room: Add(Rooms[guid]); break;
                                case ETypeID.Generator: Add(Generators[guid]); break;
                                case ETypeID.Layout: Add(Layouts[guid]); break;
                                case ETypeID.World: Add(Worlds[guid]); break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Missing dependency {assetEntry.Key}. EXCEPTION:\n{e}");
                    }
                }
            }

            /// <summary>
            /// Pairs each dependency's type ID with its GUID, in the set's enumeration order.
            /// </summary>
            internal Tuple<int, string>[] GetFriendlyFormat()
            {
                List<Tuple<int, string>> list = new List<Tuple<int, string>>();

                foreach (Entry entry in content)
                {
                    Tuple<int, string> tuple = new Tuple<int, string>(entry.GetTypeID(), entry.Guid);
                    list.Add(tuple);
                }

                return list.ToArray();
            }

            public int Count => content.Count;

            /// <summary>
            /// A single stored enumerator backs Current, MoveNext and Dispose. It is created on the
            /// first MoveNext and cleared by Dispose, so only one walk through this surface can run
            /// at a time, independent of GetEnumerator.
            /// </summary>
            IEnumerator<Entry> walker;
            public object Current => walker?.Current;

            public bool IsReadOnly => false;

            public bool MoveNext() => (walker ??= content.GetEnumerator()).MoveNext();
            public void Dispose() { walker?.Dispose(); walker = null; }

            IEnumerator IEnumerable.GetEnumerator() => content.GetEnumerator();
            IEnumerator<Entry> IEnumerable<Entry>.GetEnumerator() => content.GetEnumerator();

            /// <summary>
            /// Adding an entry whose GUID is already present has no effect, because Entry equality
            /// compares GUIDs.
            /// </summary>
            public void Add(LevelDatabase.Entry item) => content.Add(item);
            void ICollection<Entry>.Add(Entry item) => content.Add(item);

            public void Clear() => content.Clear();
            public bool Contains(Entry item) => content.Contains(item);

            public void CopyTo(Entry[] array, int arrayIndex) => content.CopyTo(array, arrayIndex);

            public bool Remove(Entry item) => content.Remove(item);
        }

        /// <summary>
        /// Identity is the GUID alone: Equals and GetHashCode both use it, so two instances with
        /// the same GUID are interchangeable as keys and set members, whatever their names.
        /// </summary>
        [Serializable]
        public abstract class Entry
        {
            [SerializeField]
            protected string serializedName;

            [SerializeField]
            string guid;
            public string Guid => guid;

            public string Name { get => serializedName; protected set => serializedName = value; }

            public Entry(string guid)
            {
                this.guid = guid;
            }

            /// <summary>
            /// The returned number is written into SerializedReference keys and compared against
            /// ETypeID when they are read back.
            /// </summary>
            internal abstract int GetTypeID();

            public override int GetHashCode()
            {
                return guid.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return obj is Entry entry && guid == entry.guid;
            }
        }

        [Serializable]
        public abstract class AssetEntry : Entry
        {
            /// <summary>
            /// This field has no SerializeField attribute, so Unity does not save it; it is rebuilt
            /// from Guid on demand.
            /// </summary>
            AssetReference assetReference;
            /// <summary>
            /// A new AssetReference is made whenever the cached one has no valid operation handle.
            /// After LoadAssetAsync the same object is reused, and after ReleaseAsset the next
            /// access creates a fresh one.
            /// </summary>
            public AssetReference Reference
            {
                get
                {
                    if (assetReference == null || !assetReference.IsValid())
                        assetReference = new AssetReference(Guid);
                    return assetReference;
                }
            }
            public AssetEntry(string guid) : base(guid) { }

            public virtual void Refresh()
            {
            }

            public override int GetHashCode()
            {
                return Guid.GetHashCode();
            }

            public virtual void Serialize() { }
            public virtual void Deserialize() { }
        }

        [Serializable]
        public abstract class ContainerEntry : AssetEntry, IContainer
        {
            [SerializeField]
            public SerializedReferenceMap dependencies;

            public ContainerEntry(string guid) : base(guid)
            {
                dependencies = new SerializedReferenceMap();
            }

            /// <summary>
            /// Reports the start to the loading-progress data, then optionally releases every
            /// tracked container, including this one, which is then loaded again. An asset that is
            /// already loaded goes straight to the callback without being tracked. A failed load
            /// passes null and is not recorded.
            /// </summary>
            public IEnumerator LoadReferenceAsync(Action<UnityEngine.Object, AssetEntry> callback, bool exclusif = true)
            {
                Packages.MelraDex.LoadingSettings.completeLoadingData.LoadGenDescStarted();

                if (exclusif) LevelDatabase.ReleaseAllLoadedLevels();

                if (Reference.Asset == null)
                {
                    AsyncOperationHandle<UnityEngine.Object> task = Reference.LoadAssetAsync<UnityEngine.Object>();

                    while (!task.IsDone)
                        yield return null;

                    if (task.Status == AsyncOperationStatus.Succeeded)
                    {
                        callback.Invoke(task.Result, this);
                        loadedLevels.Add(this);
                    }
                    else
                    {
                        callback.Invoke(null, this);
                        Debug.LogErrorFormat("Failed to load scene reference {0}", Name);
                    }
                }
                else callback.Invoke(Reference.Asset, this);
            }

            /// <summary>
            /// Follows the same flow as the overload above but forwards offset to the callback, and
            /// it does not report to the loading-progress data.
            /// </summary>
            public IEnumerator LoadReferenceAsync(Action<Object, AssetEntry, Vector2> callback, bool exclusif = true, Vector2 offset = default)
            {
                if (exclusif) LevelDatabase.ReleaseAllLoadedLevels();

                if (Reference.Asset == null)
                {
                    AsyncOperationHandle<UnityEngine.Object> task = Reference.LoadAssetAsync<UnityEngine.Object>();

                    while (!task.IsDone)
                        yield return null;

                    if (task.Status == AsyncOperationStatus.Succeeded)
                    {
                        callback.Invoke(task.Result, this, offset);
                        loadedLevels.Add(this);
                    }
                    else
                    {
                        callback.Invoke(null, this, offset);
                        Debug.LogErrorFormat("Failed to load scene reference {0}", Name);
                    }
                }
                else callback.Invoke(Reference.Asset, this, offset);
            }

            /// <summary>
            /// The Addressables release and the tracking removal are independent. An entry that is
            /// loaded but untracked is still released, and an untracked entry logs an error without
            /// touching loadedLevels.
            /// </summary>
            public void Release()
            {
                if (Reference.Asset == null)
                    Debug.LogError("LevelDatabase - Ask release of an already released asset. (Name=" + Name + ", GUID=" + Guid + ")");
                else
                    Reference.ReleaseAsset();

                if (!loadedLevels.Contains(this))
                {
                    Debug.LogError("LevelDatabase - An asset was released but was not referenced as previously loaded. (Name=" + Name + ", GUID=" + Guid + ")");
                    return;
                }

                loadedLevels.Remove(this);
            }

            #region IContainer

            public Entry GetEntry()
            {
                return this;
            }

            public Entry[] GetDependencies()
            {
                // Copies the set, so callers cannot change the dependencies through the array.
                return dependencies.content.ToArray();
            }

            public Tuple<int, string>[] GetFriendlyDependencies()
            {
                List<Tuple<int, string>> list = new List<Tuple<int, string>>();

                foreach (Entry entry in dependencies)
                {
                    Tuple<int, string> tuple = new Tuple<int, string>(entry.GetTypeID(), entry.Guid);
                    list.Add(tuple);
                }

                return list.ToArray();
            }

            /// <summary>
            /// Walks depth-first, listing each dependency before the dependencies nested under it.
            /// An entry reached through several containers appears once per path.
            /// </summary>
            public Entry[] GetDependenciesRecursively()
            {
                List<Entry> allEntries = new List<Entry>();

                Entry[] dependencies = GetDependencies();
                foreach (Entry entry in dependencies)
                {
                    allEntries.Add(entry);

                    if (entry is IContainer container)
                    {
                        Entry[] recursives = container.GetDependenciesRecursively();
                        if (recursives != null)
                            allEntries.AddRange(recursives);
                    }
                }

                return allEntries.ToArray();
            }

            #endregion

            /// <summary>
            /// Converts the dependency set to keys after the base step; OnBeforeSerialize calls
            /// this before adding the entry to its list.
            /// </summary>
            public override void Serialize()
            {
                base.Serialize();
                dependencies.Serialize();
            }

            /// <summary>
            /// Resolves keys through the static collections, which is why OnAfterDeserialize calls
            /// this only after all four collections are filled.
            /// </summary>
            public override void Deserialize()
            {
                base.Deserialize();
                dependencies.Deserialize();
            }
        }




        /// <summary>
        /// GetDependenciesRecursively goes through this interface to descend into dependencies that
        /// are themselves containers.
        /// </summary>
        public interface IContainer
        {
            Entry GetEntry();
            Entry[] GetDependencies();
            Tuple<int, string>[] GetFriendlyDependencies();
            Entry[] GetDependenciesRecursively();

            void Serialize();
            void Deserialize();
        }

        // ---
        #endregion
    }
}
