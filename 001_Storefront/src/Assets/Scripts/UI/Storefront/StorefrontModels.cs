namespace Eltedor.Storefront
{
    public enum StorefrontSort
    {
        Featured,
        NameAscending,
        PriceAscending,
        PriceDescending
    }

    /// <summary>
    /// Members after NetworkRetry add no new values; each aliases an earlier state, so ToString on
    /// a shared value may return either name.
    /// </summary>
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
        NetworkRetry,

        // The names the shop controller uses for the same states.
        SignedOut = Disconnected,
        /// <summary>
        /// A switch cannot list both an alias and its state as cases, since both are 2 here.
        /// </summary>
        ReadyForCheckout = SignedIn,
        Preparing = CreatingCheckout,
        CheckoutOpened = CheckoutOpen,
        Confirming = AwaitingConfirmation,
        CheckoutCancelled = Cancelled,
        CheckoutExpired = Expired,
        VariantUnavailable = UnavailableVariant
    }
}
