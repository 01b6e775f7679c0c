/*
 * Tags a GameObject with a dungeon-relative path that is empty, not null, by default.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class GuaranteeApparatusScanNodeMarker : MonoBehaviour
    {
        public string RelativeDungeonPath = string.Empty;
    }
}
