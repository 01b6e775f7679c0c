// Stand-in for the game's dungeon generator (DunGen, DunGen.Graph): a flow's tile sets and
// injection rules, and a generator that builds, under a new dungeon root, one tile from each tile
// set of the flow and of each of its injection rules, side by side, each with its placement depth.
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles { get; } = new List<Tile>();
        public List<GameObject> Doors { get; } = new List<GameObject>();
        public List<GameObject> Connections { get; } = new List<GameObject>();
    }

    /// <summary>
    /// Bounds are in world space; on a tile prefab, relative to the prefab's origin.
    /// </summary>
    public class Tile : MonoBehaviour
    {
        public TilePlacementData Placement;
        public Bounds Bounds { get; set; }
    }

    public class TilePlacementData
    {
        private float normalizedPathDepth;

        public float NormalizedPathDepth { get => normalizedPathDepth; set => normalizedPathDepth = value; }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
        public Dungeon CurrentDungeon { get; private set; }

        public void Generate()
        {
            if (CurrentDungeon != null)
            {
                Object.Destroy(CurrentDungeon.gameObject);
            }

            var root = new GameObject("Dungeon");
            CurrentDungeon = root.AddComponent<Dungeon>();
            List<GameObject> prefabs = DungeonFlow.GetUsedTileSets()
                .Concat((DungeonFlow.TileInjectionRules ?? new List<TileInjectionRule>()).Select(rule => rule.TileSet))
                .Select(tileSet => tileSet?.TileWeights.Weights.FirstOrDefault(chance => chance.Value != null)?.Value)
                .Where(prefab => prefab != null)
                .ToList();
            float nextX = 0f;
            for (int index = 0; index < prefabs.Count; index++)
            {
                GameObject copy = Object.Instantiate(prefabs[index], root.transform);
                Tile tile = copy.GetComponent<Tile>() ?? copy.AddComponent<Tile>();
                Bounds local = tile.Bounds;
                copy.transform.localPosition = new Vector3(nextX - local.min.x, 0f, 0f);
                tile.Bounds = new Bounds(local.center + copy.transform.position, local.size);
                tile.Placement = new TilePlacementData { NormalizedPathDepth = prefabs.Count > 1 ? index / (prefabs.Count - 1f) : 0f };
                nextX += local.size.x;
                CurrentDungeon.AllTiles.Add(tile);
            }
        }
    }

    public class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();

        public void AddTile(GameObject tilePrefab, float mainPathWeight, float branchPathWeight) =>
            TileWeights.Weights.Add(new GameObjectChance { Value = tilePrefab, MainPathWeight = mainPathWeight, BranchPathWeight = branchPathWeight });
    }

    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }

    public class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight;
        public float BranchPathWeight;
    }

    public class FloatRange
    {
        public float Min;
        public float Max;
    }

    public class TileInjectionRule
    {
        public TileSet TileSet;
        public FloatRange NormalizedPathDepth;
        public FloatRange NormalizedBranchDepth;
        public bool CanAppearOnMainPath;
        public bool CanAppearOnBranchPath;
        public bool IsRequired;
        public bool IsLocked;
        public int LockID;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
        /// <summary>
        /// Stand-in only: the tile sets of the flow's nodes and lines, as the game's content sets them.
        /// </summary>
        public List<TileSet> TileSets = new List<TileSet>();

        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();

        public TileSet[] GetUsedTileSets() => TileSets.ToArray();
    }
}
