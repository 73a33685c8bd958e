// Stand-in for Unity's engine: the base object with Unity's null rule, destruction and cloning.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int nextInstanceId;
        int instanceId = ++nextInstanceId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Removes the object at the end of the frame (Unity's rule); it stays usable until then.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Marks the object destroyed; GameObjects and components take their parts with them.</summary>
        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>A copy of the object; GameObjects copy their whole hierarchy.</summary>
        internal virtual Object CloneObject()
        {
            // A shallow copy: arrays, lists and other referenced objects are shared with the
            // original, where Unity gives the clone its own copies of serialized fields.
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.name = name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// A null original throws NullReferenceException here; Unity throws ArgumentException.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T asT) found.Add(asT);
                foreach (Component c in go.components) if (c is T ct && !c.destroyed) found.Add(ct);
            }
            return found.ToArray();
        }
    }
}
