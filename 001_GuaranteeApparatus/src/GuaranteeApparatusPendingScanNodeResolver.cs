/*
 * Calls ScanNodeSupportService.TryResolvePendingForActiveRound every frame while this component is
 * enabled.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal sealed class GuaranteeApparatusPendingScanNodeResolver : MonoBehaviour
    {
        private void Update()
        {
            ScanNodeSupportService.TryResolvePendingForActiveRound();
        }
    }
}
