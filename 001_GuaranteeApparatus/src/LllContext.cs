/*
 * Holds a snapshot of the level loader's state for the current dungeon, filled by
 * LllReflection.Capture. When IsLoaded is false, every other member keeps its default value.
 */
namespace GuaranteeApparatus
{
    internal sealed class LllContext
    {
        public bool IsLoaded { get; set; }

        public bool MetadataUnreliable { get; set; }

        public object CurrentExtendedDungeon { get; set; }

        public object CurrentExtendedLevel { get; set; }

        public bool CurrentExtendedDungeonIsCustom { get; set; }

        public string DungeonModName { get; set; }

        public string DungeonAuthorName { get; set; }

        public string DungeonUniqueId { get; set; }

        public string DungeonName { get; set; }
    }
}
