/*
 * Gives apparatus objects in the generated dungeon a ScanNodeProperties component on the server
 * and replicates it to clients through one named custom message. On the server,
 * EnsureCustomScanSupport and EnsureFallbackScanSupport build a ScanNodeDescriptor, apply it
 * locally and broadcast it with SendDescriptorToAll. On a client, OnScanNodeMessageReceived reads
 * it back and finds the target either by spawned NetworkObjectId or by walking a slash-separated
 * child-name path under the current dungeon. A descriptor whose target is not there yet is queued
 * in a static list until TryResolvePending succeeds. A marker component stores the dungeon path;
 * it signals earlier support and lets helper objects be found again. All state is static and
 * shared by both sides.
 */
using DunGen;
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace GuaranteeApparatus
{
    /// <summary>
    /// The handler registration, the pending queue and the resolver reference live in static
    /// fields, so they outlast any single round or scene.
    /// </summary>
    internal static class ScanNodeSupportService
    {
        /// <summary>
        /// The sender and the receiver use this one name, so changing it on only one side stops
        /// clients from receiving anything.
        /// </summary>
        private const string MessageName = "GuaranteeApparatus/ScanNode";
        /// <summary>
        /// Helpers are found again through their marker's path, not through this name, so several
        /// helpers may share it.
        /// </summary>
        private const string HelperObjectName = "GuaranteeApparatusScanNode";
        private const string ResolverObjectName = "GuaranteeApparatusPendingScanNodeResolver";

        /// <summary>
        /// Holds only descriptors that could not be applied when they arrived. The same descriptor
        /// received twice is queued twice, and each copy is removed once it applies.
        /// </summary>
        private static readonly List<ScanNodeDescriptor> PendingDescriptors = new List<ScanNodeDescriptor>();

        /// <summary>
        /// Remembers which messaging manager holds the handler, so it can be unregistered there
        /// when a new manager appears.
        /// </summary>
        private static CustomMessagingManager _registeredManager;
        private static bool _messageHandlerRegistered;
        /// <summary>
        /// Unity's overloaded null check treats a destroyed resolver as null, which makes
        /// EnsureResolver look for or create a new one.
        /// </summary>
        private static GuaranteeApparatusPendingScanNodeResolver _resolver;

        /// <summary>
        /// Safe to call repeatedly; it returns early while no NetworkManager or messaging manager
        /// exists and registers once per messaging manager.
        /// </summary>
        public static void EnsureMessagingReady()
        {
            // Runs before the network checks, so the resolver object exists even when no session
            // is active yet.
            EnsureResolver();

            NetworkManager networkManager = NetworkManager.Singleton;
            if (networkManager == null || networkManager.CustomMessagingManager == null)
            {
                return;
            }

            // Registering is idempotent per messaging manager; a new one, from a new NetworkManager
            // or a new session on the same one, gets the handler moved to it.
            if (ReferenceEquals(_registeredManager, networkManager.CustomMessagingManager) && _messageHandlerRegistered)
            {
                return;
            }

            if (_registeredManager != null && _messageHandlerRegistered)
            {
                _registeredManager.UnregisterNamedMessageHandler(MessageName);
            }

            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnScanNodeMessageReceived);
            _registeredManager = networkManager.CustomMessagingManager;
            _messageHandlerRegistered = true;
        }

        /// <summary>
        /// Loops from the end so that RemoveAt does not shift entries that are still to be visited.
        /// Entries that still fail stay queued for the next call. A null roundManager still allows
        /// lookups by network id, but path lookups then fail.
        /// </summary>
        public static void TryResolvePending(RoundManager roundManager)
        {
            if (PendingDescriptors.Count == 0)
            {
                return;
            }

            for (int i = PendingDescriptors.Count - 1; i >= 0; i--)
            {
                ScanNodeDescriptor descriptor = PendingDescriptors[i];
                if (TryApplyDescriptor(roundManager, descriptor, out _))
                {
                    PendingDescriptors.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns before the scene-wide FindObjectOfType search when nothing is queued, so
        /// frequent calls stay cheap.
        /// </summary>
        public static void TryResolvePendingForActiveRound()
        {
            if (PendingDescriptors.Count == 0)
            {
                return;
            }

            RoundManager roundManager = UnityEngine.Object.FindObjectOfType<RoundManager>();
            if (roundManager != null)
            {
                TryResolvePending(roundManager);
            }
        }

        /// <summary>
        /// Fails if the config option is off, if the candidate has no root, or if the root lies
        /// outside the dungeon. Otherwise the result depends on EnsureDescriptor, including
        /// AlreadyPresent when a scan node or marker is already there.
        /// </summary>
        public static ScanNodeSupportOutcome EnsureCustomScanSupport(ValidationContext context, DetectedCustomApparatusCandidate candidate)
        {
            if (!GuaranteeApparatusPlugin.GenerateScanNodesForDetectedCustomApparatus.Value
                || candidate.RootTransform == null
                || !context.IsInDungeonHierarchy(candidate.RootTransform))
            {
                return ScanNodeSupportOutcome.Failed;
            }

            ScanNodeDescriptor descriptor = BuildCustomDescriptor(candidate);
            return EnsureDescriptor(candidate.RootTransform, descriptor);
        }

        /// <summary>
        /// Needs a spawned NetworkObject because clients resolve this descriptor by its
        /// NetworkObjectId first. The dungeon path is also sent, so clients can fall back to it
        /// when the id is not found.
        /// </summary>
        public static ScanNodeSupportOutcome EnsureFallbackScanSupport(LungProp lungProp, string relativeDungeonPath)
        {
            NetworkObject networkObject = lungProp != null ? lungProp.GetComponent<NetworkObject>() : null;
            if (lungProp == null || networkObject == null || !networkObject.IsSpawned)
            {
                return ScanNodeSupportOutcome.Failed;
            }

            ScanNodeDescriptor descriptor = BuildFallbackDescriptor(lungProp, networkObject.NetworkObjectId, relativeDungeonPath);
            return EnsureFallbackDescriptor(lungProp.transform, descriptor);
        }

        private static void OnScanNodeMessageReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Drops any message that did not come from the server, so only the server can add scan
            // nodes on a client.
            if (senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }
            // Fields must be read in exactly the order and with the same string encoding that
            // SendDescriptorToAll writes them; adding, dropping or reordering a field on one side
            // corrupts every field after it.
            reader.ReadValueSafe(out bool useNetworkObjectLookup);
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out string relativeDungeonPath);
            reader.ReadValueSafe(out string headerText);
            reader.ReadValueSafe(out string subText);
            reader.ReadValueSafe(out int minRange);
            reader.ReadValueSafe(out int maxRange);
            reader.ReadValueSafe(out bool requiresLineOfSight);
            reader.ReadValueSafe(out int nodeType);

            ScanNodeDescriptor descriptor = new ScanNodeDescriptor(
                useNetworkObjectLookup,
                networkObjectId,
                relativeDungeonPath,
                headerText,
                subText,
                minRange,
                maxRange,
                requiresLineOfSight,
                nodeType);

            // FindObjectOfType may return null here; the network-id lookup can still succeed, and
            // a failed lookup queues the descriptor instead of dropping it.
            if (!TryApplyDescriptor(UnityEngine.Object.FindObjectOfType<RoundManager>(), descriptor, out _))
            {
                PendingDescriptors.Add(descriptor);
            }
        }

        private static void SendDescriptorToAll(ScanNodeDescriptor descriptor)
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            // On a client this returns without sending anything, so only the server's local
            // changes reach other players.
            if (networkManager == null || !networkManager.IsServer || networkManager.CustomMessagingManager == null)
            {
                return;
            }

            // The writer has a fixed 2048-byte capacity for the three strings and six fixed
            // fields, and the using block releases its Temp allocation after the send.
            using (FastBufferWriter writer = new FastBufferWriter(2048, Allocator.Temp))
            {
                bool useNetworkObjectLookup = descriptor.UseNetworkObjectLookup;
                writer.WriteValueSafe(useNetworkObjectLookup);
                ulong networkObjectId = descriptor.NetworkObjectId;
                writer.WriteValueSafe(networkObjectId);
                writer.WriteValueSafe(descriptor.RelativeDungeonPath);
                writer.WriteValueSafe(descriptor.HeaderText);
                writer.WriteValueSafe(descriptor.SubText);
                // The locals minRange and useNetworkObjectLookup are reused for the later fields;
                // each write still sends the descriptor property named on the line before it.
                int minRange = descriptor.MinRange;
                writer.WriteValueSafe(minRange);
                minRange = descriptor.MaxRange;
                writer.WriteValueSafe(minRange);
                useNetworkObjectLookup = descriptor.RequiresLineOfSight;
                writer.WriteValueSafe(useNetworkObjectLookup);
                minRange = descriptor.NodeType;
                writer.WriteValueSafe(minRange);
                networkManager.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer);
            }
        }

        /// <summary>
        /// Custom candidates carry no network id, so clients can only find them by path. For
        /// example, a DisplayName of "  " gives the header "Custom Apparatus", and a KnownCustom
        /// classification gives the subtext "Known Custom Apparatus".
        /// </summary>
        private static ScanNodeDescriptor BuildCustomDescriptor(DetectedCustomApparatusCandidate candidate)
        {
            string headerText = string.IsNullOrWhiteSpace(candidate.DisplayName) ? "Custom Apparatus" : candidate.DisplayName;
            string subText = candidate.Classification == InteriorClassification.KnownCustom ? "Known Custom Apparatus" : "Unknown Custom Apparatus";

            return new ScanNodeDescriptor(
                useNetworkObjectLookup: false,
                networkObjectId: 0,
                relativeDungeonPath: candidate.RelativeDungeonPath,
                headerText: headerText,
                subText: subText,
                minRange: 0,
                maxRange: 30,
                requiresLineOfSight: false,
                nodeType: 0);
        }

        /// <summary>
        /// A null itemProperties or a blank itemName both give the header "Apparatus".
        /// </summary>
        private static ScanNodeDescriptor BuildFallbackDescriptor(LungProp lungProp, ulong networkObjectId, string relativeDungeonPath)
        {
            string headerText = string.IsNullOrWhiteSpace(lungProp.itemProperties?.itemName) ? "Apparatus" : lungProp.itemProperties.itemName;

            return new ScanNodeDescriptor(
                useNetworkObjectLookup: true,
                networkObjectId: networkObjectId,
                relativeDungeonPath: relativeDungeonPath,
                headerText: headerText,
                subText: "Fallback Vanilla Apparatus",
                minRange: 0,
                maxRange: 30,
                requiresLineOfSight: false,
                nodeType: 0);
        }

        /// <summary>
        /// When the server already has support, it returns AlreadyPresent without broadcasting, so
        /// clients receive nothing for that object. A broadcast happens only after a node was
        /// actually generated.
        /// </summary>
        private static ScanNodeSupportOutcome EnsureDescriptor(Transform localTargetRoot, ScanNodeDescriptor descriptor)
        {
            if (HasExistingScanSupport(localTargetRoot))
            {
                return ScanNodeSupportOutcome.AlreadyPresent;
            }

            if (!TryApplyDescriptorToResolvedTarget(localTargetRoot, descriptor, out bool generatedScanNode) || !generatedScanNode)
            {
                return ScanNodeSupportOutcome.Failed;
            }

            // Registering here also installs the handler on the server before its first send.
            EnsureMessagingReady();
            SendDescriptorToAll(descriptor);
            return ScanNodeSupportOutcome.Generated;
        }

        /// <summary>
        /// Unlike EnsureDescriptor, this always rewrites the scan node and broadcasts again, even
        /// when a marker exists. hadMarker is read before EnsureMarker adds one, so the result is
        /// Generated only the first time.
        /// </summary>
        private static ScanNodeSupportOutcome EnsureFallbackDescriptor(Transform localTargetRoot, ScanNodeDescriptor descriptor)
        {
            Transform attachmentTransform = SelectAttachmentTransform(localTargetRoot);
            bool hadMarker = attachmentTransform.GetComponent<GuaranteeApparatusScanNodeMarker>() != null;
            EnsureMarker(attachmentTransform.gameObject, descriptor.RelativeDungeonPath);
            ApplyScanNodeComponent(attachmentTransform.gameObject, descriptor);
            // A trigger sphere is added only when the chosen object has neither a collider nor a
            // renderer of its own.
            if (attachmentTransform.GetComponent<Collider>() == null && attachmentTransform.GetComponent<Renderer>() == null)
            {
                EnsureHelperCollider(attachmentTransform.gameObject, localTargetRoot);
            }

            EnsureMessagingReady();
            SendDescriptorToAll(descriptor);
            return hadMarker ? ScanNodeSupportOutcome.AlreadyPresent : ScanNodeSupportOutcome.Generated;
        }

        /// <summary>
        /// Returns false only when no target can be found, which is the case that makes the message
        /// handler queue the descriptor. Descriptors that use network lookup follow the same steps
        /// as EnsureFallbackDescriptor; path-based ones go through
        /// TryApplyDescriptorToResolvedTarget.
        /// </summary>
        private static bool TryApplyDescriptor(RoundManager roundManager, ScanNodeDescriptor descriptor, out bool generatedScanNode)
        {
            generatedScanNode = false;

            if (!TryResolveTargetTransform(roundManager, descriptor, out Transform targetRoot) || targetRoot == null)
            {
                return false;
            }

            if (descriptor.UseNetworkObjectLookup)
            {
                Transform networkAttachmentTransform = SelectAttachmentTransform(targetRoot);
                bool hadMarker = networkAttachmentTransform.GetComponent<GuaranteeApparatusScanNodeMarker>() != null;
                EnsureMarker(networkAttachmentTransform.gameObject, descriptor.RelativeDungeonPath);
                ApplyScanNodeComponent(networkAttachmentTransform.gameObject, descriptor);
                if (networkAttachmentTransform.GetComponent<Collider>() == null && networkAttachmentTransform.GetComponent<Renderer>() == null)
                {
                    EnsureHelperCollider(networkAttachmentTransform.gameObject, targetRoot);
                }
                // A marker that was already present means the node existed before, so the result
                // reports nothing generated.
                generatedScanNode = !hadMarker;
                return true;
            }

            return TryApplyDescriptorToResolvedTarget(targetRoot, descriptor, out generatedScanNode);
        }

        /// <summary>
        /// With the lookup flag set, a spawned id wins. An id that is not spawned falls through to
        /// the path search, as if the flag were off. For example, the path "RoomA/Props/Apparatus"
        /// is walked from the current dungeon's transform.
        /// </summary>
        private static bool TryResolveTargetTransform(RoundManager roundManager, ScanNodeDescriptor descriptor, out Transform targetRoot)
        {
            if (descriptor.UseNetworkObjectLookup)
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager != null
                    && networkManager.SpawnManager != null
                    && networkManager.SpawnManager.SpawnedObjects.TryGetValue(descriptor.NetworkObjectId, out NetworkObject networkObject)
                    && networkObject != null)
                {
                    targetRoot = networkObject.transform;
                    return true;
                }
            }

            // Without a round manager, a dungeon generator or a current dungeon, path lookup is
            // impossible and the result is false.
            if (roundManager == null || roundManager.dungeonGenerator == null || roundManager.dungeonGenerator.Generator == null)
            {
                targetRoot = null;
                return false;
            }

            Dungeon dungeon = roundManager.dungeonGenerator.Generator.CurrentDungeon;
            if (dungeon == null)
            {
                targetRoot = null;
                return false;
            }

            return TryFindByRelativePath(dungeon.transform, descriptor.RelativeDungeonPath, out targetRoot);
        }

        /// <summary>
        /// Returns true when support already exists but leaves generatedScanNode false. For queued
        /// client descriptors, that still counts as resolved.
        /// </summary>
        private static bool TryApplyDescriptorToResolvedTarget(Transform targetRoot, ScanNodeDescriptor descriptor, out bool generatedScanNode)
        {
            generatedScanNode = false;

            if (HasExistingScanSupport(targetRoot))
            {
                return true;
            }

            Transform attachmentTransform = SelectAttachmentTransform(targetRoot);
            // Attaches directly when the chosen object is interactable or has a collider or
            // renderer. Otherwise a helper child at the root receives the node and a trigger
            // sphere.
            if (CanAttachDirectly(attachmentTransform))
            {
                EnsureMarker(attachmentTransform.gameObject, descriptor.RelativeDungeonPath);
                ApplyScanNodeComponent(attachmentTransform.gameObject, descriptor);
                generatedScanNode = true;
                return true;
            }

            GameObject helperObject = GetOrCreateHelperObject(targetRoot, descriptor.RelativeDungeonPath);
            ApplyScanNodeComponent(helperObject, descriptor);
            EnsureHelperCollider(helperObject, targetRoot);
            generatedScanNode = true;
            return true;
        }

        /// <summary>
        /// A marker anywhere below the root counts even when inactive. A ScanNodeProperties counts
        /// only if it is active and enabled and belongs to a valid scene, so disabled nodes do not
        /// block generation.
        /// </summary>
        private static bool HasExistingScanSupport(Transform rootTransform)
        {
            GuaranteeApparatusScanNodeMarker[] markers = rootTransform.GetComponentsInChildren<GuaranteeApparatusScanNodeMarker>(true);
            if (markers.Length > 0)
            {
                return true;
            }

            ScanNodeProperties[] scanNodes = rootTransform.GetComponentsInChildren<ScanNodeProperties>(true);
            for (int i = 0; i < scanNodes.Length; i++)
            {
                ScanNodeProperties scanNode = scanNodes[i];
                if (scanNode != null && scanNode.gameObject.scene.IsValid() && scanNode.isActiveAndEnabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reuses a resolver already in the scene before creating one. DontDestroyOnLoad keeps the
        /// created one alive across scene loads.
        /// </summary>
        private static void EnsureResolver()
        {
            if (_resolver != null)
            {
                return;
            }

            GuaranteeApparatusPendingScanNodeResolver existingResolver = UnityEngine.Object.FindObjectOfType<GuaranteeApparatusPendingScanNodeResolver>();
            if (existingResolver != null)
            {
                _resolver = existingResolver;
                return;
            }

            GameObject resolverObject = new GameObject(ResolverObjectName);
            UnityEngine.Object.DontDestroyOnLoad(resolverObject);
            _resolver = resolverObject.AddComponent<GuaranteeApparatusPendingScanNodeResolver>();
        }

        /// <summary>
        /// Sorting by ordinal relative path makes the choice independent of child order, and the
        /// root's empty path sorts first. The first object with GrabbableObject, InteractTrigger or
        /// TerminalAccessibleObject wins at once. Otherwise the first collider wins, then the first
        /// renderer, then the root. For example, with "A" holding only a Renderer and "B" holding a
        /// Collider, "B" is chosen.
        /// </summary>
        private static Transform SelectAttachmentTransform(Transform targetRoot)
        {
            Transform[] transforms = targetRoot.GetComponentsInChildren<Transform>(true);
            Array.Sort(transforms, (left, right) =>
            {
                string leftPath = GetRelativePath(left, targetRoot);
                string rightPath = GetRelativePath(right, targetRoot);
                return string.Compare(leftPath, rightPath, StringComparison.Ordinal);
            });

            Transform firstCollider = null;
            Transform firstRenderer = null;

            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform.TryGetComponent<GrabbableObject>(out _)
                    || transform.TryGetComponent<InteractTrigger>(out _)
                    || transform.TryGetComponent<TerminalAccessibleObject>(out _))
                {
                    return transform;
                }

                if (firstCollider == null && transform.GetComponent<Collider>() != null)
                {
                    firstCollider = transform;
                }

                if (firstRenderer == null && transform.GetComponent<Renderer>() != null)
                {
                    firstRenderer = transform;
                }
            }

            return firstCollider ?? firstRenderer ?? targetRoot;
        }

        /// <summary>
        /// Uses the same tests as SelectAttachmentTransform, so this is false only when selection
        /// fell back to a bare root.
        /// </summary>
        private static bool CanAttachDirectly(Transform attachmentTransform)
        {
            return attachmentTransform.TryGetComponent<GrabbableObject>(out _)
                || attachmentTransform.TryGetComponent<InteractTrigger>(out _)
                || attachmentTransform.TryGetComponent<TerminalAccessibleObject>(out _)
                || attachmentTransform.GetComponent<Collider>() != null
                || attachmentTransform.GetComponent<Renderer>() != null;
        }

        /// <summary>
        /// An existing marker keeps its component, but its path is overwritten with the new one.
        /// </summary>
        private static void EnsureMarker(GameObject gameObject, string relativeDungeonPath)
        {
            GuaranteeApparatusScanNodeMarker marker = gameObject.GetComponent<GuaranteeApparatusScanNodeMarker>();
            if (marker == null)
            {
                marker = gameObject.AddComponent<GuaranteeApparatusScanNodeMarker>();
            }

            marker.RelativeDungeonPath = relativeDungeonPath;
        }

        /// <summary>
        /// Reuses an existing component and overwrites every field set here. Scrap value is always
        /// 0 and creatureScanID is always -1, whatever the descriptor holds.
        /// </summary>
        private static void ApplyScanNodeComponent(GameObject gameObject, ScanNodeDescriptor descriptor)
        {
            ScanNodeProperties scanNode = gameObject.GetComponent<ScanNodeProperties>();
            if (scanNode == null)
            {
                scanNode = gameObject.AddComponent<ScanNodeProperties>();
            }

            scanNode.headerText = descriptor.HeaderText;
            scanNode.subText = descriptor.SubText;
            scanNode.minRange = descriptor.MinRange;
            scanNode.maxRange = descriptor.MaxRange;
            scanNode.requiresLineOfSight = descriptor.RequiresLineOfSight;
            scanNode.nodeType = descriptor.NodeType;
            scanNode.scrapValue = 0;
            scanNode.creatureScanID = -1;
        }

        /// <summary>
        /// Any marker below the root whose path matches exactly (ordinal) is reused, whether or not
        /// it sits on a helper. Two null paths also count as a match.
        /// </summary>
        private static GameObject GetOrCreateHelperObject(Transform targetRoot, string relativeDungeonPath)
        {
            GuaranteeApparatusScanNodeMarker[] markers = targetRoot.GetComponentsInChildren<GuaranteeApparatusScanNodeMarker>(true);
            for (int i = 0; i < markers.Length; i++)
            {
                GuaranteeApparatusScanNodeMarker marker = markers[i];
                if (marker != null && string.Equals(marker.RelativeDungeonPath, relativeDungeonPath, StringComparison.Ordinal))
                {
                    return marker.gameObject;
                }
            }

            // The helper sits at the root's origin with identity rotation and unit scale, so its
            // position follows the root.
            GameObject helper = new GameObject(HelperObjectName);
            helper.transform.SetParent(targetRoot, false);
            helper.transform.localPosition = Vector3.zero;
            helper.transform.localRotation = Quaternion.identity;
            helper.transform.localScale = Vector3.one;
            helper.layer = targetRoot.gameObject.layer;
            EnsureMarker(helper, relativeDungeonPath);
            return helper;
        }

        /// <summary>
        /// The sphere is a trigger with a local radius of 0.35, so its size in the world scales
        /// with the parents' scale. The layer is copied again because attachments in the fallback
        /// path are not helpers and may be on another layer.
        /// </summary>
        private static void EnsureHelperCollider(GameObject helperObject, Transform targetRoot)
        {
            SphereCollider collider = helperObject.GetComponent<SphereCollider>();
            if (collider == null)
            {
                collider = helperObject.AddComponent<SphereCollider>();
            }

            collider.isTrigger = true;
            collider.radius = 0.35f;
            helperObject.layer = targetRoot.gameObject.layer;
        }

        /// <summary>
        /// For root R and child R/Room/Prop, this yields "Room/Prop". A transform outside the
        /// root's hierarchy walks to the scene top and returns its full path.
        /// </summary>
        private static string GetRelativePath(Transform transform, Transform rootTransform)
        {
            if (transform == rootTransform)
            {
                return string.Empty;
            }

            Stack<string> parts = new Stack<string>();
            Transform current = transform;
            while (current != null && current != rootTransform)
            {
                parts.Push(current.name);
                current = current.parent;
            }

            return string.Join("/", parts);
        }

        /// <summary>
        /// Each segment must equal a child's name exactly, and among children with the same name
        /// the first in child order wins. For example, "Room/Prop" finds the first "Room" under the
        /// root, then the first "Prop" under it. A null or whitespace path fails, and so does a
        /// segment with no matching child, such as the empty one in "a//b" when no child has an
        /// empty name.
        /// </summary>
        private static bool TryFindByRelativePath(Transform rootTransform, string relativePath, out Transform foundTransform)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                foundTransform = null;
                return false;
            }

            string[] parts = relativePath.Split('/');
            Transform current = rootTransform;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                Transform child = null;
                int childCount = current.childCount;
                for (int childIndex = 0; childIndex < childCount; childIndex++)
                {
                    Transform candidate = current.GetChild(childIndex);
                    if (string.Equals(candidate.name, part, StringComparison.Ordinal))
                    {
                        child = candidate;
                        break;
                    }
                }

                if (child == null)
                {
                    foundTransform = null;
                    return false;
                }

                current = child;
            }

            foundTransform = current;
            return foundTransform != null;
        }
    }

    /// <summary>
    /// Immutable result of detecting a custom apparatus. Here only Classification, RootTransform,
    /// RelativeDungeonPath and DisplayName feed the scan node.
    /// </summary>
    internal sealed class DetectedCustomApparatusCandidate
    {
        public DetectedCustomApparatusCandidate(
            InteriorClassification classification,
            string sourceId,
            string sourceDisplayName,
            Transform rootTransform,
            string relativeDungeonPath,
            string displayName,
            string reason,
            int score)
        {
            Classification = classification;
            SourceId = sourceId;
            SourceDisplayName = sourceDisplayName;
            RootTransform = rootTransform;
            RelativeDungeonPath = relativeDungeonPath;
            DisplayName = displayName;
            Reason = reason;
            Score = score;
        }

        public InteriorClassification Classification { get; }
        public string SourceId { get; }
        public string SourceDisplayName { get; }
        public Transform RootTransform { get; }
        public string RelativeDungeonPath { get; }
        public string DisplayName { get; }
        public string Reason { get; }
        public int Score { get; }

        /// <summary>
        /// True for the root itself and for any transform below it.
        /// </summary>
        public bool ControlsTransform(Transform transform)
        {
            return transform == RootTransform || transform.IsChildOf(RootTransform);
        }
    }

    /// <summary>
    /// Immutable pair of a key and the reason text that goes with it.
    /// </summary>
    internal readonly struct SignalEvidence
    {
        public SignalEvidence(string key, string reason)
        {
            Key = key;
            Reason = reason;
        }

        public string Key { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Immutable pairing of a root transform with its path relative to the dungeon.
    /// </summary>
    internal readonly struct RootCandidateGroup
    {
        public RootCandidateGroup(Transform rootTransform, string relativeDungeonPath)
        {
            RootTransform = rootTransform;
            RelativeDungeonPath = relativeDungeonPath;
        }

        public Transform RootTransform { get; }
        public string RelativeDungeonPath { get; }
    }
}
