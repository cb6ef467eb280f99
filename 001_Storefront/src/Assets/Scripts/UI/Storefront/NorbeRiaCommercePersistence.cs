using System;
using UnityEngine;

namespace Eltedor.Storefront
{
    /// <summary>
    /// What the store keeps between sessions, per store host: the account token, and a checkout that was under
    /// way when the game closed (its attempt id and idempotency key), so it is waited on again, never bought twice.
    /// </summary>
    public sealed class NorbeRiaCommercePersistence
    {
        readonly string prefix;

        public NorbeRiaCommercePersistence(string baseUrl)
        {
            string host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : baseUrl;
            prefix = "norberia.v1." + host + ".";
        }

        public string AccessToken
        {
            get => Get("token");
            set => Set("token", value);
        }

        public string PendingAttempt
        {
            get => Get("attempt");
            set => Set("attempt", value);
        }

        public string PendingIdempotency
        {
            get => Get("idempotency");
            set => Set("idempotency", value);
        }

        /// <summary>Signed out: the token and anything pending are forgotten.</summary>
        public void ClearSession()
        {
            PlayerPrefs.DeleteKey(prefix + "token");
            ClearPending();
        }

        public void ClearPending()
        {
            PlayerPrefs.DeleteKey(prefix + "attempt");
            PlayerPrefs.DeleteKey(prefix + "idempotency");
            PlayerPrefs.Save();
        }

        string Get(string key) => PlayerPrefs.GetString(prefix + key, string.Empty);

        void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) PlayerPrefs.DeleteKey(prefix + key);
            else PlayerPrefs.SetString(prefix + key, value);
            PlayerPrefs.Save();
        }
    }
}
