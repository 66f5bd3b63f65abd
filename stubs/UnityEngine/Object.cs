// Stand-in for the Unity engine: the base Object with Unity's null rules, Destroy, Instantiate (a
// hierarchy copy following Unity's serialization rules), the field attributes and Debug. Own code,
// written from what the plug-in and the game stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;

        [NonSerialized] internal int m_instanceId = ++s_nextId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => m_instanceId;

        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        /// <summary>False for null and for destroyed objects.</summary>
        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>A destroyed object equals null (and any other destroyed object).</summary>
        public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>Scenes are not modelled: every object lives until destroyed.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>During a frame the object goes at the end of the frame (or after t seconds);
        /// outside a frame at once.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (t > 0f || FrameDriver.InFrame)
            {
                FrameDriver.ScheduleDestroy(obj, Time.time + t);
            }
            else
            {
                DestroyNow(obj);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so assets are destroyed either way.
        /// Unity instead refuses to destroy an asset, and logs an error, unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            }
            else if (obj is Component component)
            {
                component.DestroyComponent();
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        /// <summary>Copies the hierarchy and the components' serialized fields, places the copy, and
        /// wakes it when it lands active. Instantiating a component returns its copy.</summary>
        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (!(original is Component) && !(original is GameObject))
            {
                Object plain = original.CloneObject();
                plain.m_name = original.m_name + "(Clone)";
                return plain;
            }
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopySerializedFields(from, pair.Value, map, new Dictionary<object, object>(SameObject.Instance));
                }
            }
            copy.m_name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (position.HasValue || (parent != null && !worldStays))
            {
                t.SetParent(parent, false);
                if (position.HasValue)
                {
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
            }
            else
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
                t.localScale = source.transform.lossyScale;
                t.SetParent(parent, true);
            }
            if (copy.activeInHierarchy)
            {
                copy.Activate();
            }
            return original is Component ? map[original] : copy;
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { m_layer = source.m_layer, m_activeSelf = source.m_activeSelf };
            Transform st = source.transform, ct = copy.transform;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            map[source] = copy;
            map[st] = ct;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform))
                {
                    Component n = (Component)NewInstance(c.GetType());
                    copy.AttachComponent(n);
                    map[c] = n;
                }
            }
            foreach (Transform child in st.m_children)
            {
                Transform childCopy = CopyHierarchy(child.gameObject, map).transform;
                childCopy.m_parent = ct;
                ct.m_children.Add(childCopy);
            }
            return copy;
        }

        internal static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return FormatterServices.GetUninitializedObject(type);
            }
        }

        /// <summary>Copy of an asset (mesh, material, texture, ...) for Instantiate.</summary>
        internal virtual Object CloneObject()
        {
            Object clone = (Object)MemberwiseClone();
            clone.m_instanceId = ++s_nextId;
            return clone;
        }

        // ---- Unity's serialization rules, applied as a direct copy ----

        private static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        /// <summary>Fields Unity serializes: on the game's and plug-in's types the public and
        /// [SerializeField] fields of serializable types (not static, readonly or [NonSerialized]);
        /// on the engine's own types every field not marked [NonSerialized].</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type, Type stopAt)
        {
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsNotSerialized && (engine || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSerializableType(f.FieldType)))
                    {
                        yield return f;
                    }
                }
            }
        }

        /// <summary>
        /// Unity does not serialize nested collections such as List&lt;int[]&gt; or int[][]. This
        /// check recurses into element types and accepts them, so such fields are copied here.
        /// </summary>
        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsEngineType(t))
            {
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            }
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return (!t.IsArray || t.GetArrayRank() == 1) && IsSerializableType(t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0]);
            }
            return t.IsSerializable && !t.IsAbstract && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }

        internal static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            Type stop = from is Component ? typeof(Component) : from is Object ? typeof(Object) : typeof(object);
            foreach (FieldInfo f in SerializedFields(from.GetType(), stop))
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map, visited));
            }
        }

        /// <summary>Unity objects inside the copied hierarchy map to their copies, others stay;
        /// structs, serializable classes, arrays and lists are copied deeply, shared references
        /// staying shared.</summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            Type t = value?.GetType();
            // A null field of a serializable class stays null in the copy. Unity's serializer has
            // no null for such classes and gives the copy a fresh instance instead.
            if (value == null || t.IsPrimitive || t.IsEnum || value is string)
            {
                return value;
            }
            if (value is Object uo)
            {
                return map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            }
            // Unity gives each field its own copy of a plain serializable class instance. Here the
            // visited map makes every field that held the same instance share one copy, and it
            // also ends cycles.
            if (visited.TryGetValue(value, out object done))
            {
                return done;
            }
            object copy;
            if (value is Array array)
            {
                Array copyArray = Array.CreateInstance(t.GetElementType(), array.Length);
                visited[value] = copyArray;
                for (int i = 0; i < array.Length; i++)
                {
                    copyArray.SetValue(CopyValue(array.GetValue(i), map, visited), i);
                }
                return copyArray;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copyList = (IList)Activator.CreateInstance(t);
                visited[value] = copyList;
                foreach (object item in list)
                {
                    copyList.Add(CopyValue(item, map, visited));
                }
                return copyList;
            }
            if (t.IsValueType)
            {
                copy = Activator.CreateInstance(t);
            }
            else if (IsSerializableType(t))
            {
                // The copy takes the value's runtime type, so a subclass instance in a base-typed
                // field stays a subclass. Unity serializes such a field as its declared type.
                copy = NewInstance(t);
                visited[value] = copy;
            }
            else
            {
                return value;
            }
            CopySerializedFields(value, copy, map, visited);
            return copy;
        }
    }

    /// <summary>Identity comparison for the copy's visited map.</summary>
    internal sealed class SameObject : IEqualityComparer<object>
    {
        internal static readonly SameObject Instance = new SameObject();

        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header) => this.header = header;
    }

    /// <summary>The engine's console, written to standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        private static void Write(string prefix, object message) => Console.Error.WriteLine("[Unity] " + prefix + (message ?? "Null"));
    }
}
