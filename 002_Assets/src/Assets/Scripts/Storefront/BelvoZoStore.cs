using System;
using UnityEngine;

namespace Eltedor.Storefront
{
    /// <summary>
    /// The BelvoZo marketplace, where paid boxers and collectibles are bought: the
    /// game only opens its pages in the browser. Its address is a setting,
    /// Resources/Storefront/BelvoZoStore.
    /// </summary>
    public static class BelvoZoStore
    {
        const string SettingsPath = "Storefront/BelvoZoStore";

        [Serializable]
        sealed class Settings
        {
            public string baseUrl = "";
        }

        static string BaseUrl
        {
            get
            {
                var text = Resources.Load<TextAsset>(SettingsPath);
                var settings = text != null ? JsonUtility.FromJson<Settings>(text.text) : null;
                return settings != null ? settings.baseUrl.TrimEnd('/') : "";
            }
        }

        /// <summary>Opens a boxer's listing, where it is bought.</summary>
        public static void OpenBoxerPage(string slug) => OpenAssetPage(slug);

        public static void OpenAssetPage(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrEmpty(BaseUrl)) return;
            Application.OpenURL(BaseUrl + "/assets/" + Uri.EscapeDataString(slug.Trim()));
        }
    }
}
