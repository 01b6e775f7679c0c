/*
 * Tests the two named messages the apparatus plugin uses to repeat its host-side work on clients:
 * one for the copied LungMachine setpiece and one for the scan node on the fallback apparatus. The
 * host side is checked by reading the recorded message bytes back with FastBufferReader. For the
 * client side, PlayHostRound records a host round and resets; a client NetworkManager is then
 * started and the same level rebuilt. Replicate registers a local apparatus copy under the host's
 * network id, and Deliver replays the recorded messages with a chosen sender id.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("game")]
    public class NetworkingTests
    {
        /// <summary>
        /// These names must match the ones the plugin sends and listens on.
        /// </summary>
        private const string ScanNodeMessage = "GuaranteeApparatus/ScanNode";
        private const string MachineMessage = "GuaranteeApparatus/VanillaSetpiece";

        public NetworkingTests() => Game.Reset();

        [Fact]
        public void HostSendsEachScanNodeAndMachineInFieldOrderAndKeepsOneCopy()
        {
            var level = new Level(Level.FactoryFlows());
            level.Play();
            LungProp fallback = level.Props().Single();

            // Fields are read in the order they were written; any other order would misread the
            // buffer.
            var machine = new FastBufferReader(Game.Host.CustomMessagingManager.SentMessages.Single(m => m.Name == MachineMessage).Data);
            machine.ReadValueSafe(out string flow);
            machine.ReadValueSafe(out string tile);
            machine.ReadValueSafe(out string root);
            machine.ReadValueSafe(out string dock);
            machine.ReadValueSafe(out Vector3 position);
            // Flow, tile, machine root and dock name let a client find the same machine in its own
            // flows.
            Assert.Equal(("Level2Flow", "MachineRoom", "LungMachine", "LungApparatusTurnedOff"), (flow, tile, root, dock));
            // The position sent is the dock position, where the fallback sits.
            Assert.Equal(fallback.transform.position, position);

            var scanNode = new FastBufferReader(Game.Host.CustomMessagingManager.SentMessages.Single(m => m.Name == ScanNodeMessage).Data);
            // The flag is true and the id is the fallback's, while the path still names the spawn
            // point it was placed at.
            scanNode.ReadValueSafe(out bool byNetworkId);
            scanNode.ReadValueSafe(out ulong networkId);
            scanNode.ReadValueSafe(out string path);
            scanNode.ReadValueSafe(out string header);
            scanNode.ReadValueSafe(out string subText);
            scanNode.ReadValueSafe(out int minRange);
            scanNode.ReadValueSafe(out int maxRange);
            Assert.Equal((true, fallback.GetComponent<NetworkObject>().NetworkObjectId, "StorageRoom(Clone)/ScrapSpawn"), (byNetworkId, networkId, path));
            Assert.Equal(("Apparatus", "Fallback Vanilla Apparatus", 0, 30), (header, subText, minRange, maxRange));

            // The host's own apparatus keeps a single scan node, and one setpiece marker exists.
            Assert.Single(fallback.GetComponents<ScanNodeProperties>());
            Assert.Single(Object.FindObjectsOfType<MonoBehaviour>(), b => b.GetType().Name == "GuaranteeApparatusSetpieceMarker");
        }

        [Fact]
        public void ClientBuildsTheSameMachineAndScanNodeFromItsOwnFlows()
        {
            (var sent, Vector3 dockPosition, ulong networkId) = PlayHostRound();
            // A client manager started after the reset receives the host's recorded messages.
            NetworkManager client = Game.StartManager(host: false);
            var level = new Level(Level.FactoryFlows());
            level.Play();
            // The client's apparatus is registered under the host's id, so the scan node message
            // can find it.
            LungProp replicated = Replicate(level, client, networkId);

            // ServerClientId as the sender marks the messages as coming from the host.
            Deliver(client, sent, NetworkManager.ServerClientId);

            // The client built its own machine copy from its flows, docking at the same position
            // the host reported.
            Assert.Equal(dockPosition, level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)").Find("LungApparatusTurnedOff").position);
            var scanNode = replicated.GetComponent<ScanNodeProperties>();
            Assert.Equal(("Apparatus", "Fallback Vanilla Apparatus", 30), (scanNode.headerText, scanNode.subText, scanNode.maxRange));
        }

        [Fact]
        public void MessagesBeforeTheClientsLevelAreQueuedAndResolvedInALaterFrame()
        {
            (var sent, Vector3 dockPosition, _) = PlayHostRound();
            NetworkManager client = Game.StartManager(host: false);
            // Registering the handlers directly means messages can arrive before the client has
            // any level.
            AccessTools.Method(Game.PartType("GuaranteeApparatus.ScanNodeSupportService"), "EnsureMessagingReady").Invoke(null, null);
            AccessTools.Method(Game.PartType("GuaranteeApparatus.VanillaApparatusSetpieceService"), "EnsureMessagingReady").Invoke(null, null);

            // Delivered before the floor exists, the messages have to be held.
            Deliver(client, sent, NetworkManager.ServerClientId);
            var level = new Level(Level.FactoryFlows());
            level.Round.GenerateNewFloor();
            // Right after generation the machine isn't built yet; the held message is applied in a
            // later frame.
            Assert.Null(level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)"));

            EngineLoop.Step();

            Assert.Equal(dockPosition, level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)").Find("LungApparatusTurnedOff").position);
            // No object with the sent id is spawned here, and the scan node is found on the anchor
            // the path names.
            Transform anchor = level.Dungeon.transform.Find("StorageRoom(Clone)").Find("ScrapSpawn");
            Assert.Equal("Fallback Vanilla Apparatus", anchor.GetComponent<ScanNodeProperties>().subText);
        }

        [Fact]
        public void ScanNodeFromANonServerSenderIsIgnoredAndHandlersMoveToEachNewManagerOrSession()
        {
            (var sent, _, ulong networkId) = PlayHostRound();
            var scanNodes = sent.Where(m => m.Name == ScanNodeMessage).ToList();
            NetworkManager oldClient = Game.StartManager(host: false);
            var level = new Level(Level.FactoryFlows());
            level.Play();
            LungProp replicated = Replicate(level, oldClient, networkId);

            // Sender 7 is not the server, so the scan node is dropped.
            Deliver(oldClient, scanNodes, 7);
            Assert.Null(replicated.GetComponent<ScanNodeProperties>());

            // A new manager takes over: messages delivered to the old one no longer apply, while
            // those delivered to the new one do.
            NetworkManager newClient = Game.StartManager(host: false);
            level.Play();
            newClient.SpawnManager.SpawnedObjects[networkId] = replicated.GetComponent<NetworkObject>();
            Deliver(oldClient, scanNodes, NetworkManager.ServerClientId);
            Assert.Null(replicated.GetComponent<ScanNodeProperties>());
            Deliver(newClient, scanNodes, NetworkManager.ServerClientId);
            Assert.NotNull(replicated.GetComponent<ScanNodeProperties>());

            // Starting the client again begins a new session; replaying the full recording still
            // gives the rejoined apparatus its scan node and rebuilds the machine.
            newClient.StartClient();
            level.Play();
            LungProp rejoined = Replicate(level, newClient, networkId);
            Deliver(newClient, sent, NetworkManager.ServerClientId);
            Assert.NotNull(rejoined.GetComponent<ScanNodeProperties>());
            Assert.NotNull(level.Round.mapPropsContainer.transform.Find("LungMachine(Clone)"));
        }

        /// <summary>
        /// Plays a docked fallback round on the host and clears the level, keeping what the host sent.
        /// </summary>
        private static (List<(string Name, byte[] Data)> Sent, Vector3 DockPosition, ulong NetworkId) PlayHostRound()
        {
            var level = new Level(Level.FactoryFlows());
            level.Play();
            LungProp fallback = level.Props().Single();
            // ToList snapshots the host's sent messages before Game.Reset clears the level.
            var result = (Game.Host.CustomMessagingManager.SentMessages.ToList(), fallback.transform.position, fallback.GetComponent<NetworkObject>().NetworkObjectId);
            Game.Reset();
            return result;
        }

        /// <summary>
        /// The client's copy of the host's apparatus, as the network would spawn it.
        /// </summary>
        private static LungProp Replicate(Level level, NetworkManager client, ulong networkId)
        {
            var copy = Object.Instantiate(level.ApparatusPrefab).GetComponent<LungProp>();
            // Registering under the host's id lets lookups by network id on this client find the
            // copy.
            client.SpawnManager.SpawnedObjects[networkId] = copy.GetComponent<NetworkObject>();
            return copy;
        }

        private static void Deliver(NetworkManager client, List<(string Name, byte[] Data)> messages, ulong sender)
        {
            foreach ((string name, byte[] data) in messages)
            {
                // Each message goes through the client's receive path in recorded order, with the
                // given sender id.
                client.CustomMessagingManager.ReceiveNamedMessage(name, sender, data);
            }
        }
    }
}
