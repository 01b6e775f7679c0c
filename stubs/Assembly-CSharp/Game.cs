// Stand-in for the game's classes: plain data with the fields the parts read and write, and the
// few behaviours the parts' results depend on. Methods that a part patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public RuntimeDungeon dungeonGenerator;
    public IndoorMapType[] dungeonFlowTypes;
    public int currentDungeonType;
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public NavMeshHit navHit;
    public int collisionsMask;
    public float totalScrapValueInLevel;

    /// <summary>
    /// Has the dungeon generator build the current flow.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[currentDungeonType].dungeonFlow;
        dungeonGenerator.Generator.Generate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing()
    {
    }

    /// <summary>
    /// A point within the radius around pos, drawn from the given random; there is no navmesh to
    /// snap it to.
    /// </summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, NavMeshHit navHit, System.Random randomSeed, int layerMask = -1, float verticalScale = 1f)
    {
        double angle = randomSeed.NextDouble() * 2.0 * Math.PI;
        float distance = (float)randomSeed.NextDouble() * radius;
        return pos + new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public AllItemsList allItemsList;
    public int randomMapSeed;
    public int collidersAndRoomMask;

    private void Awake()
    {
        Instance = this;
    }
}

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool hasBeenHeld;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Rigidbody propBody;
    public bool isInFactory;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool deactivated;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public int scrapValue;

    /// <summary>
    /// Moves the object to the floor position: the given one, else its own.
    /// </summary>
    public void FallToGround(bool randomizePosition = false, bool useGivenPosition = false, Vector3 floorPosition = default)
    {
        targetFloorPosition = useGivenPosition ? floorPosition : transform.position;
        transform.position = targetFloorPosition;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            meshRenderer.enabled = enable;
        }
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    public bool isLungDockedInElevator;
    public bool isLungPowered;
    public RoundManager roundManager;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public Transform exitPoint;
    public int entranceId;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int nodeType;
    public int scrapValue;
    public int creatureScanID;
}

public class InteractTrigger : NetworkBehaviour
{
}

public class TerminalAccessibleObject : NetworkBehaviour
{
}

public enum CauseOfDeath
{
    Unknown,
    Suffocation
}

public class EnemyAI : NetworkBehaviour
{
    public AudioSource creatureSFX;
    public bool movingTowardsTargetPlayer;
    public bool isEnemyDead;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    /// <summary>
    /// The destroy argument is ignored in this stub; in the game, passing true also despawns the
    /// enemy's network object.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
    }
}

/// <summary>
/// While clinging, DamagePlayerOnIntervals counts the damage interval down; the game's own damage
/// is not rebuilt.
/// </summary>
public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    private float damagePlayerInterval;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
    }

    public override void Update()
    {
        base.Update();
        if (clingingToPlayer != null && !isEnemyDead)
        {
            DamagePlayerOnIntervals();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamagePlayerOnIntervals()
    {
        damagePlayerInterval -= Time.deltaTime;
    }

    public void StopClingingClientRpc(bool playerDead)
    {
        clingingToPlayer = null;
    }

    public void StopClingingServerRpc(bool playerDead)
    {
        clingingToPlayer = null;
    }
}

public class SpringManAI : EnemyAI
{
    public AudioClip[] springNoises;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public CauseOfDeath causeOfDeath;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // In this stub, health only clamps at zero, so a player left at 0 is not killed. The
            // game's DamagePlayer goes on to kill the player once health reaches zero.
            health = Math.Max(0, health - damageNumber);
            if (health == 0)
            {
                this.causeOfDeath = causeOfDeath;
            }
        }
    }
}
