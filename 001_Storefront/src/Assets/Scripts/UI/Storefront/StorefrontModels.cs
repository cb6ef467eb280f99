namespace Eltedor.Storefront
{
    public enum StorefrontSort
    {
        Featured,
        NameAscending,
        PriceAscending,
        PriceDescending
    }

    public enum StorefrontCommerceState
    {
        Disconnected,
        Pairing,
        SignedIn,
        CreatingCheckout,
        CheckoutOpen,
        AwaitingConfirmation,
        Confirmed,
        Cancelled,
        Expired,
        UnavailableVariant,
        NetworkRetry
    }
}
