// Unity's serialization rules, shared by the stand-in's JsonUtility and Object.Instantiate: which fields
// are serialized (public or [SerializeField], not static, readonly, const or [NonSerialized]) and which
// field types (primitives, strings, enums, engine objects, [Serializable] classes and structs, arrays and
// List<T> of these). Instantiate copies a GameObject tree and its serialized fields, remapping references
// that point inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType, true);
        }

        internal static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return IsSerializableType(t.GetElementType(), false);
            if (allowCollection && IsList(t)) return IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t == typeof(decimal) || t == typeof(DateTime)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null;
        }

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static object Create(Type t) => t == typeof(string) ? "" : Activator.CreateInstance(t, true);
    }

    internal static class Copier
    {
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var c in go.components) if (!(c is Transform)) Engine.ComponentAdded(c);
            foreach (Transform child in source.transform)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                var target = (Component)pair.Value;
                if (source is Behaviour sb) ((Behaviour)target).SetEnabledSilently(sb.enabled);
                if (source.GetType().Assembly == typeof(Object).Assembly)
                {
                    CopyEngineFields(source, target, map);
                    target.AfterClone();
                }
                else foreach (var f in Serialization.Fields(source.GetType())) f.SetValue(target, Clone(f.GetValue(source), map));
            }
        }

        static void CopyEngineFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(source);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(target, v);
                }
        }

        internal static object Clone(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the copy. Unity's serializer stores a null field of a
                // [Serializable] class as a new default instance, so in Unity that field is not
                // null after Instantiate.
                case null:
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Clone(array.GetValue(i), map), i);
                    return copy;
                }
                case IList list when Serialization.IsList(value.GetType()):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(Clone(item, map));
                    return copy;
                }
            }
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum) return value;
            object clone = Activator.CreateInstance(vt, true);
            foreach (var f in Serialization.Fields(vt)) f.SetValue(clone, Clone(f.GetValue(value), map));
            return clone;
        }

        /// <summary>Instantiate of an asset (a ScriptableObject, mesh, material ...): a copy of its data.</summary>
        internal static Object CloneAsset(Object original)
        {
            Object copy;
            if (original is ScriptableObject so)
            {
                copy = (Object)Activator.CreateInstance(so.GetType(), true);
                foreach (var f in Serialization.Fields(so.GetType())) f.SetValue(copy, Clone(f.GetValue(so), null));
            }
            else
            {
                copy = (Object)memberwiseClone.Invoke(original, null);
                copy.NewIdentity();
                copy.AfterClone();
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
