/*
 * Geometry helpers for a placement modeled as a unit quad in local space, whose four corners are
 * kept in the shared public Corners array at x and y of ±0.5 and z of 0. GetSamplePoints lays a
 * grid of cell-centre points over that quad, bends them through BendPoint and RemapRange when
 * asked, and moves them to world space. Normal, facing ratio, screen area and visibility tests
 * project the same corners through a camera, so editing Corners changes every result here. The
 * angle helpers work in degrees.
 */
using UnityEngine;

namespace GarveBex
{
  public static class PlacementGeometry
  {
    public static Vector3[] GetSamplePoints(
        Camera camera,
        BeldenixPlacement beldenix,
        int meshResolutionHeight,
        int meshResolutionWidth)
    {
      return GetSamplePoints(
          camera, beldenix, meshResolutionHeight, meshResolutionWidth, null);
    }

    public static Vector3[] GetSamplePoints(
        Camera camera,
        BeldenixPlacement beldenix,
        int meshResolutionHeight,
        int meshResolutionWidth,
        Vector3[] arrayToUse)
    {
      // With the corner order used here, a runs from (0.5,0.5,0) to (-0.5,0.5,0), giving (-1,0,0),
      // and b runs down to (0.5,-0.5,0), giving (0,-1,0), so Corners[0] plus fractions of a and b
      // covers the whole quad.
      var a = Corners[1] - Corners[0];
      var b = Corners[2] - Corners[0];

      // A caller's buffer is reused only when its length equals height times width exactly;
      // otherwise a fresh array is made, and a zero resolution yields an empty array.
      var pointsToAllocate = meshResolutionHeight * meshResolutionWidth;
      Vector3[] results;
      if (arrayToUse != null && arrayToUse.Length == pointsToAllocate)
        results = arrayToUse;
      else
        results = new Vector3[pointsToAllocate];

      var pointIndex = 0;
      for (var i = 0; i < meshResolutionHeight; i++)
      {
        // Offsetting by half a cell samples cell centres, so with height 2 the rows sit at k =
        // 0.25 and 0.75 and never on the quad's edge.
        var k = (i + 0.5f) / meshResolutionHeight;
        for (var j = 0; j < meshResolutionWidth; j++)
        {
          var l = (j + 0.5f) / meshResolutionWidth;
          // Example: l = 0.25 and k = 0.25 give (0.5,0.5,0) + (-0.25,0,0) + (0,-0.25,0) =
          // (0.25,0.25,0).
          var p = a * l + Corners[0] + b * k;

          // Only a positive bend amount bends; zero or negative leaves the grid flat.
          if (beldenix.meshBendAmount > 0f)
          {
            p = BendPoint(
                p,
                beldenix.meshBendAmount,
                beldenix.meshBendAxis,
                beldenix.meshBendDirection);
          }

          // Bending happens in local units before the transform, so object scale and rotation
          // apply to the curved surface.
          results[pointIndex] = beldenix.transform.TransformPoint(p);
          pointIndex++;
        }
      }

      return results;
    }

    public static bool IsPointVisible(
        Camera camera,
        BeldenixPlacement beldenix,
        Vector3 point,
        RaycastHit[] hits)
    {
      // For overlays the point is taken as pixel coordinates and checked against the camera's
      // pixel rectangle, upper edges excluded.
      if (beldenix.IsOverlay())
      {
        return (point.x >= 0 &&
            point.x < camera.pixelWidth &&
            point.y >= 0 &&
            point.y < camera.pixelHeight);
      }

      // Orthographic cameras test the world point in viewport space over [0,1); perspective
      // cameras fall through and report every point visible.
      if (camera.orthographic)
      {
        var viewport = camera.WorldToViewportPoint(point);

        return viewport.x >= 0 &&
            viewport.x < 1 &&
            viewport.y >= 0 &&
            viewport.y < 1;
      }

      return true;
    }

