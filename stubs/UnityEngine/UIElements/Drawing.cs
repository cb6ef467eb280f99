// Stand-in for UI Toolkit's vector drawing: MeshGenerationContext (what generateVisualContent gets: the element
// and its painter) and Painter2D, which keeps its line and fill settings as set; its path commands do nothing.
// Nothing is tessellated or drawn.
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
        internal Painter2D() { }

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        public void BeginPath() { }

        public void MoveTo(Vector2 pos) { }

        public void LineTo(Vector2 pos) { }

        public void ClosePath() { }

        public void Stroke() { }

        public void Fill() { }
    }
}
