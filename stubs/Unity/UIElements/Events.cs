// Stand-in for Unity's UI Toolkit: the events elements register callbacks for.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        /// <summary>The element the event was sent to (callbacks on its parents see it too).</summary>
        public VisualElement target { get; internal set; }
    }

    public abstract class PointerEventBase : EventBase
    {
        /// <summary>Panel pixels, top-left origin.</summary>
        public Vector3 position { get; internal set; }
        public int button { get; internal set; }
        public int pointerId { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }
    public sealed class PointerCaptureOutEvent : EventBase { }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T newValue { get; internal set; }
    }
}
