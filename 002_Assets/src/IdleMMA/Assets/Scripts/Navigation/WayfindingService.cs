using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.Navigation
{
    /// <summary>
    /// A destination, expressed as the ways of reaching it rather than as a coordinate.
    ///
    /// A position goes stale as soon as its scene unloads, so <see cref="Resolve"/> answers with
    /// the goal inside the destination's own scene, and with nothing at all while that goal
    /// cannot be found.
    /// </summary>
    public sealed class WayTarget
    {
        /// <summary>
        /// Which scene this destination is in. The route toward it goes through the doorways of
        /// the scenes in between.
        /// </summary>
        public string SceneName;

        /// <summary>
        /// The goal inside the destination's scene. Returns null while the destination is not
        /// reachable from here.
        /// </summary>
        public Func<WayGoal?> Resolve;

        /// <summary>
        /// True for a destination a player chose, so arriving clears it. Waypoints the game sets
        /// up itself stay until they are replaced.
        /// </summary>
        public bool ClearOnArrival;

        public string Label;

        /// <summary>
        /// Whether this is a destination a player chose rather than a waypoint the game set up.
        /// Keyed on <see cref="ClearOnArrival"/>, since nothing else distinguishes the two.
        /// </summary>
        public bool IsMapDestination => ClearOnArrival;

        public WayTarget(string sceneName, Func<WayGoal?> resolve,
                         bool clearOnArrival = false, string label = null)
        {
            SceneName = sceneName;
            Resolve = resolve;
            ClearOnArrival = clearOnArrival;
            Label = label;
        }
    }

    /// <summary>
    /// Routes the player to the active destination, through the doorway of each scene between
    /// here and it, and keeps the path, the remaining distance and the arrival state up to date.
    ///
    /// One service rather than one component per scene, because the route has to survive exactly
    /// the event that destroys everything else — a scene load.
    /// </summary>
    public sealed class WayfindingService : MonoBehaviour
    {
        const float RefreshSeconds = 0.25f;
        const float GoalSampleRadius = 3f;
        const float StartSampleRadius = 2f;

        public static WayfindingService Instance { get; private set; }

        public WayTarget Target { get; private set; }
        public bool HasGoal { get; private set; }
        public WayGoal Goal { get; private set; }
        public IReadOnlyList<Vector3> Corners => corners;
        public float DistanceRemaining { get; private set; }
        public bool Arrived { get; private set; }

        /// <summary>Bumped every time the route is rebuilt, so anything drawing it can cache.</summary>
        public int PathVersion { get; private set; }

        public Transform Player => player != null ? player.transform : null;

        readonly List<Vector3> corners = new();
        NavMeshPath path;
        BoxerMovement player;
        static readonly Dictionary<LobbyDoorway, Renderer[]> doorRenderers = new();
        BoxerMovement occludersOf;
        Renderer[] playerRenderers;
        float nextRefresh;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            path = new NavMeshPath();
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Every doorway just went with its scene.
            doorRenderers.Clear();
            player = null;

            // A destination the player chose is dropped with the scene. A waypoint the game set
            // up survives the load and is routed again from the new scene.
            if (Target != null && Target.IsMapDestination)
            {
                Target = null;
            }

            ResetRoute();
            nextRefresh = 0f;
        }

        /// <summary>
        /// Takes the resolver rather than a position. A position goes stale the instant its scene
        /// unloads, and the doorway is the one fact about it that does not.
        /// </summary>
        public void SetDestination(WayTarget target)
        {
            Target = target;
            ResetRoute();
            nextRefresh = 0f;
        }

        public void Clear()
        {
            Target = null;
            ResetRoute();
        }

        /// <summary>Recompute now rather than on the next refresh tick, e.g. the frame a panel opens.</summary>
        public void RefreshNow() => nextRefresh = 0f;

        void ResetRoute()
        {
            HasGoal = false;
            Goal = default;
            Arrived = false;
            DistanceRemaining = 0f;

            if (corners.Count > 0)
            {
                corners.Clear();
                PathVersion++;
            }

            TargetHighlight.Clear();
        }

        void Update()
        {
            if (Target == null)
            {
                return;
            }

            // There is no player during the load; drawing a route to where the player *was* is
            // worse than drawing none.
            if (UI.TransitionController.IsBusy)
            {
                ResetRoute();
                return;
            }

            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + RefreshSeconds;
            Refresh();
        }

        void Refresh()
        {
            if (player == null)
            {
                player = FindAnyObjectByType<BoxerMovement>();
            }

            string here = SceneManager.GetActiveScene().name;

            // The way toward the destination: the goal itself in its own scene, otherwise the
            // doorway to the next scene on the route. Null when there is no route or no doorway.
            string next = UI.Core.SceneRouteGraph.NextScene(here, Target.SceneName);
            WayGoal? step = null;

            if (player != null && next != null)
            {
                step = next == here
                    ? Target.Resolve?.Invoke()
                    : DoorwayGoal(next);
            }

            // A destination the player chose with no way toward it is dropped rather than kept
            // claiming a route that does not exist.
            if (player != null && !step.HasValue && Target.IsMapDestination)
            {
                Clear();
                return;
            }

            if (player == null || !step.HasValue)
            {
                ResetRoute();
                return;
            }

            WayGoal goal = step.Value;
            HasGoal = true;
            Goal = goal;
            TargetHighlight.Set(goal.Highlight);
            RefreshPlayerOccluders();

            Vector3 from = player.transform.position;
            Vector3 to = goal.Position;

            Vector3 flat = from - to;
            flat.y = 0f;

            bool atGoal = goal.InRange != null && goal.InRange.Invoke();
            Arrived = atGoal || flat.magnitude <= Mathf.Max(0.1f, goal.ArrivalRadius);

            if (Arrived && Target.ClearOnArrival)
            {
                // A destination a player picked stops standing here. A waypoint the game sets up
                // stays visible on arrival.
                Clear();
                return;
            }

            ComputePath(from, to);
        }

        void RefreshPlayerOccluders()
        {
            bool changed = occludersOf != player || playerRenderers == null;

            if (!changed)
            {
                foreach (Renderer r in playerRenderers)
                {
                    if (r == null)
                    {
                        changed = true;
                        break;
                    }
                }
            }

            if (!changed)
            {
                return;
            }

            occludersOf = player;
            playerRenderers = player.GetComponentsInChildren<Renderer>();
            TargetHighlight.SetOccluders(playerRenderers);
        }

        void ComputePath(Vector3 from, Vector3 to)
        {
            corners.Clear();
            DistanceRemaining = 0f;

            // A goal that has no path on the NavMesh still gets *a* line — straight at it.
            if (NavMesh.SamplePosition(from, out NavMeshHit fromHit, StartSampleRadius, NavMesh.AllAreas)
                && NavMesh.SamplePosition(to, out NavMeshHit toHit, GoalSampleRadius, NavMesh.AllAreas)
                && NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, path)
                && path.status != NavMeshPathStatus.PathInvalid)
            {
                corners.AddRange(path.corners);
            }
            else
            {
                corners.Add(from);
                corners.Add(to);
            }

            for (int i = 1; i < corners.Count; i++)
            {
                DistanceRemaining += Vector3.Distance(corners[i - 1], corners[i]);
            }

            PathVersion++;
        }

        static WayGoal? DoorwayGoal(string sceneName)
        {
            return DoorwayGoal(FindDoorway(sceneName));
        }

        /// <summary>
        /// Where to walk to reach the scene this door opens, and what to glow when there.
        ///
        /// The goal stands at the foot of the door's own collider, because that is the trigger
        /// the scene transition actually fires on; the marker floats above its top.
        /// </summary>
        public static WayGoal? DoorwayGoal(LobbyDoorway door)
        {
            if (door == null)
            {
                return null;
            }

            Collider c = door.GetComponent<Collider>();
            Bounds b = c != null ? c.bounds : new Bounds(door.transform.position, Vector3.one * 2f);

            Vector3 standHere = new(b.center.x, b.min.y, b.center.z);
            Vector3 pointAt = new(b.center.x, b.max.y + 0.5f, b.center.z);

            return new WayGoal
            {
                Position = standHere,
                MarkerPosition = pointAt,
                ArrivalRadius = 1.2f,
                InRange = () => door != null && door.PlayerInRange,
                Highlight = CachedDoorRenderers(door, b),
                IsDoorway = true,
            };
        }

        public static LobbyDoorway FindDoorway(string sceneName)
        {
            foreach (LobbyDoorway d in FindObjectsByType<LobbyDoorway>(FindObjectsInactive.Exclude))
            {
                if (d.TargetSceneName == sceneName)
                {
                    return d;
                }
            }

            return null;
        }

        static Renderer[] CachedDoorRenderers(LobbyDoorway door, Bounds volume)
        {
            if (!doorRenderers.TryGetValue(door, out Renderer[] list))
            {
                list = DoorRenderers(volume);
                doorRenderers[door] = list;
            }

            return list;
        }

        /// <summary>
        /// The panel behind a doorway, so it can be lit.
        ///
        /// Found by looking for small mesh renderers that overlap the doorway and are named like
        /// one, because nothing else connects the two; matching on position alone would light
        /// the floor and the wall behind.
        /// </summary>
        static Renderer[] DoorRenderers(Bounds volume)
        {
            Bounds wider = volume;
            wider.Expand(1f);

            var found = new List<Renderer>();
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsInactive.Exclude))
            {
                if (r is not MeshRenderer || r.name.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Bounds rb = r.bounds;
                if (rb.size.magnitude < 8f && wider.Intersects(rb))
                {
                    found.Add(r);
                }
            }

            return found.ToArray();
        }
    }
}
