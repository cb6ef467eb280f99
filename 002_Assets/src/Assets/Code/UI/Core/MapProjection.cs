using UnityEngine;

namespace Eltedor.UI.Core
{
    /// <summary>Maps the floor plan (world x, z) onto a map image: the rectangle from <c>worldMin</c> to
    /// <c>worldMax</c> becomes 0..1 on each axis, u growing with x and v with z (north up).</summary>
    public readonly struct MapProjection
    {
        readonly Vector2 min;
        readonly Vector2 size;

        public MapProjection(Vector2 worldMin, Vector2 worldMax)
        {
            min = worldMin;
            size = new Vector2(Mathf.Max(1e-4f, worldMax.x - worldMin.x), Mathf.Max(1e-4f, worldMax.y - worldMin.y));
        }

        /// <summary>A world point's place on the map (outside 0..1 when it lies off the plan).</summary>
        public Vector2 ToUv(Vector2 worldXZ) => new Vector2((worldXZ.x - min.x) / size.x, (worldXZ.y - min.y) / size.y);
    }
}
