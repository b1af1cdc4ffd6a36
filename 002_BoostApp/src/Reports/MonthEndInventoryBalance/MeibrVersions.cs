namespace Boost.App.Reports.MonthEndInventoryBalance
{
    /// <summary>
    /// The version choice is a two-way switch. Any value other than Zenlavo counts as Boost in both
    /// members.
    /// </summary>
    public static class MeibrVersions
    {
        /// <summary>
        /// This text describes the user-visible difference between the two versions, whose columns
        /// and footnotes MeibrLayout varies.
        /// </summary>
        public const string Tooltip = "Boost Version: Performs the most accurate calculations by correcting discrepancies in the ZENLAVO report logic and stating quantities as at the month end. Corrected figures are annotated. "
                                    + "ZENLAVO Version: Calculated the same way as ZENLAVO v21-v24. "
                                    + "Depending on your data, the two versions may show the same values and Summary.";

        public static string Label(MeibrVersion version) => version == MeibrVersion.Zenlavo ? "ZENLAVO Version" : "Boost Version";
        /// <summary>
        /// True only for the ZENLAVO version, which per the tooltip reproduces the ZENLAVO calculation.
        /// </summary>
        public static bool EmulateV242(MeibrVersion version) => version == MeibrVersion.Zenlavo;
    }
}
