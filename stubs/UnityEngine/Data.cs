// Stands in for the Unity engine: PlayerPrefs (a JSON file), JsonUtility (System.Text.Json with fields), AnimationCurve, TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static string file;
        static Dictionary<string, int> ints = new Dictionary<string, int>();
        static Dictionary<string, float> floats = new Dictionary<string, float>();
        static Dictionary<string, string> strings = new Dictionary<string, string>();

        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        internal static void Load(string path)
        {
            lock (gate)
            {
                file = path;
                ints = new Dictionary<string, int>(); floats = new Dictionary<string, float>(); strings = new Dictionary<string, string>();
                if (!File.Exists(path)) return;
                try
                {
                    var s = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals });
                    if (s == null) return;
                    ints = s.ints ?? ints; floats = s.floats ?? floats; strings = s.strings ?? strings;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
            }
        }

        static void Write()
        {
            if (file == null) return;
            var json = JsonSerializer.Serialize(new Store { ints = ints, floats = floats, strings = strings },
                new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals });
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }
        static void Clear(string key) { ints.Remove(key); floats.Remove(key); strings.Remove(key); }

        /// <summary>
        /// Each setter here writes the whole store to the file at once, whereas Unity keeps changes
        /// in memory until Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { lock (gate) { Clear(key); ints[key] = value; Write(); } }
        public static void SetFloat(string key, float value) { lock (gate) { Clear(key); floats[key] = value; Write(); } }
        public static void SetString(string key, string value) { lock (gate) { Clear(key); strings[key] = value; Write(); } }
        public static int GetInt(string key, int defaultValue) { lock (gate) return ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (gate) return floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue) { lock (gate) return strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return ints.ContainsKey(key) || floats.ContainsKey(key) || strings.ContainsKey(key); }
        public static void Save() { lock (gate) Write(); }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = MakeOptions(false), pretty = MakeOptions(true);

        static JsonSerializerOptions MakeOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityFieldsOnly);
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indented,
                IndentSize = 4,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                TypeInfoResolver = resolver,
            };
        }

        // Unity writes public fields and [SerializeField] private fields of serializable types, never properties.
        internal static List<FieldInfo> SerializedFields(Type t)
        {
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (var tt = t; tt != null && tt != typeof(object) && tt != typeof(Object) && tt != typeof(Component) && tt != typeof(Behaviour) && tt != typeof(MonoBehaviour); tt = tt.BaseType) chain.Insert(0, tt);
            foreach (var tt in chain)
                foreach (var f in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (EngineLoop.IsSerializedField(f) && !IsObjectRef(f.FieldType)) list.Add(f);
            return list;
        }
        static bool IsObjectRef(Type t)
        {
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            return typeof(Object).IsAssignableFrom(t);
        }

        static void UnityFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            var t = info.Type;
            if (t.IsPrimitive || t.Namespace?.StartsWith("System") == true) return;
            info.Properties.Clear();
            foreach (var f in SerializedFields(t))
            {
                var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                p.Get = o => f.GetValue(o);
                p.Set = (o, v) => f.SetValue(o, v);
                info.Properties.Add(p);
            }
            if (info.CreateObject == null && !t.IsAbstract && !t.IsValueType && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                info.CreateObject = () => Activator.CreateInstance(t, true);
        }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return JsonSerializer.Deserialize(json, type, compact);
        }
    }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Only four fields and no constructors here; Unity's Keyframe also has constructors and
        /// weight fields, so Evaluate below is a plain unweighted Hermite curve.
        /// </summary>
        public float time, value, inTangent, outTangent;
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] List<Keyframe> m_Keys = new List<Keyframe>();

        /// <summary>
        /// Unity also offers a constructor taking keyframes and ways to add keys; this stub builds
        /// only an empty curve, which Evaluate turns into 0 for any time.
        /// </summary>
        public AnimationCurve() { }

        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (m_Keys.Count == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public override string ToString() => text;
    }
}
