// The start: does the mod loader's part and the game's part, and no more. Its folder is the game
// folder; it runs the patchers, loads the plug-ins, starts a host and plays one round on a small
// factory level with no apparatus, with a snare flea on a player and a coil-head, for a few seconds
// of frames. The parts' own log lines show what happened.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

Paths.SetGameRootPath(AppContext.BaseDirectory);
Chainloader.RunPatchers();
Chainloader.Start();

var networkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
Object.DontDestroyOnLoad(networkManager);
networkManager.StartHost();
UnityEngine.Random.InitState(7);

var apparatusPrefab = Asset("LungApparatus");
apparatusPrefab.AddComponent<NetworkObject>();
apparatusPrefab.AddComponent<MeshRenderer>();
var lungProp = apparatusPrefab.AddComponent<LungProp>();
lungProp.propBody = apparatusPrefab.AddComponent<Rigidbody>();
var apparatus = ScriptableObject.CreateInstance<Item>();
apparatus.name = "LungApparatus";
apparatus.itemName = "Apparatus";
apparatus.spawnPrefab = apparatusPrefab;
apparatus.minValue = 40;
apparatus.maxValue = 80;

var startOfRound = new GameObject("StartOfRound").AddComponent<StartOfRound>();
startOfRound.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
startOfRound.allItemsList.itemsList.Add(apparatus);
startOfRound.randomMapSeed = 1234;

// The factory flow the round plays has no apparatus room; the other factory flow's machine room is
// what the fallback's dock machine is copied from.
var entranceRoom = TilePrefab("EntranceRoom");
var entrance = entranceRoom.AddComponent<EntranceTeleport>();
entrance.isEntranceToBuilding = true;
entrance.entrancePoint = Child(entranceRoom, "EntrancePoint", new Vector3(1f, 0f, 5f)).transform;
var storageRoom = TilePrefab("StorageRoom");
Child(storageRoom, "ScrapSpawn", new Vector3(7f, 0f, 5f)).AddComponent<RandomScrapSpawn>();
var machineRoom = TilePrefab("MachineRoom");
var machine = Child(machineRoom, "LungMachine", new Vector3(5f, 0f, 5f));
Child(machine, "LungApparatusTurnedOff", new Vector3(0f, 1f, 0f)).AddComponent<MeshRenderer>();
Child(machine, "ControlPad", new Vector3(1f, 1f, 0f)).AddComponent<InteractTrigger>();
Child(machine, "PlacementCollider", Vector3.zero);

var roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
roundManager.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
roundManager.mapPropsContainer = new GameObject("MapProps");
roundManager.dungeonFlowTypes = new[]
{
    new IndoorMapType { dungeonFlow = Flow("Level1Flow", TileSet("Entrances", entranceRoom), TileSet("Halls", TilePrefab("Hallway")), TileSet("Storage", storageRoom)) },
    new IndoorMapType { dungeonFlow = Flow("Level2Flow", TileSet("Machines", machineRoom)) },
};

roundManager.GenerateNewFloor();
roundManager.GeneratedFloorPostProcessing();

var player = new GameObject("Player").AddComponent<PlayerControllerB>();
var snareFlea = new GameObject("SnareFlea").AddComponent<CentipedeAI>();
snareFlea.clingingToPlayer = player;
var coilHead = new GameObject("CoilHead");
Child(coilHead, "SpringManModel", Vector3.zero).AddComponent<MeshRenderer>();
var springMan = coilHead.AddComponent<SpringManAI>();
springMan.creatureSFX = coilHead.AddComponent<AudioSource>();
springMan.movingTowardsTargetPlayer = true;

for (int frame = 0; frame < 200; frame++)
{
    // The coil-head moves for the first second, then holds still.
    if (frame < 50)
    {
        coilHead.transform.position += new Vector3(0.05f, 0f, 0f);
    }

    EngineLoop.Step(0.02f);
}

Console.WriteLine($"After {Time.time:F1} s: player health {player.health}, snare flea clinging {snareFlea.clingingToPlayer != null}, dead {snareFlea.isEnemyDead}, coil-head sound playing {springMan.creatureSFX.isPlaying}, scrap in level {roundManager.totalScrapValueInLevel}");

static GameObject Asset(string name)
{
    var asset = new GameObject(name);
    asset.MakeAsset();
    return asset;
}

static GameObject Child(GameObject parent, string name, Vector3 localPosition)
{
    var child = new GameObject(name);
    child.transform.SetParent(parent.transform, false);
    child.transform.localPosition = localPosition;
    return child;
}

static GameObject TilePrefab(string name)
{
    var prefab = Asset(name);
    prefab.AddComponent<Tile>().Bounds = new Bounds(new Vector3(5f, 2f, 5f), new Vector3(10f, 4f, 10f));
    return prefab;
}

static TileSet TileSet(string name, GameObject tilePrefab)
{
    var tileSet = ScriptableObject.CreateInstance<TileSet>();
    tileSet.name = name;
    tileSet.AddTile(tilePrefab, 1f, 1f);
    return tileSet;
}

static DungeonFlow Flow(string name, params TileSet[] tileSets)
{
    var flow = ScriptableObject.CreateInstance<DungeonFlow>();
    flow.name = name;
    flow.TileSets.AddRange(tileSets);
    return flow;
}
