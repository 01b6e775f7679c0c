/*
 * Holds the immutable outcome a custom apparatus detector returns: whether one was found, why, its
 * root transform and a display name.
 */
using DunGen;
using UnityEngine;

namespace GuaranteeApparatus
{
    internal readonly struct CustomApparatusDetectionResult
    {
        public CustomApparatusDetectionResult(bool detected, string reason, Transform apparatusRoot = null, string displayName = null)
        {
            Detected = detected;
            Reason = reason;
            ApparatusRoot = apparatusRoot;
            // The display name falls back to the root's name, then to empty, so it is never null.
            DisplayName = displayName ?? apparatusRoot?.name ?? string.Empty;
        }

        public bool Detected { get; }

        public string Reason { get; }

        public Transform ApparatusRoot { get; }

        public string DisplayName { get; }
    }
}
