// Stand-in for the Cloud Firestore backend (Firebase Unity SDK): the documents of one data folder, kept in memory and
// saved whole to <data folder>/firestore.json after each commit, under a lock file. When another process (the other
// app) changes the file it is read again, and listeners whose results changed get new snapshots on the main thread.
// A document that a commit creates is handed to the project's triggers (FirebaseFunctions.OnDocumentCreated).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase.Firestore
{
    /// <summary>
    /// Store keeps every document of one folder in a dictionary keyed by full path. It reloads that
    /// dictionary from firestore.json whenever the file's write time or length differs from the
    /// last stamp, and rewrites the whole file at each commit. Commit resolves FieldValue sentinels
    /// against the previous data using a strictly increasing commit time. It then re-evaluates
    /// every listener and posts a callback only when paths or update times changed. Values.Compare
    /// supplies the ordering that queries, cursors and array sentinels use.
    /// </summary>
    internal sealed class StoredDocument
    {
        public Dictionary<string, object> Data;
        public Timestamp CreateTime, UpdateTime;
    }

    internal enum WriteKind { Set, Update, Delete }

    internal sealed class Write
    {
        public string Path;
        public WriteKind Kind;
        public Dictionary<string, object> Data;      // Set: the serialized object (may hold FieldValue sentinels)
        public SetOptions Options;
        public List<(FieldPath path, object value)> Fields;   // Update
    }

    internal sealed class Store
    {
        public readonly string Folder;
        readonly string file;
        Dictionary<string, StoredDocument> docs = new Dictionary<string, StoredDocument>();
        (DateTime time, long length) stamp;
        Timestamp lastCommit;
        readonly List<Listener> listeners = new List<Listener>();
        FileSystemWatcher watcher;

        public Store(string folder)
        {
            Folder = folder;
            file = Path.Combine(folder, "firestore.json");
            lock (this) ReloadIfChanged();
            // Watching may be refused (the system's limit on watchers); then changes from elsewhere are seen at the next read or write.
            try
            {
                watcher = new FileSystemWatcher(folder, "firestore.json") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
                FileSystemEventHandler changed = (s, e) => Refresh();
                watcher.Changed += changed;
                watcher.Created += changed;
                watcher.Renamed += (s, e) => Refresh();
                watcher.EnableRaisingEvents = true;
            }
            catch (IOException) { watcher?.Dispose(); watcher = null; }
        }

        public void Close() { watcher?.Dispose(); watcher = null; lock (this) listeners.Clear(); }

        // ---- reading and saving the file ----

        (DateTime, long) FileStamp()
        {
            var info = new FileInfo(file);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (default, -1);
        }

        bool ReloadIfChanged()
        {
            var now = FileStamp();
            if (now == stamp) return false;
            var json = SharedFile.Read(file);
            var loaded = new Dictionary<string, StoredDocument>();
            if (json["documents"] is JObject all)
                foreach (var p in all.Properties())
                {
                    var d = (JObject)p.Value;
                    loaded[p.Name] = new StoredDocument
                    {
                        Data = (Dictionary<string, object>)Decode(d["fields"]),
                        CreateTime = (Timestamp)Decode(d["createTime"]),
                        UpdateTime = (Timestamp)Decode(d["updateTime"]),
                    };
                }
            docs = loaded;
            stamp = now;
            return true;
        }

        void Save()
        {
            var all = new JObject();
            foreach (var e in docs.OrderBy(e => e.Key, StringComparer.Ordinal))
                all[e.Key] = new JObject { ["createTime"] = Encode(e.Value.CreateTime), ["updateTime"] = Encode(e.Value.UpdateTime), ["fields"] = Encode(e.Value.Data) };
            SharedFile.Write(file, new JObject { ["documents"] = all });
            stamp = FileStamp();
        }

        static JToken Encode(object value) => value switch
        {
            null => JValue.CreateNull(),
            Timestamp t => new JObject { ["$timestamp"] = new JArray(t.Seconds, t.Nanoseconds) },
            DocumentReference r => new JObject { ["$reference"] = r.Path },
            List<object> list => new JArray(list.Select(Encode)),
            Dictionary<string, object> map => new JObject(map.Select(e => new JProperty(e.Key, Encode(e.Value)))),
            _ => new JValue(value)
        };

        object Decode(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var o = (JObject)token;
                    if (o.Count == 1 && o["$timestamp"] is JArray ts) return new Timestamp((long)ts[0], (int)ts[1]);
                    if (o.Count == 1 && o["$reference"] is JValue r) return FirebaseFirestore.ForFolder(Folder).Document((string)r);
                    return o.Properties().ToDictionary(p => p.Name, p => Decode(p.Value));
                case JTokenType.Array: return token.Select(Decode).ToList();
                case JTokenType.Integer: return (long)token;
                case JTokenType.Float: return (double)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.String: return (string)token;
                default: return null;
            }
        }

        // Called when the file changed on disk (another process wrote it).
        void Refresh()
        {
            try
            {
                lock (this) if (ReloadIfChanged()) Notify();
            }
            catch (IOException) { }
        }

        // ---- reads ----

        public StoredDocument Get(string path)
        {
            lock (this)
            {
                if (ReloadIfChanged()) Notify();
                return docs.TryGetValue(path, out var d) ? d : null;
            }
        }

        public List<(string path, StoredDocument doc)> Run(Query query)
        {
            lock (this)
            {
                if (ReloadIfChanged()) Notify();
                return query.Evaluate(docs);
            }
        }

        // ---- writes ----

        public void Commit(List<Write> writes)
        {
            var created = new List<string>();
            lock (this)
            {
                using (SharedFile.Lock(file))
                {
                    if (ReloadIfChanged()) Notify();
                    var time = Timestamp.GetCurrentTimestamp();
                    if (time.CompareTo(lastCommit) <= 0) time = new Timestamp(lastCommit.Seconds, lastCommit.Nanoseconds + 1000);
                    lastCommit = time;
                    var changed = new Dictionary<string, StoredDocument>();
                    foreach (var w in writes)
                    {
                        if (!changed.TryGetValue(w.Path, out var old)) docs.TryGetValue(w.Path, out old);
                        if (w.Kind == WriteKind.Update && old == null)
                            throw new FirestoreException(FirestoreError.NotFound, "No document to update: " + w.Path);
                        changed[w.Path] = w.Kind == WriteKind.Delete ? null : Apply(w, old, time);
                        if (old == null && w.Kind != WriteKind.Delete) created.Add(w.Path);
                    }
                    foreach (var e in changed)
                        if (e.Value == null) docs.Remove(e.Key); else docs[e.Key] = e.Value;
                    Save();
                }
                Notify();
            }
            // Creation triggers run synchronously here, on the committing thread after the store
            // lock is released, whereas the real backend runs them later on the server, apart from
            // the client.
            foreach (var path in created) Functions.FirebaseFunctions.DocumentCreated(FirebaseFirestore.ForFolder(Folder).Document(path));
        }

        static StoredDocument Apply(Write w, StoredDocument old, Timestamp time)
        {
            var oldData = old?.Data ?? new Dictionary<string, object>();
            Dictionary<string, object> data;
            if (w.Kind == WriteKind.Update)
            {
                data = (Dictionary<string, object>)Mapping.Copy(oldData);
                foreach (var (path, value) in w.Fields) SetPath(data, path.Segments, value, oldData, time);
            }
            else if (w.Options == null || !w.Options.Merge)
                data = (Dictionary<string, object>)Resolve(w.Data, null, time);
            else if (w.Options.Fields == null)
            {
                data = (Dictionary<string, object>)Mapping.Copy(oldData);
                MergeInto(data, w.Data, time);
            }
            else
            {
                data = (Dictionary<string, object>)Mapping.Copy(oldData);
                foreach (var path in w.Options.Fields)
                    if (TryGetPath(w.Data, path.Segments, out var value)) SetPath(data, path.Segments, value, oldData, time);
            }
            return new StoredDocument { Data = data, CreateTime = old?.CreateTime ?? time, UpdateTime = time };
        }

        static void MergeInto(Dictionary<string, object> target, Dictionary<string, object> source, Timestamp time)
        {
            foreach (var e in source)
            {
                if (e.Value is Dictionary<string, object> inner)
                {
                    if (!(target.TryGetValue(e.Key, out var existing) && existing is Dictionary<string, object> sub))
                        target[e.Key] = sub = new Dictionary<string, object>();
                    MergeInto(sub, inner, time);
                    continue;
                }
                target.TryGetValue(e.Key, out var old);
                if (e.Value is FieldValue fv && fv.What == FieldValue.Kind.Delete) target.Remove(e.Key);
                else target[e.Key] = Resolve(e.Value, old, time);
            }
        }

        static void SetPath(Dictionary<string, object> data, string[] path, object value, Dictionary<string, object> oldData, Timestamp time)
        {
            TryGetPath(oldData, path, out var old);
            var map = data;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(map.TryGetValue(path[i], out var next) && next is Dictionary<string, object> sub))
                    map[path[i]] = sub = new Dictionary<string, object>();
                map = sub;
            }
            if (value is FieldValue fv && fv.What == FieldValue.Kind.Delete) map.Remove(path[^1]);
            else map[path[^1]] = Resolve(value, old, time);
        }

        internal static bool TryGetPath(Dictionary<string, object> data, string[] path, out object value)
        {
            value = null;
            object current = data;
            foreach (var segment in path)
            {
                if (!(current is Dictionary<string, object> map && map.TryGetValue(segment, out current))) return false;
            }
            value = current;
            return true;
        }

        // Replaces FieldValue sentinels with what they stand for, given the value stored before.
        static object Resolve(object value, object old, Timestamp time)
        {
            switch (value)
            {
                case Dictionary<string, object> map:
                    var result = new Dictionary<string, object>();
                    foreach (var e in map)
                    {
                        // A Delete sentinel is silently dropped from a plain Set, whereas the SDK
                        // throws when FieldValue.Delete appears in a Set without merge.
                        if (e.Value is FieldValue d && d.What == FieldValue.Kind.Delete) continue;
                        object oldValue = null;
                        (old as Dictionary<string, object>)?.TryGetValue(e.Key, out oldValue);
                        result[e.Key] = Resolve(e.Value, oldValue, time);
                    }
                    return result;
                case List<object> list: return list.Select(x => Resolve(x, null, time)).ToList();
                case FieldValue fv:
                    var values = fv.Values.Select(Mapping.Serialize).ToList();
                    switch (fv.What)
                    {
                        case FieldValue.Kind.ServerTimestamp: return time;
                        case FieldValue.Kind.Increment:
                            if (old is long a && values[0] is long b) return a + b;
                            if (old is long || old is double) return Convert.ToDouble(old) + Convert.ToDouble(values[0]);
                            return values[0];
                        case FieldValue.Kind.ArrayUnion:
                            var union = old is List<object> l1 ? (List<object>)Mapping.Copy(l1) : new List<object>();
                            foreach (var v in values) if (!union.Any(x => Values.Compare(x, v) == 0)) union.Add(v);
                            return union;
                        case FieldValue.Kind.ArrayRemove:
                            var rest = old is List<object> l2 ? (List<object>)Mapping.Copy(l2) : new List<object>();
                            rest.RemoveAll(x => values.Any(v => Values.Compare(x, v) == 0));
                            return rest;
                    }
                    return null;
                default: return value;
            }
        }

        // ---- listeners ----

        internal sealed class Listener
        {
            public Query Query;            // a query listener, or
            public string DocumentPath;    // a document listener
            public Action<List<(string path, StoredDocument doc)>, List<(string path, StoredDocument doc)>> Fire;
            public List<(string path, StoredDocument doc)> Last;
            public bool Stopped;
        }

        public Listener Listen(Listener listener)
        {
            lock (this)
            {
                if (ReloadIfChanged()) Notify();
                listeners.Add(listener);
                Evaluate(listener, true);
            }
            return listener;
        }

        public void Stop(Listener listener) { lock (this) { listener.Stopped = true; listeners.Remove(listener); } }

        void Notify() { foreach (var l in listeners.ToList()) Evaluate(l, false); }

        void Evaluate(Listener l, bool first)
        {
            List<(string path, StoredDocument doc)> now;
            if (l.Query != null) now = l.Query.Evaluate(docs);
            else now = new List<(string, StoredDocument)> { (l.DocumentPath, docs.TryGetValue(l.DocumentPath, out var d) ? d : null) };
            if (!first && now.Select(x => (x.path, x.doc?.UpdateTime)).SequenceEqual(l.Last.Select(x => (x.path, x.doc?.UpdateTime)))) return;
            var before = l.Last;
            l.Last = now;
            FrameLoop.Post(() => { if (!l.Stopped) l.Fire(before, now); });
        }
    }

    // Firestore's ordering of values: null < bool < number < timestamp < string < reference < array < map.
    internal static class Values
    {
        /// <summary>
        /// Ranks 5 and 7 are left unused where Firestore orders bytes and geo points. Any type not
        /// listed ranks 10, and Compare treats two such values as equal.
        /// </summary>
        static int Rank(object v) => v switch
        {
            null => 0, bool _ => 1, long _ => 2, double _ => 2, Timestamp _ => 3, string _ => 4, DocumentReference _ => 6,
            List<object> _ => 8, Dictionary<string, object> _ => 9, _ => 10
        };

        public static bool SameKind(object a, object b) => Rank(a) == Rank(b);

        public static int Compare(object a, object b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (a)
            {
                case null: return 0;
                case bool x: return x.CompareTo((bool)b);
                case long x when b is long y: return x.CompareTo(y);
                case long _: case double _:
                    double da = Convert.ToDouble(a), db = Convert.ToDouble(b);
                    if (double.IsNaN(da)) return double.IsNaN(db) ? 0 : -1;
                    return double.IsNaN(db) ? 1 : da.CompareTo(db);
                case Timestamp t: return t.CompareTo((Timestamp)b);
                case string s: return string.CompareOrdinal(s, (string)b);
                case DocumentReference r: return string.CompareOrdinal(r.Path, ((DocumentReference)b).Path);
                case List<object> la:
                    var lb = (List<object>)b;
                    for (int i = 0; i < Math.Min(la.Count, lb.Count); i++) { int c = Compare(la[i], lb[i]); if (c != 0) return c; }
                    return la.Count.CompareTo(lb.Count);
                case Dictionary<string, object> ma:
                    var mb = (Dictionary<string, object>)b;
                    var ka = ma.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                    var kb = mb.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                    for (int i = 0; i < Math.Min(ka.Count, kb.Count); i++)
                    {
                        int c = string.CompareOrdinal(ka[i], kb[i]);
                        if (c == 0) c = Compare(ma[ka[i]], mb[kb[i]]);
                        if (c != 0) return c;
                    }
                    return ka.Count.CompareTo(kb.Count);
            }
            return 0;
        }
    }
}
