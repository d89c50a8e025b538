// Stand-in for Unity's PlayerPrefs (kept in a file), JsonUtility (Unity's rules, handed on to Newtonsoft.Json)
// and Resources (a blank asset for each placeholder file under Resources/ beside the game).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    // Prefs live in the file "prefs" of the folder named by the setting UNITY_PREFS_DIR, else ~/.config/unity3d/Valeguard.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        internal static string Folder => Environment.GetEnvironmentVariable("UNITY_PREFS_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Valeguard");
        static string FilePath => Path.Combine(Folder, "prefs");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                        if (line.IndexOf('\t') is int tab && tab > 0) values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                return values;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");

        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static int GetInt(string key, int fallback = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : fallback;
        public static float GetFloat(string key, float fallback = 0f) => Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        public static string GetString(string key, string fallback = "") => Values.TryGetValue(key, out string v) ? v : fallback;
        public static void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(FilePath, Values.Select(p => Escape(p.Key) + "\t" + Escape(p.Value)));
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            Culture = CultureInfo.InvariantCulture,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) =>
            string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject(json, type, settings);

        // Unity's rules: public or [SerializeField] fields (not static, readonly or [NonSerialized]) of serializable
        // types; no properties or dictionaries; a null string, list or nested object is written as an empty one.
        sealed class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var fields = new List<MemberInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Supported(f.FieldType, true))
                            fields.Add(f);
                return fields;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.ValueProvider = new EmptyForNull(p.ValueProvider, ((FieldInfo)member).FieldType);
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                if (c.DefaultCreator == null && !objectType.IsAbstract) c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                return c;
            }

            static bool Supported(Type t, bool allowCollection)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
                if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Supported(t.GetElementType(), false);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Supported(t.GetGenericArguments()[0], false);
                if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || typeof(Object).IsAssignableFrom(t)) return false;
                if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
                return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType;
            }
        }

        sealed class EmptyForNull : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public EmptyForNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target)
            {
                object value = inner.GetValue(target);
                if (value != null) return value;
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
        }
    }

    // Assets are the placeholder files under Resources/ beside the game's assembly; each loads as a blank asset.
    public static class Resources
    {
        static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.GetDirectoryName(Path.Combine(Folder, path));
            string file = Path.GetFileName(path);
            if (!Directory.Exists(dir) || !Directory.EnumerateFiles(dir, file + ".*").Any()) return null;
            // Each call builds a new blank asset with no content, where Unity loads the real asset
            // and gives back the same object when a path is loaded again.
            T asset = typeof(T) == typeof(GameObject) ? (T)(Object)new GameObject(file) : (T)Activator.CreateInstance(typeof(T), true);
            asset.name = file;
            // The prefab here is an object in the scene, kept inactive so that scene searches that
            // skip inactive objects pass over it; in Unity a prefab loaded this way is an asset
            // that is not in the scene.
            if (asset is GameObject prefab) prefab.SetActive(false);
            return asset;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Unity loads the built-in asset; this stub makes a blank one named after the file
            // name without its extension.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }
    }
}
