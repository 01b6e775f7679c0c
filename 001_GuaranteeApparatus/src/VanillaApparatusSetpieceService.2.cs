/*
 * Clones a "LungMachine" subtree taken from vanilla factory dungeon assets and keeps each peer's
 * clone at the same spot. On first use it scans the tile prefabs of dungeon flows that match the
 * FactoryFlowPatterns setting. Each machine with a dock child and support children becomes a
 * scored template, and the templates are cached best-first. The server clones the top template so
 * its dock lands on a target point, strips embedded apparatus objects, tags the clone with a
 * position key and broadcasts a descriptor. Receivers rebuild from the matching template, reuse a
 * clone with the same key, and queue the descriptors they cannot build yet for TryResolvePending.
 */
using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GuaranteeApparatus
{
    internal static class VanillaApparatusSetpieceService
    {
        /// <summary>
        /// Handler registration and SendDescriptorToAll both use this name, so senders and
        /// receivers only meet while it stays identical on every peer.
        /// </summary>
        private const string MessageName = "GuaranteeApparatus/VanillaSetpiece";
        private const string ResolverObjectName = "GuaranteeApparatusPendingSetpieceResolver";
        /// <summary>
        /// Anchors are found again only by this exact name among a root's direct children. The name
        /// contains "Apparatus", but SanitizeEmbeddedApparatus keeps the anchor because it carries
        /// none of the components its removal rules look for.
        /// </summary>
        private const string DockAnchorName = "GuaranteeApparatusDockAnchor";
        private const string MachineRootName = "LungMachine";
        /// <summary>
        /// Order matters here: FindDockPath tries the entries in turn, so a
        /// "LungApparatusTurnedOff" dock wins over a "LungApparatus" one in the same machine.
        /// Matching against these names is exact and case-sensitive.
        /// </summary>
        private static readonly string[] DockNames = { "LungApparatusTurnedOff", "LungApparatus" };
        /// <summary>
        /// These are matched as case-insensitive substrings of transform names. CountSupportSignals
        /// counts how many distinct entries appear (0 to 6), while ScoreTemplateRoot adds one for
        /// every matching pair of transform and entry.
        /// </summary>
        private static readonly string[] SupportNames = { "PlacementCollider", "ScanNode", "InsertLungDevice", "DisconnectLungDevice", "ControlPad", "LungMachineDisconnect" };
        /// <summary>
        /// Holds descriptors that arrived before this peer could build them; each stays queued
        /// until a TryResolvePending pass builds it.
        /// </summary>
        private static readonly List<VanillaApparatusSetpieceDescriptor> PendingDescriptors = new List<VanillaApparatusSetpieceDescriptor>();

        /// <summary>
        /// The messaging manager that the handler was last registered on. It is compared by
        /// reference, so a new manager triggers re-registration.
        /// </summary>
        private static CustomMessagingManager _registeredManager;
        private static bool _messageHandlerRegistered;
        private static GuaranteeApparatusPendingSetpieceResolver _resolver;
        /// <summary>
        /// EnsureTemplateCache sorts this list best-first. Once _templateSearchComplete is set, the
        /// list is reused for the life of the process, even if the search found nothing.
        /// </summary>
        private static List<VanillaApparatusSetpieceTemplate> _cachedTemplates;
        private static bool _templateSearchComplete;

        /// <summary>
        /// Safe to call repeatedly: it re-registers only when the messaging manager has changed (a
        /// new NetworkManager singleton, or a new session on the same one), first unregistering
        /// from the old one so no handler is left on a stale manager.
        /// </summary>
        public static void EnsureMessagingReady()
        {
            // This runs before the network check, so the resolver host exists even when no
            // NetworkManager is up yet.
            EnsureResolver();

            NetworkManager networkManager = NetworkManager.Singleton;
            // Without a messaging manager nothing changes, so a later call will still register.
            if (networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            if (ReferenceEquals(_registeredManager, networkManager.CustomMessagingManager) && _messageHandlerRegistered)
            {
                return;
            }

            // The handler is dropped from the old manager before moving to the new one.
            if (_registeredManager != null && _messageHandlerRegistered)
            {
                _registeredManager.UnregisterNamedMessageHandler(MessageName);
            }

            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnSetpieceMessageReceived);
            _registeredManager = networkManager.CustomMessagingManager;
            _messageHandlerRegistered = true;
        }

        public static void TryResolvePending()
        {
            if (PendingDescriptors.Count == 0)
            {
                return;
            }

            // The loop walks backwards so RemoveAt never shifts an entry not yet visited. With
            // three queued and index 2 built, indices 1 and 0 still point at their original
            // descriptors. Entries that fail again stay queued.
            for (int index = PendingDescriptors.Count - 1; index >= 0; index--)
            {
                if (TryInstantiateLocal(PendingDescriptors[index], out VanillaApparatusSetpieceResult _))
                {
                    PendingDescriptors.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Server path: it takes the top-ranked cached template, builds it locally, and broadcasts
        /// the descriptor only on success. TryInstantiate builds the clone's key from the same
        /// flow, tile, path and position that receivers later read. The marker lookup in
        /// TryInstantiateLocal then finds this clone instead of building a second one if the same
        /// descriptor is handled on this machine.
        /// </summary>
        public static bool TryCreateServerSetpiece(RoundManager roundManager, Transform parentTransform, Vector3 targetDockPosition, out VanillaApparatusSetpieceResult result)
        {
            EnsureMessagingReady();

            if (!TryGetTemplate(roundManager, out VanillaApparatusSetpieceTemplate template) || template == null)
            {
                result = default(VanillaApparatusSetpieceResult);
                return false;
            }

            // The rotation is always identity here; it travels in the descriptor so receivers
            // build with the same one.
            Quaternion rootRotation = Quaternion.identity;
            if (!TryInstantiate(
                    template,
                    parentTransform,
                    targetDockPosition,
                    rootRotation,
                    out result))
            {
                return false;
            }

            // The descriptor is sent only after the local build succeeded; SendDescriptorToAll
            // does nothing unless this peer is the server.
            SendDescriptorToAll(new VanillaApparatusSetpieceDescriptor(
                template.SourceFlowName,
                template.TilePrefabName,
                template.MachineRootPath,
                template.DockPath,
                targetDockPosition,
                rootRotation));
            return true;
        }

        /// <summary>
        /// Handles the named message. Fields are read in exactly the order SendDescriptorToAll
        /// writes them: four strings, a Vector3, then a Quaternion. Changing one side without the
        /// other misreads every later field. A descriptor that cannot be built yet is queued for
        /// TryResolvePending.
        /// </summary>
        private static void OnSetpieceMessageReceived(ulong senderClientId, FastBufferReader reader)
        {
            string sourceFlowName = string.Empty;
            string tilePrefabName = string.Empty;
            string machineRootPath = string.Empty;
            string dockPath = string.Empty;
            Vector3 targetDockPosition = Vector3.zero;
            Quaternion rootRotation = Quaternion.identity;
            reader.ReadValueSafe(out sourceFlowName);
            reader.ReadValueSafe(out tilePrefabName);
            reader.ReadValueSafe(out machineRootPath);
            reader.ReadValueSafe(out dockPath);
            reader.ReadValueSafe(out targetDockPosition);
            reader.ReadValueSafe(out rootRotation);

            VanillaApparatusSetpieceDescriptor descriptor = new VanillaApparatusSetpieceDescriptor(
                sourceFlowName,
                tilePrefabName,
                machineRootPath,
                dockPath,
                targetDockPosition,
                rootRotation);

            if (!TryInstantiateLocal(descriptor, out VanillaApparatusSetpieceResult _))
            {
                PendingDescriptors.Add(descriptor);
            }
        }

        private static void SendDescriptorToAll(VanillaApparatusSetpieceDescriptor descriptor)
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            // Only the server broadcasts; clients, and peers without a messaging manager, return
            // silently.
            if (networkManager?.CustomMessagingManager == null || !networkManager.IsServer)
            {
                return;
            }

            // The initial and maximum sizes are both 4096 bytes, so the whole descriptor must fit
            // in 4 KB. The writer uses Temp allocation and the using block disposes it right after
            // the send.
            using (FastBufferWriter writer = new FastBufferWriter(4096, Allocator.Temp, 4096))
            {
                writer.WriteValueSafe(descriptor.SourceFlowName);
                writer.WriteValueSafe(descriptor.TilePrefabName);
                writer.WriteValueSafe(descriptor.MachineRootPath);
                writer.WriteValueSafe(descriptor.DockPath);
                // WriteValueSafe takes structs by ref, which is why the position and rotation are
                // copied into locals.
                Vector3 targetDockPosition = descriptor.TargetDockPosition;
                writer.WriteValueSafe(ref targetDockPosition);
                Quaternion rootRotation = descriptor.RootRotation;
                writer.WriteValueSafe(ref rootRotation);
                networkManager.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Receiver path: it returns an existing clone when a marker with the same key is found,
        /// and otherwise builds from the cached template with the same four names and paths. False
        /// means the round manager or the template is not available yet, and the caller keeps the
        /// descriptor queued.
        /// </summary>
        private static bool TryInstantiateLocal(VanillaApparatusSetpieceDescriptor descriptor, out VanillaApparatusSetpieceResult result)
        {
            EnsureMessagingReady();

            RoundManager roundManager = UnityEngine.Object.FindObjectOfType<RoundManager>();
            // Clones go under the map props container when there is one, and otherwise under the
            // round manager itself.
            Transform parentTransform = roundManager?.mapPropsContainer?.transform ?? roundManager?.transform;
            if (roundManager == null || parentTransform == null)
            {
                result = default(VanillaApparatusSetpieceResult);
                return false;
            }

            string setpieceKey = BuildSetpieceKey(descriptor);
            // The search includes inactive objects, so a hidden clone still counts as already
            // built.
            GuaranteeApparatusSetpieceMarker[] existingMarkers = UnityEngine.Object.FindObjectsOfType<GuaranteeApparatusSetpieceMarker>(true);
            for (int index = 0; index < existingMarkers.Length; index++)
            {
                GuaranteeApparatusSetpieceMarker marker = existingMarkers[index];
                if (marker == null || !string.Equals(marker.SetpieceKey, setpieceKey, StringComparison.Ordinal))
                {
                    continue;
                }

                // A marker without its anchor child is skipped; if no marker qualifies, a new
                // clone is built. For a reused clone, both the anchor and the dock in the result
                // are the anchor, because the original dock is not looked up.
                Transform anchor = FindDockAnchor(marker.transform);
                if (anchor != null)
                {
                    result = new VanillaApparatusSetpieceResult(
                        marker.gameObject,
                        anchor,
                        anchor,
                        descriptor.SourceFlowName,
                        descriptor.TilePrefabName,
                        descriptor.MachineRootPath);
                    return true;
                }
            }

            // Names and paths must match exactly, so this peer has to find the same template. That
            // depends on its own FactoryFlowPatterns setting and dungeon assets; otherwise the
            // descriptor stays pending.
            if (!TryGetTemplate(roundManager, descriptor, out VanillaApparatusSetpieceTemplate template) || template == null)
            {
                result = default(VanillaApparatusSetpieceResult);
                return false;
            }

            // Passing the descriptor's key makes the new marker match the key checked above on
            // later calls.
            return TryInstantiate(
                template,
                parentTransform,
                descriptor.TargetDockPosition,
                descriptor.RootRotation,
                out result,
                setpieceKey);
        }

        /// <summary>
        /// Clones the template's machine subtree, then shifts it so the dock, not the root pivot,
        /// sits on targetDockPosition. For example, if the clone spawns at (10, 0, 5) with its dock
        /// at (12, 1, 5), the root moves by (-2, -1, 0) and the dock ends at (10, 0, 5). After that
        /// it adds the dock anchor, strips embedded apparatus objects and tags the root with a
        /// setpiece key.
        /// </summary>
        private static bool TryInstantiate(
            VanillaApparatusSetpieceTemplate template,
            Transform parentTransform,
            Vector3 targetDockPosition,
            Quaternion rootRotation,
            out VanillaApparatusSetpieceResult result,
            string setpieceKey = null)
        {
            GameObject instanceRoot = UnityEngine.Object.Instantiate(template.RootPrefab, targetDockPosition, rootRotation, parentTransform);
            // If the dock path no longer resolves, the half-built clone is destroyed so nothing is
            // left behind.
            if (!TryFindByRelativePath(instanceRoot.transform, template.DockPath, out Transform dockTransform) || dockTransform == null)
            {
                UnityEngine.Object.Destroy(instanceRoot);
                result = default(VanillaApparatusSetpieceResult);
                return false;
            }

            instanceRoot.transform.position += targetDockPosition - dockTransform.position;
            TryFindByRelativePath(instanceRoot.transform, template.DockPath, out dockTransform);
            if (dockTransform == null)
            {
                UnityEngine.Object.Destroy(instanceRoot);
                result = default(VanillaApparatusSetpieceResult);
                return false;
            }
            // The anchor records the dock's world pose after the shift and before sanitizing. It
            // sits outside the dock subtree, so stripping leaves it untouched.
            Transform dockAnchor = CreateDockAnchor(instanceRoot.transform, dockTransform);
            // Unity defers Destroy to the end of the frame, so removed objects and components
            // still exist for the rest of this call.
            SanitizeEmbeddedApparatus(instanceRoot.transform, dockTransform);

            // A marker is added only when the cloned root does not already carry one.
            GuaranteeApparatusSetpieceMarker marker = instanceRoot.GetComponent<GuaranteeApparatusSetpieceMarker>() ?? instanceRoot.AddComponent<GuaranteeApparatusSetpieceMarker>();
            // The server path passes no key, so one is built here from the template and the
            // target.
            marker.SetpieceKey = setpieceKey ?? BuildSetpieceKey(new VanillaApparatusSetpieceDescriptor(
                template.SourceFlowName,
                template.TilePrefabName,
                template.MachineRootPath,
                template.DockPath,
                targetDockPosition,
                rootRotation));

            result = new VanillaApparatusSetpieceResult(
                instanceRoot,
            dockAnchor,
            dockTransform,
            template.SourceFlowName,
            template.TilePrefabName,
            template.MachineRootPath);
            return true;
        }

        /// <summary>
        /// Server lookup: returns the first cached entry, which the sort makes the highest-scoring
        /// template.
        /// </summary>
        private static bool TryGetTemplate(RoundManager roundManager, out VanillaApparatusSetpieceTemplate template)
        {
            EnsureTemplateCache(roundManager);
            if (_cachedTemplates == null || _cachedTemplates.Count == 0)
            {
                template = null;
                return false;
            }

            template = _cachedTemplates[0];
            return true;
        }

        /// <summary>
        /// Receiver lookup: returns the first cached template whose flow, tile, machine path and
        /// dock path all match exactly. Position and rotation play no part.
        /// </summary>
        private static bool TryGetTemplate(RoundManager roundManager, VanillaApparatusSetpieceDescriptor descriptor, out VanillaApparatusSetpieceTemplate template)
        {
            EnsureTemplateCache(roundManager);
            if (_cachedTemplates != null)
            {
                for (int index = 0; index < _cachedTemplates.Count; index++)
                {
                    VanillaApparatusSetpieceTemplate candidate = _cachedTemplates[index];
                    if (!string.Equals(candidate.SourceFlowName, descriptor.SourceFlowName, StringComparison.Ordinal) ||
                        !string.Equals(candidate.TilePrefabName, descriptor.TilePrefabName, StringComparison.Ordinal) ||
                        !string.Equals(candidate.MachineRootPath, descriptor.MachineRootPath, StringComparison.Ordinal) ||
                        !string.Equals(candidate.DockPath, descriptor.DockPath, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    template = candidate;
                    return true;
                }
            }

            template = null;
            return false;
        }

        /// <summary>
        /// Builds the cache once. Templates sort by descending Score, with ties broken by ordinal
        /// StableKey, so peers with the same assets and settings rank them alike. For example,
        /// scores 30 and 27 put 30 first, and two 30s are ordered by key. The flag is set even when
        /// the list is empty, so no later call searches again.
        /// </summary>
        private static void EnsureTemplateCache(RoundManager roundManager)
        {
            if (_templateSearchComplete)
            {
                return;
            }

            List<VanillaApparatusSetpieceTemplate> templates = DiscoverTemplates(roundManager);
            templates.Sort((left, right) =>
            {
                int scoreCompare = right.Score.CompareTo(left.Score);
                if (scoreCompare != 0)
                {
                    return scoreCompare;
                }

                return string.Compare(left.StableKey, right.StableKey, StringComparison.Ordinal);
            });

            _cachedTemplates = templates;
            _templateSearchComplete = true;
        }

        /// <summary>
        /// Walks the matching flows in name order, and each flow's tile sets in name order,
        /// scanning each tile prefab once per flow. visitedTiles is per flow, so a prefab shared by
        /// two flows yields templates under both flow names.
        /// </summary>
        private static List<VanillaApparatusSetpieceTemplate> DiscoverTemplates(RoundManager roundManager)
        {
            List<VanillaApparatusSetpieceTemplate> templates = new List<VanillaApparatusSetpieceTemplate>();
            foreach (DungeonFlow flow in EnumerateVanillaFactoryFlows(roundManager))
            {
                string flowName = string.IsNullOrWhiteSpace(flow.name) ? "unknown" : flow.name;
                HashSet<GameObject> visitedTiles = new HashSet<GameObject>();
                TileSet[] tileSets = flow.GetUsedTileSets();
                // Null tile sets sort by a null name and are then skipped by the null check below.
                Array.Sort(tileSets, (left, right) => string.Compare(left?.name, right?.name, StringComparison.Ordinal));
                for (int tileSetIndex = 0; tileSetIndex < tileSets.Length; tileSetIndex++)
                {
                    TileSet tileSet = tileSets[tileSetIndex];
                    List<GameObjectChance> weights = tileSet?.TileWeights?.Weights;
                    if (weights == null)
                    {
                        continue;
                    }

                    for (int weightIndex = 0; weightIndex < weights.Count; weightIndex++)
                    {
                        GameObject tilePrefab = weights[weightIndex]?.Value;
                        if (tilePrefab == null || !visitedTiles.Add(tilePrefab))
                        {
                            continue;
                        }

                        CollectTemplatesFromTilePrefab(flowName, tilePrefab, templates);
                    }
                }
            }

            return templates;
        }

        /// <summary>
        /// Each transform named exactly "LungMachine", inactive ones included, becomes a template
        /// if it has a dock descendant and at least one support signal. The template's RootPrefab
        /// is that machine subtree, not the whole tile, so only the machine is cloned later.
        /// </summary>
        private static void CollectTemplatesFromTilePrefab(string flowName, GameObject tilePrefab, List<VanillaApparatusSetpieceTemplate> templates)
        {
            Transform[] transforms = tilePrefab.GetComponentsInChildren<Transform>(true);
            Array.Sort(transforms, (left, right) => string.Compare(left.name, right.name, StringComparison.Ordinal));
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                if (!string.Equals(transform.name, MachineRootName, StringComparison.Ordinal))
                {
                    continue;
                }

                string dockPath = FindDockPath(transform);
                if (dockPath == null)
                {
                    continue;
                }

                int supportScore = CountSupportSignals(transform.gameObject);
                if (supportScore <= 0)
                {
                    continue;
                }

                // The path is relative to the tile root, and StableKey joins flow, tile and path,
                // for example "FlowA/TileB/Room/LungMachine".
                string machineRootPath = GetRelativePath(transform, tilePrefab.transform);
                int score = ScoreTemplateRoot(transform.gameObject, supportScore, dockPath);
                string stableKey = flowName + "/" + tilePrefab.name + "/" + machineRootPath;
                templates.Add(new VanillaApparatusSetpieceTemplate(
                    transform.gameObject,
                    flowName,
                    tilePrefab.name,
                    machineRootPath,
                    dockPath,
                    score,
                    stableKey));
            }
        }

        /// <summary>
        /// Score = 5 per distinct support signal, +4 when the dock path contains "TurnedOff", +2
        /// per transform named exactly like a dock name, and +1 per pair of transform and support
        /// name that the transform's name contains. Example: a LungMachine with children
        /// LungApparatusTurnedOff, ScanNode and InsertLungDevice scores 2×5 + 4 + 2 + 1 + 1 = 18.
        /// </summary>
        private static int ScoreTemplateRoot(GameObject rootGameObject, int supportScore, string dockPath)
        {
            int score = supportScore * 5;
            if (dockPath.IndexOf("TurnedOff", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 4;
            }

            Transform[] transforms = rootGameObject.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                string name = transforms[index].name;
                for (int dockIndex = 0; dockIndex < DockNames.Length; dockIndex++)
                {
                    if (string.Equals(name, DockNames[dockIndex], StringComparison.Ordinal))
                    {
                        score += 2;
                    }
                }

                for (int supportIndex = 0; supportIndex < SupportNames.Length; supportIndex++)
                {
                    if (name.IndexOf(SupportNames[supportIndex], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score++;
                    }
                }
            }

            return score;
        }

        /// <summary>
        /// Counts the distinct SupportNames found in the subtree; the case-insensitive set counts
        /// each entry once, however many transforms contain it. A count of zero rejects the machine
        /// as a template.
        /// </summary>
        private static int CountSupportSignals(GameObject rootGameObject)
        {
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Transform[] transforms = rootGameObject.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                string name = transforms[index].name;
                for (int supportIndex = 0; supportIndex < SupportNames.Length; supportIndex++)
                {
                    string supportName = SupportNames[supportIndex];
                    if (name.IndexOf(supportName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found.Add(supportName);
                    }
                }
            }

            return found.Count;
        }

        /// <summary>
        /// Returns the dock's path relative to the machine root, or null if there is none.
        /// Descendants are sorted by relative path, so the lexically first match is chosen
        /// consistently. Because the outer loop runs over DockNames, any "LungApparatusTurnedOff"
        /// wins even when a "LungApparatus" path sorts earlier.
        /// </summary>
        private static string FindDockPath(Transform machineRoot)
        {
            Transform[] transforms = machineRoot.GetComponentsInChildren<Transform>(true);
            Array.Sort(transforms, (left, right) => string.Compare(GetRelativePath(left, machineRoot), GetRelativePath(right, machineRoot), StringComparison.Ordinal));
            for (int dockIndex = 0; dockIndex < DockNames.Length; dockIndex++)
            {
                string dockName = DockNames[dockIndex];
                for (int transformIndex = 0; transformIndex < transforms.Length; transformIndex++)
                {
                    Transform candidate = transforms[transformIndex];
                    if (!string.Equals(candidate.name, dockName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return GetRelativePath(candidate, machineRoot);
                }
            }

            return null;
        }

        /// <summary>
        /// This is a lazy iterator: flows are deduplicated, sorted by name and filtered only once
        /// enumeration starts. A null dungeonFlowTypes array yields nothing.
        /// </summary>
        private static IEnumerable<DungeonFlow> EnumerateVanillaFactoryFlows(RoundManager roundManager)
        {
            IndoorMapType[] mapTypes = roundManager.dungeonFlowTypes;
            if (mapTypes == null)
            {
                yield break;
            }

            HashSet<DungeonFlow> visitedFlows = new HashSet<DungeonFlow>();
            List<DungeonFlow> orderedFlows = new List<DungeonFlow>();
            for (int index = 0; index < mapTypes.Length; index++)
            {
                IndoorMapType mapType = mapTypes[index];
                DungeonFlow dungeonFlow = mapType?.dungeonFlow;
                if (dungeonFlow == null || !visitedFlows.Add(dungeonFlow))
                {
                    continue;
                }

                orderedFlows.Add(dungeonFlow);
            }

            orderedFlows.Sort((left, right) => string.Compare(left.name, right.name, StringComparison.Ordinal));
            for (int index = 0; index < orderedFlows.Count; index++)
            {
                DungeonFlow dungeonFlow = orderedFlows[index];
                if (!LooksLikeVanillaFactoryFlow(dungeonFlow.name))
                {
                    continue;
                }

                yield return dungeonFlow;
            }
        }

        /// <summary>
        /// A flow matches when its name contains any comma-separated, trimmed, non-empty pattern,
        /// ignoring case. For example, the patterns "alpha, beta" match a flow named "BetaFlow". A
        /// blank name never matches.
        /// </summary>
        private static bool LooksLikeVanillaFactoryFlow(string flowName)
        {
            if (string.IsNullOrWhiteSpace(flowName))
            {
                return false;
            }

            // The setting is read on every call, but the template cache is built only once, so a
            // changed value only affects discovery that has not happened yet.
            string[] patterns = GuaranteeApparatusPlugin.FactoryFlowPatterns.Value.Split(',');

            for (int index = 0; index < patterns.Length; index++)
            {
                string pattern = patterns[index].Trim();
                if (pattern.Length == 0)
                {
                    continue;
                }

                if (flowName.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reuses an anchor the clone already has, or creates one; either way the anchor is moved
        /// to the dock's world pose. A new anchor is parented first and then placed in world space,
        /// so the parent's transform does not offset it.
        /// </summary>
        private static Transform CreateDockAnchor(Transform instanceRoot, Transform dockTransform)
        {
            Transform existingAnchor = FindDockAnchor(instanceRoot);
            if (existingAnchor != null)
            {
                existingAnchor.SetPositionAndRotation(dockTransform.position, dockTransform.rotation);
                return existingAnchor;
            }

            GameObject anchorObject = new GameObject(DockAnchorName);
            Transform anchor = anchorObject.transform;
            anchor.SetParent(instanceRoot, false);
            anchor.SetPositionAndRotation(dockTransform.position, dockTransform.rotation);
            return anchor;
        }

        /// <summary>
        /// Only direct children are checked, which is where CreateDockAnchor puts the anchor.
        /// </summary>
        private static Transform FindDockAnchor(Transform rootTransform)
        {
            int childCount = rootTransform.childCount;
            for (int index = 0; index < childCount; index++)
            {
                Transform child = rootTransform.GetChild(index);
                if (string.Equals(child.name, DockAnchorName, StringComparison.Ordinal))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes embedded apparatus and grabbable objects from a fresh clone while keeping the
        /// dock's visuals. Transforms are visited deepest first. The dock and its descendants only
        /// lose their interactive components, while other transforms matching
        /// ShouldRemoveEmbeddedApparatusTransform are collected and destroyed in a second pass. An
        /// entry lying under an already collected transform is not collected again.
        /// </summary>
        private static void SanitizeEmbeddedApparatus(Transform instanceRoot, Transform dockTransform)
        {
            List<Transform> transformsToRemove = new List<Transform>();
            Transform[] transforms = instanceRoot.GetComponentsInChildren<Transform>(true);
            Array.Sort(transforms, (left, right) => GetDepth(right).CompareTo(GetDepth(left)));
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                // The clone root is skipped so the whole instance is never removed, even if it
                // matches the rules below.
                if (transform == null || transform == instanceRoot)
                {
                    continue;
                }

                if (transform == dockTransform || transform.IsChildOf(dockTransform))
                {
                    StripInteractiveComponents(transform);
                    continue;
                }

                if (!ShouldRemoveEmbeddedApparatusTransform(transform, dockTransform))
                {
                    continue;
                }

                bool alreadyCoveredByParent = false;
                for (int removeIndex = 0; removeIndex < transformsToRemove.Count; removeIndex++)
                {
                    if (!transform.IsChildOf(transformsToRemove[removeIndex]))
                    {
                        continue;
                    }

                    alreadyCoveredByParent = true;
                    break;
                }

                if (!alreadyCoveredByParent)
                {
                    transformsToRemove.Add(transform);
                }
            }

            for (int index = 0; index < transformsToRemove.Count; index++)
            {
                if (transformsToRemove[index] != null)
                {
                    UnityEngine.Object.Destroy(transformsToRemove[index].gameObject);
                }
            }
        }

        /// <summary>
        /// A transform is removed if it is named exactly like a dock, carries a LungProp or
        /// GrabbableObject, or has a NetworkObject and a name containing "lung" or "apparatus" in
        /// any case.
        /// </summary>
        private static bool ShouldRemoveEmbeddedApparatusTransform(Transform transform, Transform dockTransform)
        {
            for (int index = 0; index < DockNames.Length; index++)
            {
                string dockName = DockNames[index];
                if (string.Equals(transform.name, dockName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            if (transform.GetComponent<LungProp>() != null || transform.GetComponent<GrabbableObject>() != null)
            {
                return true;
            }

            if (transform.GetComponent<NetworkObject>() != null)
            {
                if (transform.name.IndexOf("lung", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    transform.name.IndexOf("apparatus", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leaves the dock visible but inert: the listed components are destroyed, and colliders
        /// are disabled rather than destroyed.
        /// </summary>
        private static void StripInteractiveComponents(Transform transform)
        {
            LungProp lungProp = transform.GetComponent<LungProp>();
            if (lungProp != null)
            {
                UnityEngine.Object.Destroy(lungProp);
            }

            GrabbableObject grabbableObject = transform.GetComponent<GrabbableObject>();
            if (grabbableObject != null)
            {
                UnityEngine.Object.Destroy(grabbableObject);
            }

            NetworkObject networkObject = transform.GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                UnityEngine.Object.Destroy(networkObject);
            }

            ScanNodeProperties scanNode = transform.GetComponent<ScanNodeProperties>();
            if (scanNode != null)
            {
                UnityEngine.Object.Destroy(scanNode);
            }

            InteractTrigger interactTrigger = transform.GetComponent<InteractTrigger>();
            if (interactTrigger != null)
            {
                UnityEngine.Object.Destroy(interactTrigger);
            }

            Collider[] colliders = transform.GetComponents<Collider>();
            for (int index = 0; index < colliders.Length; index++)
            {
                colliders[index].enabled = false;
            }
        }

        /// <summary>
        /// Inverse of GetRelativePath: each '/'-separated segment picks the first direct child with
        /// exactly that name, so "A/B" goes from the root to child A, then to its child B. A blank
        /// path returns the root itself; any missing segment returns false with null.
        /// </summary>
        private static bool TryFindByRelativePath(Transform rootTransform, string relativePath, out Transform foundTransform)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                foundTransform = rootTransform;
                return true;
            }

            string[] parts = relativePath.Split('/');
            Transform currentTransform = rootTransform;
            for (int partIndex = 0; partIndex < parts.Length; partIndex++)
            {
                Transform nextTransform = null;
                int childCount = currentTransform.childCount;
                for (int childIndex = 0; childIndex < childCount; childIndex++)
                {
                    Transform child = currentTransform.GetChild(childIndex);
                    if (!string.Equals(child.name, parts[partIndex], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    nextTransform = child;
                    break;
                }

                if (nextTransform == null)
                {
                    foundTransform = null;
                    return false;
                }

                currentTransform = nextTransform;
            }

            foundTransform = currentTransform;
            return true;
        }

        /// <summary>
        /// Builds the names from just below rootTransform down to transform; the stack reverses the
        /// upward walk. For example, root R with child A and grandchild B gives "A/B".
        /// rootTransform's own name is excluded, and passing the root itself gives an empty string.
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
        /// Counts ancestors: a scene-root object has depth 0 and its child has depth 1.
        /// </summary>
        private static int GetDepth(Transform transform)
        {
            int depth = 0;
            Transform current = transform;
            while (current?.parent != null)
            {
                depth++;
                current = current.parent;
            }

            return depth;
        }

        /// <summary>
        /// The key combines flow, tile and machine path with the target position at two decimals in
        /// the current culture's format. For example, (1, 2.5, -3.254) ends in 1.00, 2.50 and
        /// -3.25. The dock path and rotation are not part of the key, and positions that round
        /// alike share one.
        /// </summary>
        private static string BuildSetpieceKey(VanillaApparatusSetpieceDescriptor descriptor)
        {
            return string.Format(
                "{0}|{1}|{2}|{3:F2}|{4:F2}|{5:F2}",
                descriptor.SourceFlowName,
                descriptor.TilePrefabName,
                descriptor.MachineRootPath,
                descriptor.TargetDockPosition.x,
                descriptor.TargetDockPosition.y,
                descriptor.TargetDockPosition.z);
        }

        /// <summary>
        /// Reuses the cached resolver, then any resolver already in the scene, and only then
        /// creates a host object kept across scene loads. Unity makes a destroyed resolver compare
        /// equal to null, so it is looked up or recreated on the next call.
        /// </summary>
        private static void EnsureResolver()
        {
            if (_resolver != null)
            {
                return;
            }

            _resolver = UnityEngine.Object.FindObjectOfType<GuaranteeApparatusPendingSetpieceResolver>();
            if (_resolver != null)
            {
                return;
            }

            GameObject resolverObject = new GameObject(ResolverObjectName);
            UnityEngine.Object.DontDestroyOnLoad(resolverObject);
            _resolver = resolverObject.AddComponent<GuaranteeApparatusPendingSetpieceResolver>();
        }
    }
}
