/*
 * Whether report package photos loaded, are not yet settled, or are unavailable.
 */
namespace Boost.App.Stocktake
{
    public enum ReportPackagePhotosStatus
    {
        Loaded,
        NotSettled,
        Unavailable
    }
}
