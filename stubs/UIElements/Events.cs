// Stand-in for UnityEngine.UIElements events (UI Toolkit): EventBase, EventBase<T>, callbacks,
// pointer events (down/up/move/enter/leave/cancel, click), ChangeEvent<T>, and mouse capture.
// There is no input system behind them: the start and tests create events with the stand-in
// factory `XxxEvent.Make(position, button, clickCount)` (or GetPooled() and the settable fields) and
// send them with element.SendEvent(evt); see VisualElement for the dispatch rules.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 4, DefaultActionAtTarget = 5 }

    [Flags]
    public enum EventModifiers { None = 0 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        /// <summary>
        /// Nothing in this stub sets this because it has no PreventDefault as Unity does, so it
        /// stays false and SendEvent always runs the default actions.
        /// </summary>
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }

        public void StopPropagation() { isPropagationStopped = true; }
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        /// <summary>
        /// An empty body here; in Unity, disposing a pooled event gives it back to its pool.
        /// </summary>
        public virtual void Dispose() { }

        // Called on each element the event reaches (before its callbacks).
        internal virtual void OnReach(VisualElement element) { }

        public override string ToString() { return GetType().Name; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public interface IPointerEvent
    {
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        // Stand-in only: a pointer event at panel position `position` (y down, as in the panel).
        public static T Make(Vector2 position, int button = 0, int clickCount = 1, EventModifiers modifiers = EventModifiers.None)
        {
            var e = new T();
            e.position = position;
            e.localPosition = position;
            e.button = button;
            e.clickCount = clickCount;
            e.modifiers = modifiers;
            e.Init();
            return e;
        }

        protected virtual void Init() { }

        internal override void OnReach(VisualElement element)
        {
            localPosition = element.WorldToLocal(position);
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
        protected override void Init() { pressedButtons |= 1 << Math.Max(0, button); }
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; tricklesDown = false; }
    }

    public interface IChangeEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        /// <summary>
        /// Builds a new event on every call rather than taking one from a pool as Unity does.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    public interface INotifyValueChanged<T>
    {
    }

    // Which element holds the mouse; pointer events sent anywhere go to it while it does.
    public static class MouseCaptureController
    {
        internal static IEventHandler captured;
        /// <summary>
        /// Only the captured handler is stored; unlike Unity, no capture or capture-out events are
        /// sent when it changes.
        /// </summary>
        public static void CaptureMouse(this IEventHandler handler) { captured = handler; }
        public static void ReleaseMouse(this IEventHandler handler) { if (captured == handler) captured = null; }
    }

    // Keeps an element's callbacks and runs them for one phase.
    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry
        {
            public Type type;
            public Delegate callback;
            public Action<EventBase> invoke;
            public bool trickle;
        }

        readonly List<Entry> _callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            Add(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
        }

        void Add(Type type, Delegate callback, Action<EventBase> invoke, TrickleDown td)
        {
            bool trickle = td == TrickleDown.TrickleDown;
            foreach (var e in _callbacks)
                if (e.type == type && e.trickle == trickle && e.callback.Equals(callback)) return; // registered once, as in Unity
            _callbacks.Add(new Entry { type = type, callback = callback, invoke = invoke, trickle = trickle });
        }

        void Remove(Type type, Delegate callback, TrickleDown td)
        {
            bool trickle = td == TrickleDown.TrickleDown;
            _callbacks.RemoveAll(e => e.type == type && e.trickle == trickle && e.callback.Equals(callback));
        }

        // Runs this element's callbacks for the event's current phase.
        internal void Invoke(EventBase evt)
        {
            var phase = evt.propagationPhase;
            var type = evt.GetType();
            foreach (var e in _callbacks.ToArray())
            {
                if (e.type != type) continue;
                if (phase == PropagationPhase.TrickleDown && !e.trickle) continue;
                if (phase == PropagationPhase.BubbleUp && e.trickle) continue;
                e.invoke(evt);
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public abstract void SendEvent(EventBase e);

        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        internal void RunDefaultActions(EventBase evt) { ExecuteDefaultActionAtTarget(evt); ExecuteDefaultAction(evt); }
    }
}
