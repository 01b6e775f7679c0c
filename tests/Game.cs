/*
 * Builds and resets the game process that all tests share. GameCollection binds every test class
 * in the game collection to one Game instance. Its constructor lays out a temporary game folder,
 * loads every plug-in and its patches through BepInEx, and parks the three add-ons tests opt into.
 * Reset restores per-test state and With brings an add-on back; GetStatic, SetStatic and Setting
 * reach the plug-ins' static members by name through Harmony's Traverse. Level assembles a minimal
 * round manager, item list and dungeon flows from tile prefabs, and Play, or the two generation
 * calls made apart, drives a floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// xUnit creates the Game fixture once for this collection and hands it to each test class
    /// marked with the game collection.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }

    /// <summary>
    /// The plug-ins and their patches are per process: the game folder is laid out and loaded once,
    /// with every add-on's DLL; the three add-ons that GuaranteeApparatus looks up by GUID are then
    /// taken out of the loader's list, and a test puts back the ones it plays with.
    /// </summary>
    public sealed class Game
    {
        /// <summary>
        /// GUIDs used as keys both in the loader's plug-in list and in AddOns.
        /// </summary>
        public const string LevelLoader = "imabatby.lethallevelloader";
        public const string Office = "Piggy.LCOffice";
        public const string Meltdown = "me.loaforc.facilitymeltdown";

        /// <summary>
        /// Holds the three parked PluginInfos by GUID; static so the static With and Reset can
        /// reach what the constructor stored.
        /// </summary>
        private static readonly Dictionary<string, PluginInfo> AddOns = new Dictionary<string, PluginInfo>();

        public Game()
        {
            // A new folder under the temp path, named with a GUID, so separate runs never share
            // files.
            Root = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
            string parts = Path.Combine(AppContext.BaseDirectory, "parts");
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "patchers"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(Root, "Game_Data", "Managed"));
            foreach (string file in Directory.GetFiles(parts))
            {
                // Every file in the build's parts folder is copied; V81CallShim.dll alone goes
                // among the preloader patchers, the rest among the plug-ins.
                string folder = Path.GetFileName(file) == "V81CallShim.dll" ? "patchers" : "plugins";
                File.Copy(file, Path.Combine(Root, "BepInEx", folder, Path.GetFileName(file)));
            }

            // The game assembly is copied under Game_Data/Managed in the same root.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"), Path.Combine(Root, "Game_Data", "Managed", "Assembly-CSharp.dll"));
            // GetItOffMe's config is written before loading, with Damage 15 under Suffocation
            // Settings, so that plug-in starts from a known value.
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "GetItOffMe.cfg"), "[Suffocation Settings]\nDamage = 15\n");

            // Patchers run before Start loads the plug-ins; the console output of both steps goes
            // to LoadLog and not to Log.
            LoadLog = Capture(() =>
            {
                Paths.SetGameRootPath(Root);
                Chainloader.RunPatchers();
                Chainloader.Start();
            });
            // Parked after loading, so their patches stay applied while the plug-in list no longer
            // shows them; a lookup by GUID finds them only after With.
            foreach (string guid in new[] { LevelLoader, Office, Meltdown })
            {
                // Throws KeyNotFoundException if any of the three did not load.
                AddOns[guid] = Chainloader.PluginInfos[guid];
                Chainloader.PluginInfos.Remove(guid);
            }
        }

        public static string Root { get; private set; }

        public static string LoadLog { get; private set; }

        /// <summary>
        /// Replaced by each Reset, so it holds only the console output of the current test.
        /// </summary>
        public static StringWriter Log { get; private set; } = new StringWriter();

        /// <summary>
        /// Kept so the next Reset can destroy it, since it lives outside the level scene.
        /// </summary>
        public static NetworkManager Host { get; private set; }

        /// <summary>
        /// Before each test: an empty level scene, a new host, no add-on GA looks up, every setting
        /// at its value from the files, and no pending messages or cached machine templates.
        /// </summary>
        public static void Reset()
        {
            // Only root objects of the level scene are destroyed; the host, moved to
            // DontDestroyOnLoad by StartManager, is handled on its own.
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                Object.Destroy(root);
            }

            if (Host != null)
            {
                Object.Destroy(Host.gameObject);
            }

            // Runs after the destroys and before a new host is made.
            EngineLoop.Step();
            // Removing a GUID that is absent does nothing, so this holds whichever add-ons the
            // last test enabled.
            foreach (string guid in AddOns.Keys)
            {
                Chainloader.PluginInfos.Remove(guid);
            }

            // Every ConfigEntry field of the GuaranteeApparatus plug-in goes back to its
            // DefaultValue; fields are read with a null target, as static ones.
            foreach (FieldInfo field in PartType("GuaranteeApparatus.GuaranteeApparatusPlugin").GetFields(AccessTools.all).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            {
                var entry = (ConfigEntryBase)field.GetValue(null);
                entry.BoxedValue = entry.DefaultValue;
            }

            // GetItOffMe's SetValues runs on its loaded instance, reached by name like every other
            // plug-in member here.
            AccessTools.Method(PartType("GetItOffMe.GetItOffMeBase"), "SetValues").Invoke(Chainloader.PluginInfos["GetItOffMe"].Instance, null);
            // Clears the services' template-search flag and both pending descriptor lists, so
            // nothing from the last floor carries over.
            SetStatic("GuaranteeApparatus.VanillaApparatusSetpieceService", "_templateSearchComplete", false);
            ((System.Collections.IList)GetStatic("GuaranteeApparatus.VanillaApparatusSetpieceService", "PendingDescriptors")).Clear();
            ((System.Collections.IList)GetStatic("GuaranteeApparatus.ScanNodeSupportService", "PendingDescriptors")).Clear();
            // The host starts before Log is replaced, so any output from starting it lands in the
            // previous writer.
            Host = StartManager(true);
            Log = new StringWriter();
            Console.SetOut(Log);
        }

        /// <summary>
        /// host picks StartHost or StartClient; either way the manager goes to DontDestroyOnLoad,
        /// which keeps it out of Reset's scene sweep.
        /// </summary>
        public static NetworkManager StartManager(bool host)
        {
            var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(manager);
            if (host)
            {
                manager.StartHost();
            }
            else
            {
                manager.StartClient();
            }

            return manager;
        }

        /// <summary>
        /// Puts a parked add-on back into the loader's list; a GUID not in AddOns throws
        /// KeyNotFoundException.
        /// </summary>
        public static void With(string guid) => Chainloader.PluginInfos[guid] = AddOns[guid];

        public static Type PartType(string name) => AccessTools.TypeByName(name);

        /// <summary>
        /// Tries a static field first and falls back to a property when that gives null, so a field
        /// holding null also leads to a property lookup under the same name.
        /// </summary>
        public static object GetStatic(string type, string member) => Traverse.Create(PartType(type)).Field(member).GetValue() ?? Traverse.Create(PartType(type)).Property(member).GetValue();

        /// <summary>
        /// Sets fields only; a property of that name is not set.
        /// </summary>
        public static void SetStatic(string type, string member, object value) => Traverse.Create(PartType(type)).Field(member).SetValue(value);

        /// <summary>
        /// A GuaranteeApparatus setting, by its field name.
        /// </summary>
        public static ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)GetStatic("GuaranteeApparatus.GuaranteeApparatusPlugin", name);

        /// <summary>
        /// The previous output is restored in finally even if action throws; the captured text is
        /// returned only when action succeeds.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }

            return writer.ToString();
        }

        /// <summary>
        /// Counts non-overlapping matches by how much the text shrinks when they are removed:
        /// "abcab" with "ab" gives (5 - 1) / 2 = 2. An empty part makes Replace throw.
        /// </summary>
        public static int Count(string text, string part) => (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
    }

    /// <summary>
    /// A small factory level as the game's content would set it up: tile prefabs 10 wide, an item
    /// list holding the apparatus, a round manager over the given flows.
    /// </summary>
    public sealed class Level
    {
        public Level(params DungeonFlow[] flows)
        {
            // The prefab carries a NetworkObject, a MeshRenderer and a LungProp whose body is its
            // Rigidbody; the item built from it has a value range of 40 to 80.
            ApparatusPrefab = Asset("LungApparatus");
            ApparatusPrefab.AddComponent<NetworkObject>();
            ApparatusPrefab.AddComponent<MeshRenderer>();
            ApparatusPrefab.AddComponent<LungProp>().propBody = ApparatusPrefab.AddComponent<Rigidbody>();
            Apparatus = ScriptableObject.CreateInstance<Item>();
            Apparatus.name = "LungApparatus";
            Apparatus.itemName = "Apparatus";
            Apparatus.spawnPrefab = ApparatusPrefab;
            Apparatus.minValue = 40;
            Apparatus.maxValue = 80;
            // The item list holds only the apparatus, and the map seed is fixed at 1234.
            StartOfRound = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            StartOfRound.allItemsList.itemsList.Add(Apparatus);
            StartOfRound.randomMapSeed = 1234;
            Round = new GameObject("RoundManager").AddComponent<RoundManager>();
            Round.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
            Round.mapPropsContainer = new GameObject("MapProps");
            // One IndoorMapType per given flow, in the given order.
            Round.dungeonFlowTypes = flows.Select(flow => new IndoorMapType { dungeonFlow = flow }).ToArray();
        }

        public GameObject ApparatusPrefab { get; }
        public Item Apparatus { get; }
        public StartOfRound StartOfRound { get; }
        public RoundManager Round { get; }
        /// <summary>
        /// Read through the generator each time, so it reflects the latest generated floor.
        /// </summary>
        public Dungeon Dungeon => Round.dungeonGenerator.Generator.CurrentDungeon;

        /// <summary>
        /// The factory flow without an apparatus room, and the one whose machine room holds a
        /// machine with a dock, support parts and a loose apparatus.
        /// </summary>
        public static DungeonFlow[] FactoryFlows() => new[]
        {
            Flow("Level1Flow", EntranceRoom(), Tile("Hallway"), StorageRoom()),
            Flow("Level2Flow", MachineRoom()),
        };

        /// <summary>
        /// The same two steps tests call apart when they need to place apparatus between generation
        /// and post-processing.
        /// </summary>
        public void Play()
        {
            Round.GenerateNewFloor();
            Round.GeneratedFloorPostProcessing();
        }

        /// <summary>
        /// The apparatus props of the level, leaving out loose props of copied tiles.
        /// </summary>
        public LungProp[] Props() => Object.FindObjectsOfType<LungProp>().Where(prop => prop.itemProperties != null).ToArray();

        /// <summary>
        /// Needs a generated floor, since the prop is parented to the current dungeon; setting
        /// itemProperties is what makes Props count it.
        /// </summary>
        public LungProp PlaceApparatus(Vector3 position)
        {
            var prop = Object.Instantiate(ApparatusPrefab, position, Quaternion.identity, Dungeon.transform).GetComponent<LungProp>();
            prop.itemProperties = Apparatus;
            prop.roundManager = Round;
            return prop;
        }

        public static GameObject Asset(string name)
        {
            var asset = new GameObject(name);
            asset.MakeAsset();
            return asset;
        }

        public static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            // With worldPositionStays false the position stays relative to the parent: the dock at
            // (0, 1, 0) under the machine at (5, 0, 5) sits at (5, 1, 5) in the room.
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        public static GameObject Tile(string name)
        {
            var prefab = Asset(name);
            // Bounds centred at (5, 2, 5) with size (10, 4, 10) span 0 to 10 in x and z and 0 to 4
            // in y from the tile's origin.
            prefab.AddComponent<Tile>().Bounds = new Bounds(new Vector3(5f, 2f, 5f), new Vector3(10f, 4f, 10f));
            return prefab;
        }

        public static GameObject EntranceRoom()
        {
            var room = Tile("EntranceRoom");
            var entrance = room.AddComponent<EntranceTeleport>();
            // Marked as the building entrance, with its entrance point at (1, 0, 5) inside the
            // tile's bounds.
            entrance.isEntranceToBuilding = true;
            entrance.entrancePoint = Child(room, "EntrancePoint", new Vector3(1f, 0f, 5f)).transform;
            return room;
        }

        public static GameObject StorageRoom()
        {
            var room = Tile("StorageRoom");
            // A single scrap spawn point at (7, 0, 5).
            Child(room, "ScrapSpawn", new Vector3(7f, 0f, 5f)).AddComponent<RandomScrapSpawn>();
            return room;
        }

        public static GameObject MachineRoom()
        {
            var room = Tile("MachineRoom");
            var machine = Child(room, "LungMachine", new Vector3(5f, 0f, 5f));
            // The dock has a renderer, an interaction trigger and a sphere collider; ControlPad
            // and PlacementCollider sit beside it under the machine.
            var dock = Child(machine, "LungApparatusTurnedOff", new Vector3(0f, 1f, 0f));
            dock.AddComponent<MeshRenderer>();
            dock.AddComponent<InteractTrigger>();
            dock.AddComponent<SphereCollider>();
            Child(machine, "ControlPad", new Vector3(1f, 1f, 0f)).AddComponent<InteractTrigger>();
            Child(machine, "PlacementCollider");
            // A LungProp with no item properties, so Props leaves it out.
            Child(machine, "LooseApparatus", new Vector3(-1f, 0f, 0f)).AddComponent<LungProp>();
            return room;
        }

        public static DungeonFlow Flow(string name, params GameObject[] tiles)
        {
            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = name;
            // Each tile gets its own TileSet, named after it with Set appended and added in the
            // order given.
            foreach (GameObject tile in tiles)
            {
                var tileSet = ScriptableObject.CreateInstance<TileSet>();
                tileSet.name = tile.name + "Set";
                tileSet.AddTile(tile, 1f, 1f);
                flow.TileSets.Add(tileSet);
            }

            return flow;
        }
    }
}
