/*
 * Loads product textures from Unity Resources by path as a coroutine, reporting each result
 * through the callback and caching successful loads per instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Storefront.Unity.MonoBehaviours
{
    public sealed class ResourcesStorefrontProductImageProvider : IStorefrontProductImageProvider
    {
        /// <summary>
        /// Ordinal keys, so paths differing only in case load and cache separately.
        /// </summary>
        private readonly Dictionary<string, Texture2D> cache = new(System.StringComparer.Ordinal);

        public IEnumerator Load(string resourcePath, System.Action<Texture2D> completed)
        {
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                completed?.Invoke(null);
                yield break;
            }

            if (cache.TryGetValue(resourcePath, out var cachedTexture))
            {
                completed?.Invoke(cachedTexture);
                yield break;
            }

            // The load is synchronous, so the coroutine completes within its first step.
            var texture = Resources.Load<Texture2D>(resourcePath);
            // Missing textures stay uncached, so each request for them retries the load.
            if (texture != null)
            {
                cache[resourcePath] = texture;
            }

            completed?.Invoke(texture);
        }
    }
}
