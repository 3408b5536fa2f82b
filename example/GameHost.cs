using System.Linq;
using Magic.Packages.MagicDebug.Runtime.DebugMenuInGame;
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine;
using UnityEngine.UI;

namespace MelraDexExample
{
    /// <summary>
    /// Plays Unity's part for the game: build scenes, the Addressables catalogue, the prefabs and the Tool scene
    /// with the loading system, then starts the player and steps frames until the loading system is ready.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// Addressables keys. The two level keys map to scene paths, and the other four map to the
        /// prefabs that Start creates.
        /// </summary>
        public const string Level1Guid = "a1000000000000000000000000000001";
        public const string Level2Guid = "a2000000000000000000000000000002";
        public const string CrateGuid = "c0000000000000000000000000000001";
        public const string SparkGuid = "c0000000000000000000000000000002";
        public const string SpawnerGuid = "c0000000000000000000000000000003";
        public const string DispenserGuid = "c0000000000000000000000000000004";

        /// <summary>
        /// These are set again on every Start, so tests read the prefabs of the latest boot.
        /// </summary>
        public static GameObject Crate, Spark, Spawner, Dispenser;

        /// <summary>Registers everything and loads the first scene; the loading system boots on the frames that follow.</summary>
        public static void Start()
        {
            // Both resets come before any registration, because each test boots again.
            // EngineHost.Reset does not touch PoolManager.Instances, so that list is cleared by
            // hand.
            EngineHost.Reset();
            PoolManager.Instances.Clear();
            EngineHost.AddScene("Assets/Scenes/Entry.unity", BuildEntry);
            EngineHost.AddScene("Assets/Scenes/Tool.unity", BuildTool);
            EngineHost.AddScene("Assets/Scenes/Level1.unity", BuildLevel1);
            EngineHost.AddScene("Assets/Scenes/Level2.unity", () => new GameObject("Floor"));
            // EngineHost.Start loads build scene 0, which is Entry.
            EngineHost.SetBuildScenes("Assets/Scenes/Entry.unity", "Assets/Scenes/Tool.unity");
            EngineHost.AddAddressableScene(Level1Guid, "Assets/Scenes/Level1.unity");
            EngineHost.AddAddressableScene(Level2Guid, "Assets/Scenes/Level2.unity");

            Spark = Prefab("Spark", SparkGuid);
            Crate = Prefab("Crate", CrateGuid);
            var pooled = Crate.GetComponent<PooledObject>();
            // The Crate counter sits on the prefab and is also listed in AllIPooled, so tests can
            // read the pool's calls off its fields.
            pooled.AllIPooled.Add(Crate.AddComponent<Crate>());
            Spawner = Prefab("Spawner", SpawnerGuid);
            // Spawner refers to Spark through a static spawner list, while Dispenser refers to
            // Crate through its dynamic references.
            Spawner.AddComponent<ObjectStaticSpawner>().toSpawn.Add(new MagicAsset(SparkGuid));
            Dispenser = Prefab("Dispenser", DispenserGuid);
            Dispenser.AddComponent<Dispenser>().contents.Add(new MagicAsset(CrateGuid));

            // Everything must be registered before this call, because Start loads Entry and runs
            // the [RuntimeInitializeOnLoadMethod] methods at once.
            EngineHost.Start();
        }

        /// <summary>Starts and steps frames until start-up is over.</summary>
        public static bool Boot()
        {
            Start();
            // Returns false if the condition still fails after StepUntil's default limit of 20000
            // frames.
            return EngineHost.StepUntil(() => LoadSchedulerNotifier.IsReady && LoadSchedulerNotifier.StartupDone);
        }

        /// <summary>Steps frames until loading, unloading and prepooling have been idle for a while.</summary>
        public static bool StepUntilIdle(int idleFrames = 60)
        {
            int idle = 0;
            return EngineHost.StepUntil(() =>
            {
                bool busy = LoadScheduler.singleton.IsLoading || LoadSchedulerNotifier.isUnloading
                    || ResourceLoader.singleton.status == ResourceLoader.ResourcesStatus.Prepooling;
                // The count restarts on any busy frame. With idleFrames 60, true comes on the 61st
                // idle check in a row, and the first check is made before any step.
                idle = busy ? 0 : idle + 1;
                return idle > idleFrames;
            });
        }

        static GameObject Prefab(string name, string guid)
        {
            // Each prefab can be found both by key in Addressables and by name in Resources.
            var prefab = EngineHost.CreatePrefab(name);
            prefab.AddComponent<PooledObject>();
            EngineHost.AddAddressable(guid, prefab);
            EngineHost.AddResource(name, prefab);
            return prefab;
        }

        static void BuildEntry()
        {
            // Tests of ErrorPrefabDestroyer depend on what this camera can see.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 0, -10);
            camera.AddComponent<Camera>();
        }

        static void BuildTool()
        {
            var systems = new GameObject("LoadingSystem");
            systems.AddComponent<ResourceManager>();
            systems.AddComponent<ResourceLoader>();
            systems.AddComponent<MagicSlicer>();
            systems.AddComponent<LoadScheduler>().loadAtStart = Resources.Load<GameLoader>("GameLoader");

            var feedback = new GameObject("LoadDoneFeedback").AddComponent<LoadDoneFeedback>();
            feedback.feedback = feedback.gameObject.AddComponent<Image>();
            var status = new GameObject("Status");
            status.transform.SetParent(feedback.transform);
            feedback.status = status.AddComponent<Text>();

            var menu = new GameObject("DebugMenu");
            var loader = menu.AddComponent<DebugMenuLoader>();
            loader.canvas = menu.AddComponent<Canvas>();
            var close = new GameObject("Close");
            close.transform.SetParent(menu.transform);
            close.AddComponent<Button>();
            var label = new GameObject("Label");
            label.transform.SetParent(close.transform);
            label.AddComponent<Text>().text = "-";
            var box = new GameObject("LoadLevelBox");
            box.transform.SetParent(menu.transform);
            // ApplyCommand joins the command and the field's text, so this box runs
            // "loadScenegroup Level2".
            var textBox = box.AddComponent<DebugMenuTextBox>();
            textBox.textBoxName = "loadLevel";
            textBox.command = "loadScenegroup";
            textBox.inputField = box.AddComponent<InputField>();
            textBox.inputField.text = "Level2";
        }

        static void BuildLevel1()
        {
            var spawner = new GameObject("CrateSpawner");
            spawner.transform.position = new Vector3(2, 1, 0);
            spawner.AddComponent<ObjectStaticSpawner>().toSpawn.Add(new MagicAsset(CrateGuid));
            // The crate is spawned after a 100 ms delay instead of at load.
            spawner.AddComponent<SpawnAfter>().delayMs = 100;
        }
    }
}