    /// <summary>
    /// Remaps a value from origin range to destination range.
    /// Example: if value 100 is between [0, 100] and we want it to be converted
    /// to same relative value in the range [0, 50] then you can call
    ///   RemapRange(0, 100, 0, 50, 100) -> 50
    /// </summary>
    /// <param name="originRangeStart">The lower bound of the value's current range.</param>
    /// <param name="originRangeEnd">The upper bound of the value's current range.</param>
    /// <param name="destinationRangeStart">The lower bound of the value's destination range.</param>
    /// <param name="destinationRangeEnd">The upper bound of the value's destination range.</param>
    /// <param name="value">value to transform into another range.</param>
    /// <example>
    /// <code>
    /// float Example(){
    ///     return RemapRange(0, 100, 0, 50, 100);
    /// }
    /// </code>
    /// </example>
    /// <returns>value transformed in relation to range values.</returns>
    public static float RemapRange(
        float originRangeStart,
        float originRangeEnd,
        float destinationRangeStart,
        float destinationRangeEnd,
        float value)
    {
      // InverseLerp clamps to [0,1], so values outside the origin range land on the destination's
      // ends.
      var relativeValue = Mathf.InverseLerp(
          originRangeStart,
          originRangeEnd,
          value);

      return Mathf.Lerp(
          destinationRangeStart,
          destinationRangeEnd,
          relativeValue);
    }

    public static Vector3 BendPoint(
        Vector3 point,
        float bendAmount,
        Beldenix.BendAxis bendAxis,
        Beldenix.BendDirection bendDirection)
    {
      // Bend amounts 0 to 10 shrink the radius from 5 to 0.31830987, and clamping keeps larger
      // amounts at the smallest radius. Since the quad is one unit wide, angle = 1/radius is the
      // arc it spans: 0.2 radians at amount 0, about 3.1416 at amount 10.
      var radius = RemapRange(
          0f,
          10f,
          5f,
          0.31830987f,
          bendAmount);
      var angle = 1f / radius;
      var cos = 0f;

      if (bendAxis == Beldenix.BendAxis.Y)
      {
        // The local coordinate across the bend axis, -0.5 to 0.5, becomes an angle from -angle/2
        // to angle/2. Example at amount 0: radius 5, angle 0.2, x = 0.5 gives 0.1 radians and a
        // new x of 5·sin(0.1) ≈ 0.499.
        cos = RemapRange(
            -0.5f,
            0.5f,
            -angle / 2f,
            angle / 2f,
            point.x);

        point.x = Mathf.Sin(cos) * radius;
      }
      else
      {
        cos = RemapRange(
            -0.5f,
            0.5f,
            -angle / 2f,
            angle / 2f,
            point.y);

        point.y = Mathf.Sin(cos) * radius;
      }

      // Depth is radius·(1 − cos), zero at the centre line and largest at the edges, about 0.025
      // in the example above; any incoming z is overwritten, and Concave flips the sign.
      point.z =
        (radius - Mathf.Cos(cos) * radius) *
        (bendDirection == Beldenix.BendDirection.Concave ? -1 : 1);

      return point;
    }

    public static Vector3 GetNormal(GameObject gameObject)
    {
      // a runs along the top edge and b along the diagonal from top-left to bottom-right; with an
      // identity transform Cross(b, a) is (0,0,-1), local negative z.
      var a = gameObject.transform.TransformPoint(Corners[1]) -
          gameObject.transform.TransformPoint(Corners[0]);

      var b = gameObject.transform.TransformPoint(Corners[2]) -
          gameObject.transform.TransformPoint(Corners[1]);

      return Vector3.Cross(b, a).normalized;
    }

    /// <summary>
    /// Returns a value of at most 1, where values closer to 1 would
    /// mean that the GameObject is closer to face the Camera.
    /// </summary>
    public static float GetFacingRatio(Camera camera, GameObject gameObject)
    {
      // Vector3.Angle gives 0 to 180 degrees, so the ratio is 1 when facing, 0 edge-on and down to
      // -1 when facing away.
      var a = Vector3.Angle(
          GetNormal(gameObject),
          camera.transform.position - gameObject.transform.position);

      return 1 - (a / 90f);
    }

