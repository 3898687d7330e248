/*
 * Turns a raw SharePoint sharing-link type into a display label and a SharingLinkRisk, and maps
 * each risk to the background and foreground hex colours of its badge.
 */
namespace SharepointToolbox.Core.Helpers
{
    public static class SharingLinkLabels
    {
        public static (string Label, SharingLinkRisk Risk) Describe(string? rawLinkType)
        {
            // Null, empty or whitespace input gives an empty label with Unknown risk.
            if (string.IsNullOrWhiteSpace(rawLinkType))
                return (string.Empty, SharingLinkRisk.Unknown);

            // Matching is exact and case-sensitive after trimming; an unrecognised value such as
            // "organizationview" keeps its untrimmed raw text as the label, with Unknown risk.
            return rawLinkType.Trim() switch
            {
                "OrganizationView" => ("Org link · View", SharingLinkRisk.Low),
                "OrganizationEdit" => ("Org link · Edit", SharingLinkRisk.Medium),
                "AnonymousView"    => ("Anyone · View", SharingLinkRisk.High),
                "AnonymousEdit"    => ("Anyone · Edit", SharingLinkRisk.High),
                "Flexible"         => ("Custom link", SharingLinkRisk.Medium),
                "Direct"           => ("Specific people", SharingLinkRisk.Low),
                "Existing"         => ("Existing access", SharingLinkRisk.Low),
                "Review"           => ("Review only", SharingLinkRisk.Low),
                "Embed"            => ("Embedded link", SharingLinkRisk.Medium),
                _                  => (rawLinkType, SharingLinkRisk.Unknown),
            };
        }

        // Returns (Background, Foreground) hex pairs for the badge.
        public static (string Background, string Foreground) Colors(SharingLinkRisk risk) => risk switch
        {
            SharingLinkRisk.Low     => ("#D1FAE5", "#065F46"),
            SharingLinkRisk.Medium  => ("#FEF3C7", "#92400E"),
            SharingLinkRisk.High    => ("#FEE2E2", "#991B1B"),
            _                       => ("#F3F4F6", "#374151"),
        };
    }
}
