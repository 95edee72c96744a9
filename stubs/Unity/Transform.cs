// Plain stand-in for Unity's Transform written for this project; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;

        internal Transform() { }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : (parentTransform.rotation * localRotation).normalized;
            set => localRotation = parentTransform is null
                ? value
                : (Quaternion.Inverse(parentTransform.rotation) * value).normalized;
        }

        /// <summary>
        /// Multiplies local scales along the chain and ignores rotations. Under a rotated parent
        /// with non-uniform scale, this can differ from Unity's lossyScale.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform p = parentTransform; p is not null; p = p.parentTransform)
                    s = new Vector3(s.x * p.localScale.x, s.y * p.localScale.y, s.z * p.localScale.z);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            if (p is not null && p.IsChildOf(this)) return;  // would make a loop

            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;

            Detach();
            parentTransform = p;
            p?.children.Add(this);

            if (!worldPositionStays) return;
            position = worldPos;
            rotation = worldRot;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(
                ps.x != 0f ? worldScale.x / ps.x : localScale.x,
                ps.y != 0f ? worldScale.y / ps.y : localScale.y,
                ps.z != 0f ? worldScale.z / ps.z : localScale.z);
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var segment in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.children)
                {
                    if (c.name == segment) { next = c; break; }
                }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (Transform t = this; t is not null; t = t.parentTransform)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }
    }

    /// <summary>
    /// A plain class holding only a size. In Unity, RectTransform derives from Transform and is a
    /// component on the object.
    /// </summary>
    public class RectTransform
    {
        public Vector2 sizeDelta { get; set; }
    }
}
