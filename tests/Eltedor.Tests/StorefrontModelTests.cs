/*
 * Checks that the checkout coordinator turns store status strings into commerce states: after
 * sign-in it is SignedIn, and an open attempt awaits confirmation. Paid, complete, canceled or
 * failed each end that wait and clear the attempt id.
 */
using Eltedor.Storefront;
using Xunit;

namespace Eltedor.Tests
{
    public class StorefrontModelTests
    {
        [Fact]
        public void TheStoresStatusesMapOntoPartOnesCommerceStates()
        {
            var c = new StorefrontCheckoutCoordinator(new StorefrontCart());
            c.SetSignedIn(true);
            Assert.Equal(StorefrontCommerceState.SignedIn, c.State);
            foreach (var (status, state) in new[]
            {
                ("Paid", StorefrontCommerceState.Confirmed),
                ("complete", StorefrontCommerceState.Confirmed),
                ("canceled", StorefrontCommerceState.Cancelled),
                ("failed", StorefrontCommerceState.Expired),
            })
            {
                // Each round restores a pending attempt first, so the state the previous status
                // ended in doesn't carry over; "Paid" with a capital also counts as confirmed.
                c.RestorePending("att-1", "key-1");
                c.MarkNetworkRetry();
                c.ObserveServerStatus("open");
                Assert.Equal(StorefrontCommerceState.AwaitingConfirmation, c.State);
                c.ObserveServerStatus(status);
                Assert.Equal((state, (string)null), (c.State, c.AttemptId));
            }
        }
    }
}
