/*
 * Bundles the parts of one planned tile injection: the DungeonFlow that receives it, the
 * TileInjectionRule, the TileSet built at runtime, and the names of the source flow and the tile
 * prefab. Every property is get-only and set once in the constructor.
 */
using System;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GuaranteeApparatus
{
    internal sealed class RuntimeVanillaApparatusInjectionPlan
    {
        public RuntimeVanillaApparatusInjectionPlan(
            DungeonFlow targetFlow,
            TileInjectionRule injectionRule,
            TileSet runtimeTileSet,
            string sourceFlowName,
            string tilePrefabName)
        {
            TargetFlow = targetFlow;
            InjectionRule = injectionRule;
            RuntimeTileSet = runtimeTileSet;
            SourceFlowName = sourceFlowName;
            TilePrefabName = tilePrefabName;
        }

        public DungeonFlow TargetFlow { get; }
        public TileInjectionRule InjectionRule { get; }
        public TileSet RuntimeTileSet { get; }
        public string SourceFlowName { get; }
        public string TilePrefabName { get; }
    }
}
