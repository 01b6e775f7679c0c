/*
 * Checks, on the server only, that the generated dungeon holds an apparatus, and spawns a fallback
 * one when none qualifies. Evaluate first settles pending scan-node work. It then builds a
 * ValidationContext holding the tiles, the interior classification (vanilla, known custom or
 * unknown custom) and an entrance position, and looks for a custom apparatus through the matched
 * known rule or the unknown-interior discovery; depending on config it may stop there. Otherwise
 * it searches the scene's LungProps for an active, reachable vanilla apparatus inside the dungeon.
 * If none is found and the classification and config allow it, it ranks anchor and tile spawn
 * candidates, validates them against floor, distance and navmesh reachability, instantiates the
 * vanilla prefab (docked in a machine setpiece when one can be built) and network-spawns it.
 * Ordinal path sorting and Randoms seeded from the map seed and path hashes make these choices
 * repeat for the same seed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GuaranteeApparatus
{
    internal static class ApparatusValidator
    {
        /// <summary>
        /// Reflected handle to TilePlacementData's normalizedPathDepth field. GetNormalizedDepth
        /// reads it with a null-conditional, so a missing field reads as depth 0 rather than
        /// throwing.
        /// </summary>
        private static readonly FieldInfo NormalizedPathDepthField = AccessTools.Field(typeof(TilePlacementData), "normalizedPathDepth");
        /// <summary>
        /// Compared case-insensitively with Item.itemName. The other checks in
        /// IsVanillaApparatusItem must also pass, so the name alone does not qualify an item.
        /// </summary>
        private const string VanillaApparatusItemName = "Apparatus";

        /// <summary>
        /// Order matters: pending scan nodes are resolved before the enabled and server checks, so
        /// that work still runs when validation is disabled or on a client. Every exit after that
        /// point is an early return that spawns nothing.
        /// </summary>
        public static void Evaluate(RoundManager roundManager)
        {
            ScanNodeSupportService.EnsureMessagingReady();
            ScanNodeSupportService.TryResolvePending(roundManager);

            if (!GuaranteeApparatusPlugin.Enabled.Value)
            {
                return;
            }

            // Only the server continues, because the fallback is network-spawned; a missing
            // NetworkManager also exits here.
            var networkManager = Unity.Netcode.NetworkManager.Singleton;
            if (networkManager == null || !networkManager.IsServer)
            {
                return;
            }

            if (!TryBuildContext(roundManager, out var context))
            {
                GuaranteeApparatusPlugin.Verbose("Skipping apparatus validation because dungeon context was incomplete.");
                return;
            }

            // customCandidate is passed to the vanilla search so that a LungProp belonging to the
            // detected custom apparatus is not counted as the vanilla one.
            // detectedCustomOutsideVisualRules records that some custom apparatus was found, and
            // it blocks the unknown-custom fallback further down.
            DetectedCustomApparatusCandidate customCandidate = null;
            var detectedCustomOutsideVisualRules = false;

            if (context.Classification == InteriorClassification.KnownCustom)
            {
                var knownRule = context.KnownRule;
                if (knownRule != null)
                {
                    var detection = knownRule.DetectCustomApparatus(context);
                    GuaranteeApparatusPlugin.Verbose(
                        $"Known custom detector '{knownRule.DisplayName}' => detected={detection.Detected}, reason='{detection.Reason}'.");
                    // A detection without a root transform is treated as not found, because the
                    // candidate needs a transform for its dungeon path and for ControlsTransform.
                    if (detection.Detected && detection.ApparatusRoot != null)
                    {
                        detectedCustomOutsideVisualRules = true;
                        customCandidate = new DetectedCustomApparatusCandidate(
                            InteriorClassification.KnownCustom,
                            knownRule.RuleId,
                            knownRule.DisplayName,
                            detection.ApparatusRoot,
                            context.GetRelativeDungeonPath(detection.ApparatusRoot),
                            string.IsNullOrWhiteSpace(detection.DisplayName) ? detection.ApparatusRoot.name : detection.DisplayName,
                            detection.Reason,
                            score: 0);

                        // Scan support is ensured before the possible early return, so the custom
                        // apparatus gets it even when evaluation stops here.
                        ScanNodeSupportService.EnsureCustomScanSupport(context, customCandidate);
                        GuaranteeApparatusPlugin.Log.LogInfo("known custom apparatus detected");

                        // With RespectCustomApparatus on and the forced fallback off, the custom
                        // apparatus is accepted and nothing vanilla is checked or spawned. In
                        // every other combination the flow continues, and the vanilla search still
                        // excludes transforms controlled by the custom candidate.
                        if (GuaranteeApparatusPlugin.RespectCustomApparatus.Value &&
                            !GuaranteeApparatusPlugin.ForceVanillaFallbackOnKnownCustomInteriors.Value)
                        {
                            return;
                        }
                    }
                }
            }

            // Discovery runs only for unknown custom interiors; a KnownCustom interior takes the
            // branch above instead.
            if (context.Classification == InteriorClassification.UnknownCustom &&
                UnknownCustomApparatusDiscovery.TryDiscover(context, out var discoveredUnknownCandidate))
            {
                detectedCustomOutsideVisualRules = true;
                customCandidate = discoveredUnknownCandidate;
                var unknownScanNodeOutcome = ScanNodeSupportService.EnsureCustomScanSupport(context, customCandidate);
                GuaranteeApparatusPlugin.Log.LogInfo(
                    unknownScanNodeOutcome == ScanNodeSupportOutcome.Generated
                        ? "unknown custom apparatus detected; scan node generated"
                        : "unknown custom apparatus detected");

                // Unlike the known-custom path, this one has no forced-fallback override;
                // RespectUnknownCustomApparatus is its only switch.
                if (GuaranteeApparatusPlugin.RespectUnknownCustomApparatus.Value)
                {
                    return;
                }
            }
            else if (context.Classification == InteriorClassification.UnknownCustom)
            {
                GuaranteeApparatusPlugin.Log.LogInfo("unknown custom apparatus NOT found; proceeding to vanilla/fallback evaluation");
            }

            // A valid existing vanilla apparatus ends evaluation in every classification, so a
            // fallback is considered only when none qualifies.
            if (TryFindValidVanillaApparatus(context, customCandidate, out var validVanillaApparatus))
            {
                GuaranteeApparatusPlugin.Verbose($"Accepted vanilla apparatus at '{GetStableTransformPath(validVanillaApparatus.transform)}'.");
                GuaranteeApparatusPlugin.Log.LogInfo("vanilla apparatus detected");
                return;
            }

            // Vanilla interiors always qualify for a fallback. KnownCustom qualifies only when
            // forced, and UnknownCustom only when nothing custom was detected and the setting
            // allows it. Example: an unknown custom interior whose discovery found an apparatus,
            // with RespectUnknownCustomApparatus off, reaches this point with
            // detectedCustomOutsideVisualRules true, so no fallback spawns.
            var shouldSpawnFallback =
                context.Classification == InteriorClassification.Vanilla ||
                (context.Classification == InteriorClassification.KnownCustom && GuaranteeApparatusPlugin.ForceVanillaFallbackOnKnownCustomInteriors.Value) ||
                (context.Classification == InteriorClassification.UnknownCustom &&
                 !detectedCustomOutsideVisualRules &&
                 GuaranteeApparatusPlugin.SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus.Value);

            // The round flag blocks a second fallback if Evaluate runs again in the same round. It
            // is set only after a successful spawn, so a failed attempt can be retried on a later
            // call.
            if (!shouldSpawnFallback || GuaranteeApparatusPlugin.HasSpawnedFallbackThisRound)
            {
                return;
            }

            if (TrySpawnFallback(context, out var fallbackSpawnResult))
            {
                GuaranteeApparatusPlugin.HasSpawnedFallbackThisRound = true;
                GuaranteeApparatusPlugin.Verbose($"Spawned fallback vanilla apparatus using placement key '{fallbackSpawnResult.PlacementKey}'.");
                GuaranteeApparatusPlugin.Log.LogInfo("fallback vanilla apparatus spawned");
                GuaranteeApparatusPlugin.Log.LogInfo(
                    $"fallback vanilla apparatus location: position={FormatVector3(fallbackSpawnResult.Position)}, dungeonPath='{fallbackSpawnResult.RelativeDungeonPath}'");
                // Scan support is applied to the spawned prop using the chosen candidate's dungeon
                // path; the three outcomes only change what is logged.
                var fallbackScanNodeOutcome = ScanNodeSupportService.EnsureFallbackScanSupport(fallbackSpawnResult.LungProp, fallbackSpawnResult.RelativeDungeonPath);
                if (fallbackScanNodeOutcome == ScanNodeSupportOutcome.Generated)
                {
                    GuaranteeApparatusPlugin.Log.LogInfo("fallback vanilla apparatus scan node generated");
                }
                else if (fallbackScanNodeOutcome == ScanNodeSupportOutcome.AlreadyPresent)
                {
                    GuaranteeApparatusPlugin.Log.LogInfo("fallback vanilla apparatus already had valid scan support");
                }
                else
                {
                    GuaranteeApparatusPlugin.Log.LogWarning("fallback vanilla apparatus scan support could not be ensured");
                }
            }
            else
            {
                // TrySpawnFallback also returns false when the item cannot be resolved or the
                // instantiated prefab lacks LungProp or NetworkObject, and those cases end up
                // logging this same message.
                GuaranteeApparatusPlugin.Log.LogInfo("skipped because no safe fallback point existed");
            }
        }

        /// <summary>
        /// Builds a slash-joined name path from below rootTransform down to transform, returning
        /// empty when the two are the same. Example: a transform at D/Tile/Spawn with root D gives
        /// 'Tile/Spawn'. If walking up the parents never meets the root, the full scene path is
        /// returned instead.
        /// </summary>
        internal static string GetRelativeTransformPath(Transform transform, Transform rootTransform)
        {
            if (transform == rootTransform)
            {
                return string.Empty;
            }

            // A stack reverses the leaf-to-root walk so that the joined string reads root-first.
            var parts = new Stack<string>();
            var current = transform;
            while (current != null && current != rootTransform)
            {
                parts.Push(current.name);
                current = current.parent;
            }

            return current == rootTransform ? string.Join("/", parts) : GetStableTransformPath(transform);
        }

        /// <summary>
        /// Fails when StartOfRound, the generator or its current dungeon is missing, or when the
        /// dungeon has no non-null tiles. On success the context carries the known rule, the
        /// classification and the entrance position, which every later step reads.
        /// </summary>
        private static bool TryBuildContext(RoundManager roundManager, out ValidationContext context)
        {
            context = null;

            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || roundManager.dungeonGenerator == null || roundManager.dungeonGenerator.Generator == null)
            {
                return false;
            }

            var dungeon = roundManager.dungeonGenerator.Generator.CurrentDungeon;
            if (dungeon == null)
            {
                return false;
            }

            // Null tiles are dropped here so that later tile loops can dereference entries without
            // checks.
            var tiles = new List<Tile>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile != null)
                {
                    tiles.Add(tile);
                }
            }

            if (tiles.Count == 0)
            {
                return false;
            }

            // The captured context feeds both the flow name and the unknown-custom test below.
            var lllContext = LllReflection.Capture();
            var flowName = GetFlowName(roundManager, lllContext);
            var isFactoryLike = IsFactoryLikeFlow(flowName);

            context = new ValidationContext(roundManager, startOfRound, dungeon, tiles, lllContext, flowName, isFactoryLike);
            // A matching known rule wins. Otherwise the captured context's custom flag gives
            // UnknownCustom, and everything else, including a context that is not loaded, is
            // Vanilla. EntrancePosition is set last because FindEntrancePosition reads the
            // finished context.
            context.KnownRule = KnownCustomInteriorRules.Match(context);
            context.Classification =
                context.KnownRule != null
                    ? InteriorClassification.KnownCustom
                    : (lllContext.IsLoaded && lllContext.CurrentExtendedDungeonIsCustom
                        ? InteriorClassification.UnknownCustom
                        : InteriorClassification.Vanilla);
            context.EntrancePosition = FindEntrancePosition(context);

            GuaranteeApparatusPlugin.Verbose(
                $"Built context: flow='{context.FlowName}', factoryLike={context.IsFactoryLike}, classification={context.Classification}, " +
                $"tiles={context.Tiles.Count}, doors={context.Dungeon.Doors.Count}, connections={context.Dungeon.Connections.Count}.");

            return true;
        }

        /// <summary>
        /// Prefers the captured dungeon name, then the name of the bounds-checked dungeonFlowTypes
        /// entry at currentDungeonType. Returns 'unknown' when neither gives a non-blank name.
        /// </summary>
        private static string GetFlowName(RoundManager roundManager, LllContext lllContext)
        {
            if (!string.IsNullOrWhiteSpace(lllContext.DungeonName))
            {
                return lllContext.DungeonName;
            }

            var flowTypes = roundManager.dungeonFlowTypes;
            if (flowTypes != null && roundManager.currentDungeonType >= 0 && roundManager.currentDungeonType < flowTypes.Length)
            {
                var flowType = flowTypes[roundManager.currentDungeonType];
                if (flowType != null && flowType.dungeonFlow != null && !string.IsNullOrWhiteSpace(flowType.dungeonFlow.name))
                {
                    return flowType.dungeonFlow.name;
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Performs a case-insensitive substring test against each comma-separated
        /// FactoryFlowPatterns entry, skipping blank segments. Example: patterns 'Level1, Factory'
        /// and flow 'Level1Flow' match on 'Level1'.
        /// </summary>
        private static bool IsFactoryLikeFlow(string flowName)
        {
            if (string.IsNullOrWhiteSpace(flowName))
            {
                return false;
            }

            foreach (var segment in GuaranteeApparatusPlugin.FactoryFlowPatterns.Value.Split(','))
            {
                var pattern = segment.Trim();
                if (pattern.Length == 0)
                {
                    continue;
                }

                if (flowName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the building entrance with the lowest entranceId, anchored on the first of
        /// entrancePoint, the teleport itself or exitPoint that lies inside the dungeon hierarchy.
        /// With no such entrance it uses the centre of the shallowest tile, or the dungeon root if
        /// no tile was chosen. All entrance-distance and reachability checks measure from this
        /// point.
        /// </summary>
        private static Vector3 FindEntrancePosition(ValidationContext context)
        {
            var entrances = new List<(int EntranceId, string Path, Vector3 Position)>();
            foreach (var entranceTeleport in context.FindSceneObjects<EntranceTeleport>())
            {
                if (entranceTeleport == null || !entranceTeleport.isEntranceToBuilding)
                {
                    continue;
                }

                Transform anchor = null;
                if (entranceTeleport.entrancePoint != null && context.IsInDungeonHierarchy(entranceTeleport.entrancePoint))
                {
                    anchor = entranceTeleport.entrancePoint;
                }
                else if (context.IsInDungeonHierarchy(entranceTeleport.transform))
                {
                    anchor = entranceTeleport.transform;
                }
                else if (entranceTeleport.exitPoint != null && context.IsInDungeonHierarchy(entranceTeleport.exitPoint))
                {
                    anchor = entranceTeleport.exitPoint;
                }

                if (anchor == null)
                {
                    continue;
                }

                entrances.Add((entranceTeleport.entranceId, context.GetRelativeDungeonPath(anchor), anchor.position));
            }

            if (entrances.Count > 0)
            {
                // Example: entrances with ids 1 and 0 give id 0; two entrances with id 0 give the
                // one with the ordinally smaller path.
                entrances.Sort((left, right) =>
                {
                    var idComparison = left.EntranceId.CompareTo(right.EntranceId);
                    return idComparison != 0 ? idComparison : string.Compare(left.Path, right.Path, StringComparison.Ordinal);
                });
                return entrances[0].Position;
            }

            // Depths within 0.0001 of each other are treated as equal and decided by ordinal path,
            // so the result does not depend on tile list order. Tiles without placement data read
            // as depth 0.
            Tile shallowestTile = null;
            var shallowestPath = string.Empty;

            for (var i = 0; i < context.Tiles.Count; i++)
            {
                var tile = context.Tiles[i];
                var path = context.GetRelativeDungeonPath(tile.transform);

                if (shallowestTile == null)
                {
                    shallowestTile = tile;
                    shallowestPath = path;
                    continue;
                }

                var depth = GetNormalizedDepth(tile);
                var shallowestDepth = GetNormalizedDepth(shallowestTile);
                if (depth < shallowestDepth || (Math.Abs(depth - shallowestDepth) < 0.0001f && string.Compare(path, shallowestPath, StringComparison.Ordinal) < 0))
                {
                    shallowestTile = tile;
                    shallowestPath = path;
                }
            }

            return shallowestTile != null ? shallowestTile.Bounds.center : context.DungeonRootTransform.position;
        }

        /// <summary>
        /// LungProps are sorted by full scene path before testing, so the accepted one does not
        /// depend on the order FindSceneObjects returns; the first that passes
        /// IsValidVanillaLungProp wins.
        /// </summary>
        private static bool TryFindValidVanillaApparatus(
            ValidationContext context,
            DetectedCustomApparatusCandidate detectedCustomCandidate,
            out LungProp existingVanillaApparatus)
        {
            var lungProps = new List<LungProp>();
            foreach (var lungProp in context.FindSceneObjects<LungProp>())
            {
                lungProps.Add(lungProp);
            }

            lungProps.Sort((left, right) => string.Compare(GetStableTransformPath(left.transform), GetStableTransformPath(right.transform), StringComparison.Ordinal));

            for (var i = 0; i < lungProps.Count; i++)
            {
                var lungProp = lungProps[i];
                if (IsValidVanillaLungProp(context, lungProp, detectedCustomCandidate))
                {
                    existingVanillaApparatus = lungProp;
                    return true;
                }
            }

            existingVanillaApparatus = null;
            return false;
        }

        /// <summary>
        /// Rejects props that are inactive or deactivated, belong to another RoundManager, are not
        /// the vanilla item, are controlled by the known rule or the detected custom candidate,
        /// fail the location test, or fail reachability.
        /// </summary>
        private static bool IsValidVanillaLungProp(ValidationContext context, LungProp lungProp, DetectedCustomApparatusCandidate detectedCustomCandidate)
        {
            if (lungProp == null || !lungProp.gameObject.scene.IsValid() || !lungProp.gameObject.activeInHierarchy || !lungProp.isActiveAndEnabled || lungProp.deactivated)
            {
                return false;
            }

            if (lungProp.roundManager == null || lungProp.roundManager != context.RoundManager)
            {
                return false;
            }

            if (!IsVanillaApparatusItem(lungProp.itemProperties))
            {
                return false;
            }

            if (context.KnownRule != null && context.KnownRule.IsCustomControlledLungProp(context, lungProp))
            {
                return false;
            }

            if (detectedCustomCandidate != null && detectedCustomCandidate.ControlsTransform(lungProp.transform))
            {
                return false;
            }

            // The location test passes if any one of the three holds: the prop is under the
            // dungeon hierarchy, IsInDungeon accepts its position, or the overall dungeon bounds
            // contain it.
            if (!context.IsInDungeonHierarchy(lungProp.transform) && !context.IsInDungeon(lungProp.transform.position) && !context.DungeonBounds.Contains(lungProp.transform.position))
            {
                return false;
            }

            // When the navmesh can be sampled at both ends, an incomplete path from the entrance
            // rejects the prop. When it cannot be sampled, the prop must at least lie inside the
            // dungeon bounds.
            EvaluateReachability(context, lungProp.transform.position, out var navAvailable, out var reachable);
            if (navAvailable && !reachable)
            {
                return false;
            }

            if (!navAvailable)
            {
                if (!context.DungeonBounds.Contains(lungProp.transform.position) || !lungProp.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// All five conditions must hold: non-null, named 'Apparatus' ignoring case, a spawn prefab
        /// present, that prefab carrying LungProp, and LllReflection.IsVanillaItem accepting it.
        /// </summary>
        private static bool IsVanillaApparatusItem(Item item)
        {
            return item != null &&
                   string.Equals(item.itemName, VanillaApparatusItemName, StringComparison.OrdinalIgnoreCase) &&
                   item.spawnPrefab != null &&
                   item.spawnPrefab.GetComponent<LungProp>() != null &&
                   LllReflection.IsVanillaItem(item);
        }

        /// <summary>
        /// Resolves the item, chooses a validated position, picks a parent, tries a docked machine
        /// setpiece, then instantiates and configures the LungProp and network-spawns it. It then
        /// docks the prop or lets it fall, attaches the meltdown bridge and adds the prop's value
        /// to the level total.
        /// </summary>
        private static bool TrySpawnFallback(ValidationContext context, out FallbackSpawnResult fallbackSpawnResult)
        {
            fallbackSpawnResult = default;
            if (!ResolveVanillaApparatusItem(context.StartOfRound, out var apparatusItem) || apparatusItem?.spawnPrefab == null)
            {
                GuaranteeApparatusPlugin.Verbose("Could not resolve the real vanilla Apparatus item.");
                return false;
            }

            if (!TryFindFallbackPosition(context, out var spawnPosition, out var stableKey, out var relativeDungeonPath))
            {
                return false;
            }

            // Parent preference: mapPropsContainer, then spawnedScrapContainer, then the
            // RoundManager's own transform.
            var parent = context.RoundManager.mapPropsContainer?.transform;
            if (parent == null)
            {
                parent = context.RoundManager.spawnedScrapContainer != null
                    ? context.RoundManager.spawnedScrapContainer
                    : context.RoundManager.transform;
            }

            Vector3 finalPosition = spawnPosition;
            Quaternion finalRotation = Quaternion.identity;
            var spawnedDockedMachine = false;
            Transform dockAnchor = null;

            // With a setpiece, the prop takes the dock pose and is marked docked and powered.
            // Without one, it spawns loose at the validated position and falls to the floor.
            if (VanillaApparatusSetpieceService.TryCreateServerSetpiece(context.RoundManager, parent, spawnPosition, out var setpieceResult))
            {
                spawnedDockedMachine = true;
                dockAnchor = setpieceResult.DockAnchor;
                finalPosition = setpieceResult.DockPosition;
                finalRotation = setpieceResult.DockRotation;
                GuaranteeApparatusPlugin.Log.LogInfo(
                    $"fallback vanilla apparatus machine spawned: sourceFlow='{setpieceResult.SourceFlowName}', tile='{setpieceResult.TilePrefabName}', " +
                    $"machineRoot='{setpieceResult.MachineRootPath}', dockPosition={FormatVector3(finalPosition)}");
            }
            else
            {
                GuaranteeApparatusPlugin.Log.LogWarning("fallback vanilla apparatus machine could not be resolved; using loose vanilla fallback");
            }

            var gameObject = UnityEngine.Object.Instantiate(apparatusItem.spawnPrefab, finalPosition, finalRotation, parent);
            if (gameObject == null)
            {
                return false;
            }

            var lungProp = gameObject.GetComponent<LungProp>();
            var networkObject = gameObject.GetComponent<Unity.Netcode.NetworkObject>();
            if (lungProp == null || networkObject == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return false;
            }

            // The value comes from the map seed and the candidate's stable key, so the same seed
            // and spot give the same value.
            var scrapValue = CalculateScrapValue(apparatusItem, context.StartOfRound.randomMapSeed, stableKey);
            lungProp.itemProperties = apparatusItem;
            lungProp.roundManager = context.RoundManager;
            lungProp.isInFactory = true;
            lungProp.isInElevator = false;
            lungProp.isInShipRoom = false;
            lungProp.isLungDocked = spawnedDockedMachine;
            lungProp.isLungDockedInElevator = false;
            lungProp.isLungPowered = spawnedDockedMachine;
            lungProp.deactivated = false;
            lungProp.targetFloorPosition = finalPosition;
            // A docked prop starts only 0.1 above its target, while a loose one starts 2 units up
            // and falls onto the floor position.
            lungProp.startFallingPosition = finalPosition + Vector3.up * (spawnedDockedMachine ? 0.1f : 2f);
            lungProp.scrapValue = scrapValue;
            lungProp.SetScrapValue(scrapValue);

            // The IsSpawned check avoids calling Spawn on an object that is already
            // network-spawned.
            if (!networkObject.IsSpawned)
            {
                networkObject.Spawn();
            }

            // Docking happens after the network spawn. The controller is attached to the anchor,
            // the prop is parented and snapped to the anchor pose, and its rigidbody is made
            // kinematic with zero velocity so physics does not move it off the dock.
            if (spawnedDockedMachine && dockAnchor != null)
            {
                DockedFallbackApparatusController.Attach(lungProp, dockAnchor, setpieceResult.DockVisualRoot);
                lungProp.parentObject = dockAnchor;
                lungProp.transform.SetPositionAndRotation(dockAnchor.position, dockAnchor.rotation);
                if (lungProp.propBody != null)
                {
                    lungProp.propBody.isKinematic = true;
                    lungProp.propBody.useGravity = false;
                    lungProp.propBody.velocity = Vector3.zero;
                    lungProp.propBody.angularVelocity = Vector3.zero;
                }
            }
            else
            {
                lungProp.FallToGround(true, true, finalPosition);
            }

            FallbackApparatusFacilityMeltdownBridge.Attach(lungProp);

            // Adding to totalScrapValueInLevel keeps the level's total in step with the extra
            // item.
            context.RoundManager.totalScrapValueInLevel += scrapValue;
            fallbackSpawnResult = new FallbackSpawnResult(lungProp, finalPosition, stableKey, relativeDungeonPath);
            return true;
        }

        /// <summary>
        /// Returns the first entry in the global item list that passes IsVanillaApparatusItem, so
        /// list order decides between duplicates.
        /// </summary>
        private static bool ResolveVanillaApparatusItem(StartOfRound startOfRound, out Item apparatusItem)
        {
            apparatusItem = null;
            if (startOfRound.allItemsList == null || startOfRound.allItemsList.itemsList == null)
            {
                return false;
            }

            var items = startOfRound.allItemsList.itemsList;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (IsVanillaApparatusItem(item))
                {
                    apparatusItem = item;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps min to at least 0 and max to at least min, then draws from the inclusive range
        /// [min, max]. Example: minValue 80 and maxValue 120 give Next(80, 121), so any value from
        /// 80 to 120. minValue -5 and maxValue -10 give min 0 and max 0, so 0 is returned without a
        /// draw.
        /// </summary>
        private static int CalculateScrapValue(Item apparatusItem, int mapSeed, string stableKey)
        {
            var min = Math.Max(0, apparatusItem.minValue);
            var max = Math.Max(min, apparatusItem.maxValue);
            if (max <= min)
            {
                return min;
            }

            // The seed combines the map seed, the key's hash and a fixed constant, so each spot
            // gets its own repeatable value.
            var random = new System.Random(mapSeed ^ GetStableHash(stableKey) ^ 0x5F3759DF);
            return random.Next(min, max + 1);
        }

        /// <summary>
        /// Collects anchor and tile candidates, sorts them by preference and returns the first that
        /// TryValidateSpawnPosition accepts, together with its key and path. When none passes, it
        /// returns a default position and empty strings.
        /// </summary>
        private static bool TryFindFallbackPosition(ValidationContext context, out Vector3 position, out string stableKey, out string relativeDungeonPath)
        {
            var candidates = new List<SpawnCandidate>();
            BuildAnchorCandidates(context, candidates);
            BuildTileCandidates(context, candidates);
            SortCandidates(candidates);

            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (!TryValidateSpawnPosition(context, candidate.Position, out var validatedPosition))
                {
                    continue;
                }

                position = validatedPosition;
                stableKey = candidate.StableKey;
                relativeDungeonPath = candidate.RelativeDungeonPath;
                return true;
            }

            position = default;
            stableKey = string.Empty;
            relativeDungeonPath = string.Empty;
            return false;
        }

        /// <summary>
        /// Each RandomScrapSpawn that is under the dungeon hierarchy and inside a tile becomes a
        /// candidate keyed 'anchor:' plus its relative path. Repeated keys are skipped after the
        /// first, and unused anchors are flagged as preferred.
        /// </summary>
        private static void BuildAnchorCandidates(ValidationContext context, List<SpawnCandidate> candidates)
        {
            var anchors = context.FindDungeonComponents<RandomScrapSpawn>();
            // Sorted by relative path so that insertion order does not follow the order
            // FindDungeonComponents returns.
            Array.Sort(anchors, (left, right) => string.Compare(context.GetRelativeDungeonPath(left.transform), context.GetRelativeDungeonPath(right.transform), StringComparison.Ordinal));

            var seenPaths = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < anchors.Length; i++)
            {
                var anchor = anchors[i];
                if (anchor == null || !anchor.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (!context.IsInDungeonHierarchy(anchor.transform))
                {
                    continue;
                }

                var position = anchor.transform.position;
                if (!context.TryFindContainingTile(position, out var tile, out var bounds) || tile == null)
                {
                    continue;
                }

                var relativePath = context.GetRelativeDungeonPath(anchor.transform);
                var stableKey = "anchor:" + relativePath;
                if (!seenPaths.Add(stableKey))
                {
                    continue;
                }

                // The candidate stores its position, its distance from the entrance, the tile's
                // bounds volume, the tile's depth and whether the anchor is still unused.
                candidates.Add(new SpawnCandidate(
                    position,
                    Vector3.Distance(context.EntrancePosition, position),
                    bounds.size.x * bounds.size.y * bounds.size.z,
                    GetNormalizedDepth(tile),
                    !anchor.spawnUsed,
                    stableKey,
                    relativePath));
            }
        }

        /// <summary>
        /// Adds one candidate per tile: a navmesh point near the tile centre, searched within three
        /// quarters of the smaller horizontal extent but never under 1.5. The Random is seeded from
        /// the map seed and the tile key's hash, so each tile's point repeats for the same seed.
        /// Example: extents (8, 3, 4) give radius max(1.5, 3) = 3 and a last argument of max(2, 5)
        /// = 5.
        /// </summary>
        private static void BuildTileCandidates(ValidationContext context, List<SpawnCandidate> candidates)
        {
            var tileEntries = new List<(Tile Tile, string Path)>(context.Tiles.Count);
            for (var i = 0; i < context.Tiles.Count; i++)
            {
                var tile = context.Tiles[i];
                tileEntries.Add((tile, context.GetRelativeDungeonPath(tile.transform)));
            }

            tileEntries.Sort((left, right) => string.Compare(left.Path, right.Path, StringComparison.Ordinal));

            for (var i = 0; i < tileEntries.Count; i++)
            {
                var tile = tileEntries[i].Tile;
                var bounds = context.GetTileBounds(tile);
                var roughRadius = Math.Max(1.5f, Math.Min(bounds.extents.x, bounds.extents.z) * 0.75f);
                var stableKey = "tile:" + tileEntries[i].Path;
                var random = new System.Random(context.StartOfRound.randomMapSeed ^ GetStableHash(stableKey));
                var position = context.RoundManager.GetRandomNavMeshPositionInBoxPredictable(
                    bounds.center,
                    roughRadius,
                    context.RoundManager.navHit,
                    random,
                    context.RoundManager.collisionsMask,
                    Math.Max(2f, bounds.extents.y + 2f));

                // A zero result is treated as no navmesh point, and the tile centre is used
                // instead.
                if (position == Vector3.zero)
                {
                    position = bounds.center;
                }

                candidates.Add(new SpawnCandidate(
                    position,
                    Vector3.Distance(context.EntrancePosition, position),
                    bounds.size.x * bounds.size.y * bounds.size.z,
                    GetNormalizedDepth(tile),
                    false,
                    stableKey,
                    tileEntries[i].Path));
            }
        }

        /// <summary>
        /// Unused anchors come first, then candidates farther from the entrance, then deeper ones,
        /// then larger tile volumes, then the ordinal stable key. Example: unused anchors at 30 and
        /// 45 units put the 45-unit one first, and a tile candidate at 80 units still follows both
        /// because the anchor flag is compared first.
        /// </summary>
        private static void SortCandidates(List<SpawnCandidate> candidates)
        {
            candidates.Sort((left, right) =>
            {
                var anchorComparison = right.PreferredUnusedAnchor.CompareTo(left.PreferredUnusedAnchor);
                if (anchorComparison != 0)
                {
                    return anchorComparison;
                }

                var distanceComparison = right.DistanceFromEntrance.CompareTo(left.DistanceFromEntrance);
                if (distanceComparison != 0)
                {
                    return distanceComparison;
                }

                var depthComparison = right.NormalizedDepth.CompareTo(left.NormalizedDepth);
                if (depthComparison != 0)
                {
                    return depthComparison;
                }

                var volumeComparison = right.TileVolume.CompareTo(left.TileVolume);
                if (volumeComparison != 0)
                {
                    return volumeComparison;
                }

                return string.Compare(left.StableKey, right.StableKey, StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// Snaps the candidate to a floor and checks it. The point must lie in a tile or, failing
        /// that, in the dungeon bounds, which are then expanded by 1.0 to serve as its bounds. It
        /// is rejected when closer to the entrance than MinimumEntranceDistance, when the navmesh
        /// path from the entrance is incomplete, or, without navmesh data, when it lies outside
        /// those bounds.
        /// </summary>
        private static bool TryValidateSpawnPosition(ValidationContext context, Vector3 candidatePosition, out Vector3 validatedPosition)
        {
            validatedPosition = candidatePosition;

            var adjustedPosition = candidatePosition;
            var rayMask = context.StartOfRound.collidersAndRoomMask;
            // The ray starts 6 units above the candidate and spans 16 units. Example: a candidate
            // at y=3 casts from y=9 down to y=-7, and a floor hit at y=0.5 gives an adjusted y of
            // 0.65. With no hit, the candidate position is kept.
            if (Physics.Raycast(candidatePosition + Vector3.up * 6f, Vector3.down, out var hit, 16f, rayMask))
            {
                adjustedPosition = hit.point + Vector3.up * 0.15f;
            }

            if (!context.TryFindContainingTile(adjustedPosition, out var tile, out var tileBounds))
            {
                if (!context.DungeonBounds.Contains(adjustedPosition))
                {
                    return false;
                }

                tileBounds = ValidationContext.ExpandedBounds(context.DungeonBounds, 1.0f);
            }

            if (Vector3.Distance(context.EntrancePosition, adjustedPosition) < GuaranteeApparatusPlugin.MinimumEntranceDistance.Value)
            {
                return false;
            }

            EvaluateReachability(context, adjustedPosition, out var navAvailable, out var reachable);
            if (navAvailable && !reachable)
            {
                return false;
            }

            if (!navAvailable && !tileBounds.Contains(adjustedPosition))
            {
                return false;
            }

            validatedPosition = adjustedPosition;
            return true;
        }

        /// <summary>
        /// available becomes true only when both the target (within 2 units) and the entrance
        /// (within 3 units) sample onto the navmesh. reachable also requires a complete path
        /// between the two sampled points. Callers treat an unavailable result as having no navmesh
        /// data and fall back to bounds checks.
        /// </summary>
        private static void EvaluateReachability(ValidationContext context, Vector3 position, out bool available, out bool reachable)
        {
            available = false;
            reachable = false;

            if (!NavMesh.SamplePosition(position, out var targetHit, 2.0f, NavMesh.AllAreas))
            {
                return;
            }

            if (!NavMesh.SamplePosition(context.EntrancePosition, out var entranceHit, 3.0f, NavMesh.AllAreas))
            {
                return;
            }

            available = true;
            var path = new NavMeshPath();
            reachable = NavMesh.CalculatePath(entranceHit.position, targetHit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Tiles without placement data, or a field that could not be found, read as depth 0.
        /// </summary>
        private static float GetNormalizedDepth(Tile tile)
        {
            var placement = tile.Placement;
            return placement != null && NormalizedPathDepthField?.GetValue(placement) is float depth
                ? depth
                : 0f;
        }

        /// <summary>
        /// Returns the full path from the scene root to the transform, joined by '/', for ordering
        /// and logging; a null transform gives an empty string.
        /// </summary>
        private static string GetStableTransformPath(Transform transform)
        {
            var parts = new Stack<string>();
            var current = transform;
            while (current != null)
            {
                parts.Push(current.name);
                current = current.parent;
            }

            return string.Join("/", parts);
        }

        /// <summary>
        /// Starts from a fixed offset, then XORs in each UTF-16 character and multiplies by a fixed
        /// factor, wrapping on overflow inside unchecked. The result depends only on the key text,
        /// which keeps the seeded Randoms repeatable.
        /// </summary>
        private static int GetStableHash(string value)
        {
            unchecked
            {
                var hash = (int)2166136261;
                for (var i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619;
                }

                return hash;
            }
        }

        /// <summary>
        /// Formats each axis to two decimal places for log lines.
        /// </summary>
        private static string FormatVector3(Vector3 vector)
        {
            return $"({vector.x:F2}, {vector.y:F2}, {vector.z:F2})";
        }
    }
}
