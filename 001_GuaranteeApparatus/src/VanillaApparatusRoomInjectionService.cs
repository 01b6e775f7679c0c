/*
 * Adds a runtime tile-injection rule to the current dungeon flow so that floor generation can
 * place a vanilla apparatus room tile. PrepareForFloorGeneration first clears any earlier plan. It
 * then checks the plugin toggle and LLL state, looks up the current flow by dungeon index, and
 * searches the factory-like flows for the highest-scoring tile prefab. That prefab is wrapped in a
 * one-tile runtime TileSet, the rule is appended to the live flow, and both are recorded in
 * _activePlan. Cleanup reverses exactly that plan, and since Prepare calls it first, at most one
 * injected rule is held at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;

namespace GuaranteeApparatus;

internal static class VanillaApparatusRoomInjectionService
{
    /// <summary>
    /// Names that mark the apparatus machine itself; a prefab needs at least one of these in some
    /// transform name to score above zero. Matching is a case-insensitive substring test, so a
    /// transform named LungApparatusTurnedOff also matches LungApparatus and counts twice.
    /// </summary>
    private static readonly string[] StrongSignals =
    {
        "LungMachine",
        "LungApparatusTurnedOff",
        "LungApparatus",
    };

    /// <summary>
    /// Names of parts found around the machine; at least one must also match, and each adds less to
    /// the score than a strong signal.
    /// </summary>
    private static readonly string[] SupportSignals =
    {
        "ControlPad",
        "InsertLungDevice",
        "DisconnectLungDevice",
        "PlacementCollider",
        "ScanNode",
    };

    /// <summary>
    /// The one injection currently applied to a flow asset, or null when nothing is injected;
    /// Cleanup uses it to undo exactly what was added.
    /// </summary>
    private static RuntimeVanillaApparatusInjectionPlan? _activePlan;

    public static void PrepareForFloorGeneration(RoundManager roundManager)
    {
        // Drops any rule left from an earlier call, so repeated calls never stack rules on the
        // same flow.
        Cleanup();

        if (!GuaranteeApparatusPlugin.Enabled.Value)
        {
            return;
        }

        if (!ShouldAttemptInjection(roundManager))
        {
            return;
        }

        if (!TryResolveCurrentFlow(roundManager, out DungeonFlow currentFlow) || currentFlow == null)
        {
            return;
        }

        if (!TryResolveVanillaApparatusTile(roundManager, out GameObject? tilePrefab, out string sourceFlowName) || tilePrefab == null)
        {
            GuaranteeApparatusPlugin.Verbose("Could not resolve a vanilla apparatus room tile from the vanilla factory flows.");
            return;
        }

        // The tile set is created at runtime and owned by the plan, which is why Cleanup destroys
        // it.
        TileSet runtimeTileSet = ScriptableObject.CreateInstance<TileSet>();
        runtimeTileSet.name = "GuaranteeApparatusRuntimeApparatusTileSet";
        runtimeTileSet.AddTile(tilePrefab, 1f, 1f);

        // A path depth of 0.45 to 1 limits main-path placement to the part from just under halfway
        // to the end; branch depth spans the whole branch.
        var rule = new TileInjectionRule
        {
            TileSet = runtimeTileSet,
            NormalizedPathDepth = new FloatRange
            {
                Min = 0.45f,
                Max = 1f,
            },
            NormalizedBranchDepth = new FloatRange
            {
                Min = 0f,
                Max = 1f,
            },
            CanAppearOnMainPath = true,
            CanAppearOnBranchPath = true,
            IsRequired = false,
            IsLocked = false,
            LockID = 0,
        };

        // The rule goes into the flow asset's own list, so it stays there for later generations
        // until Cleanup removes it.
        currentFlow.TileInjectionRules ??= new List<TileInjectionRule>();
        currentFlow.TileInjectionRules.Add(rule);
        _activePlan = new RuntimeVanillaApparatusInjectionPlan(currentFlow, rule, runtimeTileSet, sourceFlowName, tilePrefab.name);

        GuaranteeApparatusPlugin.Log.LogInfo($"configured vanilla apparatus room injection: sourceFlow='{sourceFlowName}', tile='{tilePrefab.name}'");
    }

    public static void Cleanup()
    {
        if (_activePlan == null)
        {
            return;
        }

        // The finally clears the plan even if removal or destruction throws, so a failed cleanup
        // is never retried on the same plan.
        try
        {
            _activePlan.TargetFlow.TileInjectionRules?.Remove(_activePlan.InjectionRule);

            if (_activePlan.RuntimeTileSet != null)
            {
                UnityEngine.Object.Destroy(_activePlan.RuntimeTileSet);
            }
        }
        finally
        {
            _activePlan = null;
        }
    }

    /// <summary>
    /// With LLL absent, injection proceeds; with LLL loaded, it proceeds only when its metadata is
    /// reliable and the current extended dungeon is not custom.
    /// </summary>
    private static bool ShouldAttemptInjection(RoundManager roundManager)
    {
        if (roundManager == null || roundManager.dungeonGenerator?.Generator == null)
        {
            return false;
        }

        var lllContext = LllReflection.Capture();
        if (lllContext.IsLoaded && lllContext.MetadataUnreliable)
        {
            GuaranteeApparatusPlugin.Log.LogWarning("Skipping vanilla apparatus room injection because LLL metadata was unavailable or unstable during floor generation.");
            return false;
        }

        return !lllContext.IsLoaded || !lllContext.CurrentExtendedDungeonIsCustom;
    }

    /// <summary>
    /// currentDungeonType indexes dungeonFlowTypes; a negative or out-of-range index, or a null
    /// entry or flow, yields false.
    /// </summary>
    private static bool TryResolveCurrentFlow(RoundManager roundManager, out DungeonFlow currentFlow)
    {
        currentFlow = null!;
        IndoorMapType[]? flowTypes = roundManager.dungeonFlowTypes;
        if (flowTypes == null || roundManager.currentDungeonType < 0 || roundManager.currentDungeonType >= flowTypes.Length)
        {
            return false;
        }

        currentFlow = flowTypes[roundManager.currentDungeonType]?.dungeonFlow!;
        return currentFlow != null;
    }

    /// <summary>
    /// Collects every prefab that scores above zero across the factory flows, then picks the
    /// highest score. Ties go to the ordinally smallest flow/tileset/prefab identity, so the choice
    /// does not depend on list order.
    /// </summary>
    private static bool TryResolveVanillaApparatusTile(RoundManager roundManager, out GameObject tilePrefab, out string sourceFlowName)
    {
        tilePrefab = null;
        sourceFlowName = string.Empty;
        var candidates = new List<(GameObject Prefab, string FlowName, int Score, string Identity)>();

        foreach (DungeonFlow flow in EnumerateVanillaFactoryFlows(roundManager))
        {
            string flowName = string.IsNullOrWhiteSpace(flow.name) ? "unknown" : flow.name;
            // Duplicates are skipped per flow only; the same prefab used by two flows is scored
            // once in each.
            var seenPrefabs = new HashSet<GameObject>();
            TileSet?[] usedTileSets = flow.GetUsedTileSets();
            // Sorting by name keeps candidate order reproducible; null tile sets compare as a null
            // name and are skipped below.
            Array.Sort(usedTileSets, (left, right) => string.Compare(left?.name, right?.name, StringComparison.Ordinal));

            foreach (TileSet? tileSet in usedTileSets)
            {
                if (tileSet?.TileWeights?.Weights == null)
                {
                    continue;
                }

                List<GameObjectChance> weights = tileSet.TileWeights.Weights;
                for (int i = 0; i < weights.Count; i++)
                {
                    GameObject? prefab = weights[i]?.Value;
                    if (prefab == null || !seenPrefabs.Add(prefab))
                    {
                        continue;
                    }

                    int score = ScoreCandidateTilePrefab(prefab);
                    if (score > 0)
                    {
                        candidates.Add((prefab, flowName, score, $"{flowName}/{tileSet.name}/{prefab.name}"));
                    }
                }
            }
        }

        candidates.Sort((left, right) =>
        {
            // Comparing right to left gives descending score order.
            int scoreCompare = right.Score.CompareTo(left.Score);
            return scoreCompare != 0 ? scoreCompare : string.Compare(left.Identity, right.Identity, StringComparison.Ordinal);
        });

        if (candidates.Count == 0)
        {
            return false;
        }

        tilePrefab = candidates[0].Prefab;
        sourceFlowName = candidates[0].FlowName;
        return true;
    }

    /// <summary>
    /// Yields each distinct flow once, in ordinal name order, keeping only names that match the
    /// configured patterns.
    /// </summary>
    private static IEnumerable<DungeonFlow> EnumerateVanillaFactoryFlows(RoundManager roundManager)
    {
        IndoorMapType[]? flowTypes = roundManager.dungeonFlowTypes;
        if (flowTypes == null)
        {
            yield break;
        }

        var seenFlows = new HashSet<DungeonFlow>();
        var orderedFlows = new List<DungeonFlow>();
        for (int i = 0; i < flowTypes.Length; i++)
        {
            DungeonFlow? flow = flowTypes[i]?.dungeonFlow;
            if (flow != null && seenFlows.Add(flow))
            {
                orderedFlows.Add(flow);
            }
        }

        orderedFlows.Sort((left, right) => string.Compare(left.name, right.name, StringComparison.Ordinal));

        for (int i = 0; i < orderedFlows.Count; i++)
        {
            DungeonFlow flow = orderedFlows[i];
            if (LooksLikeVanillaFactoryFlow(flow.name))
            {
                yield return flow;
            }
        }
    }

    private static bool LooksLikeVanillaFactoryFlow(string? flowName)
    {
        if (string.IsNullOrWhiteSpace(flowName))
        {
            return false;
        }

        // The config value is a comma-separated list; entries are trimmed, empty entries are
        // ignored, and any case-insensitive substring hit counts. For example, 'Foo, ,Bar' checks
        // Foo and Bar.
        string[] patterns = GuaranteeApparatusPlugin.FactoryFlowPatterns.Value.Split(',');
        for (int i = 0; i < patterns.Length; i++)
        {
            string pattern = patterns[i].Trim();
            if (pattern.Length > 0 && flowName.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns 0 for prefabs without a DunGen Tile component, or without at least one strong and
    /// one support signal.
    /// </summary>
    private static int ScoreCandidateTilePrefab(GameObject prefab)
    {
        if (prefab.GetComponent<Tile>() == null)
        {
            return 0;
        }

        Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
        int strongCount = 0;
        int supportCount = 0;
        // Each signal is counted at most once across the whole hierarchy, however many transforms
        // carry it.
        var matchedSignals = new HashSet<string>(StringComparer.Ordinal);

        for (int i = 0; i < transforms.Length; i++)
        {
            string name = transforms[i].name;
            for (int j = 0; j < StrongSignals.Length; j++)
            {
                string signal = StrongSignals[j];
                if (matchedSignals.Contains(signal))
                {
                    continue;
                }

                if (name.IndexOf(signal, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matchedSignals.Add(signal);
                    strongCount++;
                }
            }

            for (int j = 0; j < SupportSignals.Length; j++)
            {
                string signal = SupportSignals[j];
                if (matchedSignals.Contains(signal))
                {
                    continue;
                }

                if (name.IndexOf(signal, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matchedSignals.Add(signal);
                    supportCount++;
                }
            }
        }

        if (strongCount == 0 || supportCount == 0)
        {
            return 0;
        }

        // Example: two strong and three support signals give 2*10 + 3*4 = 32, so one strong signal
        // outweighs two support ones.
        return (strongCount * 10) + (supportCount * 4);
    }
}
