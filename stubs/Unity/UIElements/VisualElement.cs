// Stand-in for Unity's UI Toolkit: the element tree, its controls and their callbacks (no layout engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal readonly HashSet<string> classes = new HashSet<string>();
        readonly List<(Type type, Action<EventBase> callback)> callbacks = new List<(Type, Action<EventBase>)>();
        bool enabledSelf = true;
        int capturedPointer = -1;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle => new ResolvedStyle { display = style.display.value };
        public List<StyleSheet> styleSheets { get; } = new List<StyleSheet>();

        /// <summary>Relative to the parent, from the inline left/top/width (there is no layout engine; height is zero).</summary>
        public Rect layout => new Rect(style.left.value.value, style.top.value.value,
            style.width.value.percent ? (parent?.layout.width ?? 0f) * style.width.value.value / 100f : style.width.value.value, 0f);
        public Rect worldBound
        {
            get
            {
                Rect r = layout, p = parent?.worldBound ?? default;
                return new Rect(p.x + r.x, p.y + r.y, r.width, r.height);
            }
        }

        internal bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            children.Add(child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (children.Remove(child)) child.parent = null;
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void Clear()
        {
            foreach (VisualElement child in children) child.parent = null;
            children.Clear();
        }

        /// <summary>The first element of type T (this one or below, depth first) with the name, if given.</summary>
        public T Q<T>(string name = null) where T : VisualElement => Walk().OfType<T>().FirstOrDefault(e => name == null || e.name == name);

        IEnumerable<VisualElement> Walk() => children.SelectMany(c => c.Walk()).Prepend(this);

        public void AddToClassList(string className) => classes.Add(className);
        public void RemoveFromClassList(string className) => classes.Remove(className);

        /// <summary>
        /// Registering the same callback twice adds it twice here, so it then runs twice on each
        /// event. UI Toolkit keeps only one registration.
        /// </summary>
        public void RegisterCallback<TEvent>(EventCallback<TEvent> callback) where TEvent : EventBase =>
            callbacks.Add((typeof(TEvent), e => callback((TEvent)e)));

        internal bool Handles<TEvent>() => callbacks.Any(c => c.type == typeof(TEvent));

        /// <summary>Runs the event's callbacks on this element, then on each parent (UI Toolkit's bubble-up); a throwing callback is logged.</summary>
        internal void SendEvent(EventBase evt)
        {
            evt.target = this;
            for (VisualElement e = this; e != null; e = e.parent)
                foreach (var c in e.callbacks.Where(c => c.type == evt.GetType()).ToList())
                {
                    try { c.callback(evt); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
        }

        /// <summary>
        /// This only records the id. Unlike UI Toolkit, capture does not route later events of that
        /// pointer to this element, several elements can hold the same pointer, and ReleasePointer
        /// sends no PointerCaptureOutEvent.
        /// </summary>
        public void CapturePointer(int pointerId) => capturedPointer = pointerId;
        public bool HasPointerCapture(int pointerId) => capturedPointer == pointerId;
        public void ReleasePointer(int pointerId) { if (capturedPointer == pointerId) capturedPointer = -1; }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "") => this.text = text;
    }

    public class Button : TextElement
    {
        public event Action clicked;

        internal void Click()
        {
            try { clicked?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public class TextField : VisualElement
    {
        string current = "";

        /// <summary>Setting a new value sends a ChangeEvent, as typing does.</summary>
        public string value
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value;
                SendEvent(new ChangeEvent<string> { newValue = value });
            }
        }

        public void SetValueWithoutNotify(string newValue) => current = newValue;
        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> callback) => RegisterCallback(callback);
    }
}
