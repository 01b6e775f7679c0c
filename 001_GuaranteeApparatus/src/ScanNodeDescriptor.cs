/*
 * Gives an immutable description of one scan node. It holds a network object id and a
 * dungeon-relative path beside the UseNetworkObjectLookup flag, plus header and sub text, minimum
 * and maximum range, a line-of-sight flag and a node type. Values are set only by the constructor.
 * default(ScanNodeDescriptor) leaves both strings null and every number zero.
 */
namespace GuaranteeApparatus
{
    internal readonly struct ScanNodeDescriptor
    {
        public ScanNodeDescriptor(
            bool useNetworkObjectLookup,
            ulong networkObjectId,
            string relativeDungeonPath,
            string headerText,
            string subText,
            int minRange,
            int maxRange,
            bool requiresLineOfSight,
            int nodeType)
        {
            UseNetworkObjectLookup = useNetworkObjectLookup;
            NetworkObjectId = networkObjectId;
            RelativeDungeonPath = relativeDungeonPath;
            HeaderText = headerText;
            SubText = subText;
            MinRange = minRange;
            MaxRange = maxRange;
            RequiresLineOfSight = requiresLineOfSight;
            NodeType = nodeType;
        }

        public bool UseNetworkObjectLookup { get; }

        public ulong NetworkObjectId { get; }

        public string RelativeDungeonPath { get; }

        public string HeaderText { get; }

        public string SubText { get; }

        public int MinRange { get; }

        public int MaxRange { get; }

        public bool RequiresLineOfSight { get; }

        public int NodeType { get; }
    }
}
