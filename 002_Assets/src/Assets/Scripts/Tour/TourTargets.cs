/*
 * Maps a tour step id to a WayTarget holding the step's scene and a goal method, so a station is
 * picked each time the goal is built rather than once. The punch, kiosk and seat methods scan
 * every candidate, prefer one not held by another player, break ties by squared distance to the
 * wayfinding player, and mark the goal Busy when only held ones remain. The store has one counter
 * and no Busy case. Highlight renderer arrays are kept in a static dictionary keyed by component,
 * which the director empties on each scene load.
 */
using System.Collections.Generic;
using Eltedor.Multiplayer;
using Eltedor.Navigation;
using Eltedor.Polling;
using Eltedor.Theater;
using Eltedor.Training.PunchMachine;
using UnityEngine;

namespace Eltedor.Tour
{
    /// <summary>
    /// Where a trail step's reward actually happens, resolved at the moment of
    /// asking rather than once at scene load: which station is free, which
    /// kiosk is free, which seat is empty. The existing machine components keep
    /// ownership of their own interaction and completion - this only points the
    /// wayfinding at them.
    ///
    /// Lookups are deliberately simple scene scans; only the highlight
    /// renderers are cached, and that cache is cleared on every scene load.
    /// </summary>
    public static class TourTargets
    {
        public const string GymScene = "SampleScene";
        public const string StorefrontScene = "StorefrontScene";
        public const string PollingScene = "PollingScene";
        public const string TheaterScene = "TheaterScene";

        /// <summary>Test hook: treats every station as held by someone else.</summary>
        public static bool ForceAllBusy;

        /// <summary>
        /// Entries stay until ClearCache, so a cached array is not rebuilt if renderers under the
        /// key appear or vanish later in the same scene.
        /// </summary>
        static readonly Dictionary<Object, Renderer[]> rendererCache = new Dictionary<Object, Renderer[]>();

        /// <summary>
        /// Each case passes the goal method itself, not its result. Steps such as controls and done
        /// fall to null, which ShowCurrent answers by clearing wayfinding.
        /// </summary>
        public static WayTarget For(string stepId)
        {
            switch (stepId)
            {
                case "punch": return new WayTarget(GymScene, PunchMachine, false, null);
                case "store": return new WayTarget(StorefrontScene, StoreCounter, false, null);
                case "vote": return new WayTarget(PollingScene, Kiosk, false, null);
                case "seat": return new WayTarget(TheaterScene, Seat, false, null);
                default: return null;
            }
        }

        public static void ClearCache() => rendererCache.Clear();

        static Vector3 PlayerPosition()
        {
            var anchor = WayfindingService.Instance != null
                ? WayfindingService.Instance.Player : null;
            // With no wayfinding player, distances are measured from the world origin, so the
            // nearest pick still happens but relative to (0,0,0).
            return anchor != null ? anchor.position : Vector3.zero;
        }

        // ----- Step goals ------------------------------------------------
        // Each returns a fresh goal, or null when that station cannot be
        // resolved right now. Free stations win over held ones; among equals,
        // the nearest wins. A held pick marks the goal Busy.

        static WayGoal? PunchMachine()
        {
            var position = PlayerPosition();
            PunchMachineStation best = null;
            bool bestFree = false;
            float bestSqr = float.MaxValue;
            foreach (var station in Object.FindObjectsByType<PunchMachineStation>(FindObjectsInactive.Exclude))
            {
                bool free = !ForceAllBusy && !StationAccess.IsHeldByOther(station);
                float sqr = (station.transform.position - position).sqrMagnitude;
                // A free station replaces a held best at any distance, and a held one can never
                // replace a free best because free differs from bestFree. Example: held at sqr 4
                // is taken first, then free at sqr 100 replaces it, then free at sqr 25 replaces
                // that.
                if ((free && !bestFree) || (free == bestFree && sqr < bestSqr))
                {
                    best = station;
                    bestFree = free;
                    bestSqr = sqr;
                }
            }
            // An empty scan leaves best null, so the goal is null and there is nothing to point
            // at.
            if (best == null) return null;

            // InRange captures this local and rechecks it against Unity's destroyed-object null
            // before reading PlayerInZone.
            var machine = best;
            var zone = ZoneBounds(machine);
            var root = machine.transform.parent != null
                ? machine.transform.parent : machine.transform;
            // Aim at the "Model" child: the root can carry fixtures around
            // the machine that are not part of it.
            var model = root.Find("Model");
            // The trail ends at the floor of the trigger zone (centre x and z, lowest y), while
            // the marker floats 2.9 units above the root, not the zone.
            return new WayGoal
            {
                Position = new Vector3(zone.center.x, zone.min.y, zone.center.z),
                MarkerPosition = root.position + Vector3.up * 2.9f,
                ArrivalRadius = 0.6f,
                InRange = () => machine != null && machine.PlayerInZone,
                Highlight = Renderers(root, model != null ? model : root),
                Busy = !bestFree
            };
        }

        static WayGoal? StoreCounter()
        {
            // Only the first counter found is used, and Busy stays at its default.
            var counter = Object.FindAnyObjectByType<StorefrontCounterInteraction>();
            if (counter == null) return null;
            var zone = ZoneBounds(counter);
            return new WayGoal
            {
                Position = new Vector3(zone.center.x, zone.min.y, zone.center.z),
                MarkerPosition = new Vector3(zone.center.x, zone.min.y + 2.4f, zone.center.z),
                ArrivalRadius = 0.8f,
                InRange = () => counter != null && counter.PlayerInRange,
                Highlight = CounterRenderers(counter, zone)
            };
        }

