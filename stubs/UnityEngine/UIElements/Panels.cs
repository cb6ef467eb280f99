// Stand-in for UI Toolkit's runtime panels: PanelSettings (an asset; one panel per PanelSettings, ordered
// by its sortingOrder), the panel (its root, focus controller and scheduler, updated once a frame after
// LateUpdate on real time), and UIDocument (OnEnable builds its root from visualTreeAsset and puts it on its
// PanelSettings' panel, in the documents' sortingOrder; OnDisable takes it off and drops it). No drawing:
// targetTexture, clearColor, scaleMode and the text settings are kept as set.
using System.Collections.Generic;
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

        internal Panel panel => runtimePanel ??= new Panel(this);

        internal void DropPanel() => runtimePanel = null;
    }

    public interface IPanel
    {
        FocusController focusController { get; }
    }

    /// <summary>A runtime panel: the documents of one PanelSettings under one root.</summary>
    sealed class Panel : IPanel
    {
        /// <summary>The size a panel has without a target texture: a 1920x1080 screen.</summary>
        static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        readonly List<UIDocument> documents = new List<UIDocument>();
        readonly List<ScheduledItem> items = new List<ScheduledItem>();
        readonly Dictionary<VisualElement, Rect> sentGeometry = new Dictionary<VisualElement, Rect>();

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
        }

        internal void Detached(VisualElement element)
        {
            foreach (var item in items.Where(i => i.element == element).ToList())
            {
                items.Remove(item);
                element.waitingItems.Add(item);
            }
            sentGeometry.Remove(element);
            focusController.Detached(element);
        }

        internal void Schedule(ScheduledItem item)
        {
            item.startMs = -1;
            if (!items.Contains(item)) items.Add(item);
        }

        internal void Unschedule(ScheduledItem item) => items.Remove(item);

        /// <summary>The panel's update: geometry of the roots that fill it, then the scheduled items.</summary>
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
        }

        internal void Clear()
        {
            foreach (var d in documents.ToList()) RemoveDocument(d);
            items.Clear();
            sentGeometry.Clear();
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
        public static T FindVisible<T>(string name) where T : VisualElement
        {
            foreach (var panel in Enumerable.Reverse(All))
            {
                var found = panel.visualTree.Query<T>(name).ToList().Where(IsVisible).LastOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A click on the element: it takes the focus if it can, a Button raises clicked, then the
        /// element gets a ClickEvent (bubbling up). An unnamed button is found by its text. False when no visible
        /// element has that name.</summary>
        public static bool Click(string name)
        {
            var element = FindVisible<VisualElement>(name) ?? FindVisibleButtonByText(name);
            if (element == null) return false;
            if (element.focusable) element.Focus();
            if (element is Button button) button.RaiseClicked();
            element.SendEvent(new ClickEvent());
            return true;
        }

        static Button FindVisibleButtonByText(string text)
        {
            foreach (var panel in Enumerable.Reverse(All))
            {
                var found = panel.visualTree.Query<Button>().ToList()
                    .Where(b => string.IsNullOrEmpty(b.name) && string.Equals(b.text, text, System.StringComparison.OrdinalIgnoreCase) && IsVisible(b))
                    .LastOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Typing into the text field: it takes the focus and its value becomes the text (cut at
        /// maxLength), raising ChangeEvent. False when no visible field has that name.</summary>
        public static bool Type(string name, string text)
        {
            var field = FindVisible<TextField>(name);
            if (field == null) return false;
            field.Focus();
            text ??= "";
            if (!field.multiline) text = text.Replace("\n", "");
            if (field.maxLength >= 0 && text.Length > field.maxLength) text = text.Substring(0, field.maxLength);
            field.value = text;
            return true;
        }

        /// <summary>Each live panel by its PanelSettings' name, then its shown elements one a line, indented by
        /// depth: Type#name "text" (the text of labels and buttons, the value of fields), "(disabled)" after a
        /// disabled one. Unnamed elements without text, and the controls' own parts, are left out.</summary>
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
            string shown = e is TextElement t ? t.text : e is BaseField<string> f ? f.value : null;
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
