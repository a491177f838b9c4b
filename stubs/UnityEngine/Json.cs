// Stand-in for the Unity engine: JsonUtility with Unity's serialization rules, written over System.Text.Json
// (Utf8JsonWriter / JsonDocument). Thread-safe.
//
// Serialized: public instance fields and non-public instance fields marked [SerializeField], base class fields
// first. Skipped: [NonSerialized], readonly, const and static fields, properties, and fields of unsupported types
// (dictionaries, delegates, UnityEngine.Object references, System types other than primitives/string/List<T>,
// custom classes or structs not marked [Serializable], nested collections). Supported: bool, integer types,
// float, double, string, enums (as integers), [Serializable] classes/structs, List<T> and T[] of those, Vector2,
// Vector2Int (as {"x","y"}), Color32. Nesting stops at depth 10, like Unity's serializer.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        private static readonly ConcurrentDictionary<Type, Member[]> s_members = new ConcurrentDictionary<Type, Member[]>();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, Member>> s_memberLookup =
            new ConcurrentDictionary<Type, Dictionary<string, Member>>();

        private enum Kind
        {
            Unsupported,
            Bool,
            Signed,
            Unsigned,
            Float,
            Double,
            String,
            Enum,
            Object,
            Array,
            List
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    WriteObject(writer, obj, obj.GetType(), 0);
                }
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        public static T FromJson<T>(string json)
        {
            var result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (type.IsAbstract || type.IsInterface || typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            using (var document = Parse(json))
            {
                var target = CreateInstance(type);
                Populate(document.RootElement, target, type);
                return target;
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            using (var document = Parse(json))
            {
                Populate(document.RootElement, objectToOverwrite, objectToOverwrite.GetType());
            }
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, nameof(json), exception);
            }
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new ArgumentException("JSON must represent an object type.", nameof(json));
            }
            return document;
        }

        private static void WriteObject(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (var member in GetMembers(type))
            {
                if (depth + 1 >= MaxDepth && (member.Kind == Kind.Object || member.ElementKind == Kind.Object))
                {
                    continue;
                }
                writer.WritePropertyName(member.Name);
                WriteValue(writer, member.Get(value), member.Type, member.Kind, member.ElementType, member.ElementKind, depth);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, Kind kind, Type elementType,
            Kind elementKind, int depth)
        {
            switch (kind)
            {
                case Kind.Bool:
                    writer.WriteBooleanValue((bool)value);
                    break;
                case Kind.Signed:
                    writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case Kind.Unsigned:
                    writer.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                    break;
                case Kind.Float:
                    var single = (float)value;
                    if (float.IsFinite(single))
                    {
                        writer.WriteNumberValue(single);
                    }
                    else
                    {
                        writer.WriteStringValue(single.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case Kind.Double:
                    var number = (double)value;
                    if (double.IsFinite(number))
                    {
                        writer.WriteNumberValue(number);
                    }
                    else
                    {
                        writer.WriteStringValue(number.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case Kind.String:
                    writer.WriteStringValue((string)value ?? string.Empty);
                    break;
                case Kind.Enum:
                    if (Enum.GetUnderlyingType(type) == typeof(ulong))
                    {
                        writer.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                    break;
                case Kind.Object:
                    WriteObject(writer, value ?? CreateInstance(type), type, depth + 1);
                    break;
                case Kind.Array:
                case Kind.List:
                    writer.WriteStartArray();
                    if (value is IList items)
                    {
                        foreach (var item in items)
                        {
                            WriteValue(writer, item, elementType, elementKind, null, Kind.Unsupported, depth);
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
                case Kind.Signed:
                case Kind.Unsigned:
                    return TryReadInteger(element, type, out value);
                case Kind.Enum:
                    if (!TryReadInteger(element, Enum.GetUnderlyingType(type), out var underlying))
                    {
                        return false;
                    }
                    value = Enum.ToObject(type, underlying);
                    return true;
                case Kind.Float:
                case Kind.Double:
                    if (!TryReadDouble(element, out var number))
                    {
                        return false;
                    }
                    value = kind == Kind.Float ? (object)(float)number : number;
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
                    value = current ?? CreateInstance(type);
                    Populate(element, value, type);
                    return true;
                case Kind.Array:
                case Kind.List:
                    if (element.ValueKind != JsonValueKind.Array)
                    {
                        return false;
                    }
                    var items = new List<object>();
                    foreach (var item in element.EnumerateArray())
                    {
                        items.Add(TryRead(item, elementType, elementKind, null, Kind.Unsupported, null, out var read)
                            ? read
                            : DefaultElement(elementType, elementKind));
                    }
                    if (kind == Kind.Array)
                    {
                        var array = System.Array.CreateInstance(elementType, items.Count);
                        for (var i = 0; i < items.Count; i++)
                        {
                            array.SetValue(items[i], i);
                        }
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items)
                        {
                            list.Add(item);
                        }
                        value = list;
                    }
                    return true;
                default:
                    return false;
            }
        }

        private static object DefaultElement(Type type, Kind kind)
        {
            if (kind == Kind.Object || type.IsValueType)
            {
                return CreateInstance(type);
            }
            return kind == Kind.String ? string.Empty : null;
        }

        private static bool TryReadInteger(JsonElement element, Type type, out object value)
        {
            value = null;
            if (element.ValueKind != JsonValueKind.Number)
            {
                return false;
            }
            try
            {
                if (element.TryGetInt64(out var signed))
                {
                    value = Convert.ChangeType(signed, type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (element.TryGetUInt64(out var unsigned))
                {
                    value = Convert.ChangeType(unsigned, type, CultureInfo.InvariantCulture);
                    return true;
                }
                var truncated = Math.Truncate(element.GetDouble());
                value = type == typeof(ulong)
                    ? Convert.ChangeType((ulong)truncated, type, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(checked((long)truncated), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is OverflowException || exception is InvalidCastException)
            {
                return false;
            }
        }

        private static bool TryReadDouble(JsonElement element, out double number)
        {
            if (element.ValueKind == JsonValueKind.Number)
            {
                number = element.GetDouble();
                return true;
            }
            if (element.ValueKind == JsonValueKind.String)
            {
                switch (element.GetString())
                {
                    case "NaN":
                        number = double.NaN;
                        return true;
                    case "Infinity":
                        number = double.PositiveInfinity;
                        return true;
                    case "-Infinity":
                        number = double.NegativeInfinity;
                        return true;
                }
            }
            number = 0d;
            return false;
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, nonPublic: true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static Member[] GetMembers(Type type)
        {
            return s_members.GetOrAdd(type, BuildMembers);
        }

        private static Member[] BuildMembers(Type type)
        {
            var members = new List<Member>();
            if (type == typeof(Vector2Int))
            {
                foreach (var name in new[] { "x", "y" })
                {
                    var property = type.GetProperty(name);
                    members.Add(new Member(name, typeof(int), Kind.Signed, null, Kind.Unsupported, property.GetValue,
                        property.SetValue));
                }
                return members.ToArray();
            }
            var chain = new Stack<Type>();
            for (var current = type; current != null && current != typeof(object) && current != typeof(ValueType);
                 current = current.BaseType)
            {
                chain.Push(current);
            }
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.DeclaredOnly;
            foreach (var declaring in chain)
            {
                foreach (var field in declaring.GetFields(Flags))
                {
                    if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))
                    {
                        continue;
                    }
                    var kind = Classify(field.FieldType, true, out var elementType, out var elementKind);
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

        private static Kind Classify(Type type, bool allowCollections, out Type elementType, out Kind elementKind)
        {
            elementType = null;
            elementKind = Kind.Unsupported;
            if (type == typeof(bool))
            {
                return Kind.Bool;
            }
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(sbyte) ||
                type == typeof(byte) || type == typeof(ushort) || type == typeof(uint))
            {
                return Kind.Signed;
            }
            if (type == typeof(ulong))
            {
                return Kind.Unsigned;
            }
            if (type == typeof(float))
            {
                return Kind.Float;
            }
            if (type == typeof(double))
            {
                return Kind.Double;
            }
            if (type == typeof(string))
            {
                return Kind.String;
            }
            if (type.IsEnum)
            {
                return Kind.Enum;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (!allowCollections || (type.IsArray && type.GetArrayRank() != 1))
                {
                    return Kind.Unsupported;
                }
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var kind = Classify(element, false, out _, out _);
                if (kind == Kind.Unsupported)
                {
                    return Kind.Unsupported;
                }
                elementType = element;
                elementKind = kind;
                return type.IsArray ? Kind.Array : Kind.List;
            }
            if (type == typeof(Vector2Int))
            {
                return Kind.Object;
            }
            var serializable = type.IsDefined(typeof(SerializableAttribute), false);
            var systemType = type.Namespace != null &&
                             (type.Namespace == "System" || type.Namespace.StartsWith("System.", StringComparison.Ordinal));
            if (serializable && !systemType && !type.IsAbstract && !type.IsInterface && !type.IsPointer &&
                !type.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(type) &&
                !typeof(Object).IsAssignableFrom(type))
            {
                return Kind.Object;
            }
            return Kind.Unsupported;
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
