/*
 * Searches the current dungeon's hierarchy for an object that looks like an apparatus but matches
 * none of the known kinds, and reports it as an UnknownCustom candidate. BuildRootCandidateGroups
 * keeps each transform that has any hint and climbs it to its highest ancestor that has a primary
 * hint. It then merges duplicate roots, sorts the roots by relative path and keeps the first 100.
 * TryDiscover scores the roots in that order and accepts the first one that reaches 3 points. A
 * primary hit is required, and five further signals add one point each. A set of evidence keys
 * kept for each group stops one finding from scoring twice. Each signal search keeps its lowest
 * key, so the choice does not depend on the order in which evidence was found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace GuaranteeApparatus
{
    internal static class UnknownCustomApparatusDiscovery
    {
        /// <summary>
        /// Roots past this count, in ordinal path order, are dropped before scoring, so with 150
        /// roots the 50 whose paths sort last are never evaluated.
        /// </summary>
        private const int MaxGroupedRootsPerScan = 100;

        /// <summary>
        /// Matched as case-insensitive substrings. These hints alone decide where a candidate root
        /// is anchored (HasRootingSignal), and one of them must be found before a group can score
        /// at all.
        /// </summary>
        private static readonly string[] PrimaryTokens =
        {
            "apparatus",
            "lung",
            "generator",
            "socket",
            "upturned",
            "power",
            "core"
        };

        /// <summary>
        /// Also matched as substrings. 'power' and 'core' appear in PrimaryTokens too, but name,
        /// path and item hits are keyed with 'power' prefixes here, so the same object name can
        /// earn both a primary point and a power point.
        /// </summary>
        private static readonly string[] PowerTokens =
        {
            "power",
            "generator",
            "socket",
            "breaker",
            "battery",
            "reactor",
            "charge",
            "switch",
            "fuse",
            "core",
            "elevator"
        };

        /// <summary>
        /// Hints that a nearby object is a switched-off copy. They are searched below the root and
        /// among its siblings, never on the root itself.
        /// </summary>
        private static readonly string[] VariantTokens =
        {
            "off",
            "disabled",
            "inactive",
            "turnedoff",
            "turned_off",
            "turned-off"
        };

        /// <summary>
        /// Returns the first group, in ordinal path order, whose score reaches the threshold, and
        /// logs it verbosely; once a group is accepted the later groups are not scored. When no
        /// group qualifies, the out value is null and the result is false.
        /// </summary>
        public static bool TryDiscover(
            ValidationContext context,
            out DetectedCustomApparatusCandidate detectedCandidate)
        {
            List<RootCandidateGroup> groupedRoots = BuildRootCandidateGroups(context);
            for (int index = 0; index < groupedRoots.Count; index++)
            {
                if (!TryEvaluateGroup(context, groupedRoots[index], out DetectedCustomApparatusCandidate candidate))
                {
                    continue;
                }

                detectedCandidate = candidate;
                GuaranteeApparatusPlugin.Verbose(
                    $"Accepted unknown custom candidate '{candidate.RelativeDungeonPath}' with score {candidate.Score}: {candidate.Reason}");
                return true;
            }

            detectedCandidate = null;
            return false;
        }

        private static List<RootCandidateGroup> BuildRootCandidateGroups(ValidationContext context)
        {
            Dictionary<Transform, string> roots = new Dictionary<Transform, string>();
            foreach (Transform transform in context.FindDungeonTransforms())
            {
                // The dungeon root is skipped so that it can never become a candidate root of its
                // own.
                if (transform == null || transform == context.DungeonRootTransform)
                {
                    continue;
                }

                // Only transforms under the dungeon that carry some hint start a group; this test
                // is much broader than the rooting test used by the climb.
                if (!context.IsInDungeonHierarchy(transform) || !IsCandidateBearingTransform(context, transform))
                {
                    continue;
                }

                // Several hinted transforms inside one object usually climb to the same root, and
                // the dictionary then keeps that root only once.
                Transform rootCandidate = DetermineCandidateRoot(context, transform);
                if (!context.IsInDungeonHierarchy(rootCandidate) || roots.ContainsKey(rootCandidate))
                {
                    continue;
                }

                // The path is computed once here; it is then used for sorting and inside every
                // evidence key and reason for the group.
                roots[rootCandidate] = context.GetRelativeDungeonPath(rootCandidate);
            }

            List<RootCandidateGroup> groupedRoots = new List<RootCandidateGroup>(roots.Count);
            foreach (KeyValuePair<Transform, string> pair in roots)
            {
                groupedRoots.Add(new RootCandidateGroup(pair.Key, pair.Value));
            }

            // Ordinal sorting by path makes the scan order independent of the order produced by
            // FindDungeonTransforms and the dictionary, so the same layout picks the same
            // candidate.
            groupedRoots.Sort((left, right) =>
                string.Compare(left.RelativeDungeonPath, right.RelativeDungeonPath, StringComparison.Ordinal));
            if (groupedRoots.Count > MaxGroupedRootsPerScan)
            {
                groupedRoots.RemoveRange(MaxGroupedRootsPerScan, groupedRoots.Count - MaxGroupedRootsPerScan);
            }

            return groupedRoots;
        }

        /// <summary>
        /// A group must yield primary evidence. After that, interactable, power, hierarchy, variant
        /// and reachability evidence each add one point, for a maximum of 6. Hierarchy evidence is
        /// always found here because no earlier search adds a 'hierarchy:' key. So primary plus
        /// hierarchy already gives 2, and any one more signal reaches the threshold of 3.
        /// </summary>
        private static bool TryEvaluateGroup(
            ValidationContext context,
            RootCandidateGroup group,
            out DetectedCustomApparatusCandidate detectedCandidate)
        {
            // Keys of the evidence already credited to this group, which later searches skip. This
            // matters where two searches build the same key, such as the 'type:' key that primary
            // and power component matches share.
            HashSet<string> usedEvidence = new HashSet<string>(StringComparer.Ordinal);
            List<string> reasons = new List<string>();
            int score = 0;

            if (!TryFindPrimarySignal(context, group, usedEvidence, out SignalEvidence primaryEvidence))
            {
                detectedCandidate = null;
                return false;
            }

            // Recording the primary key first stops the later searches from crediting the very
            // same finding again.
            usedEvidence.Add(primaryEvidence.Key);
            score += 1;
            reasons.Add("primary: " + primaryEvidence.Reason);

            if (TryFindInteractableSignal(context, group, usedEvidence, out SignalEvidence interactableEvidence))
            {
                usedEvidence.Add(interactableEvidence.Key);
                score += 1;
                reasons.Add("interactable: " + interactableEvidence.Reason);
            }

            if (TryFindPowerSignal(context, group, usedEvidence, out SignalEvidence powerEvidence))
            {
                usedEvidence.Add(powerEvidence.Key);
                score += 1;
                reasons.Add("power: " + powerEvidence.Reason);
            }

            if (TryFindHierarchySignal(group, usedEvidence, out SignalEvidence hierarchyEvidence))
            {
                usedEvidence.Add(hierarchyEvidence.Key);
                score += 1;
                reasons.Add("hierarchy: " + hierarchyEvidence.Reason);
            }

            if (TryFindVariantSignal(context, group, usedEvidence, out SignalEvidence variantEvidence))
            {
                usedEvidence.Add(variantEvidence.Key);
                score += 1;
                reasons.Add("variant: " + variantEvidence.Reason);
            }

            if (TryFindReachabilitySignal(context, group, usedEvidence, out SignalEvidence reachabilityEvidence))
            {
                usedEvidence.Add(reachabilityEvidence.Key);
                score += 1;
                reasons.Add("reachable: " + reachabilityEvidence.Reason);
            }

            // Example: primary, hierarchy and a complete navmesh path give 3 and are accepted;
            // primary and hierarchy alone give 2 and are rejected.
            if (score < 3)
            {
                detectedCandidate = null;
                return false;
            }

            string reason = string.Join("; ", reasons);
            // The reason string lists each credited signal in scoring order, and the score is the
            // number of signals found, from 3 to 6.
            detectedCandidate = new DetectedCustomApparatusCandidate(
                InteriorClassification.UnknownCustom,
                "unknown_custom",
                "UnknownCustom",
                group.RootTransform,
                group.RelativeDungeonPath,
                GetDisplayName(group.RootTransform),
                reason,
                score);
            return true;
        }

        /// <summary>
        /// Broad filter for starting a group. It passes on any of the four interaction or scan
        /// components, or on a token from any of the three lists in the object name or relative
        /// path. It also passes on a component type name that matches a primary or power token, or
        /// on an item whose names match any list.
        /// </summary>
        private static bool IsCandidateBearingTransform(ValidationContext context, Transform transform)
        {
            if (transform.GetComponent<InteractTrigger>() != null ||
                transform.GetComponent<GrabbableObject>() != null ||
                transform.GetComponent<TerminalAccessibleObject>() != null ||
                transform.GetComponent<ScanNodeProperties>() != null)
            {
                return true;
            }

            string relativePath = context.GetRelativeDungeonPath(transform);
            if (ContainsAnyToken(transform.name, PrimaryTokens) ||
                ContainsAnyToken(relativePath, PrimaryTokens) ||
                ContainsAnyToken(transform.name, PowerTokens) ||
                ContainsAnyToken(relativePath, PowerTokens) ||
                ContainsAnyToken(transform.name, VariantTokens) ||
                ContainsAnyToken(relativePath, VariantTokens))
            {
                return true;
            }

            Component[] components = transform.GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (component == null)
                {
                    continue;
                }

                // The full name includes the namespace, so a component matches when its namespace
                // holds a token even if its class name does not.
                string componentTypeName = component.GetType().FullName ?? component.GetType().Name;
                if (ContainsAnyToken(componentTypeName, PrimaryTokens) ||
                    ContainsAnyToken(componentTypeName, PowerTokens))
                {
                    return true;
                }

                if (component is GrabbableObject grabbableObject &&
                    ItemContainsAnyToken(grabbableObject.itemProperties, PrimaryTokens, PowerTokens, VariantTokens))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the transform up to, but not including, the dungeon root and keeps the
        /// highest ancestor that has a rooting signal; if none has one, the transform itself is
        /// returned. Example: starting at Room/GeneratorBay/Model/Mesh, where only GeneratorBay
        /// carries a primary token, the result is GeneratorBay. If Room were named 'GeneratorRoom',
        /// Room would be returned instead.
        /// </summary>
        private static Transform DetermineCandidateRoot(ValidationContext context, Transform transform)
        {
            Transform fallback = transform;
            for (Transform current = transform; current != null && current != context.DungeonRootTransform; current = current.parent)
            {
                if (!HasRootingSignal(context, current))
                {
                    continue;
                }

                fallback = current;
            }

            return fallback;
        }

        /// <summary>
        /// Narrower than IsCandidateBearingTransform: ScanNodeProperties, power tokens and variant
        /// tokens do not count here. So a parent named only 'BreakerRoom' does not pull the root
        /// upward.
        /// </summary>
        private static bool HasRootingSignal(ValidationContext context, Transform transform)
        {
            if (transform.GetComponent<InteractTrigger>() != null ||
                transform.GetComponent<GrabbableObject>() != null ||
                transform.GetComponent<TerminalAccessibleObject>() != null)
            {
                return true;
            }

            string relativePath = context.GetRelativeDungeonPath(transform);
            if (ContainsAnyToken(transform.name, PrimaryTokens) ||
                ContainsAnyToken(relativePath, PrimaryTokens))
            {
                return true;
            }

            Component[] components = transform.GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (component == null)
                {
                    continue;
                }

                string componentTypeName = component.GetType().FullName ?? component.GetType().Name;
                if (ContainsAnyToken(componentTypeName, PrimaryTokens))
                {
                    return true;
                }

                if (component is GrabbableObject grabbableObject &&
                    ItemContainsAnyToken(grabbableObject.itemProperties, PrimaryTokens))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects primary evidence from every transform in the root's subtree, the root included.
        /// The evidence is name and path hits, item name and asset hits, and component type hits,
        /// each under its own key prefix. TrySelectSignal keeps the ordinally lowest key, so item
        /// asset evidence is preferred over item names. Item names are preferred over object names,
        /// object names over paths, and component types come last.
        /// </summary>
        private static bool TryFindPrimarySignal(
            ValidationContext context,
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            List<SignalEvidence> candidates = new List<SignalEvidence>();
            Transform[] transforms = GetOrderedRootTransforms(context, group.RootTransform);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                string relativePath = context.GetRelativeDungeonPath(transform);
                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "name",
                    transform.name,
                    PrimaryTokens,
                    "object name");
                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "path",
                    relativePath,
                    PrimaryTokens,
                    "relative path");

                if (transform.TryGetComponent<GrabbableObject>(out GrabbableObject grabbableObject))
                {
                    AddItemSignalCandidates(
                        candidates,
                        usedEvidence,
                        relativePath,
                        grabbableObject.itemProperties,
                        PrimaryTokens);
                }

                Component[] components = transform.GetComponents<Component>();
                // Sorting by type name fixes the order in which candidates are added; null entries
                // compare as empty names and are skipped below.
                Array.Sort(components, (left, right) =>
                    string.Compare(
                        left?.GetType().FullName ?? string.Empty,
                        right?.GetType().FullName ?? string.Empty,
                        StringComparison.Ordinal));
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    Component component = components[componentIndex];
                    if (component == null)
                    {
                        continue;
                    }

                    string componentTypeName = component.GetType().FullName ?? component.GetType().Name;
                    // The key holds only the transform path and the type, so two components of the
                    // same type on one transform count as a single piece of evidence.
                    string evidenceKey = "type:" + relativePath + ":" + componentTypeName;
                    if (usedEvidence.Contains(evidenceKey))
                    {
                        continue;
                    }

                    if (!TryMatchToken(componentTypeName, PrimaryTokens, out string matchedToken))
                    {
                        continue;
                    }

                    candidates.Add(new SignalEvidence(
                        evidenceKey,
                        "component type '" + componentTypeName + "' matched primary token '" + matchedToken + "' at '" + relativePath + "'"));
                }
            }

            return TrySelectSignal(candidates, out evidence);
        }

        /// <summary>
        /// Credits an InteractTrigger or a GrabbableObject anywhere in the subtree. No other search
        /// builds 'component:' keys, so the used-evidence checks here never exclude anything while
        /// a group is scored. At the same path, the GrabbableObject key sorts before the
        /// InteractTrigger key and is chosen.
        /// </summary>
        private static bool TryFindInteractableSignal(
            ValidationContext context,
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            List<SignalEvidence> candidates = new List<SignalEvidence>();
            Transform[] transforms = GetOrderedRootTransforms(context, group.RootTransform);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                string relativePath = context.GetRelativeDungeonPath(transform);
                if (transform.GetComponent<InteractTrigger>() != null)
                {
                    string evidenceKey = "component:" + relativePath + ":InteractTrigger";
                    if (!usedEvidence.Contains(evidenceKey))
                    {
                        candidates.Add(new SignalEvidence(evidenceKey, "InteractTrigger present at '" + relativePath + "'"));
                    }
                }

                if (transform.GetComponent<GrabbableObject>() != null)
                {
                    string evidenceKey = "component:" + relativePath + ":GrabbableObject";
                    if (!usedEvidence.Contains(evidenceKey))
                    {
                        candidates.Add(new SignalEvidence(evidenceKey, "GrabbableObject present at '" + relativePath + "'"));
                    }
                }
            }

            return TrySelectSignal(candidates, out evidence);
        }

        /// <summary>
        /// Looks for power hints in component types, names, paths and items across the subtree.
        /// Names, paths and items use keys with 'power' prefixes, so a transform named 'Generator'
        /// yields both 'name:' primary evidence and 'powerName:' power evidence. Component types
        /// share the 'type:' key with the primary search, so a type already credited as primary is
        /// skipped. The lowest key wins: item evidence first, then names, then paths, then types.
        /// </summary>
        private static bool TryFindPowerSignal(
            ValidationContext context,
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            List<SignalEvidence> candidates = new List<SignalEvidence>();
            Transform[] transforms = GetOrderedRootTransforms(context, group.RootTransform);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                string relativePath = context.GetRelativeDungeonPath(transform);
                Component[] components = transform.GetComponents<Component>();
                Array.Sort(components, (left, right) =>
                    string.Compare(
                        left?.GetType().FullName ?? string.Empty,
                        right?.GetType().FullName ?? string.Empty,
                        StringComparison.Ordinal));
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    Component component = components[componentIndex];
                    if (component == null)
                    {
                        continue;
                    }

                    string componentTypeName = component.GetType().FullName ?? component.GetType().Name;
                    string evidenceKey = "type:" + relativePath + ":" + componentTypeName;
                    if (usedEvidence.Contains(evidenceKey))
                    {
                        continue;
                    }

                    if (!TryMatchToken(componentTypeName, PowerTokens, out string matchedToken))
                    {
                        continue;
                    }

                    candidates.Add(new SignalEvidence(
                        evidenceKey,
                        "component type '" + componentTypeName + "' matched power token '" + matchedToken + "' at '" + relativePath + "'"));
                }

                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "powerName",
                    transform.name,
                    PowerTokens,
                    "object name");
                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "powerPath",
                    relativePath,
                    PowerTokens,
                    "relative path");

                if (transform.TryGetComponent<GrabbableObject>(out GrabbableObject grabbableObject))
                {
                    AddItemSignalCandidates(
                        candidates,
                        usedEvidence,
                        relativePath,
                        grabbableObject.itemProperties,
                        PowerTokens,
                        "powerItem");
                }
            }

            return TrySelectSignal(candidates, out evidence);
        }

        /// <summary>
        /// Returns true whenever its key is unused, which during TryEvaluateGroup is every time.
        /// The claim in the reason text rests on BuildRootCandidateGroups keeping only roots that
        /// pass IsInDungeonHierarchy.
        /// </summary>
        private static bool TryFindHierarchySignal(
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            string evidenceKey = "hierarchy:" + group.RelativeDungeonPath;
            if (usedEvidence.Contains(evidenceKey))
            {
                evidence = default;
                return false;
            }

            evidence = new SignalEvidence(
                evidenceKey,
                "root '" + group.RelativeDungeonPath + "' is under CurrentDungeon.transform");
            return true;
        }

        /// <summary>
        /// Searches both the subtree below the root (excluding the root itself) and the root's
        /// siblings for off or disabled variant hints; paths are read from below the root, so the
        /// root's and its ancestors' names never count.
        /// </summary>
        private static bool TryFindVariantSignal(
            ValidationContext context,
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            List<SignalEvidence> candidates = new List<SignalEvidence>();
            List<Transform> variantTransforms = new List<Transform>();
            Transform[] subtreeTransforms = GetOrderedRootTransforms(context, group.RootTransform);
            for (int index = 0; index < subtreeTransforms.Length; index++)
            {
                if (subtreeTransforms[index] != group.RootTransform)
                {
                    variantTransforms.Add(subtreeTransforms[index]);
                }
            }

            // Siblings under the same parent also count, so a root named 'Apparatus' with a
            // sibling named 'Apparatus_Off' gains this point from the sibling's name. Siblings are
            // read only when the parent itself passes IsInDungeonHierarchy.
            Transform parent = group.RootTransform.parent;
            if (parent != null && context.IsInDungeonHierarchy(parent))
            {
                int childCount = parent.childCount;
                for (int index = 0; index < childCount; index++)
                {
                    Transform sibling = parent.GetChild(index);
                    if (sibling == group.RootTransform || !context.IsInDungeonHierarchy(sibling))
                    {
                        continue;
                    }

                    variantTransforms.Add(sibling);
                }
            }

            // Subtree transforms and siblings are merged into one ordinal path order before any
            // candidates are built.
            variantTransforms.Sort((left, right) =>
                string.Compare(
                    context.GetRelativeDungeonPath(left),
                    context.GetRelativeDungeonPath(right),
                    StringComparison.Ordinal));
            for (int index = 0; index < variantTransforms.Count; index++)
            {
                Transform transform = variantTransforms[index];
                string relativePath = context.GetRelativeDungeonPath(transform);
                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "variantName",
                    transform.name,
                    VariantTokens,
                    "variant name");
                // Descendants are matched on their path below the root. A sibling is matched on
                // its bare name, so for a sibling the name check and the path check test the same
                // text under different keys.
                AddStringSignalCandidates(
                    candidates,
                    usedEvidence,
                    relativePath,
                    "variantPath",
                    transform.IsChildOf(group.RootTransform) ? ApparatusValidator.GetRelativeTransformPath(transform, group.RootTransform) : transform.name,
                    VariantTokens,
                    "variant path");

                // Item keys use the 'variantItem' prefix, which sorts before 'variantName' and
                // 'variantPath', so item evidence wins whenever it exists.
                if (transform.TryGetComponent<GrabbableObject>(out GrabbableObject grabbableObject))
                {
                    AddItemSignalCandidates(
                        candidates,
                        usedEvidence,
                        relativePath,
                        grabbableObject.itemProperties,
                        VariantTokens,
                        "variantItem");
                }
            }

            return TrySelectSignal(candidates, out evidence);
        }

        /// <summary>
        /// Scores a point when a complete navmesh path joins the entrance to the root. When the
        /// navmesh cannot be sampled at either end, an active root inside DungeonBounds scores
        /// instead. When sampling works but the path is partial or missing, no point is given and
        /// the bounds fallback is not tried.
        /// </summary>
        private static bool TryFindReachabilitySignal(
            ValidationContext context,
            RootCandidateGroup group,
            HashSet<string> usedEvidence,
            out SignalEvidence evidence)
        {
            string evidenceKey = "reachability:" + group.RelativeDungeonPath;
            if (usedEvidence.Contains(evidenceKey))
            {
                evidence = default;
                return false;
            }

            EvaluateReachability(context, group.RootTransform.position, out bool reachabilityAvailable, out bool reachable);
            if (reachabilityAvailable && reachable)
            {
                evidence = new SignalEvidence(
                    evidenceKey,
                    "navmesh path from entrance to '" + group.RelativeDungeonPath + "' was reachable");
                return true;
            }

            if (!reachabilityAvailable &&
                context.DungeonBounds.Contains(group.RootTransform.position) &&
                IsActiveCandidateRoot(group.RootTransform))
            {
                evidence = new SignalEvidence(
                    evidenceKey,
                    "navmesh reachability unavailable; '" + group.RelativeDungeonPath + "' was within dungeon bounds and active");
                return true;
            }

            evidence = default;
            return false;
        }

        /// <summary>
        /// Both points are first snapped to the navmesh, within 2 units for the root and 3 units
        /// for the entrance. If either snap fails, available stays false and the caller uses the
        /// bounds check instead. Only a PathComplete result counts as reachable, so a partial path
        /// leaves reachable false while available is true.
        /// </summary>
        private static void EvaluateReachability(
            ValidationContext context,
            Vector3 position,
            out bool available,
            out bool reachable)
        {
            available = false;
            reachable = false;
            if (!NavMesh.SamplePosition(position, out NavMeshHit targetHit, 2.0f, NavMesh.AllAreas))
            {
                return;
            }

            if (!NavMesh.SamplePosition(context.EntrancePosition, out NavMeshHit entranceHit, 3.0f, NavMesh.AllAreas))
            {
                return;
            }

            available = true;
            NavMeshPath path = new NavMeshPath();
            reachable = NavMesh.CalculatePath(entranceHit.position, targetHit.position, NavMesh.AllAreas, path) &&
                path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Looks only at the root's own components. A root that is inactive in the hierarchy gives
        /// false. Otherwise a root with none of the four interaction or scan components (counted
        /// only when they are Behaviours) passes, and a root that has some needs at least one of
        /// them enabled. Example: an active root whose only such component is a disabled
        /// InteractTrigger fails.
        /// </summary>
        private static bool IsActiveCandidateRoot(Transform rootTransform)
        {
            if (!rootTransform.gameObject.activeInHierarchy)
            {
                return false;
            }

            Component[] components = rootTransform.GetComponents<Component>();
            bool foundCandidateSignalComponent = false;
            bool foundEnabledCandidateSignalComponent = false;
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (!(component is Behaviour behaviour))
                {
                    continue;
                }

                if (!(component is InteractTrigger) &&
                    !(component is GrabbableObject) &&
                    !(component is TerminalAccessibleObject) &&
                    !(component is ScanNodeProperties))
                {
                    continue;
                }

                foundCandidateSignalComponent = true;
                if (!behaviour.enabled)
                {
                    continue;
                }

                foundEnabledCandidateSignalComponent = true;
                break;
            }

            return !foundCandidateSignalComponent || foundEnabledCandidateSignalComponent;
        }

        /// <summary>
        /// Includes the root and inactive descendants, sorted by ordinal relative path. Each signal
        /// search calls this again, so each one reads the hierarchy as it is at that moment.
        /// </summary>
        private static Transform[] GetOrderedRootTransforms(ValidationContext context, Transform rootTransform)
        {
            Transform[] transforms = rootTransform.GetComponentsInChildren<Transform>(true);
            Array.Sort(transforms, (left, right) =>
                string.Compare(context.GetRelativeDungeonPath(left), context.GetRelativeDungeonPath(right), StringComparison.Ordinal));
            return transforms;
        }

        /// <summary>
        /// Adds at most one candidate per source type and transform, keyed
        /// '&lt;sourceType&gt;:&lt;path&gt;'. Blank values and keys already credited are skipped,
        /// and the reason text records which token matched.
        /// </summary>
        private static void AddStringSignalCandidates(
            List<SignalEvidence> candidates,
            HashSet<string> usedEvidence,
            string relativePath,
            string sourceType,
            string value,
            IReadOnlyList<string> tokens,
            string label)
        {
            string evidenceKey = sourceType + ":" + relativePath;
            if (usedEvidence.Contains(evidenceKey) ||
                string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!TryMatchToken(value, tokens, out string matchedToken))
            {
                return;
            }

            candidates.Add(new SignalEvidence(
                evidenceKey,
                label + " '" + value + "' matched token '" + matchedToken + "' at '" + relativePath + "'"));
        }

        /// <summary>
        /// Checks the item's display name and asset name under '&lt;prefix&gt;Name' and
        /// '&lt;prefix&gt;Asset' keys; the primary search uses the default 'item' prefix. A null
        /// item adds nothing, and a null name becomes empty and is skipped as blank.
        /// </summary>
        private static void AddItemSignalCandidates(
            List<SignalEvidence> candidates,
            HashSet<string> usedEvidence,
            string relativePath,
            Item item,
            IReadOnlyList<string> tokens,
            string sourcePrefix = "item")
        {
            if (item == null)
            {
                return;
            }

            AddStringSignalCandidates(
                candidates,
                usedEvidence,
                relativePath,
                sourcePrefix + "Name",
                item.itemName ?? string.Empty,
                tokens,
                "item name");
            AddStringSignalCandidates(
                candidates,
                usedEvidence,
                relativePath,
                sourcePrefix + "Asset",
                item.name ?? string.Empty,
                tokens,
                "item asset");
        }

        /// <summary>
        /// True when either of the item's names matches any token in any of the given sets; a null
        /// item gives false.
        /// </summary>
        private static bool ItemContainsAnyToken(Item item, params IReadOnlyList<string>[] tokenSets)
        {
            if (item == null)
            {
                return false;
            }

            for (int index = 0; index < tokenSets.Length; index++)
            {
                IReadOnlyList<string> tokenSet = tokenSets[index];
                if (ContainsAnyToken(item.itemName, tokenSet) || ContainsAnyToken(item.name, tokenSet))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the candidate with the ordinally smallest key, so the choice depends only on which
        /// keys exist and not on the order in which they were found. The list is sorted in place.
        /// </summary>
        private static bool TrySelectSignal(List<SignalEvidence> candidates, out SignalEvidence evidence)
        {
            if (candidates.Count == 0)
            {
                evidence = default;
                return false;
            }

            candidates.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.Ordinal));
            evidence = candidates[0];
            return true;
        }

        private static bool ContainsAnyToken(string value, IReadOnlyList<string> tokens)
        {
            return TryMatchToken(value, tokens, out string _);
        }

        /// <summary>
        /// Case-insensitive substring test that reports the first token in list order, not the
        /// longest token or the one that appears first in the text. Example: 'PowerGenerator'
        /// checked against PrimaryTokens reports 'generator', because it comes before 'power' in
        /// that list, while against PowerTokens it reports 'power'. Null, empty or whitespace
        /// values never match.
        /// </summary>
        private static bool TryMatchToken(string value, IReadOnlyList<string> tokens, out string matchedToken)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                for (int index = 0; index < tokens.Count; index++)
                {
                    string token = tokens[index];
                    if (value.Contains(token, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedToken = token;
                        return true;
                    }
                }
            }

            matchedToken = string.Empty;
            return false;
        }

        /// <summary>
        /// Prefers the item name on the root's own GrabbableObject. Next it takes the first
        /// non-blank item name among GrabbableObjects in the subtree, inactive ones included, and
        /// otherwise it uses the root's object name.
        /// </summary>
        private static string GetDisplayName(Transform rootTransform)
        {
            if (rootTransform.TryGetComponent<GrabbableObject>(out GrabbableObject rootGrabbableObject) &&
                rootGrabbableObject.itemProperties != null &&
                !string.IsNullOrWhiteSpace(rootGrabbableObject.itemProperties.itemName))
            {
                return rootGrabbableObject.itemProperties.itemName;
            }

            GrabbableObject[] grabbables = rootTransform.GetComponentsInChildren<GrabbableObject>(true);
            for (int index = 0; index < grabbables.Length; index++)
            {
                GrabbableObject grabbable = grabbables[index];
                if (grabbable.itemProperties != null &&
                    !string.IsNullOrWhiteSpace(grabbable.itemProperties.itemName))
                {
                    return grabbable.itemProperties.itemName;
                }
            }

            return rootTransform.name;
        }
    }
}
