// Stand-in for UnityEngine.UIElements.VisualElement (UI Toolkit) with its tree, classes, inline style,
// callbacks and event dispatch, queries (Q/Query), the panel and coordinate helpers.
// No layout engine: each element has a `layout` rect (default 0,0,100,100; the root of a UIDocument
// defaults to the screen) that the start/tests set with the stand-in SetLayout(rect) / SetWorldBound(rect);
// worldBound = parent's worldBound position + layout.
// SendEvent dispatches at once: trickle-down from the root to the target's parent (for events that
// trickle), the target, then bubble-up to the root (for events that bubble); StopPropagation stops
// after the current element, StopImmediatePropagation at once. While an element holds the mouse
// (CaptureMouse), pointer events go to it. Disabled elements get no pointer events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    internal sealed class ElementTransform : ITransform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 scale { get; set; } = new Vector3(1, 1, 1);
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
    }

    public enum ContextType { Player = 0, Editor = 1 }

    public class FocusController
    {
        public VisualElement focusedElement { get; internal set; }
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement root) { visualTree = root; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        public ContextType contextType { get { return ContextType.Player; } }
    }

    public static class RuntimePanelUtils
    {
        // The panel is unscaled (scale 1): panel coordinates equal screen coordinates with y from the top.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) { return screenPosition; }
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly InlineStyle _style = new InlineStyle();
        readonly ElementTransform _transform = new ElementTransform();
        Rect _layout = new Rect(0, 0, 100, 100);
        internal IPanel _ownPanel;

        public VisualElement() { }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get { return _style; } }
        public ITransform transform { get { return _transform; } }
        public VisualElement parent { get; private set; }

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e._ownPanel;
            }
        }

        public override FocusController focusController { get { return panel?.focusController; } }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) { _classes.Remove(className); }
        public bool ClassListContains(string cls) { return _classes.Contains(cls); }
        public void ClearClassList() { _classes.Clear(); }
        public IEnumerable<string> GetClasses() { return _classes.ToArray(); }
        public void ToggleInClassList(string className) { EnableInClassList(className, !ClassListContains(className)); }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // ---- state ----

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy { get { return enabledSelf && (parent == null || parent.enabledInHierarchy); } }

        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList("unity-disabled", !value);
        }

        public bool visible
        {
            get { return style.visibility.value == Visibility.Visible; }
            set { style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        // Stand-in only: true when this element and all its parents are shown (display not None, visible).
        public bool IsShownInHierarchy()
        {
            for (var e = this; e != null; e = e.parent)
                if (e.style.display.value == DisplayStyle.None || e.style.visibility.value == Visibility.Hidden) return false;
            return true;
        }

        public void MarkDirtyRepaint() { }
        public void BringToFront() { if (parent != null) { var p = parent; p._children.Remove(this); p._children.Add(this); } }
        public void SendToBack() { if (parent != null) { var p = parent; p._children.Remove(this); p._children.Insert(0, this); } }

        // ---- geometry ----

        public Rect layout { get { return _layout; } }

        public Rect worldBound
        {
            get
            {
                var r = _layout;
                if (parent != null) r.position += parent.worldBound.position;
                return r;
            }
        }

        public Rect localBound { get { return _layout; } }
        public Rect contentRect { get { return new Rect(0, 0, _layout.width, _layout.height); } }
        public Rect paddingRect { get { return contentRect; } }

        // Stand-in only: the element's rect relative to its parent.
        public void SetLayout(Rect rect) { _layout = rect; }

        // Stand-in only: the element's rect in panel coordinates (turned into a layout relative to the parent).
        public void SetWorldBound(Rect rect)
        {
            if (parent != null) rect.position -= parent.worldBound.position;
            _layout = rect;
        }

        // ---- tree ----

        public virtual VisualElement contentContainer { get { return this; } }
        public Hierarchy hierarchy { get { return new Hierarchy(this); } }

        public int childCount { get { return contentContainer == this ? _children.Count : contentContainer.childCount; } }

        public VisualElement this[int key]
        {
            get { return contentContainer == this ? _children[key] : contentContainer[key]; }
        }

        public IEnumerable<VisualElement> Children()
        {
            return contentContainer == this ? _children.ToArray() : contentContainer.Children();
        }

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) hierarchy.Insert(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) hierarchy.Remove(element);
            else contentContainer.Remove(element);
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this) hierarchy.RemoveAt(index);
            else contentContainer.RemoveAt(index);
        }

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear();
            else contentContainer.Clear();
        }

        public int IndexOf(VisualElement element) { return contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element); }
        public VisualElement ElementAt(int index) { return this[index]; }
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.parent) if (e == this) return true; return false; }

        public void RemoveFromHierarchy() { parent?.hierarchy.Remove(this); }

        public VisualElement GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var e = parent; e != null; e = e.parent) if (e is T) return e;
            return null;
        }

        public struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }

            public VisualElement parent { get { return _owner.parent; } }
            public int childCount { get { return _owner._children.Count; } }
            public VisualElement this[int key] { get { return _owner._children[key]; } }
            public void Add(VisualElement child) { Insert(_owner._children.Count, child); }

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null element");
                if (child == _owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.parent == _owner && _owner._children.IndexOf(child) < index) index--;
                child.parent?._children.Remove(child);
                child.parent = _owner;
                _owner._children.Insert(Math.Max(0, Math.Min(index, _owner._children.Count)), child);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.parent != _owner) throw new ArgumentException("This VisualElement is not my child");
                _owner._children.Remove(child);
                child.parent = null;
            }

            public void RemoveAt(int index) { Remove(_owner._children[index]); }

            public void Clear()
            {
                foreach (var c in _owner._children) c.parent = null;
                _owner._children.Clear();
            }

            public int IndexOf(VisualElement element) { return _owner._children.IndexOf(element); }
            public VisualElement ElementAt(int index) { return _owner._children[index]; }
            public IEnumerable<VisualElement> Children() { return _owner._children.ToArray(); }
        }

        // All elements below this one (physical tree), depth first, this one first.
        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToArray())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        // ---- coordinates ----

        public Vector2 WorldToLocal(Vector2 p) { return p - worldBound.position; }
        public Vector2 LocalToWorld(Vector2 p) { return p + worldBound.position; }
        public Rect WorldToLocal(Rect r) { r.position = WorldToLocal(r.position); return r; }
        public Rect LocalToWorld(Rect r) { r.position = LocalToWorld(r.position); return r; }
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) { return dest.WorldToLocal(LocalToWorld(point)); }
        public bool ContainsPoint(Vector2 localPoint) { return contentRect.Contains(localPoint); }

        // ---- events ----

        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            var target = this;
            bool pointer = e is IPointerEvent;
            if (pointer && !(e is PointerEnterEvent) && !(e is PointerLeaveEvent) && MouseCaptureController.captured is VisualElement cap && cap != this)
                target = cap;
            if (pointer && !target.enabledInHierarchy) return;
            e.target = target;
            e.dispatch = true;

            var path = new List<VisualElement>();
            for (var p = target.parent; p != null; p = p.parent) path.Add(p); // parent .. root

            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                    Reach(e, path[i], PropagationPhase.TrickleDown);

            if (!e.isPropagationStopped) Reach(e, target, PropagationPhase.AtTarget);

            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
                    Reach(e, path[i], PropagationPhase.BubbleUp);

            if (!e.isDefaultPrevented)
            {
                e.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                e.currentTarget = target;
                target.RunDefaultActions(e);
            }

            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
            e.dispatch = false;
        }

        static void Reach(EventBase e, VisualElement element, PropagationPhase phase)
        {
            e.propagationPhase = phase;
            e.currentTarget = element;
            e.OnReach(element);
            element.Invoke(e);
        }

        // Stand-in only: a mouse click on the element's centre: PointerDown, PointerUp, then ClickEvent.
        public void SimulateClick(int button = 0, int clickCount = 1)
        {
            var at = worldBound.center;
            SendEvent(PointerDownEvent.Make(at, button, clickCount));
            SendEvent(PointerUpEvent.Make(at, button, clickCount));
            if (button == 0) SendEvent(ClickEvent.Make(at, button, clickCount));
        }

        // ---- scheduling ----

        public IVisualElementScheduler schedule { get { return new Scheduler(this); } }

        public override string ToString()
        {
            var s = GetType().Name;
            if (!string.IsNullOrEmpty(name)) s += " #" + name;
            if (_classes.Count > 0) s += " ." + string.Join(" .", _classes);
            return s;
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual FocusController focusController { get { return null; } }
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public bool canGrabFocus { get { return focusable; } }

        public virtual void Focus()
        {
            var fc = focusController;
            if (fc != null && focusable) fc.focusedElement = this as VisualElement;
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.focusedElement = null;
        }
    }

    // ---- Q / Query ----

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return e.Query<T>(name, className).First();
        }

        public static T Q<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement
        {
            return e.Query<T>(name, classes).First();
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) { return e.Q<VisualElement>(name, className); }
        public static VisualElement Q(this VisualElement e, string name, params string[] classes) { return e.Q<VisualElement>(name, classes); }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, classes);
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) { return e.Query<VisualElement>(name, className); }
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name, params string[] classes) { return e.Query<VisualElement>(name, classes); }
    }

    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly List<Func<VisualElement, bool>> _filters;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            _root = root;
            _filters = new List<Func<VisualElement, bool>>();
            if (name != null) _filters.Add(e => e.name == name);
            if (classes != null)
                foreach (var c in classes)
                    if (c != null) { var cls = c; _filters.Add(e => e.ClassListContains(cls)); }
        }

        public UQueryBuilder<T> Name(string name) { _filters.Add(e => e.name == name); return this; }
        public UQueryBuilder<T> Class(string className) { _filters.Add(e => e.ClassListContains(className)); return this; }
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) { _filters.Add(e => selectorPredicate((T)e)); return this; }
        public UQueryBuilder<T2> OfType<T2>(string name = null, string className = null) where T2 : VisualElement
        {
            var self = this;
            var b = new UQueryBuilder<T2>(_root, name, className == null ? null : new[] { className });
            b._filters.Add(e => e is T && self.Matches(e));
            return b;
        }

        bool Matches(VisualElement e)
        {
            foreach (var f in _filters) if (!f(e)) return false;
            return true;
        }

        IEnumerable<T> Run()
        {
            if (_root == null) yield break;
            var self = this;
            foreach (var e in _root.SelfAndDescendants())
                if (e is T t && self.Matches(e)) yield return t;
        }

        public UQueryState<T> Build() { return new UQueryState<T>(Run().ToList()); }
        public T First() { return Run().FirstOrDefault(); }
        public T Last() { return Run().LastOrDefault(); }
        public T AtIndex(int index) { return Run().ElementAtOrDefault(index); }
        public List<T> ToList() { return Run().ToList(); }
        public void ToList(List<T> results) { results.AddRange(Run()); }
        public void ForEach(Action<T> funcCall) { foreach (var e in Run().ToList()) funcCall(e); }
        public List<TResult> ForEach<TResult>(Func<T, TResult> result) { return Run().Select(result).ToList(); }
        public IEnumerator<T> GetEnumerator() { return Run().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly List<T> _items;
        internal UQueryState(List<T> items) { _items = items; }
        public T First() { return _items.FirstOrDefault(); }
        public T Last() { return _items.LastOrDefault(); }
        public T AtIndex(int index) { return _items.ElementAtOrDefault(index); }
        public List<T> ToList() { return new List<T>(_items); }
        public void ToList(List<T> results) { results.AddRange(_items); }
        public void ForEach(Action<T> funcCall) { foreach (var e in _items.ToArray()) funcCall(e); }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) { return ele.WorldToLocal(p); }
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) { return ele.LocalToWorld(p); }

        public static void StretchToParentSize(this VisualElement elem)
        {
            elem.style.position = Position.Absolute;
            elem.style.left = 0; elem.style.top = 0; elem.style.right = 0; elem.style.bottom = 0;
        }
    }

    // ---- schedule (runs on the engine loop's simulated clock) ----

    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime { get { return now - start; } }
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal struct Scheduler : IVisualElementScheduler
    {
        readonly VisualElement _owner;
        public Scheduler(VisualElement owner) { _owner = owner; }
        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) { return new ScheduledItem(_owner, timerUpdateEvent); }
        public IVisualElementScheduledItem Execute(Action updateEvent) { return new ScheduledItem(_owner, _ => updateEvent()); }
    }

    // Each frame (EngineLoop.NextFrame) checks the simulated clock; runs once after the delay, or every
    // interval, until paused, until the stop condition or the duration ends.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> _action;
        long _delay, _interval = -1, _duration = -1, _startMs, _lastMs, _due;
        Func<bool> _until;
        int _generation;

        public ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            _action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }
        static long NowMs { get { return (long)Math.Round(Time.time * 1000.0); } }

        public void Resume()
        {
            _startMs = _lastMs = NowMs;
            _due = _startMs + _delay;
            if (isActive) return;
            isActive = true;
            Run(++_generation);
        }

        public void Pause() { isActive = false; _generation++; }
        public void ExecuteLater(long delayMs) { _delay = delayMs; Resume(); }
        public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; _due = _startMs + delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { _interval = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { _until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { _duration = durationMs; return this; }

        async void Run(int generation)
        {
            while (true)
            {
                await EngineLoop.NextFrame();
                if (generation != _generation || !isActive) return;
                long now = NowMs;
                if (_until != null && _until()) { isActive = false; return; }
                if (_duration >= 0 && now - _startMs > _duration) { isActive = false; return; }
                if (now < _due) continue;
                try { _action(new TimerState { start = _lastMs, now = now }); }
                catch (Exception e) { Debug.LogException(e); }
                _lastMs = now;
                if (_interval < 0) { isActive = false; return; }
                _due = now + _interval;
            }
        }
    }
}
