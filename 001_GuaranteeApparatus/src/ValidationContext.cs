/*
 * Bundles the round, start-of-round and DunGen dungeon objects with the dungeon's tile list, so
 * validation code can query one shared object. Tile bounds are merged into DungeonBounds once at
 * construction. Classification, KnownRule and EntrancePosition stay writable so later steps can
 * fill them in. Its helpers find components in loaded scenes or under the dungeon root, test
 * whether a transform or point belongs to the dungeon, and build dungeon-relative paths through
 * ApparatusValidator.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class ValidationContext
    {
        public ValidationContext(
            RoundManager roundManager,
            StartOfRound startOfRound,
            Dungeon dungeon,
            List<Tile> tiles,
            LllContext lllContext,
            string flowName,
            bool isFactoryLike)
        {
            RoundManager = roundManager;
            StartOfRound = startOfRound;
            Dungeon = dungeon;
            Tiles = tiles;
            LllContext = lllContext;
            FlowName = flowName;
            IsFactoryLike = isFactoryLike;
            // Computed once here, so tiles added to or removed from the list afterwards do not
            // change DungeonBounds.
            DungeonBounds = BuildDungeonBounds(tiles);
        }

        public RoundManager RoundManager { get; }
        public StartOfRound StartOfRound { get; }
        public Dungeon Dungeon { get; }
        public List<Tile> Tiles { get; }
        public Bounds DungeonBounds { get; }
        public LllContext LllContext { get; }
        public string FlowName { get; }
        public bool IsFactoryLike { get; }
        public Transform DungeonRootTransform => Dungeon.transform;

        public InteriorClassification Classification { get; set; }
        public IKnownCustomInteriorRule? KnownRule { get; set; }
        public Vector3 EntrancePosition { get; set; }

        public System.Collections.Generic.IEnumerable<T> FindSceneObjects<T>() where T : Component
        {
            // FindObjectsOfTypeAll also returns prefabs and assets that belong to no scene. The
            // IsValid check below keeps only objects in a loaded scene, and matches are yielded
            // lazily.
            var allObjects = Resources.FindObjectsOfTypeAll<T>();
            for (int i = 0; i < allObjects.Length; i++)
            {
                var obj = allObjects[i];
                if (obj == null)
                {
                    continue;
                }

                if (obj.gameObject.scene.IsValid())
                {
                    yield return obj;
                }
            }
        }

        public T[] FindDungeonComponents<T>() where T : Component
        {
            // Passing true includes components on inactive children, and the root's own components
            // are returned as well.
            return DungeonRootTransform.GetComponentsInChildren<T>(true);
        }

        public Transform[] FindDungeonTransforms()
        {
            return DungeonRootTransform.GetComponentsInChildren<Transform>(true);
        }

        public bool IsInDungeonHierarchy(Transform? transform)
        {
            return transform != null &&
                   (transform == DungeonRootTransform || transform.IsChildOf(DungeonRootTransform));
        }

        public bool IsInDungeon(Vector3 position)
        {
            return TryFindContainingTile(position, out _, out _);
        }

        public bool TryFindContainingTile(Vector3 position, out Tile? tile, out Bounds containingBounds)
        {
            // Returns the first tile in list order whose padded bounds contain the point, so where
            // padded tiles overlap, the earlier tile wins.
            for (int i = 0; i < Tiles.Count; i++)
            {
                var candidate = Tiles[i];
                // A padding of 1.5 grows each axis by 3, so a 10x4x10 tile is tested as 13x7x13
                // around the same center.
                var bounds = ExpandedBounds(GetTileBounds(candidate), 1.5f);
                if (bounds.Contains(position))
                {
                    tile = candidate;
                    containingBounds = bounds;
                    return true;
                }
            }

            tile = null;
            containingBounds = default;
            return false;
        }

        public Bounds GetTileBounds(Tile tile)
        {
            return tile.Bounds;
        }

        public string GetRelativeDungeonPath(Transform transform)
        {
            return ApparatusValidator.GetRelativeTransformPath(transform, DungeonRootTransform);
        }

        public static Bounds ExpandedBounds(Bounds bounds, float padding)
        {
            // Size gains twice the padding because the center stays fixed, which leaves the full
            // padding on each side.
            return new Bounds(bounds.center, bounds.size + (Vector3.one * (padding * 2f)));
        }

        private static Bounds BuildDungeonBounds(List<Tile> tiles)
        {
            if (tiles.Count == 0)
            {
                // An empty tile list gives a zero-size box at the origin instead of failing.
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            var bounds = tiles[0].Bounds;
            for (int i = 1; i < tiles.Count; i++)
            {
                bounds.Encapsulate(tiles[i].Bounds);
            }

            return bounds;
        }
    }
}
