// Stand-in for Unity's PlayerPrefs and JsonUtility (backed by a JSON file and System.Text.Json) — not Unity itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Keys kept in one JSON file: $GAME_PREFS_DIR/playerprefs.json (default ~/.local/share/touhou-standin/).
    /// Each key holds one type (int, float or string); reading it as another type gives the default.
    /// The file is read on first access and written after every change.
    /// </summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static Store store;
        static string filePath;

        static Store Data
        {
            get
            {
                if (store != null) return store;
                string dir = Environment.GetEnvironmentVariable("GAME_PREFS_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "touhou-standin");
                filePath = Path.Combine(dir, "playerprefs.json");
                store = File.Exists(filePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(filePath)) ?? new Store() : new Store();
                return store;
            }
        }

        /// <summary>Host/test use (not Unity API): forget the in-memory copy; the next access reads GAME_PREFS_DIR and the file again.</summary>
        public static void Reload()
        {
            store = null;
        }

        public static bool HasKey(string key) =>
            Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);

        public static int GetInt(string key, int defaultValue = 0) => Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value) { Remove(key); Data.ints[key] = value; Save(); }
        public static void SetFloat(string key, float value) { Remove(key); Data.floats[key] = value; Save(); }
        public static void SetString(string key, string value) { Remove(key); Data.strings[key] = value; Save(); }

        public static void DeleteKey(string key) { Remove(key); Save(); }

        public static void DeleteAll()
        {
            Store s = Data;
            s.ints.Clear();
            s.floats.Clear();
            s.strings.Clear();
            Save();
        }

        public static void Save()
        {
            Store s = Data;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonSerializer.Serialize(s));
        }

        static void Remove(string key)
        {
            Data.ints.Remove(key);
            Data.floats.Remove(key);
            Data.strings.Remove(key);
        }
    }

    /// <summary>
    /// JSON of the fields Unity's serializer writes: public and [SerializeField] instance fields
    /// (not [NonSerialized], not properties), nested serializable classes, List&lt;T&gt;, arrays, enums as numbers.
    /// Members missing from the JSON keep their initial values; unknown members are ignored.
    /// Broken JSON throws ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Compact = MakeOptions(false);

        static JsonSerializerOptions MakeOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UseSerializedFields);
            return new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = indented,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            };
        }

        static void UseSerializedFields(JsonTypeInfo info)
        {
            // Only object contracts are rewritten. Dictionaries, lists and arrays keep
            // System.Text.Json's own handling, so a Dictionary field is written here although
            // Unity's serializer skips it.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            if (info.CreateObject == null && !info.Type.IsAbstract && !info.Type.IsInterface)
                info.CreateObject = () => Activator.CreateInstance(info.Type, nonPublic: true);

            var seen = new HashSet<string>();
            for (Type t = info.Type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The field's type is not checked for [Serializable], so fields whose type is
                    // a plain class are written too, where Unity skips them.
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || !seen.Add(f.Name)) continue;
                    // Fields of a UnityEngine.Object type are left out entirely, whereas Unity's
                    // JsonUtility writes an instance id for them.
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(Object).IsAssignableFrom(f.FieldType)) continue;

                    FieldInfo field = f;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    p.Get = obj => field.GetValue(obj);
                    p.Set = (obj, value) => field.SetValue(obj, value);
                    info.Properties.Add(p);
                }
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), Compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try
            {
                return JsonSerializer.Deserialize(json, type, Compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
