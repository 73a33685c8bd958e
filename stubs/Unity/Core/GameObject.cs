// Stand-in for Unity's engine: GameObject, its components and its place in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;
        /// <summary>A loaded resource (a prefab): kept out of the scene; Instantiate puts a copy in.</summary>
        internal bool isAsset;
        internal bool InAsset => isAsset || (transform.parent != null && transform.parent.gameObject.InAsset);

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            Engine.Register(this);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity reports an error for a tag not defined in
        /// the project, and CompareTag below skips that check too.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            List<Behaviour> before = BehavioursBelow().Where(b => b.isActiveAndEnabled).ToList();
            activeSelfFlag = value;
            List<Behaviour> after = BehavioursBelow().Where(b => b.isActiveAndEnabled).ToList();
            foreach (Behaviour b in before.Except(after)) b.Disabled();
            // Only behaviours that become active and enabled get Enabled, so a disabled behaviour
            // gets no Awake when its object turns active; Unity calls Awake then anyway.
            foreach (Behaviour b in after.Except(before)) b.Enabled();
        }

        IEnumerable<Behaviour> BehavioursBelow() => GetComponentsInChildren<Behaviour>(true);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (c is Behaviour b && activeInHierarchy) b.Enabled();
            return c;
        }

        Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (t.gameObject.destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                // Inactive parents are searched too; Unity's GetComponentInParent without
                // includeInactive looks only at active GameObjects.
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>The first active object with this name; a path "a/b" walks down from a root.</summary>
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (GameObject root in Engine.LiveObjects().Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
                {
                    Transform found = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return Engine.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.Skip(1).ToList()) c.DestroyNow();
            transform.SetParentInternal(null);
            destroyed = transform.destroyed = true;
            Engine.Unregister(this);
        }

        internal override Object CloneObject()
        {
            GameObject copy = CloneHierarchy(this, null);
            copy.name = name + "(Clone)";
            foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true))
                if (b.isActiveAndEnabled) b.Enabled();
            return copy;
        }

        static GameObject CloneHierarchy(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelfFlag = source.activeSelfFlag;
            copy.transform.CopyLocalFrom(source.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed) continue;
                Component cc = c.CloneComponent();
                cc.gameObjectRef = copy;
                copy.components.Add(cc);
            }
            foreach (Transform child in source.transform.Children) CloneHierarchy(child.gameObject, copy.transform);
            return copy;
        }
    }
}
