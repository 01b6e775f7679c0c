/*
 * Declares the contract each known custom interior rule implements: an id, a display name, a
 * context match test, custom apparatus detection and a per-LungProp check. It also declares a
 * three-way interior classification enum.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal interface IKnownCustomInteriorRule
    {
        string RuleId { get; }
        string DisplayName { get; }
        bool Matches(ValidationContext context);
        CustomApparatusDetectionResult DetectCustomApparatus(ValidationContext context);
        bool IsCustomControlledLungProp(ValidationContext context, LungProp lungProp);
    }

    internal enum InteriorClassification
    {
        Vanilla,
        KnownCustom,
        UnknownCustom
    }
}
