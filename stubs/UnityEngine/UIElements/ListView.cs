// Stand-in for UI Toolkit's ListView: a row per item of itemsSource, made by makeItem and filled by bindItem,
// in a scroll view part; its selection (SelectionType), set by code or by a click inside a row, raising
// selectedIndicesChanged when a click changes it. Rows are not virtualized (there is no viewport): Rebuild
// makes one row per item, every one of them bound. Rows carry Unity's classes unity-collection-view__item
// and unity-list-view__item, and the selected ones unity-collection-view__item--selected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum SelectionType { None, Single, Multiple }

    public class ListView : VisualElement
    {
        internal const string ItemClass = "unity-collection-view__item";
        const string ListItemClass = "unity-list-view__item";
        const string SelectedClass = "unity-collection-view__item--selected";

        readonly ScrollView scrollView = new ScrollView { name = "unity-collection-view__scroll-view" };
        readonly List<VisualElement> rows = new List<VisualElement>();
        readonly List<int> selection = new List<int>();
        IList source;
        Func<VisualElement> make;
        Action<VisualElement, int> bind;
        SelectionType selectionMode = SelectionType.Single;

        public ListView()
        {
            focusable = true;
            HierarchyInsert(0, scrollView);
            RegisterCallback<ClickEvent>(OnClick);
        }

        /// <summary>Raised with the selected indices when a click changes the selection.</summary>
        public event Action<IEnumerable<int>> selectedIndicesChanged;

        /// <summary>Setting it makes the rows anew.</summary>
        public Func<VisualElement> makeItem
        {
            get => make;
            set
            {
                if (make == value) return;
                make = value;
                Rebuild();
            }
        }

        /// <summary>Setting it binds the rows again.</summary>
        public Action<VisualElement, int> bindItem
        {
            get => bind;
            set
            {
                if (bind == value) return;
                bind = value;
                RefreshItems();
            }
        }

        /// <summary>Setting it binds the rows to the new items (more rows made, spare ones dropped); indices past
        /// its end leave the selection.</summary>
        public IList itemsSource
        {
            get => source;
            set
            {
                source = value;
                selection.RemoveAll(i => i >= Count);
                RefreshItems();
            }
        }

        /// <summary>The rows' height; kept as set (there is no layout pass).</summary>
        public float fixedItemHeight { get; set; } = 22f;

        /// <summary>None: no selection (setting it clears the selection); Single: one row at a time.</summary>
        public SelectionType selectionType
        {
            get => selectionMode;
            set
            {
                selectionMode = value;
                if (value == SelectionType.None) Select(Enumerable.Empty<int>(), notify: false);
                else if (value == SelectionType.Single && selection.Count > 1) Select(new[] { selection[selection.Count - 1] }, notify: false);
            }
        }

        int Count => source?.Count ?? 0;

        /// <summary>Drops every row and makes one per item with makeItem, then binds each.</summary>
        public void Rebuild()
        {
            foreach (var row in rows) row.RemoveFromHierarchy();
            rows.Clear();
            RefreshItems();
        }

        /// <summary>Binds every row again; rows are made for new items and dropped past the last one.</summary>
        void RefreshItems()
        {
            while (rows.Count > Count)
            {
                rows[rows.Count - 1].RemoveFromHierarchy();
                rows.RemoveAt(rows.Count - 1);
            }
            if (make != null)
            {
                while (rows.Count < Count)
                {
                    var row = make();
                    if (row == null) throw new InvalidOperationException("makeItem returned null");
                    row.AddToClassList(ItemClass);
                    row.AddToClassList(ListItemClass);
                    rows.Add(row);
                    scrollView.Add(row);
                }
            }
            for (int i = 0; i < rows.Count; i++) BindRow(i);
        }

        /// <summary>Binds the row of that item again.</summary>
        public void RefreshItem(int index)
        {
            if (index >= 0 && index < rows.Count) BindRow(index);
        }

        void BindRow(int index)
        {
            var row = rows[index];
            row.EnableInClassList(SelectedClass, selection.Contains(index));
            bind?.Invoke(row, index);
        }

        public void SetSelectionWithoutNotify(IEnumerable<int> indices) => Select(indices, notify: false);

        /// <summary>Brings the item's row into view: there is no viewport, so nothing moves.</summary>
        public void ScrollToItem(int index) { }

        void Select(IEnumerable<int> indices, bool notify)
        {
            var next = selectionMode == SelectionType.None ? new List<int>()
                : (indices ?? Enumerable.Empty<int>()).Where(i => i >= 0 && i < Count).Distinct().ToList();
            if (selectionMode == SelectionType.Single && next.Count > 1) next.RemoveRange(0, next.Count - 1);
            if (next.SequenceEqual(selection)) return;
            selection.Clear();
            selection.AddRange(next);
            for (int i = 0; i < rows.Count; i++) rows[i].EnableInClassList(SelectedClass, selection.Contains(i));
            if (!notify) return;
            try { selectedIndicesChanged?.Invoke(selection.ToArray()); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>A click inside a row selects that row's item.</summary>
        void OnClick(ClickEvent e)
        {
            for (var at = e.target as VisualElement; at != null && at != this; at = at.parent)
            {
                int index = rows.IndexOf(at);
                if (index < 0) continue;
                Select(new[] { index }, notify: true);
                return;
            }
        }
    }
}
