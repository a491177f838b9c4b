// Stand-in for the Unity engine: JsonUtility with Unity's serialization rules, written over System.Text.Json
// (Utf8JsonWriter / JsonDocument). Thread-safe.
//
// Serialized: public instance fields and non-public instance fields marked [SerializeField], base class fields
// first. Skipped: [NonSerialized] fields, properties, and fields of unsupported types. Supported: bool, int, long,
// float, string, [Serializable] classes, and List<T> of those. A null string is written as "", a null list as [],
// a null class as a default instance. A JSON value that does not fit its field's type leaves the field as it was.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly ConcurrentDictionary<Type, Member[]> s_members = new ConcurrentDictionary<Type, Member[]>();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, Member>> s_memberLookup =
            new ConcurrentDictionary<Type, Dictionary<string, Member>>();

        private enum Kind
        {
            Unsupported,
            Bool,
            Int,
            Long,
            Float,
            String,
            Object,
            List
        }

        public static string ToJson(object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var options = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    WriteObject(writer, obj, obj.GetType());
                }
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            using (var document = JsonDocument.Parse(json))
            {
                var target = Activator.CreateInstance(typeof(T), nonPublic: true);
                Populate(document.RootElement, target, typeof(T));
                return (T)target;
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using (var document = JsonDocument.Parse(json))
            {
                Populate(document.RootElement, objectToOverwrite, objectToOverwrite.GetType());
            }
        }

        private static void WriteObject(Utf8JsonWriter writer, object value, Type type)
        {
            writer.WriteStartObject();
            foreach (var member in GetMembers(type))
            {
                writer.WritePropertyName(member.Name);
                WriteValue(writer, member.Get(value), member.Type, member.Kind, member.ElementType, member.ElementKind);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, Kind kind, Type elementType,
            Kind elementKind)
        {
            switch (kind)
            {
                case Kind.Bool:
                    writer.WriteBooleanValue((bool)value);
                    break;
                case Kind.Int:
                    writer.WriteNumberValue((int)value);
                    break;
                case Kind.Long:
                    writer.WriteNumberValue((long)value);
                    break;
                case Kind.Float:
                    writer.WriteNumberValue((float)value);
                    break;
                case Kind.String:
                    writer.WriteStringValue((string)value ?? string.Empty);
                    break;
                case Kind.Object:
                    WriteObject(writer, value ?? Activator.CreateInstance(type, nonPublic: true), type);
                    break;
                case Kind.List:
                    writer.WriteStartArray();
                    if (value is IList items)
                    {
                        foreach (var item in items)
                        {
                            WriteValue(writer, item, elementType, elementKind, null, Kind.Unsupported);
                        }
                    }
                    writer.WriteEndArray();
                    break;
            }
        }

        private static void Populate(JsonElement element, object target, Type type)
        {
            var members = s_memberLookup.GetOrAdd(type, t =>
            {
                var lookup = new Dictionary<string, Member>(StringComparer.Ordinal);
                foreach (var member in GetMembers(t))
                {
                    lookup[member.Name] = member;
                }
                return lookup;
            });
            foreach (var property in element.EnumerateObject())
            {
                if (!members.TryGetValue(property.Name, out var member))
                {
                    continue;
                }
                var current = member.Kind == Kind.Object ? member.Get(target) : null;
                if (TryRead(property.Value, member.Type, member.Kind, member.ElementType, member.ElementKind, current,
                        out var value))
                {
                    member.Set(target, value);
                }
            }
        }

        // False when the token does not fit the field's type: the field then keeps its value.
        private static bool TryRead(JsonElement element, Type type, Kind kind, Type elementType, Kind elementKind,
            object current, out object value)
        {
            value = null;
            switch (kind)
            {
                case Kind.Bool:
                    if (element.ValueKind != JsonValueKind.True && element.ValueKind != JsonValueKind.False)
                    {
                        return false;
                    }
                    value = element.GetBoolean();
                    return true;
                case Kind.Int:
                    if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var int32))
                    {
                        return false;
                    }
                    value = int32;
                    return true;
                case Kind.Long:
                    if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var int64))
                    {
                        return false;
                    }
                    value = int64;
                    return true;
                case Kind.Float:
                    if (element.ValueKind != JsonValueKind.Number)
                    {
                        return false;
                    }
                    value = (float)element.GetDouble();
                    return true;
                case Kind.String:
                    if (element.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }
                    value = element.GetString();
                    return true;
                case Kind.Object:
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }
                    value = current ?? Activator.CreateInstance(type, nonPublic: true);
                    Populate(element, value, type);
                    return true;
                case Kind.List:
                    if (element.ValueKind != JsonValueKind.Array)
                    {
                        return false;
                    }
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in element.EnumerateArray())
                    {
                        // An element that does not fit becomes the element type's default: "" or a new instance.
                        list.Add(TryRead(item, elementType, elementKind, null, Kind.Unsupported, null, out var read)
                            ? read
                            : elementKind == Kind.String ? string.Empty : Activator.CreateInstance(elementType, nonPublic: true));
                    }
                    value = list;
                    return true;
                default:
                    return false;
            }
        }

        private static Member[] GetMembers(Type type)
        {
            return s_members.GetOrAdd(type, BuildMembers);
        }

        private static Member[] BuildMembers(Type type)
        {
            var members = new List<Member>();
            var chain = new Stack<Type>();
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                chain.Push(current);
            }
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.DeclaredOnly;
            foreach (var declaring in chain)
            {
                foreach (var field in declaring.GetFields(Flags))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) ||
                        (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)))
                    {
                        continue;
                    }
                    var kind = Classify(field.FieldType, out var elementType, out var elementKind);
                    if (kind == Kind.Unsupported)
                    {
                        continue;
                    }
                    members.Add(new Member(field.Name, field.FieldType, kind, elementType, elementKind, field.GetValue,
                        field.SetValue));
                }
            }
            return members.ToArray();
        }

        private static Kind Classify(Type type, out Type elementType, out Kind elementKind)
        {
            elementType = null;
            elementKind = Kind.Unsupported;
            if (type == typeof(bool))
            {
                return Kind.Bool;
            }
            if (type == typeof(int))
            {
                return Kind.Int;
            }
            if (type == typeof(long))
            {
                return Kind.Long;
            }
            if (type == typeof(float))
            {
                return Kind.Float;
            }
            if (type == typeof(string))
            {
                return Kind.String;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = type.GetGenericArguments()[0];
                var kind = Classify(element, out _, out _);
                if (kind == Kind.Unsupported)
                {
                    return Kind.Unsupported;
                }
                elementType = element;
                elementKind = kind;
                return Kind.List;
            }
            return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) ? Kind.Object : Kind.Unsupported;
        }

        private sealed class Member
        {
            public readonly string Name;
            public readonly Type Type;
            public readonly Kind Kind;
            public readonly Type ElementType;
            public readonly Kind ElementKind;
            public readonly Func<object, object> Get;
            public readonly Action<object, object> Set;

            public Member(string name, Type type, Kind kind, Type elementType, Kind elementKind, Func<object, object> get,
                Action<object, object> set)
            {
                Name = name;
                Type = type;
                Kind = kind;
                ElementType = elementType;
                ElementKind = elementKind;
                Get = get;
                Set = set;
            }
        }
    }
}
