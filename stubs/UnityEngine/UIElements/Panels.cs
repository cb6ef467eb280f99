// Stand-in for UI Toolkit's runtime panels: PanelSettings (an asset; one panel per PanelSettings, ordered
// by its sortingOrder), the panel (its root, focus controller and scheduler, updated once a frame after
// LateUpdate on real time, then repainted: generateVisualContent of the elements marked dirty; Pick),
// RuntimePanelUtils (screen and world points to panel points), and UIDocument (OnEnable builds its root from
// visualTreeAsset and puts it on its PanelSettings' panel, in the documents' sortingOrder; OnDisable takes it
// off and drops it). No drawing: targetTexture, clearColor, scaleMode and the text settings are kept as set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize }

    /// <summary>The text settings a panel uses (fonts, sprites); kept, not used.</summary>
    public class PanelTextSettings : ScriptableObject
    {
    }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet;
        public PanelTextSettings textSettings;
        public RenderTexture targetTexture;
        public PanelScaleMode scaleMode;
        public float sortingOrder;
        public bool clearColor;
        public Color colorClearValue;

        Panel runtimePanel;

        /// <summary>Screen point to panel point; null for the default (the panel covers the screen).</summary>
        internal Func<Vector2, Vector2> screenToPanelSpace;

        internal Panel panel => runtimePanel ??= new Panel(this);

        /// <summary>How screen points map onto the panel (for the pointer and RuntimePanelUtils.ScreenToPanel).
        /// A panel drawn into a texture uses it to say where the screen's points land on it, or NaN for nowhere.</summary>
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction)
            => screenToPanelSpace = screentoPanelSpaceFunction;

        internal void DropPanel() => runtimePanel = null;
    }

    public interface IPanel
    {
        FocusController focusController { get; }

        VisualElement Pick(Vector2 point);
    }

    /// <summary>Points on the screen (origin top-left, as UI Toolkit counts) or in the world, as panel points.</summary>
    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => ((Panel)panel).ScreenToPanel(screenPosition);

        /// <summary>Where the camera shows the world point, as a panel point.</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }
    }

    /// <summary>A runtime panel: the documents of one PanelSettings under one root.</summary>
    sealed class Panel : IPanel
    {
        /// <summary>The size a panel has without a target texture: a 1920x1080 screen.</summary>
        static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        readonly List<UIDocument> documents = new List<UIDocument>();
        readonly List<ScheduledItem> items = new List<ScheduledItem>();
        readonly Dictionary<VisualElement, Rect> sentGeometry = new Dictionary<VisualElement, Rect>();
        readonly List<VisualElement> dirty = new List<VisualElement>();

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = settings.name, pickingMode = PickingMode.Ignore, fillsPanel = true };
            visualTree.elementPanel = this;
            Panels.Created(this);
        }

        internal readonly PanelSettings settings;

        internal VisualElement visualTree { get; }

        public FocusController focusController { get; } = new FocusController();

        /// <summary>Live: showing at least one document.</summary>
        internal bool live => documents.Count > 0;

        internal Vector2 size => settings.targetTexture != null ? new Vector2(settings.targetTexture.width, settings.targetTexture.height) : ScreenSize;

        internal void AddDocument(UIDocument document)
        {
            documents.Remove(document);
            documents.Add(document);
            Sort();
        }

        internal void RemoveDocument(UIDocument document)
        {
            documents.Remove(document);
            document.rootVisualElement?.RemoveFromHierarchy();
        }

        /// <summary>Puts the documents' roots under the panel's root in their sortingOrder (stable).</summary>
        internal void Sort()
        {
            var ordered = documents.OrderBy(d => d.sortingOrder).ToList();
            documents.Clear();
            documents.AddRange(ordered);
            for (int i = 0; i < documents.Count; i++) visualTree.HierarchyInsert(i, documents[i].rootVisualElement);
        }

        internal void Attached(VisualElement element)
        {
            foreach (var item in element.waitingItems) Schedule(item);
            element.waitingItems.Clear();
            MarkDirtyRepaint(element);
        }

        internal void Detached(VisualElement element)
        {
            foreach (var item in items.Where(i => i.element == element).ToList())
            {
                items.Remove(item);
                element.waitingItems.Add(item);
            }
            sentGeometry.Remove(element);
            dirty.Remove(element);
            focusController.Detached(element);
        }

        internal void MarkDirtyRepaint(VisualElement element)
        {
            if (element.generateVisualContent != null && !dirty.Contains(element)) dirty.Add(element);
        }

        internal void Schedule(ScheduledItem item)
        {
            item.startMs = -1;
            if (!items.Contains(item)) items.Add(item);
        }

        internal void Unschedule(ScheduledItem item) => items.Remove(item);

        /// <summary>The panel's update: geometry of the roots that fill it, the scheduled items, then the repaint.</summary>
        internal void Update(long nowMs)
        {
            foreach (var root in visualTree.HierarchyChildren.Where(e => e.fillsPanel).ToList())
            {
                Rect now = root.layout;
                if (sentGeometry.TryGetValue(root, out var sent) && sent == now) continue;
                sentGeometry[root] = now;
                root.SendEvent(new GeometryChangedEvent { newRect = now });
            }
            foreach (var item in items.ToList())
            {
                if (!items.Contains(item) || !item.Due(nowMs)) continue;
                items.Remove(item);
                item.Run();
            }
            Repaint();
        }

        /// <summary>Runs generateVisualContent of each dirty element that is displayed; an element under
        /// display:none stays dirty until shown.</summary>
        void Repaint()
        {
            foreach (var element in dirty.ToList())
            {
                if (!element.displayedInHierarchy || !dirty.Remove(element) || element.generateVisualContent == null) continue;
                try { element.generateVisualContent(new MeshGenerationContext(element)); }
                catch (Exception x) { Debug.LogException(x); }
            }
        }

        /// <summary>Screen point (origin top-left) to panel point: the PanelSettings' function when set, then, on a
        /// panel without a target texture, the screen scaled onto the panel's size.</summary>
        internal Vector2 ScreenToPanel(Vector2 screen)
        {
            Vector2 p = settings.screenToPanelSpace != null ? settings.screenToPanelSpace(screen) : screen;
            if (settings.targetTexture != null) return p;
            return new Vector2(p.x * size.x / Screen.width, p.y * size.y / Screen.height);
        }

        /// <summary>The top-most element at the panel point: later children before earlier ones, children before
        /// their parent; elements under display:none are skipped, hidden ones and those with PickingMode.Ignore
        /// are not picked themselves. An element is hit inside its layout rect, placed by its ancestors' layouts.
        /// With no layout pass only the roots that fill the panel have an area, and they ignore picking: Pick
        /// answers null (the point is over no element) unless the game makes such a root pickable, and always
        /// null for a NaN point.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, Vector2.zero, point);

        static VisualElement Pick(VisualElement e, Vector2 origin, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            Rect r = e.layout;
            var at = new Vector2(origin.x + r.x, origin.y + r.y);
            var children = e.HierarchyChildren;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(children[i], at, point);
                if (hit != null) return hit;
            }
            bool inside = point.x >= at.x && point.x < at.x + r.width && point.y >= at.y && point.y < at.y + r.height;
            return inside && e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility != Visibility.Hidden ? e : null;
        }

        internal void Clear()
        {
            foreach (var d in documents.ToList()) RemoveDocument(d);
            items.Clear();
            sentGeometry.Clear();
            dirty.Clear();
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;

        // The live tree, between OnEnable and OnDisable. Its owner is checked because Instantiate copies
        // an engine component's fields as they are: a copy must build its own tree.
        TemplateContainer root;
        UIDocument rootOwner;

        TemplateContainer Root => rootOwner == this ? root : null;

        /// <summary>The root of the document's elements; null while the document is disabled.</summary>
        public VisualElement rootVisualElement => Root;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                if (m_PanelSettings == value) return;
                Detach();
                m_PanelSettings = value;
                Attach();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (Root == null) return;
                Detach();
                Build();
                Attach();
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set
            {
                m_SortingOrder = value;
                if (Root?.elementPanel != null && m_PanelSettings != null) m_PanelSettings.panel.Sort();
            }
        }

        void OnEnable()
        {
            Build();
            Attach();
        }

        void OnDisable()
        {
            Detach();
            root = null;
            rootOwner = null;
        }

        void Build()
        {
            root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore, fillsPanel = true };
            rootOwner = this;
            if (sourceAsset != null) sourceAsset.CloneTree(root);
        }

        void Attach()
        {
            if (Root != null && m_PanelSettings != null) m_PanelSettings.panel.AddDocument(this);
        }

        void Detach()
        {
            if (Root?.elementPanel != null && m_PanelSettings != null) m_PanelSettings.panel.RemoveDocument(this);
        }
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.UIElements;

    /// <summary>Not a Unity API: the live UI Toolkit panels (those showing a document), updated after each
    /// frame's LateUpdate; and what a player does to them, for the Player's click, type and ui commands and
    /// for tests.</summary>
    public static class Panels
    {
        static readonly List<Panel> panels = new List<Panel>();

        internal static void Created(Panel panel) => panels.Add(panel);

        /// <summary>The live panels, lowest sortingOrder first (drawn first, under the others).</summary>
        static List<Panel> All => panels.Where(p => p.live).OrderBy(p => p.settings.sortingOrder).ToList();

        /// <summary>Runs each live panel's update on real time, as the player loop does after LateUpdate.</summary>
        internal static void Update()
        {
            long nowMs = (long)(Time.unscaledTimeAsDouble * 1000.0);
            foreach (var panel in All) panel.Update(nowMs);
        }

        /// <summary>Forgets every panel, as a fresh process: for Engine.Reset.</summary>
        internal static void Reset()
        {
            foreach (var panel in panels)
            {
                panel.Clear();
                panel.settings.DropPanel();
            }
            panels.Clear();
        }

        /// <summary>Shown: the element and its ancestors are displayed and not hidden, in a panel.</summary>
        static bool Shown(VisualElement e)
        {
            if (e.panel == null) return false;
            for (; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return false;
            return true;
        }

        /// <summary>What a player can see and use: shown and enabled.</summary>
        public static bool IsVisible(VisualElement e) => e != null && Shown(e) && e.enabledInHierarchy;

        /// <summary>The visible element of that name (and type) in the top-most panel that has one; in a panel,
        /// the one drawn last (on top).</summary>
        public static T FindVisible<T>(string name) where T : VisualElement => FindVisible<T>(name, null, _ => true);

        /// <summary>The visible element of that type, name and class (when given) that <paramref name="match"/>
        /// takes, in the top-most panel that has one; in a panel, the one drawn last (on top).</summary>
        static T FindVisible<T>(string name, string className, Func<T, bool> match) where T : VisualElement
        {
            foreach (var panel in Enumerable.Reverse(All))
            {
                var found = panel.visualTree.Query<T>(name, className).ToList().LastOrDefault(e => IsVisible(e) && match(e));
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A click on the element: it takes the focus if it can, a Button raises clicked, then the
        /// element gets a ClickEvent (bubbling up; a Toggle flips, a ListView selects the clicked row). An unnamed
        /// button is found by its text, and a list row by the text of one of its labels. False when no visible
        /// element has that name.</summary>
        public static bool Click(string name)
        {
            var element = FindVisible<VisualElement>(name)
                ?? FindVisible<Button>(null, null, b => string.IsNullOrEmpty(b.name) && SameText(b.text, name))
                ?? FindVisible<VisualElement>(null, ListView.ItemClass, row => row.Query<TextElement>().ToList().Any(t => SameText(t.text, name)));
            if (element == null) return false;
            if (element.focusable) element.Focus();
            if (element is Button button) button.RaiseClicked();
            element.SendEvent(new ClickEvent());
            return true;
        }

        static bool SameText(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Typing into a control, which takes the focus: a text field's value becomes the text (cut at
        /// maxLength); a slider's becomes the number, as dragging its thumb there (clamped to its range; text that
        /// is not a number leaves it); a drop-down's becomes the choice of that text, as picking it from the list
        /// (text that is no choice leaves it). A changed value raises ChangeEvent. False when no visible text
        /// field, slider or drop-down has that name.</summary>
        public static bool Type(string name, string text)
        {
            text ??= "";
            var field = FindVisible<TextField>(name);
            if (field != null)
            {
                field.Focus();
                if (!field.multiline) text = text.Replace("\n", "");
                if (field.maxLength >= 0 && text.Length > field.maxLength) text = text.Substring(0, field.maxLength);
                field.value = text;
                return true;
            }
            var slider = FindVisible<Slider>(name);
            if (slider != null)
            {
                slider.Focus();
                if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float number) && float.IsFinite(number))
                    slider.value = number;
                return true;
            }
            var dropdown = FindVisible<DropdownField>(name);
            if (dropdown == null) return false;
            dropdown.Focus();
            if (dropdown.choices != null && dropdown.choices.Contains(text)) dropdown.value = text;
            return true;
        }

        /// <summary>Each live panel by its PanelSettings' name, then its shown elements one a line, indented by
        /// depth: Type#name "text" (the text of labels and buttons, the value of fields: a slider's number, a
        /// toggle's on or off), "(disabled)" after a disabled one. Unnamed elements without text, and the controls'
        /// own parts, are left out.</summary>
        public static string Describe()
        {
            var text = new System.Text.StringBuilder();
            foreach (var panel in All)
            {
                text.AppendLine("panel " + (string.IsNullOrEmpty(panel.settings.name) ? "(unnamed)" : panel.settings.name));
                foreach (var child in panel.visualTree.HierarchyChildren) Describe(child, 1, text);
            }
            return text.ToString();
        }

        static void Describe(VisualElement e, int depth, System.Text.StringBuilder text)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return;
            string shown = e is TextElement t ? t.text : e is BaseField<string> f ? f.value
                : e is Slider s ? s.value.ToString("0.###", CultureInfo.InvariantCulture) : e is Toggle g ? (g.value ? "on" : "off") : null;
            bool part = e.name != null && e.name.StartsWith("unity-");
            if (!part && (!string.IsNullOrEmpty(e.name) || !string.IsNullOrEmpty(shown)))
            {
                text.Append(new string(' ', 2 * depth)).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) text.Append('#').Append(e.name);
                if (shown != null) text.Append(" \"").Append(shown.Replace("\n", "\\n")).Append('"');
                if (!e.enabledInHierarchy) text.Append(" (disabled)");
                text.AppendLine();
                depth++;
            }
            foreach (var child in e.HierarchyChildren) Describe(child, depth, text);
        }
    }
}
