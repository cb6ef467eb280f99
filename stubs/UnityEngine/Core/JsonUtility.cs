// Stand-in for UnityEngine.JsonUtility, with Unity's rules: the serialized fields of an object (public
// or [SerializeField]; nested types must be [Serializable]), arrays and List<T>, enums as numbers, no
// properties or dictionaries, null strings written as "" and null nested objects as empty ones, fields
// missing from the text left as they are, and ArgumentException on malformed text. In a data asset, a
// field that refers to another asset holds that asset's Resources path.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            // Unlike this stub, which writes any non-null object through its serialized fields,
            // Unity's ToJson throws ArgumentException for engine objects that are neither a
            // MonoBehaviour nor a ScriptableObject.
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, obj.GetType());
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Serialization.Create(type);
            ReadObject(Parse(json), target, type);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            ReadObject(Parse(json), objectToOverwrite, objectToOverwrite.GetType());
        }

        static JsonElement Parse(string json)
        {
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                root = doc.RootElement.Clone();
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return root;
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, Type type)
        {
            w.WriteStartObject();
            foreach (var f in Serialization.Fields(type))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (type == typeof(float)) { w.WriteNumberValue((float)value); return; }
            if (type == typeof(double)) { w.WriteNumberValue((double)value); return; }
            if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (type == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (type.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type.IsArray || Serialization.IsList(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null) foreach (var item in (IEnumerable)value) WriteValue(w, item, element);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, value ?? Serialization.Create(type), type);
        }

        // ---- reading ----

        static void ReadObject(JsonElement json, object target, Type type)
        {
            foreach (var f in Serialization.Fields(type))
            {
                if (!json.TryGetProperty(f.Name, out var v)) continue;
                f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
            }
        }

        static object ReadValue(JsonElement v, Type type, object existing)
        {
            try
            {
                if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
                if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (type.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.String) return Enum.Parse(type, v.GetString(), true);
                    return Enum.ToObject(type, v.GetInt64());
                }
                if (type.IsPrimitive)
                {
                    if (v.ValueKind == JsonValueKind.Null) return existing;
                    if (type == typeof(float)) return v.GetSingle();
                    if (type == typeof(double)) return v.GetDouble();
                    if (type == typeof(char)) return (char)v.GetInt32();
                    return v.TryGetInt64(out long l) ? Convert.ChangeType(l, type) : Convert.ChangeType(Math.Truncate(v.GetDouble()), type);
                }
                if (typeof(Object).IsAssignableFrom(type))
                    return v.ValueKind == JsonValueKind.String && v.GetString().Length > 0 ? Resources.Load(v.GetString(), type) : null;
                if (type.IsArray || Serialization.IsList(type))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    if (v.ValueKind != JsonValueKind.Array) return existing;
                    var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(element));
                    foreach (var item in v.EnumerateArray()) list.Add(ReadValue(item, element, null));
                    if (!type.IsArray) return list;
                    var array = Array.CreateInstance(element, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                object target = existing ?? Serialization.Create(type);
                if (v.ValueKind == JsonValueKind.Object) ReadObject(v, target, type);
                return target;
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException || e is ArgumentException)
            {
                return existing;
            }
        }
    }
}
