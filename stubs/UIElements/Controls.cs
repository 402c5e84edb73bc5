// Stand-in for UnityEngine.UIElements controls (UI Toolkit): TextElement, Label, Button (+Clickable),
// BaseField<T>, TextField, ProgressBar, ListView, TemplateContainer,
// VisualTreeAsset and the UIDocument component.
// ListView keeps real rows: Rebuild()/RefreshItems() make one row per item with makeItem, add it as a
// child of the list (laid out top-down, fixedItemHeight tall) and bind it with bindItem; setting
// itemsSource refreshes the rows, setting makeItem drops them. A PointerDownEvent reaching the list
// from a row selects that row (clickCount 2 also raises itemsChosen).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unlike Unity's enum, this one has no Multiple, so the selection here never holds more than
    /// one index.
    /// </summary>
    public enum SelectionType { None = 0, Single = 1 }
    public enum CollectionVirtualizationMethod { FixedHeight = 0, DynamicHeight = 1 }

    public class BindableElement : VisualElement
    {
    }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() { }
    }

    public class TextElement : BindableElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; AddToClassList("unity-label"); }
    }

    public class Clickable
    {
        public Clickable(Action handler) { if (handler != null) clicked += handler; }
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        internal void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }

    public class Button : TextElement
    {
        /// <summary>
        /// Unity's Button also exposes this as its clickable property and has a clicked event; this
        /// stub has neither, so a handler can only be given to the constructor.
        /// </summary>
        Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            _clickable = new Clickable(clickEvent);
            // A ClickEvent (see VisualElement.SimulateClick) presses the button.
            RegisterCallback<ClickEvent>(e => { if (e.button == 0) _clickable?.Invoke(e); });
        }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;

        /// <summary>
        /// Stores the text only; Unity's BaseField also shows it in a labelElement child, which
        /// this stub lacks.
        /// </summary>
        public string label { get; set; }

        // Setting a different value sends a ChangeEvent<TValueType> (previousValue, newValue) to the field.
        public virtual TValueType value
        {
            get { return rawValue; }
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, value)) return;
                var previous = rawValue;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, rawValue));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { rawValue = newValue; }
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar)
        {
            this.label = label;
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            rawValue = "";
            focusable = true;
            AddToClassList("unity-text-field");
        }

        public int maxLength { get; set; }
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue = newValue ?? "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class ProgressBar : BindableElement, INotifyValueChanged<float>
    {
        float _value;

        public ProgressBar() { AddToClassList("unity-progress-bar"); }
        /// <summary>
        /// Unity's ProgressBar also has lowValue and title, which this stub lacks.
        /// </summary>
        public float highValue { get; set; } = 100f;

        public virtual float value
        {
            get { return _value; }
            set
            {
                if (_value == value) return;
                var previous = _value;
                _value = value;
                SendEvent(ChangeEvent<float>.GetPooled(previous, value));
            }
        }
    }

    public class ListView : BindableElement
    {
        public const string itemUssClassName = "unity-collection-view__item";
        public const string itemSelectedVariantUssClassName = "unity-collection-view__item--selected";

        IList _itemsSource;
        Func<VisualElement> _makeItem;
        readonly List<VisualElement> _rows = new List<VisualElement>();
        readonly List<int> _selected = new List<int>();

        public ListView() : this(null, 22f, null, null) { }

        public ListView(IList itemsSource, float itemHeight = 22f, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null)
        {
            AddToClassList("unity-list-view");
            AddToClassList("unity-collection-view");
            fixedItemHeight = itemHeight;
            _makeItem = makeItem;
            this.bindItem = bindItem;
            if (itemsSource != null) this.itemsSource = itemsSource;
            RegisterCallback<PointerDownEvent>(OnRowPointerDown);
        }

        public IList itemsSource
        {
            get { return _itemsSource; }
            set { _itemsSource = value; RefreshItems(); }
        }

        // A new makeItem drops the current rows; the next Rebuild/RefreshItems makes them again.
        public Func<VisualElement> makeItem
        {
            get { return _makeItem; }
            set { if (value != _makeItem) { _makeItem = value; RemoveRows(); } }
        }

        public Action<VisualElement, int> bindItem { get; set; }
        public Action<VisualElement, int> unbindItem { get; set; }
        public Action<VisualElement> destroyItem { get; set; }
        public float fixedItemHeight { get; set; }
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;

        // Stand-in only: the last index passed to ScrollToItem (null if never called).
        public int? ScrolledToIndex { get; private set; }

        // Stand-in only: the rows now made (row i shows item i).
        public IReadOnlyList<VisualElement> Rows { get { return _rows; } }

        public event Action<IEnumerable<object>> selectionChanged;
        public event Action<IEnumerable<object>> onSelectionChange;
        public event Action<IEnumerable<int>> selectedIndicesChanged;
        public event Action<IEnumerable<object>> itemsChosen;
        public event Action<IEnumerable<object>> onItemsChosen;

        int Count { get { return _itemsSource?.Count ?? 0; } }

        public void Rebuild()
        {
            RemoveRows();
            RefreshItems();
        }

        // Makes the missing rows, drops the extra ones, and binds each row again.
        public void RefreshItems()
        {
            int count = Count;
            while (_rows.Count > count) RemoveRow(_rows.Count - 1);
            // Makes one row per item however long the list is; Unity's ListView makes only as many
            // rows as fit in view and rebinds them while scrolling, so here bindItem runs for
            // every item.
            for (int i = 0; i < count; i++)
            {
                if (i >= _rows.Count)
                {
                    var row = (_makeItem ?? (() => new Label()))();
                    row.AddToClassList(itemUssClassName);
                    row.AddToClassList("unity-list-view__item");
                    hierarchy.Add(row);
                    _rows.Add(row);
                }
                else unbindItem?.Invoke(_rows[i], i);
                LayOut(i);
                Bind(i);
            }
            _selected.RemoveAll(i => i >= count);
            MarkSelection();
        }

        void Bind(int i)
        {
            var row = _rows[i];
            if (bindItem != null) bindItem(row, i);
            else if (row is Label l) l.text = _itemsSource[i]?.ToString() ?? "null";
        }

        void LayOut(int i)
        {
            _rows[i].SetLayout(new Rect(0, i * fixedItemHeight, layout.width, fixedItemHeight));
        }

        void RemoveRows()
        {
            for (int i = _rows.Count - 1; i >= 0; i--) RemoveRow(i);
        }

        void RemoveRow(int i)
        {
            var row = _rows[i];
            unbindItem?.Invoke(row, i);
            destroyItem?.Invoke(row);
            if (row.parent == this) hierarchy.Remove(row);
            _rows.RemoveAt(i);
        }

        /// <summary>
        /// Only records the index; Unity's ListView scrolls its view to bring that item into sight.
        /// </summary>
        public void ScrollToItem(int index) { ScrolledToIndex = index; }

        // ---- selection ----

        public int selectedIndex
        {
            get { return _selected.Count == 0 ? -1 : _selected[0]; }
            set { SetSelection(value); }
        }

        public IEnumerable<int> selectedIndices { get { return _selected.ToArray(); } }
        public IEnumerable<object> selectedItems { get { return _selected.Where(i => i < Count).Select(i => _itemsSource[i]).ToArray(); } }

        public void SetSelection(int index) { SetSelection(index < 0 ? new int[0] : new[] { index }, true); }

        void SetSelection(IEnumerable<int> indices, bool notify)
        {
            var next = selectionType == SelectionType.None ? new List<int>()
                : indices.Where(i => i >= 0 && i < Count).Distinct().ToList();
            if (selectionType == SelectionType.Single && next.Count > 1) next = next.Take(1).ToList();
            if (next.SequenceEqual(_selected)) return;
            _selected.Clear();
            _selected.AddRange(next);
            MarkSelection();
            if (!notify) return;
            var items = selectedItems;
            selectedIndicesChanged?.Invoke(selectedIndices);
            selectionChanged?.Invoke(items);
            onSelectionChange?.Invoke(items);
        }

        void MarkSelection()
        {
            for (int i = 0; i < _rows.Count; i++) _rows[i].EnableInClassList(itemSelectedVariantUssClassName, _selected.Contains(i));
        }

        void OnRowPointerDown(PointerDownEvent evt)
        {
            var e = evt.target as VisualElement;
            while (e != null && e.parent != this) e = e.parent;
            int index = e == null ? -1 : _rows.IndexOf(e);
            if (index < 0) return;
            if (selectionType != SelectionType.None) SetSelection(index);
            if (evt.clickCount == 2)
            {
                var chosen = new object[] { _itemsSource[index] };
                itemsChosen?.Invoke(chosen);
                onItemsChosen?.Invoke(chosen);
            }
        }
    }

    public class VisualTreeAsset : Object
    {
        // Stand-in only: builds the tree that CloneTree/Instantiate return (there is no UXML).
        public Action<VisualElement> StandInBuilder;
        public void CloneTree(VisualElement target) { StandInBuilder?.Invoke(target); }
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement _root;
        public VisualTreeAsset visualTreeAsset { get; set; }

        // Made on first use: an empty element covering the screen, root of its own panel. The start
        // builds the tree under it (or visualTreeAsset.StandInBuilder does).
        public VisualElement rootVisualElement
        {
            get
            {
                // Unity makes this root when the component is enabled and attaches it to the panel
                // given by panelSettings, a property this stub lacks; here the first read makes
                // it, whether or not the component is enabled.
                if (_root == null)
                {
                    _root = new TemplateContainer { name = name + "-container" };
                    _root._ownPanel = new Panel(_root);
                    _root.SetLayout(new Rect(0, 0, Screen.width, Screen.height));
                    visualTreeAsset?.CloneTree(_root);
                }
                return _root;
            }
        }
    }
}
