// Stands in for the engine's scene hierarchy (UnityEngine.Transform, RectTransform): local and world position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentT;
        private List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public Transform root
        {
            get { Transform t = this; while (!(t.parentT is null)) t = t.parentT; return t; }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, unlike Unity,
        /// which throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentT is null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRot : (parentT.rotation * localRot).normalized;
            set => localRot = (parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }

        /// <summary>The world scale, as the product of the local scales up the hierarchy.</summary>
        public Vector3 lossyScale => parentT is null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPos + localRot * Vector3.Scale(localScl, position);
            return parentT is null ? p : parentT.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentT is null ? position : parentT.InverseTransformPoint(position);
            p = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(Divide(p.x, localScl.x), Divide(p.y, localScl.y), Divide(p.z, localScl.z));
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPos = localPosition;
            localRot = localRotation.normalized;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is null ? parentT is null : ReferenceEquals(parent, parentT)) return;
            if (!(parent is null) && parent.IsChildOf(this)) return;     // the engine refuses a loop
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
            localScl = parent is null ? s : new Vector3(Divide(s.x, parent.lossyScale.x), Divide(s.y, parent.lossyScale.y), Divide(s.z, parent.lossyScale.z));
        }

        /// <summary>True when this is `parent` or lies below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; !(t is null); t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>The child of that name, or the descendant at a path like "a/b".</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>A copy's root starts with no parent (its field still named the original's parent).</summary>
        internal void DetachForCopy() => parentT = null;

        /// <summary>Hands this transform's place (parent, children, local pose) over to `other`.</summary>
        internal void MoveTo(Transform other)
        {
            other.localPos = localPos;
            other.localRot = localRot;
            other.localScl = localScl;
            other.parentT = parentT;
            if (!(parentT is null)) parentT.children[parentT.children.IndexOf(this)] = other;
            other.children = children;
            foreach (Transform c in children) c.parentT = other;
            children = new List<Transform>();
            parentT = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }
}
