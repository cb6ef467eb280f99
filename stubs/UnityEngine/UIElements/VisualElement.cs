// Stand-in for UI Toolkit's element tree (UnityEngine.UIElements): VisualElement with its name, class list,
// children (added to its contentContainer), inline and resolved style, enabled state, focus (Focusable and
// the panel's FocusController), the panel it is in, its style sheets, schedule (items run by the panel
// on real time while the element is in it) and generateVisualContent (run at the panel's repaint, nothing
// drawn); the Q/Query look-ups. There is no layout pass: a panel's root and the documents' roots fill the
// panel, other elements have an empty layout.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }

        public bool focusable { get; set; }

        public int tabIndex { get; set; }

        internal virtual bool canGrabFocus => focusable;

        /// <summary>Takes the focus (FocusOut on the old element, FocusIn on this one) when it can.</summary>
        public void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    /// <summary>A panel's focus: which element has it.</summary>
    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next) return;
            // Only FocusOut and FocusIn are sent; Unity also sends BlurEvent to the old element
            // and FocusEvent to the new one.
            if (previous != null) previous.SendEvent(new FocusOutEvent());
            focusedElement = next;
            if (next != null) next.SendEvent(new FocusInEvent());
        }

        /// <summary>An element leaving the panel drops the focus if it had it.</summary>
        internal void Detached(VisualElement element)
        {
            if (focusedElement == element) focusedElement = null;
        }
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        internal readonly List<ScheduledItem> waitingItems = new List<ScheduledItem>();
        InlineStyle inlineStyle;
        ResolvedStyle resolved;
        Scheduler scheduler;
        bool enabled = true;
        internal Panel elementPanel;
        /// <summary>Set for a panel's root and a document's root: they fill the panel.</summary>
        internal bool fillsPanel;

        public string name { get; set; }

        public string tooltip { get; set; }

        public object userData { get; set; }

        public PickingMode pickingMode { get; set; }

        public VisualElement parent { get; private set; }

        /// <summary>Where Add puts children: the element itself, or an inner element (ScrollView).</summary>
        public virtual VisualElement contentContainer => this;

        public IPanel panel => elementPanel;

        public override FocusController focusController => elementPanel?.focusController;

        public IStyle style => inlineStyle ??= new InlineStyle();

        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);

        public Rect layout => fillsPanel && elementPanel != null ? new Rect(Vector2.zero, elementPanel.size) : Rect.zero;

        public Rect contentRect => new Rect(Vector2.zero, layout.size);

        // ---- enabled state and focus ----

        public bool enabledInHierarchy => enabled && (parent == null || parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also adds or removes the unity-disabled class, so
        /// ClassListContains gives a different answer here than in Unity.
        /// </summary>
        public void SetEnabled(bool value) => enabled = value;

        internal override bool canGrabFocus
            => elementPanel != null && focusable && enabledInHierarchy && resolvedStyle.visibility != Visibility.Hidden && displayedInHierarchy;

        /// <summary>Neither the element nor an ancestor is under display:none.</summary>
        internal bool displayedInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.parent) if (e.resolvedStyle.display == DisplayStyle.None) return false;
                return true;
            }
        }

        // ---- class list ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string className) => classes.Contains(className);

        // ---- children ----

        public IEnumerable<VisualElement> Children() => contentContainer.children;

        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer.children.Count, child);

        public void Clear()
        {
            var container = contentContainer;
            foreach (var child in container.children.ToArray()) container.HierarchyRemove(child);
        }

        public void RemoveFromHierarchy() => parent?.HierarchyRemove(this);

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var e = parent; e != null; e = e.parent) if (e is T t) return t;
            return null;
        }

        internal bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent) if (e == this) return true;
            return false;
        }

        /// <summary>The real children, with a control's own parts (what Unity calls the hierarchy).</summary>
        internal IReadOnlyList<VisualElement> HierarchyChildren => children;

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.Contains(this)) throw new ArgumentException("Cannot add an element to itself or to one of its children");
            if (child.parent == this && children.IndexOf(child) < index) index--;
            child.parent?.children.Remove(child);
            children.Insert(index, child);
            child.parent = this;
            if (child.elementPanel != elementPanel) child.SetPanel(elementPanel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (!children.Remove(child)) return;
            child.parent = null;
            if (child.elementPanel != null) child.SetPanel(null);
        }

        internal void SetPanel(Panel next)
        {
            if (elementPanel != null) elementPanel.Detached(this);
            elementPanel = next;
            if (next != null) next.Attached(this);
            foreach (var child in children) child.SetPanel(next);
        }

        // ---- drawing: run, nothing drawn ----

        Action<MeshGenerationContext> generate;

        /// <summary>The element's own drawing, called at its panel's repaint when the element is new to the panel
        /// or marked dirty; nothing is drawn (see Painter2D).</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => generate;
            set
            {
                generate = value;
                MarkDirtyRepaint();
            }
        }

        public void MarkDirtyRepaint() => elementPanel?.MarkDirtyRepaint(this);

        // ---- events ----

        /// <summary>Sends the event to this element's callbacks, then bubbles it up the parents (if it
        /// bubbles) until a callback stops it. Elements outside a panel get no events.</summary>
        internal override void SendEvent(EventBase e)
        {
            if (elementPanel == null) return;
            e.target ??= this;
            // Callbacks run only at the target and then up the parents; Unity first runs a
            // trickle-down pass from the root towards the target.
            for (var current = this; current != null && !e.propagationStopped; current = e.bubbles ? current.parent : null)
                current.Invoke(e);
        }

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : "#" + name);
    }

    /// <summary>The style sheets added to an element; they apply to it and its descendants.</summary>
    public readonly struct VisualElementStyleSheetSet
    {
        readonly VisualElement element;

        internal VisualElementStyleSheetSet(VisualElement element) { this.element = element; }

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            if (!element.sheets.Contains(styleSheet)) element.sheets.Add(styleSheet);
        }
    }

    // ---- schedule ----

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement element;

        internal Scheduler(VisualElement element) { this.element = element; }

        /// <summary>Runs the action once, at the panel's next update (after the delay set by StartingIn).</summary>
        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(element, updateEvent);
            item.Start();
            return item;
        }
    }

    /// <summary>A scheduled action: it waits on its element until the element is in a panel, then runs once
    /// from the panel's update when its delay (StartingIn) has passed on real time. Pause drops it.</summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action action;
        long delayMs;
        bool active;
        /// <summary>When the wait began (ms of real time); -1 until the panel's next update.</summary>
        internal long startMs = -1;
        internal readonly VisualElement element;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
        }

        internal void Start()
        {
            active = true;
            if (element.elementPanel != null) element.elementPanel.Schedule(this);
            else element.waitingItems.Add(this);
        }

        public void Pause()
        {
            if (!active) return;
            active = false;
            element.waitingItems.Remove(this);
            element.elementPanel?.Unschedule(this);
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            this.delayMs = delayMs;
            return this;
        }

        internal bool Due(long nowMs)
        {
            if (startMs < 0) startMs = nowMs;
            return nowMs - startMs >= delayMs;
        }

        internal void Run()
        {
            active = false;
            try { action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    // ---- look-ups ----

    /// <summary>Q and Query: the element and its descendants, depth first, that are of type T and match the
    /// name and class when given.</summary>
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            T found = null;
            Walk(e, name, className, (T t) => { found = t; return false; });
            return found;
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className);

        /// <summary>Visits the matches in order while <paramref name="visit"/> returns true.</summary>
        internal static bool Walk<T>(VisualElement e, string name, string className, Func<T, bool> visit) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)) && !visit(t)) return false;
            foreach (var child in e.HierarchyChildren)
                if (!Walk(child, name, className, visit)) return false;
            return true;
        }
    }

    public readonly struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            UQueryExtensions.Walk(root, name, className, (T t) => { list.Add(t); return true; });
            return list;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var t in ToList()) funcCall(t);
        }
    }
}
