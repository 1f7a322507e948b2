// Stand-in for Firebase.Firestore (Firebase Unity SDK): FirebaseFirestore, CollectionReference, DocumentReference,
// Query (filters, ordering, limits, cursors), snapshots and changes, listeners, WriteBatch and transactions, over the
// in-memory store of Store.cs. Tasks complete at once; listener callbacks run on the main thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Firebase;

namespace Firebase.Firestore
{
    /// <summary>
    /// Each query builder returns a new Query (With copies the filter, order and cursor lists), and
    /// reads hand it to the folder's Store, which evaluates it under its lock. Writes become Write
    /// records that Store.Commit applies. Listeners register with the Store and receive before and
    /// now result lists, which are turned into snapshots with change lists. One FirebaseFirestore
    /// exists per data folder, and its Store is created on first use.
    /// </summary>
    public sealed class FirebaseFirestoreSettings
    {
        /// <summary>
        /// Stored but never read, unlike the SDK, where turning persistence off disables the local
        /// offline cache.
        /// </summary>
        public bool PersistenceEnabled { get; set; } = true;
    }

    public sealed class FirebaseFirestore
    {
        static readonly Dictionary<string, FirebaseFirestore> instances = new Dictionary<string, FirebaseFirestore>();
        readonly string folder;
        Store store;
        readonly object storeLock = new object();

        FirebaseFirestore(string folder) { this.folder = folder; }

