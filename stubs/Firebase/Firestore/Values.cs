// Stand-in for Firebase.Firestore value types and mapping attributes (Firebase Unity SDK): Timestamp, FieldValue,
// FieldPath, SetOptions, Source, ServerTimestampBehavior, [FirestoreData], [FirestoreProperty], [ServerTimestamp],
// FirestoreConverter<T>, FirestoreEnumNameConverter<T>, FirestoreException.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Firebase.Firestore
{
    public struct Timestamp : IComparable<Timestamp>, IEquatable<Timestamp>
    {
        const long TicksPerSecond = TimeSpan.TicksPerSecond;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal readonly long Seconds;
        internal readonly int Nanoseconds;

        internal Timestamp(long seconds, int nanoseconds) { Seconds = seconds; Nanoseconds = nanoseconds; }

        public static Timestamp GetCurrentTimestamp() => FromDateTime(DateTime.UtcNow);

        public static Timestamp FromDateTime(DateTime date)
        {
            // The SDK asks for UTC; a local time is converted and an unspecified one taken as UTC.
            date = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
            long ticks = date.Ticks - Epoch.Ticks;
            long seconds = Math.DivRem(ticks, TicksPerSecond, out long rest);
            if (rest < 0) { seconds--; rest += TicksPerSecond; }
            return new Timestamp(seconds, (int)(rest * 100));
        }

        public static Timestamp FromDateTimeOffset(DateTimeOffset date) => FromDateTime(date.UtcDateTime);
        public DateTime ToDateTime() => new DateTime(Epoch.Ticks + Seconds * TicksPerSecond + Nanoseconds / 100, DateTimeKind.Utc);
        public DateTimeOffset ToDateTimeOffset() => new DateTimeOffset(ToDateTime());

        public int CompareTo(Timestamp other) => Seconds != other.Seconds ? Seconds.CompareTo(other.Seconds) : Nanoseconds.CompareTo(other.Nanoseconds);
        public bool Equals(Timestamp other) => Seconds == other.Seconds && Nanoseconds == other.Nanoseconds;
        public override bool Equals(object obj) => obj is Timestamp t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Seconds, Nanoseconds);
        public static bool operator ==(Timestamp a, Timestamp b) => a.Equals(b);
        public static bool operator !=(Timestamp a, Timestamp b) => !a.Equals(b);
        public override string ToString() => "Timestamp(seconds=" + Seconds + ", nanoseconds=" + Nanoseconds + ")";
    }

    // A sentinel written in place of a value: the store works it out against the stored document.
    public sealed class FieldValue
    {
        internal enum Kind { Delete, ServerTimestamp, ArrayUnion, ArrayRemove, Increment }
        internal readonly Kind What;
        internal readonly object[] Values;
        FieldValue(Kind what, params object[] values) { What = what; Values = values; }

        public static FieldValue Delete { get; } = new FieldValue(Kind.Delete);
        public static FieldValue ServerTimestamp { get; } = new FieldValue(Kind.ServerTimestamp);
        public static FieldValue ArrayUnion(params object[] values) => new FieldValue(Kind.ArrayUnion, values);
        public static FieldValue ArrayRemove(params object[] values) => new FieldValue(Kind.ArrayRemove, values);
        public static FieldValue Increment(long value) => new FieldValue(Kind.Increment, value);
        public static FieldValue Increment(double value) => new FieldValue(Kind.Increment, value);
    }

    public sealed class FieldPath
    {
        internal readonly string[] Segments;
        /// <summary>
        /// The names are stored without checks in this stub. The SDK throws ArgumentException for
        /// an empty list or an empty field name.
        /// </summary>
        public FieldPath(params string[] fieldNames) { Segments = fieldNames; }
        public static FieldPath DocumentId { get; } = new FieldPath("__name__");
        internal static FieldPath Parse(string path) => new FieldPath(path.Split('.'));
        public override string ToString() => string.Join(".", Segments);
        public override bool Equals(object obj) => obj is FieldPath p && p.Segments.SequenceEqual(Segments);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public sealed class SetOptions
    {
        internal readonly bool Merge;
        internal readonly List<FieldPath> Fields;
        SetOptions(bool merge, List<FieldPath> fields) { Merge = merge; Fields = fields; }

        public static SetOptions MergeAll { get; } = new SetOptions(true, null);
        public static SetOptions MergeFields(params string[] fieldPaths) => new SetOptions(true, fieldPaths.Select(FieldPath.Parse).ToList());
        public static SetOptions MergeFields(IEnumerable<string> fieldPaths) => MergeFields(fieldPaths.ToArray());
        public static SetOptions MergeFields(params FieldPath[] fieldPaths) => new SetOptions(true, fieldPaths.ToList());
    }

    public enum Source { Default, Server, Cache }
    public enum ServerTimestampBehavior { None, Estimate, Previous }
    public enum MetadataChanges { Exclude, Include }
    public enum UnknownPropertyHandling { Ignore, Warn, Throw }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class FirestoreDataAttribute : Attribute
    {
        public string Name { get; set; }
        public UnknownPropertyHandling UnknownPropertyHandling { get; set; } = UnknownPropertyHandling.Ignore;
        public Type ConverterType { get; set; }
        public FirestoreDataAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class FirestorePropertyAttribute : Attribute
    {
        public string Name { get; }
        public Type ConverterType { get; set; }
        public FirestorePropertyAttribute() { }
        public FirestorePropertyAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ServerTimestampAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class FirestoreDocumentIdAttribute : Attribute { }

    public abstract class FirestoreConverter<T>
    {
        public abstract object ToFirestore(T value);
        public abstract T FromFirestore(object value);
    }

    public sealed class FirestoreEnumNameConverter<T> : FirestoreConverter<T> where T : struct, Enum
    {
        public override object ToFirestore(T value) => value.ToString();

        public override T FromFirestore(object value)
        {
            if (value is string name && Enum.TryParse(name, false, out T result)) return result;
            throw new ArgumentException("Unable to convert '" + value + "' to enum " + typeof(T).Name);
        }
    }

    /// <summary>
    /// Only three codes are named in this stub. The SDK's FirestoreError lists every gRPC status
    /// code, such as Cancelled, PermissionDenied and Unauthenticated, with the same numbers. So a
    /// cast from any other code gives an unnamed value here.
    /// </summary>
    public enum FirestoreError { Ok = 0, NotFound = 5, Unavailable = 14 }

    public sealed class FirestoreException : FirebaseException
    {
        public new FirestoreError ErrorCode => (FirestoreError)base.ErrorCode;
        public FirestoreException(FirestoreError code, string message) : base((int)code, message) { }
    }
}
