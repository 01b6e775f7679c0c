/*
 * Holds the ordered known-interior rule list, which currently contains only LcOfficeRule; Match
 * returns the first rule accepting the context, or null.
 */
using UnityEngine;

namespace GuaranteeApparatus
{
    internal static class KnownCustomInteriorRules
    {
        private static readonly IKnownCustomInteriorRule[] Rules =
        {
            new LcOfficeRule()
        };

        public static IKnownCustomInteriorRule Match(ValidationContext context)
        {
            foreach (var rule in Rules)
            {
                if (rule.Matches(context))
                {
                    return rule;
                }
            }

            return null;
        }
    }
}
