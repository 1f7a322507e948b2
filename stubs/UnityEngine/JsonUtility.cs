// Stand-in for UnityEngine.JsonUtility (Unity engine), on Newtonsoft.Json with Unity's rules: fields only (public, or
// [SerializeField]; not static, readonly, [NonSerialized]), base class fields first; field types that Unity serializes
// (primitives, strings, enums as numbers, [Serializable] classes and structs, arrays and List<T> of them); no
// properties, dictionaries or object references. Null strings and lists are written as "" and [].
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Serializes through Newtonsoft.Json with one shared settings object. Its contract resolver
    /// treats every class or struct outside the System namespaces as a set of fields.
    /// GetSerializableMembers gathers the fields that qualify, from the base type down.
    /// CreateProperty then sends each field through UnityValueProvider on write and FieldReader on
    /// read. FromJson builds the target with Activator, allowing non-public constructors for
    /// classes, and then populates it, so a field that is absent from the JSON keeps whatever the
    /// constructor set. Newtonsoft parse errors come out as ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(Settings).Serialize(writer, obj);
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            Populate(json, obj);
            return obj;
        }


        static void Populate(string json, object target)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                    JsonSerializer.Create(Settings).Populate(reader, target);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var members = new List<MemberInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerializedField(f)) members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                var f = (FieldInfo)member;
                p.Readable = p.Writable = true;
                p.Ignored = false;
                p.ValueProvider = new UnityValueProvider(f);
                p.Converter = FieldReader.Instance;
                return p;
            }

            // Unity's serializer works on the fields of every type handed to it, [Serializable] or not at the top.
            protected override JsonContract CreateContract(Type objectType)
            {
                if (IsCustomType(objectType))
                {
                    var c = CreateObjectContract(objectType);
                    c.MemberSerialization = MemberSerialization.Fields;
                    return c;
                }
                return base.CreateContract(objectType);
            }
        }

        // Reads a field: a value of the wrong kind (an object for a string...) is skipped and the field keeps its value;
        // an object read into a field that holds one already fills that one in.
        sealed class FieldReader : JsonConverter
        {
            public static readonly FieldReader Instance = new FieldReader();
            public override bool CanWrite => false;
            public override bool CanConvert(Type objectType) => true;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

            public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
            {
                var token = reader.TokenType;
                bool isObject = token == JsonToken.StartObject, isArray = token == JsonToken.StartArray;
                bool wantsArray = type.IsArray || IsList(type), wantsObject = IsCustomType(type);
                if (isObject != wantsObject || isArray != wantsArray || (token == JsonToken.Null && (type.IsValueType || wantsObject)))
                {
                    reader.Skip();
                    return existingValue;
                }
                if (isObject && existingValue != null)
                {
                    serializer.Populate(reader, existingValue);
                    return existingValue;
                }
                return serializer.Deserialize(reader, type);
            }
        }

        sealed class UnityValueProvider : IValueProvider
        {
            readonly FieldInfo field;
            public UnityValueProvider(FieldInfo field) { this.field = field; }

            public object GetValue(object target)
            {
                var v = field.GetValue(target);
                if (v != null) return v;
                var t = field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (IsList(t)) return Activator.CreateInstance(t);
                return IsCustomType(t) && !Recursive(t, new HashSet<Type>()) ? Activator.CreateInstance(t, true) : null;
            }

            public void SetValue(object target, object value) => field.SetValue(target, value);
        }

        static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.Name.EndsWith(">k__BackingField") && !f.IsDefined(typeof(SerializeField), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (IsList(t)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t)) return false;
            return IsCustomType(t) && t.IsDefined(typeof(SerializableAttribute), false);
        }

        // Unity writes a null object field as an object with default values; a type that holds itself would never end.
        static bool Recursive(Type t, HashSet<Type> seen)
        {
            if (!seen.Add(t)) return true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsSerializedField(f)) continue;
                var ft = f.FieldType.IsArray ? f.FieldType.GetElementType() : IsList(f.FieldType) ? f.FieldType.GetGenericArguments()[0] : f.FieldType;
                if (IsCustomType(ft) && Recursive(ft, seen)) return true;
            }
            seen.Remove(t);
            return false;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsCustomType(Type t) =>
            !t.IsPrimitive && !t.IsEnum && !t.IsArray && !t.IsInterface && !t.IsAbstract && !t.IsPointer && t != typeof(string) && t != typeof(decimal) &&
            !typeof(IEnumerable).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) &&
            (t.Namespace == null || !t.Namespace.StartsWith("System"));
    }
}
