using System;
using System.Linq;
using UnityEngine;

namespace Eltedor.Storefront
{
    /// <summary>
    /// Where a purchase stands, from signing in to the store through paying in the browser. One checkout attempt
    /// at a time, each created under an idempotency key so a retried request never buys twice. The cart is locked
    /// while an attempt is being made or is open, and emptied once the order is confirmed.
    /// </summary>
    public sealed class StorefrontCheckoutCoordinator
    {
        readonly StorefrontCart cart;
        bool signedIn;

        public StorefrontCheckoutCoordinator(StorefrontCart cart)
        {
            this.cart = cart;
        }

        public StorefrontCommerceState State { get; private set; } = StorefrontCommerceState.SignedOut;
        public string AttemptId { get; private set; }
        public string IdempotencyKey { get; private set; }

        public void SetSignedIn(bool value)
        {
            signedIn = value;
            if (value)
            {
                // A checkout whose create was never answered stays to be sent again under its key.
                if (IdempotencyKey == null) State = StorefrontCommerceState.ReadyForCheckout;
                else if (AttemptId == null) State = StorefrontCommerceState.NetworkRetry;
                return;
            }
            EndAttempt();
            State = StorefrontCommerceState.SignedOut;
        }

        /// <summary>An attempt saved before the game last closed: it is waited on again.</summary>
        public void RestorePending(string attemptId, string idempotencyKey)
        {
            if (!signedIn || string.IsNullOrWhiteSpace(idempotencyKey) && string.IsNullOrWhiteSpace(attemptId)) return;
            IdempotencyKey = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey;
            AttemptId = string.IsNullOrWhiteSpace(attemptId) ? null : attemptId;
            // Without an attempt id the create may or may not have reached the store: it is sent again under the same
            // key, with the cart (which is not kept) filled again; an attempt that was made keeps the cart locked.
            State = AttemptId != null ? StorefrontCommerceState.Confirming : StorefrontCommerceState.NetworkRetry;
            cart.SetLocked(AttemptId != null);
        }

        public void BeginPairing() => State = StorefrontCommerceState.Pairing;

        /// <summary>A new attempt under a new key.</summary>
        public string BeginCheckout()
        {
            AttemptId = null;
            IdempotencyKey = Guid.NewGuid().ToString("N");
            State = StorefrontCommerceState.Preparing;
            cart.SetLocked(true);
            return IdempotencyKey;
        }

        /// <summary>The same attempt again, under the key it was first sent with.</summary>
        public string RetryCheckout()
        {
            if (string.IsNullOrWhiteSpace(IdempotencyKey)) return BeginCheckout();
            State = StorefrontCommerceState.Preparing;
            cart.SetLocked(true);
            return IdempotencyKey;
        }

        public void CheckoutOpened(string attemptId)
        {
            AttemptId = attemptId;
            State = StorefrontCommerceState.CheckoutOpened;
        }

        public void BrowserOpened() => State = StorefrontCommerceState.Confirming;

        /// <summary>What the store says of the attempt. A final answer ends it.</summary>
        public void ObserveServerStatus(string status)
        {
            switch ((status ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "confirmed":
                case "paid":
                case "complete":
                    EndAttempt();
                    cart.Clear();
                    State = StorefrontCommerceState.Confirmed;
                    break;
                case "cancelled":
                case "canceled":
                    EndAttempt();
                    State = StorefrontCommerceState.CheckoutCancelled;
                    break;
                case "expired":
                case "failed":
                    EndAttempt();
                    State = StorefrontCommerceState.CheckoutExpired;
                    break;
                default:
                    if (State == StorefrontCommerceState.NetworkRetry) State = StorefrontCommerceState.Confirming;
                    break;
            }
        }

        /// <summary>After a confirmed, cancelled or expired checkout: ready for the next one.</summary>
        public void ResetEndedCheckout()
        {
            if (State == StorefrontCommerceState.Confirmed || State == StorefrontCommerceState.CheckoutCancelled
                || State == StorefrontCommerceState.CheckoutExpired)
                State = signedIn ? StorefrontCommerceState.ReadyForCheckout : StorefrontCommerceState.SignedOut;
        }

        /// <summary>The store could not be reached; what was under way is kept to be tried again.</summary>
        public void MarkNetworkRetry() => State = StorefrontCommerceState.NetworkRetry;

        /// <summary>The store refused a line of the cart: the attempt ends and the cart opens for changes.</summary>
        public void MarkUnavailable()
        {
            EndAttempt();
            State = StorefrontCommerceState.VariantUnavailable;
        }

        public void ReviewUnavailableCart()
        {
            if (State == StorefrontCommerceState.VariantUnavailable) State = StorefrontCommerceState.ReadyForCheckout;
        }

        void EndAttempt()
        {
            AttemptId = null;
            IdempotencyKey = null;
            cart.SetLocked(false);
        }
    }

    /// <summary>The body of POST /api/game/checkout: the idempotency key and the cart's lines.</summary>
    public static class StorefrontCommerceJson
    {
        [Serializable] sealed class CheckoutRequest { public string idempotencyKey; public CheckoutLine[] lines; }
        [Serializable] sealed class CheckoutLine { public string variantId; public int quantity; }

        public static string SerializeCheckoutRequest(string idempotencyKey, StorefrontCart cart)
            => JsonUtility.ToJson(new CheckoutRequest
            {
                idempotencyKey = idempotencyKey,
                lines = cart.Lines.Select(l => new CheckoutLine { variantId = l.VariantId, quantity = l.Quantity }).ToArray(),
            });
    }
}
