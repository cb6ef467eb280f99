/*
 * Draws a route as a polyline over the full area of its parent UI element, without taking pointer
 * input. SetRoute projects each corner's x and z onto map coordinates with MapProjection, stores
 * them, and requests a repaint. On repaint the line is drawn twice: first a wider dark casing,
 * then the coloured line on top.
 */
using System.Collections.Generic;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Navigation
{
    // Path line on the fullscreen map.
    public sealed class MapRouteElement : VisualElement
    {
        /// <summary>
        /// Holds projected points as fractions of the content rect, with y pointing up.
        /// </summary>
        private readonly List<Vector2> uvs = new List<Vector2>();

        public float LineWidth { get; set; } = 4f;
        public Color LineColor { get; set; } = new Color(0.949f, 0.761f, 0.188f, 1f);
        public Color CasingColor { get; set; } = new Color(0.024f, 0.027f, 0.039f, 0.85f);
        /// <summary>
        /// Counts stored points; fewer than two draws nothing.
        /// </summary>
        public int PointCount => uvs.Count;

        public MapRouteElement()
        {
            pickingMode = PickingMode.Ignore;
            // Absolute, stretched to all four edges of the parent.
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            generateVisualContent += Draw;
        }

        public void SetRoute(IReadOnlyList<Vector3> corners, MapProjection projection)
        {
            uvs.Clear();
            if (corners != null)
                foreach (var c in corners)
                    uvs.Add(projection.ToUv(new Vector2(c.x, c.z)));
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            if (uvs.Count < 2 || r.width <= 0f || r.height <= 0f) return;
            var p = ctx.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            // The casing is drawn first and 4 px wider, leaving a 2 px border visible on each side
            // of the line.
            Stroke(p, r, LineWidth + 4f, CasingColor);
            Stroke(p, r, LineWidth, LineColor);
        }

        private void Stroke(Painter2D p, Rect r, float width, Color color)
        {
            p.lineWidth = width;
            p.strokeColor = color;
            p.BeginPath();
            for (int i = 0; i < uvs.Count; i++)
            {
                // Flips v because UI Toolkit y grows downward. On a 400×200 rect, uv (0.5, 0.25)
                // maps to (200, 150).
                var pt = new Vector2(uvs[i].x * r.width, (1f - uvs[i].y) * r.height);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.Stroke();
        }
    }
}
