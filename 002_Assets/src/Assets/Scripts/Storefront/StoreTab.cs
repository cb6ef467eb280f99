/// <summary>
/// Storefront tabs in declared order; Apparel is the zero value.
/// </summary>
public enum StoreTab
{
    Apparel,
    Boxers,
    Nfts,
}
