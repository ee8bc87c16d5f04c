/*
 * Numeric product-type codes for a tracked device; the values have gaps, such as 3, 10, 13 and 30
 * to 32.
 */
namespace BusinessIntelligenceCollection.Collection
{
    public enum BITrackingProductTypes
    {
        PRODUCT_TYPE_UNKNOWN = 0,
        PRODUCT_TYPE_DESKTOP = 3,
        PRODUCT_TYPE_NOTEBOOK = 10,
        PRODUCT_TYPE_ALL_IN_ONE = 13,
        PRODUCT_TYPE_TABLET = 30,
        PRODUCT_TYPE_CONVERTIBLE = 31,
        PRODUCT_TYPE_DETACHABLE = 32
    };
}
