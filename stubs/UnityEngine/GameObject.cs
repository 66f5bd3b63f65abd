// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject, with Unity's activation rules and its messages found by name (Awake,
// OnEnable, OnDisable, Start, Update, OnDestroy). Own code, written from what the plug-in and the
// game stand-ins call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal int m_layer;
        internal bool m_activeSelf = true;
        private bool m_destroying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_name = name ?? "";
            transform = new Transform();
            AttachComponent(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public GameObject gameObject => this;
        public Transform transform { get; }
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            OnActiveChanged(wasActive);
        }

        /// <summary>Cube only: a unit cube mesh, the default material and a BoxCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity builds every PrimitiveType, each with its own mesh, renderer and matching
            // collider; this stub throws for every type but Cube.
            if (type != PrimitiveType.Cube)
            {
                throw new NotSupportedException("CreatePrimitive(" + type + ") is not part of this stand-in.");
            }
            GameObject go = new GameObject("Cube");
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            go.AddComponent<BoxCollider>();
            return go;
        }

        // ---- components ----

        internal void AttachComponent(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                FrameDriver.Register(behaviour);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake (and OnEnable) run at once when the object is active in the hierarchy.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)NewInstance(componentType);
            AttachComponent(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.OnBecameActive();
            }
            return component;
        }

        public Component GetComponent(Type type) => m_components.Find(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && c is T match)
                {
                    result.Add(match);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>This object and its descendants, depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found)
                {
                    return found;
                }
            }
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (includeInactive || go.activeInHierarchy)
            {
                result.AddRange(go.GetComponents<T>());
                foreach (Transform child in go.transform.m_children)
                {
                    Collect(child.gameObject, includeInactive, result);
                }
            }
        }

        // ---- activation ----

        internal void OnActiveChanged(bool wasActive)
        {
            if (activeInHierarchy && !wasActive)
            {
                Activate();
            }
            else if (!activeInHierarchy && wasActive)
            {
                ForEachBehaviour(this, b => b.SendDisable(), false);
            }
        }

        /// <summary>Awake (once) and OnEnable for the behaviours of a subtree that became active.</summary>
        internal void Activate() => ForEachBehaviour(this, b => b.OnBecameActive(), true);

        private static void ForEachBehaviour(GameObject go, Action<MonoBehaviour> action, bool activeOnly)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour behaviour && !c.m_destroyed && (!activeOnly || go.m_activeSelf))
                {
                    action(behaviour);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (!activeOnly || child.gameObject.m_activeSelf)
                {
                    ForEachBehaviour(child.gameObject, action, activeOnly);
                }
            }
        }

        // ---- destruction ----

        /// <summary>OnDisable/OnDestroy for the whole subtree, then detached and marked destroyed.</summary>
        internal void DestroyHierarchy()
        {
            if (m_destroying)
            {
                return;
            }
            m_destroying = true;
            ForEachBehaviour(this, b => b.SendDestroy(), false);
            transform.m_parent?.m_children.Remove(transform);
            transform.m_parent = null;
            MarkDestroyed(this);
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (Component c in go.m_components)
            {
                c.m_destroyed = true;
                if (c is MonoBehaviour behaviour)
                {
                    FrameDriver.Unregister(behaviour);
                }
            }
            foreach (Transform child in go.transform.m_children)
            {
                MarkDestroyed(child.gameObject);
            }
            go.m_destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        /// <summary>The name of the GameObject.</summary>
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            (this as MonoBehaviour)?.SendDestroy();
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        /// <summary>Switching an awake behaviour on an active object sends OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                bool changed = value != m_enabled;
                m_enabled = value;
                if (changed && this is MonoBehaviour b && b.m_awoken && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        b.OnBecameActive();
                    }
                    else
                    {
                        b.SendDisable();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
        [NonSerialized] private bool m_enableSent;

        internal void OnBecameActive()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Send("Awake");
            }
            if (m_enabled && !m_enableSent && !m_destroyed && gameObject.activeInHierarchy)
            {
                m_enableSent = true;
                Send("OnEnable");
            }
        }

        internal void SendDisable()
        {
            if (m_enableSent)
            {
                m_enableSent = false;
                Send("OnDisable");
            }
        }

        /// <summary>As in Unity, OnDestroy only reaches behaviours that were awake.</summary>
        internal void SendDestroy()
        {
            if (!m_destroyed)
            {
                SendDisable();
                if (m_awoken)
                {
                    Send("OnDestroy");
                }
                FrameDriver.Unregister(this);
            }
        }

        internal void Send(string message) => Messages.Call(this, message, typeof(MonoBehaviour));

        public void Invoke(string methodName, float time) => FrameDriver.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => FrameDriver.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => FrameDriver.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => FrameDriver.CancelInvoke(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)NewInstance(type);
            // Only Awake is sent here; Unity also sends OnEnable to a ScriptableObject that
            // CreateInstance makes.
            Messages.Call(instance, "Awake", typeof(ScriptableObject));
            return instance;
        }

        internal override Object CloneObject()
        {
            ScriptableObject copy = (ScriptableObject)NewInstance(GetType());
            CopySerializedFields(this, copy, new Dictionary<Object, Object>(), new Dictionary<object, object>(SameObject.Instance));
            Messages.Call(copy, "Awake", typeof(ScriptableObject));
            return copy;
        }
    }

    /// <summary>Finds a message by name (private or public, the most derived first) and calls it; an
    /// exception in a message is logged and the caller goes on, as in Unity.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, Type stopAt)
        {
            if (!s_cache.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && t != stopAt && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_cache[(type, name)] = method;
            }
            return method;
        }

        internal static void Call(object target, string name, Type stopAt)
        {
            try
            {
                Find(target.GetType(), name, stopAt)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
