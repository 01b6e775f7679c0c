// Stand-in for the level loader add-on: the types and members GuaranteeApparatus names, and a
// plug-in under the GUID it checks. The current extended dungeon is the registered one whose flow
// the round manager is about to generate, or has generated.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public class ExtendedMod
    {
        public string ModName { get; set; }
        public string AuthorName { get; set; }
    }

    public class ExtendedContent
    {
        public ExtendedMod ExtendedMod { get; set; }
        public string ModName => ExtendedMod?.ModName;
        public string AuthorName => ExtendedMod?.AuthorName;
        public string UniqueIdentificationName { get; set; }
    }

    public class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow { get; set; }
        public string DungeonName { get; set; }
    }

    public class ExtendedLevel : ExtendedContent
    {
    }

    public class ExtendedItem : ExtendedContent
    {
    }

    public static class PatchedContent
    {
        public static Dictionary<Item, ExtendedItem> ExtendedItemDictionary = new Dictionary<Item, ExtendedItem>();

        public static ExtendedMod VanillaMod { get; } = new ExtendedMod { ModName = "Vanilla", AuthorName = "Vanilla" };

        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new List<ExtendedDungeonFlow>();

        public static List<ExtendedDungeonFlow> VanillaExtendedDungeonFlows => ExtendedDungeonFlows.Where(flow => flow.ExtendedMod == VanillaMod).ToList();
    }

    public static class DungeonManager
    {
        public static ExtendedDungeonFlow CurrentExtendedDungeonFlow
        {
            get
            {
                RoundManager roundManager = Object.FindObjectOfType<RoundManager>();
                DungeonFlow flow = roundManager?.dungeonFlowTypes?[roundManager.currentDungeonType]?.dungeonFlow;
                return flow == null ? null : PatchedContent.ExtendedDungeonFlows.FirstOrDefault(extended => extended.DungeonFlow == flow);
            }
        }
    }

    public static class LevelManager
    {
        public static ExtendedLevel CurrentExtendedLevel { get; set; }
    }
}
