// Stand-in for UnityEngine.Plane and UnityEngine.GeometryUtility: a camera's six frustum planes and the
// test of a bounding box against them, done for real (the game culls by them).
using System;

namespace UnityEngine
{
    /// <summary>A plane: a unit normal and the signed distance of the origin along it (points p with Dot(normal, p) + distance = 0).</summary>
    public struct Plane
    {
        Vector3 normalValue;
        float distanceValue;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normalValue = inNormal.normalized;
            distanceValue = -Vector3.Dot(normalValue, inPoint);
        }

        public Vector3 normal { get => normalValue; set => normalValue = value; }

        /// <summary>Positive on the side the normal points to.</summary>
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normalValue, point) + distanceValue;

        public override string ToString() => $"(normal:{normalValue}, distance:{distanceValue})";
    }

    public static class GeometryUtility
    {
        /// <summary>The camera's frustum planes, normals pointing inward, in Unity's order: left, right, bottom, top, near, far.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            if (camera == null) throw new NullReferenceException("camera is null");
            return camera.FrustumPlanes();
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Array.Copy(CalculateFrustumPlanes(camera), planes, 6);
        }

        /// <summary>True when the box is inside or crosses every plane: false only when it lies wholly behind one.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
