// The stand-in for Unity, not Unity: Instantiate (cloning a hierarchy with its serialized field values) and Resources.Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Engine.Deferred(() => CloneTree(go, position, rotation));
            if (original is Component comp)
            {
                var clone = (GameObject)Instantiate(comp.gameObject, position, rotation);
                int index = comp.gameObject.components.IndexOf(comp);
                return clone.components[index];
            }
            // Assets other than GameObjects and components are copied with MemberwiseClone, a
            // shallow copy, so reference fields such as a Material's property list stay shared
            // with the original; Unity's Instantiate gives an independent copy.
            var copy = (Object)RuntimeCopy(original);
            copy.NewId();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var root = CloneObject(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            var t = root.transform;
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            return root;
        }

        private static GameObject CloneObject(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            go.SetActive(src.activeSelf);
            go.tag = src.tag;
            go.layer = src.layer;
            map[src] = go;
            if (src.transform is RectTransform) go.AddComponent<RectTransform>();
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
                if (copy is MonoBehaviour mb) Engine.Added(mb);
            }
            foreach (var child in src.transform.children)
                CloneObject(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        private static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !IsStandIn(t)) continue;
                    if (IsStandIn(t) || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) yield return f;
                }
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                if (f.IsInitOnly) continue;
                if (!IsStandIn(f.DeclaringType) && !Serializable(f.FieldType)) continue;
                f.SetValue(to, Copy(f.GetValue(from), map, 0));
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsStandIn(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Delegate _: return null;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                    return arr;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10) return value;
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(type);
                foreach (var e in list) l.Add(Copy(e, map, depth + 1));
                return l;
            }
            if (!Serializable(type)) return value;
            var copy = type.IsValueType ? RuntimeCopy(value) : Activator.CreateInstance(type, true);
            foreach (var f in SerializedFields(type)) if (!f.IsInitOnly) f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
            return copy;
        }

        private static object RuntimeCopy(object boxed) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxed, null);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object) && Engine.prefabs.ContainsKey(path))
            {
                if (!Engine.prefabs.TryGetValue(path, out var prefab) || prefab == null) return null;
                return type == typeof(GameObject) || type == typeof(Object) ? prefab : prefab.GetComponent(type);
            }
            var file = FindFile(path);
            if (file == null) return null;
            var key = type.FullName + ":" + path;
            if (loaded.TryGetValue(key, out var cached) && cached != null) return cached;
            Object asset;
            // Only text files are read. For any other asset type a matching file yields a new
            // empty instance, such as a Sprite with no texture, and a plain Object request for a
            // non-text file gives null, whereas Unity loads the asset's real contents.
            if (type == typeof(TextAsset) || type == typeof(Object) && IsText(file)) asset = new TextAsset(File.ReadAllText(file));
            else if (type.IsAbstract || type == typeof(Object)) return null;
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileName(path);
            return loaded[key] = asset;
        }

        private static bool IsText(string file) => new[] { ".txt", ".csv", ".json", ".bytes", ".xml", ".tsv" }.Contains(Path.GetExtension(file).ToLowerInvariant());

        private static string FindFile(string path)
        {
            var full = Path.Combine(Root, path);
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var nameOnly = Path.GetFileName(full);
            return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), nameOnly, StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".meta"));
        }
    }
}
