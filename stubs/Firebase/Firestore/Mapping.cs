// Stand-in for the Firebase.Firestore object mapping (Firebase Unity SDK): turns app objects into the values a
// document holds (null, bool, long, double, string, Timestamp, List<object>, Dictionary<string, object>) and back:
// [FirestoreData] classes, [FirestoreProperty] members (named, with converters), [ServerTimestamp], enums as numbers,
// DateTime/DateTimeOffset as Timestamp, lists, arrays, dictionaries, anonymous types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Firebase.Firestore
{
    internal static class Mapping
    {
        sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
            public object Converter;
            public bool ServerTimestamp;
        }

        static readonly Dictionary<Type, List<Member>> members = new Dictionary<Type, List<Member>>();
        static readonly Dictionary<Type, object> converters = new Dictionary<Type, object>();

        static object ConverterOf(Type converterType)
        {
            lock (converters)
            {
                if (!converters.TryGetValue(converterType, out var c))
                    converters[converterType] = c = Activator.CreateInstance(converterType, true);
                return c;
            }
        }

        static object ToFirestore(object converter, object value) => converter.GetType().GetMethod("ToFirestore").Invoke(converter, new[] { value });
        static object FromFirestore(object converter, object value)
        {
            try { return converter.GetType().GetMethod("FromFirestore").Invoke(converter, new[] { value }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static List<Member> MembersOf(Type type)
        {
            lock (members)
            {
                if (members.TryGetValue(type, out var list)) return list;
                list = new List<Member>();
                bool anonymous = IsAnonymous(type);
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<FirestorePropertyAttribute>();
                        if (attr == null && !(anonymous && m is PropertyInfo)) continue;
                        var member = new Member { Name = attr?.Name ?? m.Name, ServerTimestamp = m.GetCustomAttribute<ServerTimestampAttribute>() != null };
                        if (list.Any(x => x.Name == member.Name)) continue;
                        if (attr?.ConverterType != null) member.Converter = ConverterOf(attr.ConverterType);
                        if (m is PropertyInfo p)
                        {
                            member.Type = p.PropertyType;
                            member.Get = p.GetValue;
                            member.Set = p.CanWrite ? p.SetValue : null;
                        }
                        else if (m is FieldInfo f)
                        {
                            member.Type = f.FieldType;
                            member.Get = f.GetValue;
                            member.Set = f.SetValue;
                        }
                        else continue;
                        list.Add(member);
                    }
                return members[type] = list;
            }
        }

        static bool IsAnonymous(Type t) => t.IsDefined(typeof(CompilerGeneratedAttribute), false) && t.Name.Contains("AnonymousType");

        // ---- object -> stored value (FieldValue sentinels are kept for the store to work out) ----

        public static object Serialize(object value)
        {
            switch (value)
            {
                case null: return null;
                case FieldValue _: case string _: case bool _: case Timestamp _: return value;
                case long l: return l;
                case int _: case short _: case sbyte _: case byte _: case ushort _: case uint _: case ulong _: case char _:
                    return Convert.ToInt64(value);
                case double d: return d;
                case float f: return (double)f;
                case decimal m: return (double)m;
                case DateTime dt: return Timestamp.FromDateTime(dt);
                case DateTimeOffset dto: return Timestamp.FromDateTimeOffset(dto);
                case Enum e: return Convert.ToInt64(e);
                case DocumentReference r: return r;
            }
            var type = value.GetType();
            var data = type.GetCustomAttribute<FirestoreDataAttribute>();
            if (data?.ConverterType != null) return Serialize(ToFirestore(ConverterOf(data.ConverterType), value));
            if (data != null || IsAnonymous(type))
            {
                var map = new Dictionary<string, object>();
                foreach (var m in MembersOf(type))
                {
                    var v = m.Get(value);
                    if (m.ServerTimestamp && (v == null || v is DateTime d && d == default || v is Timestamp ts && ts == default))
                        map[m.Name] = FieldValue.ServerTimestamp;
                    else
                        map[m.Name] = m.Converter != null ? Serialize(ToFirestore(m.Converter, v)) : Serialize(v);
                }
                return map;
            }
            if (value is IDictionary dict)
            {
                var map = new Dictionary<string, object>();
                foreach (DictionaryEntry e in dict) map[e.Key.ToString()] = Serialize(e.Value);
                return map;
            }
            if (value is IEnumerable items) return items.Cast<object>().Select(Serialize).ToList();
            // Any other value that lacks [FirestoreData] and is neither a dictionary nor a
            // sequence is rejected in this stub, while the SDK also stores its own GeoPoint and
            // Blob values.
            throw new ArgumentException("Unable to create converter for type " + type.FullName);
        }

        // ---- stored value -> object of the asked type ----

        public static object Deserialize(object value, Type target)
        {
            if (target == typeof(object)) return Copy(value);
            var nullable = Nullable.GetUnderlyingType(target);
            if (value == null) return target.IsValueType && nullable == null ? Activator.CreateInstance(target) : null;
            if (nullable != null) target = nullable;
            if (target.IsInstanceOfType(value) && !(value is IList) && !(value is IDictionary)) return value;

            var data = target.GetCustomAttribute<FirestoreDataAttribute>();
            if (data?.ConverterType != null) return FromFirestore(ConverterOf(data.ConverterType), Copy(value));
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(value));
            if (target == typeof(DateTime)) return ((Timestamp)value).ToDateTime();
            if (target == typeof(DateTimeOffset)) return ((Timestamp)value).ToDateTimeOffset();
            if (target.IsPrimitive || target == typeof(decimal))
            {
                if (target == typeof(bool)) return (bool)value;
                if (value is double d && target != typeof(float) && target != typeof(double) && target != typeof(decimal))
                    value = checked((long)d);
                return Convert.ChangeType(value, target);
            }
            if (target == typeof(string)) return (string)value;

            if (value is List<object> list)
            {
                if (target.IsArray)
                {
                    var array = Array.CreateInstance(target.GetElementType(), list.Count);
                    for (int i = 0; i < list.Count; i++) array.SetValue(Deserialize(list[i], target.GetElementType()), i);
                    return array;
                }
                var element = ElementType(target);
                var listType = target.IsInterface ? typeof(List<>).MakeGenericType(element) : target;
                var result = Activator.CreateInstance(listType);
                var add = listType.GetMethod("Add", new[] { element });
                foreach (var item in list) add.Invoke(result, new[] { Deserialize(item, element) });
                return result;
            }

            var map = (Dictionary<string, object>)value;
            if (data != null)
            {
                var obj = Activator.CreateInstance(target, true);
                foreach (var m in MembersOf(target))
                {
                    if (m.Set == null || !map.TryGetValue(m.Name, out var v)) continue;
                    m.Set(obj, m.Converter != null ? FromFirestore(m.Converter, Copy(v)) : Deserialize(v, m.Type));
                }
                return obj;
            }
            var dictInterface = target.IsGenericType && target.GetGenericArguments().Length == 2 ? target
                : target.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            if (dictInterface == null && typeof(IDictionary).IsAssignableFrom(target))
            {
                var plain = (IDictionary)Activator.CreateInstance(target);
                foreach (var e in map) plain[e.Key] = Copy(e.Value);
                return plain;
            }
            if (dictInterface == null) throw new ArgumentException("Unable to create converter for type " + target.FullName);
            var args = dictInterface.GetGenericArguments();
            var dictType = target.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : target;
            var dictResult = (IDictionary)Activator.CreateInstance(dictType);
            foreach (var e in map) dictResult[Convert.ChangeType(e.Key, args[0])] = Deserialize(e.Value, args[1]);
            return dictResult;
        }

        static Type ElementType(Type t)
        {
            var e = t.IsGenericType && t.GetGenericArguments().Length == 1 ? t : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return e?.GetGenericArguments()[0] ?? typeof(object);
        }

        // A deep copy of a stored value, so callers never share the store's lists and maps.
        public static object Copy(object value) => value switch
        {
            List<object> list => list.Select(Copy).ToList(),
            Dictionary<string, object> map => map.ToDictionary(e => e.Key, e => Copy(e.Value)),
            _ => value
        };
    }
}
