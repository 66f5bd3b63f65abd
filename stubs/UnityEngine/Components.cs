// Stand-in for the Unity engine: colliders, Rigidbody and Animator as plain state (there is no
// physics or animation here), LayerMask and JsonUtility. Own code, written from what the plug-in
// and the game stand-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
    }

    /// <summary>Rigidbody state: forces change the velocity; nothing moves the body.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }

        /// <summary>
        /// The velocity changes at once on the call, while Unity applies the force during its next
        /// physics step. Force and Acceleration are scaled by Time.fixedDeltaTime, which
        /// FrameDriver.Step sets to each frame's delta. For example, a force of (10,0,0) on mass 2
        /// with a 0.05 s frame adds 0.25 to x.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                linearVelocity += mode == ForceMode.VelocityChange ? force
                    : mode == ForceMode.Impulse ? force / mass
                    : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                    : force / mass * Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>Animator parameters as plain values (no state machine).</summary>
    public class Animator : Behaviour
    {
        /// <summary>
        /// Every kind of parameter shares this one float table, and no names or types are declared.
        /// An unknown name reads 0 without the warning Unity logs, and a bool can be read as a
        /// float. A trigger stays at 1 until it is set again, as nothing consumes it.
        /// </summary>
        [NonSerialized] private Dictionary<string, float> m_values = new Dictionary<string, float>();

        public void SetTrigger(string name) => m_values[name] = 1f;
        public void SetBool(string name, bool value) => m_values[name] = value ? 1f : 0f;
        public bool GetBool(string name) => GetFloat(name) != 0f;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => m_values.TryGetValue(name, out float value) ? value : 0f;
    }

    public struct LayerMask
    {
        private static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        /// <summary>Unity's built-in layer names (0, 1, 2, 4, 5); every other layer is unnamed.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < s_builtIn.Length ? s_builtIn[layer] : "";
    }

    /// <summary>Flat JSON of the serialized fields of simple types (numbers, bools, strings, enums),
    /// read back by field name.</summary>
    public static class JsonUtility
    {
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            foreach (FieldInfo f in Object.SerializedFields(type, typeof(MonoBehaviour)))
            {
                Type t = f.FieldType;
                if ((t.IsPrimitive || t.IsEnum || t == typeof(string)) && f.DeclaringType.Assembly != typeof(Object).Assembly)
                {
                    yield return f;
                }
            }
        }

        public static string ToJson(object obj)
        {
            List<string> members = new List<string>();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                object value = f.GetValue(obj);
                string text = value is string || value == null ? Quote((string)value ?? "")
                    : value is bool b ? (b ? "true" : "false")
                    : f.FieldType.IsEnum || value is char ? Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture)
                    : value is float fl ? fl.ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                members.Add(Quote(f.Name) + ":" + text);
            }
            return "{" + string.Join(",", members) + "}";
        }

        private static string Quote(string s)
        {
            StringBuilder json = new StringBuilder("\"");
            foreach (char c in s)
            {
                json.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
            }
            return json.Append('"').ToString();
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
            foreach (FieldInfo f in Fields(objectToOverwrite.GetType()))
            {
                fields[f.Name] = fields.TryGetValue(f.Name, out FieldInfo derived) ? derived : f;
            }
            int i = json.IndexOf('{') + 1;
            while (true)
            {
                Skip(json, ref i, ",");
                if (i >= json.Length || json[i] == '}')
                {
                    return;
                }
                string key = (string)ReadValue(json, ref i);
                Skip(json, ref i, ":");
                object value = ReadValue(json, ref i);
                if (value != null && fields.TryGetValue(key, out FieldInfo field))
                {
                    Type t = field.FieldType;
                    field.SetValue(objectToOverwrite, t.IsEnum ? Enum.ToObject(t, Convert.ToInt64(value))
                        : t == typeof(char) ? (char)Convert.ToInt32(value) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
                }
            }
        }

        private static void Skip(string json, ref int i, string separators)
        {
            while (i < json.Length && (char.IsWhiteSpace(json[i]) || separators.IndexOf(json[i]) >= 0))
            {
                i++;
            }
        }

        /// <summary>A string, number or bool (the flat values ToJson writes).</summary>
        private static object ReadValue(string json, ref int i)
        {
            Skip(json, ref i, "");
            if (json[i] == '"')
            {
                StringBuilder s = new StringBuilder();
                for (i++; json[i] != '"'; i++)
                {
                    bool escaped = json[i] == '\\';
                    char c = escaped ? json[++i] : json[i];
                    if (escaped && c == 'u')
                    {
                        c = (char)Convert.ToInt32(json.Substring(i + 1, 4), 16);
                        i += 4;
                    }
                    else if (escaped)
                    {
                        c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c;
                    }
                    s.Append(c);
                }
                i++;
                return s.ToString();
            }
            int start = i;
            while (i < json.Length && ",}] \t\r\n".IndexOf(json[i]) < 0)
            {
                i++;
            }
            string token = json.Substring(start, i - start);
            return token == "true" || token == "false" ? token == "true" : token == "null" ? null : (object)double.Parse(token, CultureInfo.InvariantCulture);
        }
    }
}