        static WayGoal? Kiosk()
        {
            var position = PlayerPosition();
            PollingKioskStation best = null;
            bool bestFree = false;
            float bestSqr = float.MaxValue;
            foreach (var station in Object.FindObjectsByType<PollingKioskStation>(FindObjectsInactive.Exclude))
            {
                // A null HeldByOther hook counts every kiosk as free unless ForceAllBusy is set.
                bool free = !ForceAllBusy && (PollingKioskStation.HeldByOther == null
                    || !PollingKioskStation.HeldByOther(station));
                float sqr = (station.transform.position - position).sqrMagnitude;
                if ((free && !bestFree) || (free == bestFree && sqr < bestSqr))
                {
                    best = station;
                    bestFree = free;
                    bestSqr = sqr;
                }
            }
            if (best == null) return null;

            var kiosk = best;
            var zone = ZoneBounds(kiosk);
            return new WayGoal
            {
                Position = new Vector3(zone.center.x, zone.min.y, zone.center.z),
                MarkerPosition = new Vector3(zone.center.x, zone.min.y + 2.4f, zone.center.z),
                ArrivalRadius = 0.5f,
                InRange = () => kiosk != null && kiosk.PlayerInRange,
                Highlight = KioskScreen(kiosk),
                Busy = !bestFree
            };
        }

        static WayGoal? Seat()
        {
            var seating = Object.FindAnyObjectByType<TheaterSeating>();
            if (seating == null) return null;

            var position = PlayerPosition();
            int best = -1;
            bool bestFree = false;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < seating.SeatCount; i++)
            {
                // Seats that TryGetSeat rejects are skipped, so best stays -1 when none resolve
                // and the goal is null.
                if (!seating.TryGetSeat(i, out var candidate)) continue;
                // As with kiosks, a null SeatTakenByOther hook counts each seat as free.
                bool free = !ForceAllBusy && (TheaterSeating.SeatTakenByOther == null
                    || !TheaterSeating.SeatTakenByOther(i));
                // Distance is taken from the stand point, the same point the goal sends the player
                // to.
                float sqr = (candidate.standPoint - position).sqrMagnitude;
                if ((free && !bestFree) || (free == bestFree && sqr < bestSqr))
                {
                    best = i;
                    bestFree = free;
                    bestSqr = sqr;
                }
            }
            if (best < 0 || !seating.TryGetSeat(best, out var chosen)) return null;

            // Copied so the lambda captures a fixed index; InRange is true only while the seat
            // nearest the player is this one.
            int index = best;
            return new WayGoal
            {
                Position = chosen.standPoint,
                MarkerPosition = chosen.sitPoint + Vector3.up * 1.5f,
                ArrivalRadius = 0.5f,
                InRange = () => seating != null && seating.NearestSeat(PlayerPosition()) == index,
                Highlight = null,
                Busy = !bestFree
            };
        }

        // ----- Helpers ---------------------------------------------------

        static Bounds ZoneBounds(Component component)
        {
            var collider = component.GetComponent<Collider>();
            // Without a collider, the zone is a one-unit cube around the transform, so min.y sits
            // half a unit below it.
            return collider != null
                ? collider.bounds
                : new Bounds(component.transform.position, Vector3.one);
        }

        static Renderer[] Renderers(Object key, Transform under)
        {
            // The key is the machine root while renderers come from under the Model child, and
            // only active renderers are collected.
            if (!rendererCache.TryGetValue(key, out var renderers))
            {
                renderers = under.GetComponentsInChildren<Renderer>(false);
                rendererCache[key] = renderers;
            }
            return renderers;
        }

        /// <summary>The kiosk's screen: a sibling named SM_Pod_Screen_N, where
        /// N counts from the letter at the end of the kiosk's name (A = 0).</summary>
        static Renderer[] KioskScreen(PollingKioskStation kiosk)
        {
            if (rendererCache.TryGetValue(kiosk, out var renderers)) return renderers;

            renderers = System.Array.Empty<Renderer>();
            var parent = kiosk.transform.parent;
            string name = kiosk.name;
            if (parent != null && name.Length > 0)
            {
                // The last character of the name, upper-cased, minus 'A' gives the screen number:
                // "Kiosk_b" becomes 'B' minus 'A', which is 1, so the lookup is SM_Pod_Screen_1.
                int index = char.ToUpperInvariant(name[name.Length - 1]) - 'A';
                var screen = parent.Find("SM_Pod_Screen_" + index);
                if (screen != null)
                    renderers = screen.GetComponentsInChildren<Renderer>(false);
            }
            // An empty result is cached as well, so a missing screen is not searched for again
            // until the next scene load.
            rendererCache[kiosk] = renderers;
            return renderers;
        }

        /// <summary>The counter desk and monitor meshes that overlap the
        /// counter's interaction zone.</summary>
        static Renderer[] CounterRenderers(Component counter, Bounds zone)
        {
            if (rendererCache.TryGetValue(counter, out var renderers)) return renderers;

            var found = new List<Renderer>();
            foreach (var mesh in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
            {
                string name = mesh.name;
                // Every active MeshRenderer in the scene is checked once per counter per scene
                // load. Prefixes compare case-sensitively, and a mesh's world bounds must
                // intersect the zone.
                if ((name.StartsWith("SM_Fixture_CounterDesk") || name.StartsWith("monitor"))
                    && zone.Intersects(mesh.bounds))
                    found.Add(mesh);
            }
            renderers = found.ToArray();
            rendererCache[counter] = renderers;
            return renderers;
        }
    }
}
