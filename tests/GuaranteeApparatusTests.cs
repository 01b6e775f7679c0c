/*
 * Tests a plugin that guarantees an apparatus (LungProp) on factory floors. Each test builds a
 * dungeon with the Level helpers (a flow of tiles, optionally with RandomScrapSpawn points), then
 * either calls RoundManager.GenerateNewFloor and GeneratedFloorPostProcessing itself or lets
 * level.Play run the round. It then checks the props left in the level, the plugin's log lines,
 * the host's spawned network objects, the copied LungMachine setpiece and the flow's tile
 * injection rules. Generation is where the apparatus room gets injected and post-processing is
 * where a missing apparatus is replaced, so an apparatus placed by hand goes in between the two
 * calls.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("game")]
    public class GuaranteeApparatusTests
    {
        public GuaranteeApparatusTests() => Game.Reset();

        [Fact]
        public void ValidVanillaApparatusOnTheFloorIsAcceptedAndNothingSpawns()
        {
            var level = new Level(Level.Flow("Level1Flow", Level.EntranceRoom(), Level.Tile("Hallway"), Level.StorageRoom()));
            level.Round.GenerateNewFloor();
            // Placed after generation and before post-processing, so the check finds it already
            // present.
            LungProp apparatus = level.PlaceApparatus(new Vector3(15f, 0f, 5f));
            level.Round.GeneratedFloorPostProcessing();

            Assert.Contains("vanilla apparatus detected", Game.Log.ToString());
            Assert.DoesNotContain("fallback vanilla apparatus spawned", Game.Log.ToString());
            // The level's only prop is the hand-placed one.
            Assert.Equal(new[] { apparatus }, level.Props());
        }

        [Fact]
        public void FallbackSpawnsOnceAtTheFirstValidCandidateWithValueNetworkIdAndScanNode()
        {
            var storage = Level.Tile("StorageRoom");
            // Three candidate spawns: a used and an unused one in the storage room, and one in the
            // entrance tile. The logged path names UnusedSpawn, so both the used point and the
            // entrance point are passed over.
            Level.Child(storage, "UsedSpawn", new Vector3(9f, 0f, 5f)).AddComponent<RandomScrapSpawn>().spawnUsed = true;
            Level.Child(storage, "UnusedSpawn", new Vector3(2f, 0f, 5f)).AddComponent<RandomScrapSpawn>();
            var entrance = Level.EntranceRoom();
            Level.Child(entrance, "NearSpawn", new Vector3(8f, 0f, 5f)).AddComponent<RandomScrapSpawn>();
            var level = new Level(Level.Flow("Level1Flow", entrance, storage));

            level.Play();

            LungProp fallback = Assert.Single(level.Props());
            // (12, 0, 5) is where UnusedSpawn sits in the generated dungeon, as the log line below
            // also reports.
            Assert.Equal(new Vector3(12f, 0f, 5f), fallback.transform.position);
            Assert.InRange(fallback.scrapValue, 40, 80);
            // The fallback is the level's only scrap, so the level total equals its value.
            Assert.Equal(fallback.scrapValue, level.Round.totalScrapValueInLevel);
            var networkObject = fallback.GetComponent<NetworkObject>();
            // Spawned on the host and registered under its own id in the host's SpawnManager.
            Assert.True(networkObject.IsSpawned);
            Assert.Same(networkObject, Game.Host.SpawnManager.SpawnedObjects[networkObject.NetworkObjectId]);
            var scanNode = fallback.GetComponent<ScanNodeProperties>();
            Assert.Equal(("Apparatus", "Fallback Vanilla Apparatus"), (scanNode.headerText, scanNode.subText));
            Assert.Contains("fallback vanilla apparatus location: position=(12.00, 0.00, 5.00), dungeonPath='StorageRoom(Clone)/UnusedSpawn'", Game.Log.ToString());

            // A second post-processing pass on the same floor adds no second fallback.
            level.Round.GeneratedFloorPostProcessing();
            Assert.Single(level.Props());

            // Destroy takes effect at the end of the frame, hence the step; a new round then
            // spawns a new fallback, so the once-only rule holds per floor.
            Object.Destroy(fallback.gameObject);
            EngineLoop.Step();
            level.Play();
            Assert.NotSame(fallback, Assert.Single(level.Props()));
        }

        [Fact]
        public void FallbackIsDockedInACopyOfTheBestMachineElseFallsLoose()
        {
            // FactoryFlows supplies a second flow, Level2Flow, whose MachineRoom tile holds the
            // LungMachine that gets copied.
            var level = new Level(Level.FactoryFlows());
            level.Play();
            // One more frame so the docked apparatus and any Object.Destroy calls on the copy have
            // taken effect.
            EngineLoop.Step();

            LungProp fallback = Assert.Single(level.Props());
            Transform machine = level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)");
            Transform dock = machine.Find("LungApparatusTurnedOff");
            // The dock in the copied machine sits at (27, 0, 5) and the apparatus is placed
            // exactly there.
            Assert.Equal(new Vector3(27f, 0f, 5f), dock.position);
            Assert.Equal(dock.position, fallback.transform.position);
            Assert.True(fallback.isLungDocked);
            // The copy keeps the control pad and the dock's renderer, but has no loose apparatus,
            // no interaction trigger on the dock and a disabled dock collider.
            Assert.Null(machine.Find("LooseApparatus"));
            Assert.Null(dock.GetComponent<InteractTrigger>());
            Assert.False(dock.GetComponent<Collider>().enabled);
            Assert.NotNull(dock.GetComponent<MeshRenderer>());
            Assert.NotNull(machine.Find("ControlPad"));
            Assert.Contains("fallback vanilla apparatus machine spawned: sourceFlow='Level2Flow', tile='MachineRoom', machineRoot='LungMachine'", Game.Log.ToString());

            // With no flow providing a machine, the fallback falls loose while still targeting the
            // floor at (27, 0, 5).
            Game.Reset();
            level = new Level(Level.Flow("Level1Flow", Level.EntranceRoom(), Level.Tile("Hallway"), Level.StorageRoom()));
            level.Play();
            fallback = Assert.Single(level.Props());
            Assert.Contains("fallback vanilla apparatus machine could not be resolved; using loose vanilla fallback", Game.Log.ToString());
            Assert.False(fallback.isLungDocked);
            Assert.Equal(new Vector3(27f, 0f, 5f), fallback.targetFloorPosition);
        }

        [Fact]
        public void DockedApparatusStaysOnTheDockUntilPickedUp()
        {
            var level = new Level(Level.FactoryFlows());
            level.Play();
            LungProp fallback = level.Props().Single();
            Transform dock = level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)").Find("LungApparatusTurnedOff");
            // Moved away, it is back on the dock after one frame.
            fallback.transform.position = Vector3.zero;
            EngineLoop.Step();

            Assert.Equal(dock.position, fallback.transform.position);
            // While docked, its own renderer is off and its body kinematic.
            Assert.False(fallback.GetComponent<MeshRenderer>().enabled);
            Assert.True(fallback.propBody.isKinematic);

            // Once held, it becomes visible with gravity-driven physics, the dock object is
            // deactivated and the controller that kept it docked is gone.
            fallback.isHeld = true;
            EngineLoop.Step();

            Assert.True(fallback.GetComponent<MeshRenderer>().enabled);
            Assert.False(fallback.propBody.isKinematic);
            Assert.True(fallback.propBody.useGravity);
            Assert.False(dock.gameObject.activeSelf);
            Assert.DoesNotContain(fallback.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "DockedFallbackApparatusController");
        }

        [Fact]
        public void RoomInjectionAddsTheApparatusRoomToOneFloorOnly()
        {
            // flows[0] receives a single injection rule that brings the MachineRoom tile into this
            // floor.
            var flows = Level.FactoryFlows();
            var level = new Level(flows);

            level.Round.GenerateNewFloor();

            Assert.Contains(level.Dungeon.AllTiles, tile => tile.name == "MachineRoom(Clone)");
            Assert.Single(flows[0].TileInjectionRules);
            Assert.Contains("configured vanilla apparatus room injection: sourceFlow='Level2Flow', tile='MachineRoom'", Game.Log.ToString());

            // Post-processing removes the rule again, so the next floor starts without it.
            level.Round.GeneratedFloorPostProcessing();
            Assert.Empty(flows[0].TileInjectionRules);
        }

        [Fact]
        public void NothingSpawnsWithoutASafePointWhenDisabledOrOnAClient()
        {
            // With the entrance distance raised to 1000, no candidate point is far enough away.
            Game.Setting<float>("MinimumEntranceDistance").Value = 1000f;
            var level = new Level(Level.FactoryFlows());
            level.Play();
            Assert.Contains("skipped because no safe fallback point existed", Game.Log.ToString());
            Assert.Empty(level.Props());

            Game.Reset();
            // Disabled: no props, no injection rule on the flow and no line from the plugin.
            Game.Setting<bool>("Enabled").Value = false;
            level = new Level(Level.FactoryFlows());
            level.Play();
            Assert.Empty(level.Props());
            Assert.Empty(level.Round.dungeonFlowTypes[0].dungeonFlow.TileInjectionRules);
            Assert.DoesNotContain("GuaranteeApparatus", Game.Log.ToString());

            Game.Reset();
            // Started as a client only, nothing is placed and no fallback line is logged.
            Game.StartManager(host: false);
            level = new Level(Level.FactoryFlows());
            level.Play();
            Assert.Empty(level.Props());
            Assert.DoesNotContain("fallback", Game.Log.ToString());
        }
    }
}
