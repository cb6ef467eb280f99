using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Eltedor.Navigation
{
    // Builds a WayTarget for each kind of map marker.
    public static class MapDestinations
    {
        private const float AreaArrival = 1.6f;
        private const float PointArrival = 1.2f;
        private const float MarkerHeight = 2.2f;

        // Furthest NavMesh search distance around a picked map point.
        private const float FloorPickTolerance = 1.5f;

        public static WayTarget ToZone(SceneMapData.Zone zone)
        {
            // Areas are big; stop a little short of the exact anchor.
            return ToPoint(zone.label, zone.anchor, AreaArrival);
        }

        // A single marked spot (the player's own marker, a station, ...).
        public static WayTarget ToPoint(string label, Vector3 floor, float arrival = PointArrival)
        {
            var goal = new WayGoal { Position = floor, MarkerPosition = floor + Vector3.up * MarkerHeight, ArrivalRadius = arrival };
            string scene = SceneManager.GetActiveScene().name;
            return new WayTarget(scene, () => goal, true, label);
        }

        // A doorway leading to another scene: the goal is resolved from the doorway itself.
        public static WayTarget ToDoor(SceneMapData.Door door)
        {
            string target = door.targetScene;
            string scene = SceneManager.GetActiveScene().name;
            return new WayTarget(scene,
                () => WayfindingService.DoorwayGoal(WayfindingService.FindDoorway(target)),
                true, door.label + " DOOR");
        }

        // Maps a point on the map to a nearby NavMesh floor spot — the point itself when it is
        // already floor.
        public static bool TryFloorAt(SceneMapData map, Vector2 xz, out Vector3 floor)
        {
            floor = default;
            float best = float.MaxValue;
            // Probe every metre across the map's height range.
            float lowY = map.minY - 0.5f;
            float highY = Mathf.Max(lowY, map.maxY + 0.5f);
            for (float y = lowY; y <= highY + 0.01f; y += 1f)
            {
                if (!NavMesh.SamplePosition(new Vector3(xz.x, y, xz.y), out var hit, FloorPickTolerance, NavMesh.AllAreas))
                    continue;
                float cost = new Vector2(hit.position.x - xz.x, hit.position.z - xz.y).sqrMagnitude
                    + 0.01f * Mathf.Abs(hit.position.y - y);
                if (cost >= best) continue;
                best = cost;
                floor = hit.position;
            }
            return best < FloorPickTolerance * FloorPickTolerance;
        }
    }
}
