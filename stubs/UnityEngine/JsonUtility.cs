// Stand-in for the engine's JsonUtility, with its rule: public instance fields only (no
// properties, no dictionaries), nested [Serializable] classes, arrays and List<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Object to JSON and back, by public fields.</summary>
    public static class JsonUtility
    {
        /// <summary>The object's public fields as JSON; prettyPrint indents by four spaces.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4 }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>ToJson without indenting.</summary>
        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>A new T with the fields the JSON names.</summary>
        public static T FromJson<T>(string json)
        {
            object o = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, o);
            return (T)o;
        }

        /// <summary>Sets the fields the JSON names; fields it leaves out keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            // Malformed JSON throws System.Text.Json's JsonException here, whereas Unity's
            // JsonUtility throws an ArgumentException reporting a JSON parse error.
            using var doc = JsonDocument.Parse(json);
            Fill(doc.RootElement, objectToOverwrite);
        }

        // Base-class fields first, each class in declaration order.
        static List<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            // Only public fields are gathered here; Unity also serializes non-public fields marked
            // with [SerializeField].
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType)) list.Add(f);
            return list;
        }

        static Type Element(Type t) => t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Simple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        // Dictionaries and other collections are skipped even when marked [Serializable], as in the engine.
        static bool Composite(Type t) => !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t)
            && (t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine"));

        static bool Serializable(Type t)
        {
            var e = Element(t);
            if (e != null) return Element(e) == null && (Simple(e) || Composite(e));
            return Simple(t) || Composite(t);
        }

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj));
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v)
        {
            var e = Element(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null)
                    foreach (var item in (IEnumerable)v) WriteValue(w, e, item);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue(float.IsFinite((float)v) ? (float)v : 0f);
            else if (t == typeof(double)) w.WriteNumberValue(double.IsFinite((double)v) ? (double)v : 0d);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t == typeof(char)) w.WriteNumberValue((char)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            // A null nested object is written with its defaults, as the engine does.
            else WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static void Fill(JsonElement json, object target)
        {
            if (json.ValueKind != JsonValueKind.Object) return;
            foreach (var f in Fields(target.GetType()))
                if (json.TryGetProperty(f.Name, out var v))
                {
                    try { f.SetValue(target, Read(v, f.FieldType, f.GetValue(target))); }
                    catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException) { }
                }
        }

        static object Read(JsonElement v, Type t, object existing)
        {
            var e = Element(t);
            if (e != null)
            {
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (var item in v.EnumerateArray()) items.Add(Read(item, e, null));
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : existing;
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
            if (t == typeof(float)) return v.GetSingle();
            if (t == typeof(double)) return v.GetDouble();
            if (t == typeof(ulong)) return v.GetUInt64();
            if (t.IsPrimitive) return Convert.ChangeType(t == typeof(char) ? (char)v.GetInt32() : v.GetInt64(), t);
            var obj = existing ?? Activator.CreateInstance(t, true);
            Fill(v, obj);
            return obj;
        }
    }
}
