// Stand-in for Unity's engine: Transform, the parent/child tree and local/world space.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform parentRef;
        readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Enumerates a copy of the child list, so reparenting children inside a foreach skips none
        /// of them, unlike Unity, whose enumerator reads the live children by index as it goes.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation, unlike Unity, whose lossyScale
        /// also takes rotated parents with non-uniform scale into account; the scale restore in
        /// SetParent below uses the same per-axis rule.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                if (parentRef == null) return localScale;
                Vector3 p = parentRef.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentRef == null ? local : parentRef.localToWorldMatrix * local;
            }
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentRef == null ? p : parentRef.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentRef == null ? point : parentRef.InverseTransformPoint(point);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Divide(p.x, localScale.x), Divide(p.y, localScale.y), Divide(p.z, localScale.z));
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = parentRef == null ? vector : parentRef.InverseTransformVector(vector);
            v = Quaternion.Inverse(localRotation) * v;
            return new Vector3(Divide(v.x, localScale.x), Divide(v.y, localScale.y), Divide(v.z, localScale.z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return parentRef == null ? v : parentRef.TransformVector(v);
        }

        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentRef) if (t == other) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path "a/b" down the tree.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentRef) return;
            Vector3 worldPos = position, worldScale = lossyScale;
            Quaternion worldRot = rotation;
            SetParentInternal(newParent);
            if (!worldPositionStays) return;
            position = worldPos;
            rotation = worldRot;
            Vector3 p = parentRef == null ? Vector3.one : parentRef.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
        }

        internal void SetParentInternal(Transform newParent)
        {
            List<Behaviour> before = gameObject.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            parentRef?.children.Remove(this);
            parentRef = newParent;
            newParent?.children.Add(this);
            foreach (Behaviour b in gameObject.GetComponentsInChildren<Behaviour>(true))
            {
                bool now = b.isActiveAndEnabled;
                if (now && !before.Contains(b)) b.Enabled();
                else if (!now && before.Contains(b)) b.Disabled();
            }
        }

        internal void CopyLocalFrom(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }
    }
}
