/*
 * Checks how GuaranteeApparatus treats interiors other than the plain factory. A known custom
 * apparatus gets a scan node and no fallback unless fallbacks are forced; it is known by the
 * office elevator, by an item named Office Apparatus, or by a flow from the Office Interiors mod.
 * An object in an unknown interior is found and marked, and an unknown interior with nothing found
 * gets a fallback. A fallback's first pickup on the host starts one meltdown. Each test builds a
 * Level, enables add-ons with Game.With and reads Game.Log, which each Game.Reset replaces.
 */
using System;
using System.Collections;
using System.Linq;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Shares the single Game fixture of the game collection, so every plug-in is already loaded
    /// when the constructor below runs.
    /// </summary>
    [Collection("game")]
    public class CustomInteriorTests
    {
        public CustomInteriorTests()
        {
            // Reset gives a fresh level scene, host and settings; the loader's registered flows
            // and items are emptied by hand after it, since Reset leaves them alone.
            Game.Reset();
            ((IList)Game.GetStatic("LethalLevelLoader.PatchedContent", "ExtendedDungeonFlows")).Clear();
            ((IDictionary)Game.GetStatic("LethalLevelLoader.PatchedContent", "ExtendedItemDictionary")).Clear();
        }

        [Fact]
        public void KnownOfficeInteriorIsDetectedAndSuppressesTheFallbackUnlessForced()
        {
            // Only the office add-on is enabled and nothing is registered with a level loader, so
            // the elevator room alone has to identify the interior.
            Game.With(Game.Office);
            var level = new Level(OfficeFlow());
            level.Play();

            Assert.Contains("known custom apparatus detected", Game.Log.ToString());
            Assert.Empty(level.Props());
            // The scan node is expected on the elevator object itself, headed Elevator, and not on
            // a spawned prop.
            var scanNode = level.Dungeon.GetComponentsInChildren<ScanNodeProperties>().Single();
            Assert.Equal(("Elevator", "Known Custom Apparatus"), (scanNode.headerText, scanNode.subText));

            Game.Reset();
            Game.With(Game.Office);
            // With forcing on, generation and post-processing run apart so apparatus can be placed
            // in between: one becomes the elevator's inserted apparatus, another is placed on its
            // own, and the fallback must still be logged as spawned.
            Game.Setting<bool>("ForceVanillaFallbackOnKnownCustomInteriors").Value = true;
            level = new Level(OfficeFlow());
            level.Round.GenerateNewFloor();
            Traverse.Create(Elevator()).Field("inserted").SetValue(level.PlaceApparatus(new Vector3(22f, 0f, 5f)));
            level.PlaceApparatus(new Vector3(25f, 1.5f, 5f));
            level.Round.GeneratedFloorPostProcessing();
            Assert.Contains("fallback vanilla apparatus spawned", Game.Log.ToString());

            Game.Reset();
            Game.With(Game.Office);
            // This flow has no elevator room; only the placed prop's item, named Office Apparatus,
            // marks the interior as known custom, and that prop carries the scan node.
            level = new Level(Level.Flow("Level1Flow", Level.EntranceRoom(), Level.StorageRoom()));
            level.Round.GenerateNewFloor();
            level.PlaceApparatus(new Vector3(15f, 0f, 5f)).itemProperties = Item("Office Apparatus");
            level.Round.GeneratedFloorPostProcessing();
            Assert.Contains("known custom apparatus detected", Game.Log.ToString());
            Assert.Equal("Known Custom Apparatus", level.Props().Single().GetComponent<ScanNodeProperties>().subText);

            Game.Reset();
            Game.With(Game.Office);
            // The loader is enabled as well and the flow is registered under the Office Interiors
            // mod with no dungeon name; the mod name is the only office marker, and the verbose
            // log must still classify it as KnownCustom.
            Game.With(Game.LevelLoader);
            Game.Setting<bool>("VerboseLogging").Value = true;
            DungeonFlow named = Level.Flow("Level1Flow", Level.EntranceRoom(), Level.StorageRoom());
            Register(named, "Office Interiors", null);
            level = new Level(named);
            level.Play();
            Assert.Contains("classification=KnownCustom", Game.Log.ToString());
            Assert.Empty(level.Props());
        }

        [Fact]
        public void UnknownInteriorApparatusIsDiscoveredUnderTheLoadersNameAndSuppressesTheFallback()
        {
            Game.With(Game.LevelLoader);
            Game.Setting<bool>("VerboseLogging").Value = true;
            var cavern = Level.Tile("Cavern");
            // PowerCore has an interaction trigger and no apparatus item; it is the object
            // expected to be found and given the scan node.
            Level.Child(cavern, "PowerCore", new Vector3(5f, 1f, 5f)).AddComponent<InteractTrigger>();
            DungeonFlow flow = Level.Flow("CavernFlow", Level.EntranceRoom(), cavern);
            Register(flow, "Caverns Mod", "Crystal Caverns");
            var level = new Level(flow);
            level.Play();

            // flow= shows the dungeon name given at registration, not the flow asset's name
            // CavernFlow.
            Assert.Contains("Built context: flow='Crystal Caverns', factoryLike=False, classification=UnknownCustom", Game.Log.ToString());
            Assert.Contains("unknown custom apparatus detected; scan node generated", Game.Log.ToString());
            Assert.Empty(level.Props());
            Assert.Equal("Unknown Custom Apparatus", level.Dungeon.transform.Find("Cavern(Clone)").Find("PowerCore").GetComponent<ScanNodeProperties>().subText);
        }

        [Fact]
        public void UnknownInteriorWithoutAnApparatusGetsTheFallbackOnlyWhenAllowed()
        {
            Game.With(Game.LevelLoader);
            // The Hallway tile holds nothing special, so nothing can be detected and one fallback
            // is expected with the default settings.
            DungeonFlow flow = Level.Flow("CavernFlow", Level.EntranceRoom(), Level.Tile("Hallway"), Level.StorageRoom());
            Register(flow, "Caverns Mod", null);
            var level = new Level(flow);
            level.Play();
            Assert.Contains("unknown custom apparatus NOT found; proceeding to vanilla/fallback evaluation", Game.Log.ToString());
            Assert.Single(level.Props());

            Game.Reset();
            Game.With(Game.LevelLoader);
            // The flow is not registered again: Reset keeps the loader's list, so the registration
            // from before still holds.
            Game.Setting<bool>("SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus").Value = false;
            level = new Level(flow);
            level.Play();
            Assert.Empty(level.Props());
        }

        [Fact]
        public void ApparatusItemRegisteredUnderAnotherModIsNotTheVanillaOne()
        {
            Game.With(Game.LevelLoader);
            // Both factory flows are registered under the loader's vanilla mod, while the
            // apparatus item itself is recorded in the item dictionary as belonging to Other Mod.
            DungeonFlow[] flows = Level.FactoryFlows();
            Register(flows[0], null, null);
            Register(flows[1], null, null);
            var level = new Level(flows);
            object extendedItem = Activator.CreateInstance(AccessTools.TypeByName("LethalLevelLoader.ExtendedItem"));
            Traverse.Create(extendedItem).Property("ExtendedMod").SetValue(Mod("Other Mod"));
            ((IDictionary)Game.GetStatic("LethalLevelLoader.PatchedContent", "ExtendedItemDictionary"))[level.Apparatus] = extendedItem;
            level.Round.GenerateNewFloor();
            LungProp placed = level.PlaceApparatus(new Vector3(15f, 0f, 5f));
            level.Round.GeneratedFloorPostProcessing();

            // The placed apparatus must not be logged as the vanilla one, and no fallback may join
            // it: the placed prop is the only prop.
            Assert.DoesNotContain("vanilla apparatus detected", Game.Log.ToString());
            Assert.Equal(new[] { placed }, level.Props());
        }

        [Fact]
        public void RoomInjectionIsSkippedWhenTheLoadersMetadataIsUnreadable()
        {
            Game.With(Game.LevelLoader);
            // The loader is enabled, but its flow list was emptied by the constructor and nothing
            // is registered, so it knows none of the level's flows.
            var level = new Level(Level.FactoryFlows());
            level.Round.GenerateNewFloor();

            // Generation alone must log the warning, and no copy of MachineRoom may be among the
            // generated tiles.
            Assert.Contains("[Warning: GuaranteeApparatus] Skipping vanilla apparatus room injection because LLL metadata was unavailable or unstable during floor generation.", Game.Log.ToString());
            Assert.DoesNotContain(level.Dungeon.AllTiles, tile => tile.name == "MachineRoom(Clone)");
        }

        [Fact]
        public void FirstPickupOfAFallbackOnTheServerStartsOneMeltdown()
        {
            // Only the meltdown add-on is enabled; the storage flow has no apparatus, so Play
            // leaves a single fallback.
            Game.With(Game.Meltdown);
            var level = new Level(Level.Flow("Level1Flow", Level.EntranceRoom(), Level.StorageRoom()));
            level.Play();
            LungProp fallback = level.Props().Single();
            // One engine step while the prop is not held must start no meltdown.
            EngineLoop.Step();
            Assert.Empty(Handlers());

            fallback.isHeld = true;
            // After the first pickup exactly one handler exists, and its causingLungProp field
            // points at the fallback.
            EngineLoop.Run(0.1f);
            Assert.Same(fallback, Traverse.Create(Handlers().Single()).Field("causingLungProp").GetValue());

            // The fallback is destroyed and a new floor played; the first handler remains, so
            // marking the new fallback as held before must not add a second one.
            Object.Destroy(fallback.gameObject);
            EngineLoop.Step();
            level.Play();
            level.Props().Single().hasBeenHeld = true;
            EngineLoop.Run(0.1f);
            Assert.Single(Handlers());

            Game.Reset();
            Game.With(Game.Meltdown);
            level = new Level(Level.Flow("Level1Flow", Level.EntranceRoom(), Level.StorageRoom()));
            level.Play();
            // A client manager is started after the host that Reset made; a pickup seen there must
            // start no meltdown.
            Game.StartManager(host: false);
            level.Props().Single().isHeld = true;
            EngineLoop.Run(0.1f);
            Assert.Empty(Handlers());
        }

        /// <summary>
        /// Matched by full type name, since the meltdown add-on's types are reached only by name
        /// from these tests.
        /// </summary>
        private static MonoBehaviour[] Handlers() =>
            Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().FullName == "FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler").ToArray();

        /// <summary>
        /// A flow whose room holds the office elevator, with its lung parent one above it.
        /// </summary>
        private static DungeonFlow OfficeFlow()
        {
            var room = Level.Tile("OfficeElevatorRoom");
            var elevator = Level.Child(room, "Elevator", new Vector3(5f, 0f, 5f));
            Component system = elevator.AddComponent(AccessTools.TypeByName("LCOffice.Components.ElevatorSystem"));
            // Set through Traverse; the lung parent at (0, 1, 0) under the elevator at (5, 0, 5)
            // sits at (5, 1, 5) in the room.
            Traverse.Create(system).Field("lungParent").SetValue(Level.Child(elevator, "LungParent", new Vector3(0f, 1f, 0f)).transform);
            return Level.Flow("OfficeFlow", Level.EntranceRoom(), Level.StorageRoom(), room);
        }

        /// <summary>
        /// GetStatic reads a static field named System first and falls back to a property of that
        /// name.
        /// </summary>
        private static object Elevator() => Game.GetStatic("LCOffice.Components.ElevatorSystem", "System");

        /// <summary>
        /// Both the object name and itemName get the given name, so a check on either sees it.
        /// </summary>
        private static Item Item(string name)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            return item;
        }

        /// <summary>
        /// An ExtendedMod with only ModName set, used to attribute a flow or an item to a named
        /// mod.
        /// </summary>
        private static object Mod(string name)
        {
            object mod = Activator.CreateInstance(AccessTools.TypeByName("LethalLevelLoader.ExtendedMod"));
            Traverse.Create(mod).Property("ModName").SetValue(name);
            return mod;
        }

        /// <summary>
        /// Registers the flow with the level loader: under the loader's vanilla mod when no mod is named.
        /// </summary>
        private static void Register(DungeonFlow flow, string modName, string dungeonName)
        {
            // Appends to the loader's list, which only the test constructor clears; a null
            // dungeonName leaves the flow without a dungeon name.
            object extended = Activator.CreateInstance(AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlow"));
            Traverse.Create(extended).Property("DungeonFlow").SetValue(flow);
            Traverse.Create(extended).Property("DungeonName").SetValue(dungeonName);
            Traverse.Create(extended).Property("ExtendedMod").SetValue(modName == null ? Game.GetStatic("LethalLevelLoader.PatchedContent", "VanillaMod") : Mod(modName));
            ((IList)Game.GetStatic("LethalLevelLoader.PatchedContent", "ExtendedDungeonFlows")).Add(extended);
        }
    }
}
