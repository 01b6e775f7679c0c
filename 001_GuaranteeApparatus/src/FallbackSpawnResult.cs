/*
 * Immutable result of a fallback placement that holds the LungProp, its world position, a
 * placement key and its path relative to the dungeon root, all set once in the constructor.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal readonly struct FallbackSpawnResult
    {
        public FallbackSpawnResult(LungProp lungProp, Vector3 position, string placementKey, string relativeDungeonPath)
        {
            LungProp = lungProp;
            Position = position;
            PlacementKey = placementKey;
            RelativeDungeonPath = relativeDungeonPath;
        }

        public LungProp LungProp { get; }
        public Vector3 Position { get; }
        public string PlacementKey { get; }
        public string RelativeDungeonPath { get; }
    }
}
