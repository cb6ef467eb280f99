// Stand-in for UnityEngine.AI's NavMesh queries (NavMesh.SamplePosition, NavMesh.CalculatePath, NavMesh.AllAreas),
// NavMeshPath (corners, status), NavMeshHit (position) and NavMeshPathStatus. There is no baked mesh: the
// walkable floor is the top of any solid (non-trigger) collider that faces up (at most 45° from level), found
// with Physics.Raycast straight down. SamplePosition answers the floor point nearest the given one within
// maxDistance, looking along the vertical through it; CalculatePath answers the straight line between the floor
// under its two ends (nothing is routed around), and no path when either end has no floor within half a metre.
// Area masks are accepted and not told apart.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = Array.Empty<Vector3>();

        public NavMeshPath() { }

        /// <summary>The path's corners, start to end (a copy, as Unity returns).</summary>
        public Vector3[] corners => (Vector3[])points.Clone();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        const float WalkableNormalY = 0.7071f;   // 45°, Unity's default agent slope
        const float EndTolerance = 0.5f;
        const float LongestReach = 1000f;

        static readonly RaycastHit[] hits = new RaycastHit[64];

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!(maxDistance >= 0f)) return false;
            float reach = Mathf.Min(maxDistance, LongestReach);
            int count = Physics.RaycastNonAlloc(sourcePosition + Vector3.up * reach, Vector3.down, hits, 2f * reach,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (hits[i].normal.y < WalkableNormalY) continue;
                float away = Mathf.Abs(hits[i].point.y - sourcePosition.y);
                if (away > reach || away >= best) continue;
                best = away;
                hit.position = hits[i].point;
            }
            return best < float.MaxValue;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (!SamplePosition(sourcePosition, out NavMeshHit from, EndTolerance, areaMask)
                || !SamplePosition(targetPosition, out NavMeshHit to, EndTolerance, areaMask))
            {
                path.points = Array.Empty<Vector3>();
                path.status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            path.points = new[] { from.position, to.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
