// Stand-in for Unity's UnityEngine assembly: Transform hierarchy with plain TRS math, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }

        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }

        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }

        /// <summary>
        /// Multiplies the parents' scales component by component and ignores rotation, unlike
        /// Unity, whose lossyScale comes from the world matrix and differs once a rotated parent is
        /// scaled unevenly; SetParentSilently relies on this value when it keeps the world scale.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// Every root transform reports 0 here, and SetSiblingIndex leaves roots untouched, unlike
        /// Unity, which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            if (parent != null && parent.IsChildOf(this)) return;
            GameObject.ChangeActivation(gameObject, () => SetParentSilently(parent, worldPositionStays));
        }

        // Re-parents without sending activation messages.
        internal void SetParentSilently(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var parentScale = parent == null ? Vector3.one : parent.lossyScale;
            m_localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Direct children by name; "a/b" walks a path.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.m_children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }

        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();
    }
}