    public static float GetScreenArea(
        Camera camera,
        GameObject gameObject,
        Vector3[] screenPoints)
    {
      // The caller's screenPoints needs at least four slots and receives the clamped corner
      // projections; clamping counts only the on-screen part, and the depth is dropped, so corners
      // behind the camera are not excluded.
      for (var i = 0; i < 4; i++)
      {
        var screenPoint = (Vector2)camera.WorldToScreenPoint(
            gameObject.transform.TransformPoint(Corners[i]));

        screenPoint.x = Mathf.Clamp(screenPoint.x, 0, camera.pixelWidth);
        screenPoint.y = Mathf.Clamp(screenPoint.y, 0, camera.pixelHeight);

        screenPoints[i] = screenPoint;
      }

      // Shoelace areas of triangles (0,1,2) and (1,3,2), which split the quad along its diagonal;
      // a quad clamped to a 1920×1080 view gives 1920·1080.
      return
        0.5f * Mathf.Abs(
            (screenPoints[0].x) * (screenPoints[1].y - screenPoints[2].y) +
            (screenPoints[1].x) * (screenPoints[2].y - screenPoints[0].y) +
            (screenPoints[2].x) * (screenPoints[0].y - screenPoints[1].y))
        + 0.5f * Mathf.Abs(
            (screenPoints[1].x) * (screenPoints[3].y - screenPoints[2].y) +
            (screenPoints[3].x) * (screenPoints[2].y - screenPoints[1].y) +
            (screenPoints[2].x) * (screenPoints[1].y - screenPoints[3].y));
    }

    public static bool IsObjectVisible(Camera camera, GameObject gameObject)
    {
      // Any one corner on screen is enough; the pivot is tried last, so a quad spanning the view
      // with corners and centre all outside reports false.
      foreach (var cornerPoint in Corners)
        if (IsScreenPointVisible(camera, gameObject.transform.TransformPoint(cornerPoint)))
          return true;

      return IsScreenPointVisible(camera, gameObject.transform.position);
    }

    public static bool IsScreenPointVisible(Camera camera, Vector3 point)
    {
      var screenPoint = camera.WorldToScreenPoint(point);

      // A positive z puts the point in front of the camera; the x and y limits exclude the right
      // and top edges.
      return screenPoint.z > 0 &&
          screenPoint.x >= 0 &&
          screenPoint.y >= 0 &&
          screenPoint.x < camera.pixelWidth &&
          screenPoint.y < camera.pixelHeight;
    }

    /// <summary>
    /// Both angles go to [0,360) and B is shifted by a full turn so the result lies in [-180,180];
    /// example A = 350, B = 10: diff −340, B becomes 370, result 20.
    /// </summary>
    public static float DeltaAngle(float angleA, float angleB)
    {
      angleA = NormalizeAngle(angleA);
      angleB = NormalizeAngle(angleB);

      var diff = angleB - angleA;

      if (diff > 180)
      {
        angleB -= 360;
      }
      else if (diff < -180)
      {
        angleB += 360;
      }

      return angleB - angleA;
    }

    public static float NormalizeAngle(float angle)
    {
      // Repeated full turns are added or removed, so −30 becomes 330 and 720 becomes 0.
      while (angle < 0)
        angle += 360;
      while (angle >= 360)
        angle -= 360;
      return angle;
    }

    /// <summary>
    /// The corner points of the content in local space.
    /// </summary>
    public static Vector3[] Corners = new Vector3[4]
    {
            new Vector3(0.5f,  0.5f,  0f),
            new Vector3(-0.5f,  0.5f,  0f),
            new Vector3(0.5f, -0.5f,  0f),
            new Vector3(-0.5f, -0.5f,  0f)
    };
  }
}
