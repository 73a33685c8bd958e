// Stand-in for Unity's engine: components, behaviours and the MonoBehaviour messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef.transform;
        public override string name { get => gameObjectRef?.name ?? base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>A copy for a cloned GameObject; components holding their own arrays or lists override it.</summary>
        internal virtual Component CloneComponent() => (Component)MemberwiseClone();

        internal override Object CloneObject()
        {
            var copy = (GameObject)gameObject.CloneObject();
            int index = gameObject.components.IndexOf(this);
            return copy.components[index];
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            OnRemoved();
            destroyed = true;
            gameObjectRef?.RemoveComponent(this);
        }

        /// <summary>Called as the component leaves its GameObject (behaviours send OnDisable and OnDestroy).</summary>
        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awoken, started, running;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                bool was = isActiveAndEnabled;
                enabledFlag = value;
                if (!was && isActiveAndEnabled) Enabled();
                else if (was && !isActiveAndEnabled) Disabled();
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>The behaviour becomes live: Awake once, then OnEnable.</summary>
        internal void Enabled()
        {
            if (!awoken) { awoken = true; Send("Awake"); if (!isActiveAndEnabled) return; }
            if (running) return;
            running = true;
            Send("OnEnable");
        }

        internal void Disabled()
        {
            if (!running) return;
            running = false;
            Send("OnDisable");
        }

        internal override void OnRemoved()
        {
            Disabled();
            if (awoken) Send("OnDestroy");
            (this as MonoBehaviour)?.StopAllCoroutines();
        }

        internal override Component CloneComponent()
        {
            var copy = (Behaviour)base.CloneComponent();
            copy.awoken = copy.started = copy.running = false;
            return copy;
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Has(string message) => Find(GetType(), message, null) != null;

        /// <summary>Calls the message method, if the behaviour has one (with the one argument, when given).</summary>
        internal void Send(string message, object argument = null)
        {
            MethodInfo method = Find(GetType(), message, argument?.GetType());
            if (method == null) return;
            try
            {
                object result = method.Invoke(this, argument == null ? null : new[] { argument });
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo Find(Type type, string message, Type argument)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, argument == null ? Type.EmptyTypes : new[] { argument }, null);
                    if (m != null) break;
                }
                messages[(type, message)] = m;
                return m;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// There is no check that the object is active: Unity logs an error and starts nothing on
        /// an inactive GameObject, while this stub runs the routine up to its first yield.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object: Unity also calls the new instance's Awake and OnEnable,
        /// which are not called here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>An operation a coroutine can wait on; it is done when <see cref="isDone"/> turns true.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
    }
}
