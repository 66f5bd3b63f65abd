// Stand-in for the Unity engine: Transform, the hierarchy with local and world poses. Own code,
// written from what the plug-in and the game stand-ins call.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a tree of transforms in which each node stores only its local position, rotation and
    /// scale; world values are worked out on every read by walking up the parents and multiplying
    /// TRS matrices, and world setters convert back into the parent's local space. SetParent moves
    /// the node between child lists, rewrites local values when the world pose should stay, and
    /// then tells the game object its active state may have changed.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
        }

        // ---- hierarchy ----

        /// <summary>Setting the parent keeps the world pose, like SetParent(p).</summary>
        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Transform root => m_parent == null ? this : m_parent.root;

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_children.Count; i++)
            {
                yield return m_children[i];
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>With worldPositionStays the world position, rotation and scale are kept, otherwise
        /// the local ones. Moving under an active or inactive parent wakes or disables the object.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent))
            {
                return;
            }
            for (Transform t = parent; t != null; t = t.m_parent)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot make '" + name + "' a child of itself or of its descendant.");
                    return;
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 s = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(worldScale.x, s.x), Div(worldScale.y, s.y), Div(worldScale.z, s.z));
            }
            gameObject.OnActiveChanged(wasActive);
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;

        /// <summary>Child by name; a path with '/' goes down one level per part.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length > 0)
                {
                    current = current.m_children.Find(child => child.name == part);
                    if (current == null)
                    {
                        return null;
                    }
                }
            }
            return current;
        }

        // ---- poses ----

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>World scale: the world matrix with the world rotation taken out, diagonal.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }
}
