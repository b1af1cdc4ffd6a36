/*
 * Kinds of count variance: quantity short or over, wrong location, found or missing product.
 */
namespace Boost.App.Stocktake
{
    public enum VarianceType
    {
        QuantityShortage,
        QuantityOverage,
        LocationMismatch,
        FoundProduct,
        MissingProduct
    }
}
