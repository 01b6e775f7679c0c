/*
 * Immutable description of one possible spawn spot: its world position, distance from the
 * entrance, tile volume, a normalized depth, an unused-anchor flag, a stable key and a
 * dungeon-relative path. Because it is a readonly struct, the constructor fixes every value and no
 * copy can change later.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal readonly struct SpawnCandidate
    {
        public SpawnCandidate(
            Vector3 position,
            float distanceFromEntrance,
            float tileVolume,
            float normalizedDepth,
            bool preferredUnusedAnchor,
            string stableKey,
            string relativeDungeonPath)
        {
            Position = position;
            DistanceFromEntrance = distanceFromEntrance;
            TileVolume = tileVolume;
            NormalizedDepth = normalizedDepth;
            PreferredUnusedAnchor = preferredUnusedAnchor;
            StableKey = stableKey;
            RelativeDungeonPath = relativeDungeonPath;
        }

        public Vector3 Position { get; }
        public float DistanceFromEntrance { get; }
        public float TileVolume { get; }
        public float NormalizedDepth { get; }
        public bool PreferredUnusedAnchor { get; }
        public string StableKey { get; }
        public string RelativeDungeonPath { get; }
    }
}