        internal static FirebaseFirestore ForFolder(string folder)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(folder, out var fs)) instances[folder] = fs = new FirebaseFirestore(folder);
                return fs;
            }
        }

        public static FirebaseFirestore DefaultInstance => ForFolder(FirebaseApp.DataFolder);
        /// <summary>
        /// The app argument is ignored and the default instance is returned, whereas the SDK
        /// returns the instance tied to the given app.
        /// </summary>
        public static FirebaseFirestore GetInstance(FirebaseApp app) => DefaultInstance;
        public FirebaseApp App => FirebaseApp.DefaultInstance;
        public FirebaseFirestoreSettings Settings { get; set; } = new FirebaseFirestoreSettings();

        internal Store Store
        {
            get { lock (storeLock) return store ??= new Store(folder); }
        }

        public CollectionReference Collection(string path) => new CollectionReference(this, path.Trim('/'));
        public DocumentReference Document(string path) => new DocumentReference(this, path.Trim('/'));

        public Task RunTransactionAsync(Func<Transaction, Task> callback) =>
            RunTransactionAsync(async t => { await callback(t); return true; });

        /// <summary>
        /// Runs the callback once and commits its buffered writes without checking whether the
        /// documents it read changed meanwhile. The SDK retries the callback when a document it
        /// read was modified by another write; this stub never retries or aborts for that reason.
        /// </summary>
        public async Task<T> RunTransactionAsync<T>(Func<Transaction, Task<T>> callback)
        {
            var transaction = new Transaction(this);
            var result = await callback(transaction);
            Store.Commit(transaction.Writes);
            return result;
        }

        // Persistence is the saved file itself; there is no separate cache or network to switch.
        public Task ClearPersistenceAsync() => Task.CompletedTask;


        internal static Task Run(Action work)
        {
            try { work(); return Task.CompletedTask; }
            catch (Exception e) { return Task.FromException(e); }
        }

        internal static Task<T> Run<T>(Func<T> work)
        {
            try { return Task.FromResult(work()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }

        internal static Dictionary<string, object> ToMap(object data) =>
            Mapping.Serialize(data) as Dictionary<string, object> ?? throw new ArgumentException("Document data must be a map, not " + data?.GetType().Name);

        internal static List<(FieldPath, object)> ToFields(IEnumerable<KeyValuePair<string, object>> updates) =>
            updates.Select(e => (FieldPath.Parse(e.Key), Mapping.Serialize(e.Value))).ToList();
    }

    public class Query
    {
        internal enum Op { Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, ArrayContains, ArrayContainsAny, In, NotIn }

        internal readonly FirebaseFirestore firestore;
        internal readonly string collectionPath, groupId;
        List<(FieldPath path, Op op, object value)> filters = new List<(FieldPath, Op, object)>();
        List<(FieldPath path, bool descending)> orders = new List<(FieldPath, bool)>();
        int limit = -1;
        bool limitToLast;
        (List<object> values, bool inclusive)? start, end;

        internal Query(FirebaseFirestore firestore, string collectionPath, string groupId)
        {
            this.firestore = firestore;
            this.collectionPath = collectionPath;
            this.groupId = groupId;
        }

        public FirebaseFirestore Firestore => firestore;

        Query With(Action<Query> change)
        {
            var q = new Query(firestore, collectionPath, groupId)
            {
                filters = filters.ToList(), orders = orders.ToList(), limit = limit, limitToLast = limitToLast, start = start, end = end
            };
            change(q);
            return q;
        }

        Query Where(FieldPath path, Op op, object value) => With(q => q.filters.Add((path, op, Mapping.Serialize(value))));

        public Query WhereEqualTo(string path, object value) => Where(FieldPath.Parse(path), Op.Equal, value);
        public Query WhereEqualTo(FieldPath path, object value) => Where(path, Op.Equal, value);
        public Query WhereNotEqualTo(string path, object value) => Where(FieldPath.Parse(path), Op.NotEqual, value);
        public Query WhereNotEqualTo(FieldPath path, object value) => Where(path, Op.NotEqual, value);
        public Query WhereLessThan(string path, object value) => Where(FieldPath.Parse(path), Op.Less, value);
        public Query WhereLessThan(FieldPath path, object value) => Where(path, Op.Less, value);
        public Query WhereLessThanOrEqualTo(string path, object value) => Where(FieldPath.Parse(path), Op.LessOrEqual, value);
        public Query WhereLessThanOrEqualTo(FieldPath path, object value) => Where(path, Op.LessOrEqual, value);
        public Query WhereGreaterThan(string path, object value) => Where(FieldPath.Parse(path), Op.Greater, value);
        public Query WhereGreaterThan(FieldPath path, object value) => Where(path, Op.Greater, value);
        public Query WhereGreaterThanOrEqualTo(string path, object value) => Where(FieldPath.Parse(path), Op.GreaterOrEqual, value);
        public Query WhereGreaterThanOrEqualTo(FieldPath path, object value) => Where(path, Op.GreaterOrEqual, value);
        public Query WhereArrayContains(string path, object value) => Where(FieldPath.Parse(path), Op.ArrayContains, value);
        public Query WhereArrayContains(FieldPath path, object value) => Where(path, Op.ArrayContains, value);
        public Query WhereArrayContainsAny(string path, IEnumerable<object> values) => Where(FieldPath.Parse(path), Op.ArrayContainsAny, values);
        public Query WhereArrayContainsAny(FieldPath path, IEnumerable<object> values) => Where(path, Op.ArrayContainsAny, values);
        public Query WhereIn(string path, IEnumerable<object> values) => Where(FieldPath.Parse(path), Op.In, values);
        public Query WhereIn(FieldPath path, IEnumerable<object> values) => Where(path, Op.In, values);
        public Query WhereNotIn(string path, IEnumerable<object> values) => Where(FieldPath.Parse(path), Op.NotIn, values);
        public Query WhereNotIn(FieldPath path, IEnumerable<object> values) => Where(path, Op.NotIn, values);

        public Query OrderBy(string path) => With(q => q.orders.Add((FieldPath.Parse(path), false)));
        public Query OrderBy(FieldPath path) => With(q => q.orders.Add((path, false)));
        public Query OrderByDescending(string path) => With(q => q.orders.Add((FieldPath.Parse(path), true)));
        public Query OrderByDescending(FieldPath path) => With(q => q.orders.Add((path, true)));
        public Query Limit(int count) => With(q => { q.limit = count; q.limitToLast = false; });

        public Query StartAt(params object[] values) => With(q => q.start = (values.Select(Mapping.Serialize).ToList(), true));
        public Query StartAfter(params object[] values) => With(q => q.start = (values.Select(Mapping.Serialize).ToList(), false));
        public Query EndAt(params object[] values) => With(q => q.end = (values.Select(Mapping.Serialize).ToList(), true));
        public Query EndBefore(params object[] values) => With(q => q.end = (values.Select(Mapping.Serialize).ToList(), false));
        public Query StartAt(DocumentSnapshot snapshot) => With(q => q.start = (q.CursorOf(snapshot), true));
        public Query StartAfter(DocumentSnapshot snapshot) => With(q => q.start = (q.CursorOf(snapshot), false));
        public Query EndAt(DocumentSnapshot snapshot) => With(q => q.end = (q.CursorOf(snapshot), true));
        public Query EndBefore(DocumentSnapshot snapshot) => With(q => q.end = (q.CursorOf(snapshot), false));

        List<object> CursorOf(DocumentSnapshot snapshot) =>
            Orders().Select(o => FieldOf(snapshot.Reference.Path, snapshot.Data, o.path)).ToList();

        /// <summary>
        /// Source is ignored and every read evaluates the store directly, whereas in the SDK
        /// Source.Cache reads only the local cache and Source.Server fails without a connection.
        /// </summary>
        public Task<QuerySnapshot> GetSnapshotAsync(Source source = Source.Default) =>
            FirebaseFirestore.Run(() => new QuerySnapshot(this, firestore.Store.Run(this), null));

        public ListenerRegistration Listen(Action<QuerySnapshot> listener) => Listen(MetadataChanges.Exclude, listener);

        /// <summary>
        /// metadataChanges is ignored; metadata never changes here, so no snapshot that holds only
        /// metadata changes is delivered either way.
        /// </summary>
        public ListenerRegistration Listen(MetadataChanges metadataChanges, Action<QuerySnapshot> listener)
        {
            var store = firestore.Store;
            var l = store.Listen(new Store.Listener { Query = this, Fire = (before, now) => listener(new QuerySnapshot(this, now, before)) });
            return new ListenerRegistration(() => store.Stop(l));
        }

        // ---- evaluation ----

        const string KeyField = "__name__";

        static object FieldOf(string path, Dictionary<string, object> data, FieldPath field)
        {
            if (field.Segments.Length == 1 && field.Segments[0] == KeyField) return path;
            return data != null && Store.TryGetPath(data, field.Segments, out var v) ? v : Missing;
        }

        static readonly object Missing = new object();

        // Explicit orders, the first inequality field when not ordered, then the document key.
        List<(FieldPath path, bool descending)> Orders()
        {
            var result = orders.ToList();
            var inequality = filters.FirstOrDefault(f => f.op != Op.Equal && f.op != Op.ArrayContains && f.op != Op.ArrayContainsAny && f.op != Op.In);
            if (result.Count == 0 && inequality.path != null) result.Add((inequality.path, false));
            if (!result.Any(o => o.path.ToString() == KeyField))
                result.Add((new FieldPath(KeyField), result.Count > 0 && result[^1].descending));
            return result;
        }

        bool InScope(string path)
        {
            int slash = path.LastIndexOf('/');
            var parent = path.Substring(0, slash);
            if (collectionPath != null) return parent == collectionPath;
            return parent.Substring(parent.LastIndexOf('/') + 1) == groupId;
        }

        object KeyValue(object value) => value is string id && !id.Contains('/') && collectionPath != null ? collectionPath + "/" + id
            : value is DocumentReference r ? r.Path : value;

        bool Matches(string path, Dictionary<string, object> data)
        {
            foreach (var (field, op, filterValue) in filters)
            {
                var v = FieldOf(path, data, field);
                if (v == Missing) return false;
                var value = field.ToString() == KeyField
                    ? (filterValue is List<object> l ? l.Select(KeyValue).ToList() : KeyValue(filterValue)) : filterValue;
                var list = value as List<object>;
                bool ok = op switch
                {
                    Op.Equal => Values.Compare(v, value) == 0,
                    Op.NotEqual => v != null && Values.Compare(v, value) != 0,
                    Op.Less => Values.SameKind(v, value) && Values.Compare(v, value) < 0,
                    Op.LessOrEqual => Values.SameKind(v, value) && Values.Compare(v, value) <= 0,
                    Op.Greater => Values.SameKind(v, value) && Values.Compare(v, value) > 0,
                    Op.GreaterOrEqual => Values.SameKind(v, value) && Values.Compare(v, value) >= 0,
                    Op.ArrayContains => v is List<object> items && items.Any(x => Values.Compare(x, value) == 0),
                    Op.ArrayContainsAny => v is List<object> items2 && items2.Any(x => list.Any(y => Values.Compare(x, y) == 0)),
                    Op.In => list.Any(y => Values.Compare(v, y) == 0),
                    Op.NotIn => v != null && !list.Any(y => Values.Compare(v, y) == 0),
                    _ => false
                };
                if (!ok) return false;
            }
            return true;
        }

        static int CompareToCursor(List<object> docValues, List<(FieldPath path, bool descending)> orders, List<object> cursor)
        {
            for (int i = 0; i < cursor.Count && i < orders.Count; i++)
            {
                int c = Values.Compare(docValues[i], cursor[i]);
                if (c != 0) return orders[i].descending ? -c : c;
            }
            return 0;
        }

        internal List<(string path, StoredDocument doc)> Evaluate(Dictionary<string, StoredDocument> docs)
        {
            var orderList = Orders();
            var rows = docs.Where(e => InScope(e.Key) && Matches(e.Key, e.Value.Data))
                .Select(e => (path: e.Key, doc: e.Value, keys: orderList.Select(o => FieldOf(e.Key, e.Value.Data, o.path)).ToList()))
                .Where(r => !r.keys.Contains(Missing))
                .ToList();
            rows.Sort((a, b) =>
            {
                for (int i = 0; i < orderList.Count; i++)
                {
                    int c = Values.Compare(a.keys[i], b.keys[i]);
                    if (c != 0) return orderList[i].descending ? -c : c;
                }
                return 0;
            });
            if (start is var (sv, sIncl)) rows = rows.Where(r => { int c = CompareToCursor(r.keys, orderList, sv); return c > 0 || c == 0 && sIncl; }).ToList();
            if (end is var (ev, eIncl)) rows = rows.Where(r => { int c = CompareToCursor(r.keys, orderList, ev); return c < 0 || c == 0 && eIncl; }).ToList();
            if (limit >= 0) rows = limitToLast ? rows.Skip(Math.Max(0, rows.Count - limit)).ToList() : rows.Take(limit).ToList();
            return rows.Select(r => (r.path, r.doc)).ToList();
        }
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(FirebaseFirestore firestore, string path) : base(firestore, path, null) { }

        public string Path => collectionPath;
        public string Id => collectionPath.Substring(collectionPath.LastIndexOf('/') + 1);
        public DocumentReference Parent => collectionPath.Contains('/') ? new DocumentReference(firestore, collectionPath.Substring(0, collectionPath.LastIndexOf('/'))) : null;

        public DocumentReference Document() => Document(AutoId());
        public DocumentReference Document(string path) => new DocumentReference(firestore, collectionPath + "/" + path.Trim('/'));


        const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        internal static string AutoId() => new string(Enumerable.Range(0, 20).Select(_ => IdChars[RandomNumberGenerator.GetInt32(IdChars.Length)]).ToArray());

        public override bool Equals(object obj) => obj is CollectionReference c && c.Path == Path && c.firestore == firestore;
        public override int GetHashCode() => Path.GetHashCode();
        public override string ToString() => Path;
    }

    public sealed class DocumentReference
    {
        readonly FirebaseFirestore firestore;
        internal DocumentReference(FirebaseFirestore firestore, string path) { this.firestore = firestore; Path = path; }

        public string Path { get; }
        public string Id => Path.Substring(Path.LastIndexOf('/') + 1);
        public FirebaseFirestore Firestore => firestore;
        public CollectionReference Parent => new CollectionReference(firestore, Path.Substring(0, Path.LastIndexOf('/')));
        public CollectionReference Collection(string path) => new CollectionReference(firestore, Path + "/" + path.Trim('/'));

        internal Write SetWrite(object data, SetOptions options) => new Write { Path = Path, Kind = WriteKind.Set, Data = FirebaseFirestore.ToMap(data), Options = options };

        public Task SetAsync(object documentData, SetOptions options = null) =>
            FirebaseFirestore.Run(() => firestore.Store.Commit(new List<Write> { SetWrite(documentData, options) }));

        public Task UpdateAsync(IDictionary<string, object> updates) =>
            FirebaseFirestore.Run(() => firestore.Store.Commit(new List<Write> { new Write { Path = Path, Kind = WriteKind.Update, Fields = FirebaseFirestore.ToFields(updates) } }));

        public Task UpdateAsync(string field, object value) => UpdateAsync(new Dictionary<string, object> { [field] = value });

        public Task UpdateAsync(IDictionary<FieldPath, object> updates) =>
            FirebaseFirestore.Run(() => firestore.Store.Commit(new List<Write> { new Write { Path = Path, Kind = WriteKind.Update, Fields = updates.Select(e => (e.Key, Mapping.Serialize(e.Value))).ToList() } }));

        public Task DeleteAsync() =>
            FirebaseFirestore.Run(() => firestore.Store.Commit(new List<Write> { new Write { Path = Path, Kind = WriteKind.Delete } }));

        public Task<DocumentSnapshot> GetSnapshotAsync(Source source = Source.Default) =>
            FirebaseFirestore.Run(() => new DocumentSnapshot(this, firestore.Store.Get(Path)));

        public ListenerRegistration Listen(Action<DocumentSnapshot> listener) => Listen(MetadataChanges.Exclude, listener);

        public ListenerRegistration Listen(MetadataChanges metadataChanges, Action<DocumentSnapshot> listener)
        {
            var store = firestore.Store;
            var l = store.Listen(new Store.Listener { DocumentPath = Path, Fire = (before, now) => listener(new DocumentSnapshot(this, now[0].doc)) });
            return new ListenerRegistration(() => store.Stop(l));
        }

        public override bool Equals(object obj) => obj is DocumentReference d && d.Path == Path && d.firestore == firestore;
        public override int GetHashCode() => Path.GetHashCode();
        public override string ToString() => Path;
    }

    public sealed class SnapshotMetadata
    {
        /// <summary>
        /// Always false, whereas the SDK reports true when a snapshot came from the local cache
        /// rather than the server.
        /// </summary>
        public bool IsFromCache => false;
    }

    public sealed class DocumentSnapshot
    {
        readonly StoredDocument doc;
        internal Dictionary<string, object> Data => doc?.Data;

        internal DocumentSnapshot(DocumentReference reference, StoredDocument doc) { Reference = reference; this.doc = doc; }

        public DocumentReference Reference { get; }
        public string Id => Reference.Id;
        public bool Exists => doc != null;
        public SnapshotMetadata Metadata { get; } = new SnapshotMetadata();
        public Timestamp? CreateTime => doc?.CreateTime;
        public Timestamp? UpdateTime => doc?.UpdateTime;

        /// <summary>
        /// serverTimestampBehavior is ignored here and in ConvertTo, GetValue and TryGetValue. The
        /// commit itself replaces ServerTimestamp with the commit time, so there is never a pending
        /// value. The SDK, by contrast, can show null or an estimate until the server confirms.
        /// </summary>
        public Dictionary<string, object> ToDictionary(ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None) =>
            doc == null ? null : (Dictionary<string, object>)Mapping.Copy(doc.Data);

        public T ConvertTo<T>(ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None) =>
            doc == null ? default : (T)Mapping.Deserialize(doc.Data, typeof(T));

        public bool ContainsField(string path) => ContainsField(FieldPath.Parse(path));
        public bool ContainsField(FieldPath path) => doc != null && Store.TryGetPath(doc.Data, path.Segments, out _);

        public T GetValue<T>(string path, ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None) => GetValue<T>(FieldPath.Parse(path));

        public T GetValue<T>(FieldPath path, ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None)
        {
            if (!TryGetValue(path, out T value)) throw new InvalidOperationException("Field " + path + " not found in document " + Reference.Path);
            return value;
        }

        public bool TryGetValue<T>(string path, out T value, ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None) => TryGetValue(FieldPath.Parse(path), out value);

        public bool TryGetValue<T>(FieldPath path, out T value, ServerTimestampBehavior serverTimestampBehavior = ServerTimestampBehavior.None)
        {
            value = default;
            if (doc == null || !Store.TryGetPath(doc.Data, path.Segments, out var stored)) return false;
            value = (T)Mapping.Deserialize(stored, typeof(T));
            return true;
        }
    }

    public sealed class DocumentChange
    {
        public enum Type { Added, Modified, Removed }
        public Type ChangeType { get; internal set; }
        public DocumentSnapshot Document { get; internal set; }
        public int OldIndex { get; internal set; } = -1;
        public int NewIndex { get; internal set; } = -1;
    }

    public sealed class QuerySnapshot : IEnumerable<DocumentSnapshot>
    {
        readonly List<DocumentSnapshot> documents;
        readonly List<DocumentChange> changes = new List<DocumentChange>();

        internal QuerySnapshot(Query query, List<(string path, StoredDocument doc)> now, List<(string path, StoredDocument doc)> before)
        {
            Query = query;
            DocumentSnapshot Snap((string path, StoredDocument doc) r) => new DocumentSnapshot(query.firestore.Document(r.path), r.doc);
            documents = now.Select(Snap).ToList();
            before ??= new List<(string, StoredDocument)>();
            var oldIndex = before.Select((r, i) => (r.path, i)).ToDictionary(x => x.path, x => x.i);
            var newPaths = new HashSet<string>(now.Select(r => r.path));
            foreach (var (r, i) in before.Select((r, i) => (r, i)).Where(x => !newPaths.Contains(x.r.path)))
                changes.Add(new DocumentChange { ChangeType = DocumentChange.Type.Removed, Document = Snap(r), OldIndex = i });
            for (int i = 0; i < now.Count; i++)
            {
                if (!oldIndex.TryGetValue(now[i].path, out var o))
                    changes.Add(new DocumentChange { ChangeType = DocumentChange.Type.Added, Document = documents[i], NewIndex = i });
                else if (before[o].doc.UpdateTime != now[i].doc.UpdateTime)
                    changes.Add(new DocumentChange { ChangeType = DocumentChange.Type.Modified, Document = documents[i], OldIndex = o, NewIndex = i });
            }
        }

        public Query Query { get; }
        public IEnumerable<DocumentSnapshot> Documents => documents;
        public int Count => documents.Count;
        public SnapshotMetadata Metadata { get; } = new SnapshotMetadata();
        /// <summary>
        /// metadataChanges is ignored; the same list, built once in the constructor, is returned
        /// each time.
        /// </summary>
        public IEnumerable<DocumentChange> GetChanges(MetadataChanges metadataChanges = MetadataChanges.Exclude) => changes;
        public IEnumerator<DocumentSnapshot> GetEnumerator() => documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ListenerRegistration : IDisposable
    {
        readonly Action stop;
        internal ListenerRegistration(Action stop) { this.stop = stop; }
        public void Stop() => stop();
        public void Dispose() => Stop();
    }

    public sealed class WriteBatch
    {
        readonly FirebaseFirestore firestore;
        readonly List<Write> writes = new List<Write>();
        internal WriteBatch(FirebaseFirestore firestore) { this.firestore = firestore; }

        public WriteBatch Set(DocumentReference doc, object data, SetOptions options = null) { writes.Add(doc.SetWrite(data, options)); return this; }
        public WriteBatch Update(DocumentReference doc, IDictionary<string, object> updates) { writes.Add(new Write { Path = doc.Path, Kind = WriteKind.Update, Fields = FirebaseFirestore.ToFields(updates) }); return this; }
        public WriteBatch Update(DocumentReference doc, string field, object value) => Update(doc, new Dictionary<string, object> { [field] = value });
        public WriteBatch Delete(DocumentReference doc) { writes.Add(new Write { Path = doc.Path, Kind = WriteKind.Delete }); return this; }
    }

    public sealed class Transaction
    {
        readonly FirebaseFirestore firestore;
        internal readonly List<Write> Writes = new List<Write>();
        internal Transaction(FirebaseFirestore firestore) { this.firestore = firestore; }

        public Task<DocumentSnapshot> GetSnapshotAsync(DocumentReference doc) => doc.GetSnapshotAsync();
        public void Set(DocumentReference doc, object data, SetOptions options = null) => Writes.Add(doc.SetWrite(data, options));
        public void Update(DocumentReference doc, IDictionary<string, object> updates) => Writes.Add(new Write { Path = doc.Path, Kind = WriteKind.Update, Fields = FirebaseFirestore.ToFields(updates) });
        public void Update(DocumentReference doc, string field, object value) => Update(doc, new Dictionary<string, object> { [field] = value });
        public void Delete(DocumentReference doc) => Writes.Add(new Write { Path = doc.Path, Kind = WriteKind.Delete });
    }
}
