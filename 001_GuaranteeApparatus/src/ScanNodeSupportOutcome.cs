/*
 * Lists the three possible results of a scan-node support step: it failed, was already present, or
 * was generated.
 */
namespace GuaranteeApparatus
{
    internal enum ScanNodeSupportOutcome
    {
        Failed,
        AlreadyPresent,
        Generated
    }
}
