using System.Collections.Generic;
using System.Text;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// A training station is single-occupant — without this, two players could each
    /// read it as free and stand on the same bag.
    ///
    /// Asked AT THE MOMENT OF ENTRY, synchronously, not polled. Read off the wire
    /// (NetworkPlayerLink.Station) rather than a local flag, so training at a station
    /// holds it for every other player too.
    /// </summary>
    public static class StationAccess
    {
        /// <summary>Stable across clients: the object NAMES down the parent chain, joined by '/'.</summary>
        public static string KeyOf(Transform t)
        {
            var names = new List<string>();

            for (Transform c = t; c != null; c = c.parent) names.Add(c.name);

            names.Reverse();
            var sb = new StringBuilder();
            foreach (var n in names) { if (sb.Length > 0) sb.Append('/'); sb.Append(n); }
            return sb.ToString();
        }

        /// <summary>
        /// Resolved BY KEY ONLY — no fallback by position or similar names, which would
        /// pair near-identical stations with each other.
        /// </summary>
        private static readonly Dictionary<string, Transform> byPath = new Dictionary<string, Transform>();
        private static Scene cachedFor;

        public static Transform Resolve(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;

            var scene = SceneManager.GetActiveScene();
            if (cachedFor != scene)
            {
                // New scene: every cached path <-> Transform mapping is stale.
                byPath.Clear();
                cachedFor = scene;
            }

            // A cached Transform that has since been destroyed is looked up again.
            if (byPath.TryGetValue(key, out var cached) && cached != null) return cached;

            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (KeyOf(t) == key)
                    {
                        byPath[key] = t;
                        return t;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True if a LIVE NETWORK PLAYER, that isn't you, is training on this exact object.
        ///
        /// Offline this is always false — nobody else exists to hold anything.
        /// </summary>
        public static bool IsHeldByOther(Component station)
        {
            if (station == null) return false;
            // An empty roster can't hold anything.
            if (NetworkPlayerLink.Count == 0) return false;

            string key = KeyOf(station.transform);

            foreach (var link in NetworkPlayerLink.All)
            {
                if (link == null || !link.IsSpawned || link.IsOwner) continue;

                if (link.Station.Value.ToString() == key) return true;
            }

            return false;
        }

        /// <summary>
        /// Call BEFORE the pose is entered. Returns true — and has already explained itself
        /// to the player — when someone else holds it.
        /// </summary>
        public static bool BlockEntry(Component station)
        {
            if (!IsHeldByOther(station)) return false;

            ToastController.Post("Someone's training here — try another station.", 2.5f);
            return true;
        }
    }
}
