// Stand-in for UI Toolkit's vector drawing: MeshGenerationContext (what generateVisualContent gets: the element
// and its painter) and Painter2D, which records its path commands and their settings, one text line each
// ("MoveTo (0.00, 1.00)", "Stroke width 4 RGBA(...) Round Round", "Fill RGBA(...)"), on the element at the
// panel's repaint. Nothing is tessellated or drawn.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }

    public enum LineCap { Butt, Round }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }

        public Painter2D painter2D { get; }
    }

    public class Painter2D
    {
        internal readonly List<string> commands = new List<string>();

        internal Painter2D() { }

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        public void BeginPath() => commands.Add("BeginPath");

        public void MoveTo(Vector2 pos) => commands.Add("MoveTo " + Point(pos));

        public void LineTo(Vector2 pos) => commands.Add("LineTo " + Point(pos));

        public void ClosePath() => commands.Add("ClosePath");

        /// <summary>Strokes the current path with the line settings as they are now.</summary>
        public void Stroke()
            => commands.Add($"Stroke width {lineWidth.ToString(CultureInfo.InvariantCulture)} {strokeColor} {lineJoin} {lineCap}");

        /// <summary>Fills the current path with the fill colour as it is now.</summary>
        public void Fill() => commands.Add("Fill " + fillColor);

        static string Point(Vector2 p)
            => "(" + p.x.ToString("F2", CultureInfo.InvariantCulture) + ", " + p.y.ToString("F2", CultureInfo.InvariantCulture) + ")";
    }
}
