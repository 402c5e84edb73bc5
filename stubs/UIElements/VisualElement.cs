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
        Quaternion rotation { get; set; }
    }

    internal sealed class ElementTransform : ITransform
    {
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public interface IPanel
    {
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement root) { visualTree = root; }
        public VisualElement visualTree { get; }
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
        public PickingMode pickingMode { get; set; }
        public IStyle style { get { return _style; } }
        public ITransform transform { get { return _transform; } }
        public VisualElement parent { get; private set; }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) { _classes.Remove(className); }
        public bool ClassListContains(string cls) { return _classes.Contains(cls); }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // ---- state ----

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy { get { return enabledSelf && (parent == null || parent.enabledInHierarchy); } }

        // Stand-in only: true when this element and all its parents are shown (display not None, visible).
        public bool IsShownInHierarchy()
        {
            for (var e = this; e != null; e = e.parent)
                if (e.style.display.value == DisplayStyle.None || e.style.visibility.value == Visibility.Hidden) return false;
            return true;
        }

        // ---- geometry ----

        public Rect layout { get { return _layout; } }

        /// <summary>
        /// Adds only the parents' layout positions; Unity's worldBound also applies each element's
        /// transform, so a rotation set through transform has no effect on it here.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var r = _layout;
                if (parent != null) r.position += parent.worldBound.position;
                return r;
            }
        }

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

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear();
            else contentContainer.Clear();
        }

        public int IndexOf(VisualElement element) { return contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element); }

        public void RemoveFromHierarchy() { parent?.hierarchy.Remove(this); }

        public struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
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

            public void Clear()
            {
                foreach (var c in _owner._children) c.parent = null;
                _owner._children.Clear();
            }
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

        // ---- events ----

        public override void SendEvent(EventBase e)
        {
            // Unity's SendEvent goes through the element's panel, doing nothing on an element with
            // no panel and queuing the event; this stub dispatches at once on any element, panel
            // or not.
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
        /// <summary>
        /// Only a stored flag in this stub; nothing here gives an element focus or sends focus
        /// events, unlike Unity.
        /// </summary>
        public bool focusable { get; set; }
    }

    // ---- Q / Query ----

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return e.Query<T>(name, className).First();
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) { return e.Q<VisualElement>(name, className); }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
        }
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
                    if (c != null) _filters.Add(e => e.ClassListContains(c));
        }
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) { _filters.Add(e => selectorPredicate((T)e)); return this; }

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
        public T First() { return Run().FirstOrDefault(); }
        public List<T> ToList() { return Run().ToList(); }
        public IEnumerator<T> GetEnumerator() { return Run().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
