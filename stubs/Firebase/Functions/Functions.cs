// Stand-in for Firebase.Functions (Firebase Unity SDK): there is no backend, so a callable function is a C# handler
// that the project registers under the function's name in FirebaseFunctions.Handlers. The handler gets the data as
// given; what it returns comes back as the SDK returns it (maps as Dictionary<object, object>, arrays as List<object>,
// numbers as long/double). No handler: the call fails with FunctionsException NotFound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase.Functions
{
    public enum FunctionsErrorCode { None = 0, Unknown = 2, InvalidArgument = 3, NotFound = 5, PermissionDenied = 7, FailedPrecondition = 9, Internal = 13, Unauthenticated = 16 }

    public sealed class FunctionsException : FirebaseException
    {
        public new FunctionsErrorCode ErrorCode => (FunctionsErrorCode)base.ErrorCode;
        public FunctionsException(FunctionsErrorCode code, string message) : base((int)code, message) { }
    }

    public sealed class FirebaseFunctions
    {
        // The project's function handlers: name -> handler(data) returning the result (or a Task of it).
        public static readonly Dictionary<string, Func<object, object>> Handlers = new Dictionary<string, Func<object, object>>();

        // The project's Firestore triggers (onDocumentCreated): collection path -> handler of a document created in it,
        // run after the write, between frames, as the backend runs it.
        public static readonly Dictionary<string, Func<Firestore.DocumentReference, Task>> OnDocumentCreated = new Dictionary<string, Func<Firestore.DocumentReference, Task>>();

        internal static void DocumentCreated(Firestore.DocumentReference document)
        {
            if (!OnDocumentCreated.TryGetValue(document.Parent.Path, out var handler)) return;
            FrameLoop.Post(() => handler(document).ContinueWith(t => Debug.LogException(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted));
        }

        static FirebaseFunctions instance;
        public static FirebaseFunctions DefaultInstance => instance ??= new FirebaseFunctions();
        public static FirebaseFunctions GetInstance(string region) => DefaultInstance;
        public static FirebaseFunctions GetInstance(FirebaseApp app, string region = null) => DefaultInstance;
        public FirebaseApp App => FirebaseApp.DefaultInstance;

        public HttpsCallableReference GetHttpsCallable(string name) => new HttpsCallableReference(name);
    }

    public sealed class HttpsCallableReference
    {
        readonly string name;
        internal HttpsCallableReference(string name) { this.name = name; }

        public Task<HttpsCallableResult> CallAsync() => CallAsync(null);

        public Task<HttpsCallableResult> CallAsync(object data)
        {
            if (!FirebaseFunctions.Handlers.TryGetValue(name, out var handler))
                return Task.FromException<HttpsCallableResult>(new FunctionsException(FunctionsErrorCode.NotFound, "NOT_FOUND: no function named '" + name + "'"));
            Task<HttpsCallableResult> call;
            try
            {
                var result = handler(data);
                call = result is Task task ? Await(task) : Task.FromResult(new HttpsCallableResult(Convert(result)));
            }
            catch (Exception e) { call = Task.FromException<HttpsCallableResult>(Wrap(e)); }
            if (!call.IsCompleted) FrameLoop.Track(call);
            return call;
        }

        static async Task<HttpsCallableResult> Await(Task task)
        {
            try
            {
                await task;
                var result = task.GetType().GetProperty("Result", BindingFlags.Public | BindingFlags.Instance)?.GetValue(task);
                return new HttpsCallableResult(Convert(result));
            }
            catch (Exception e) { throw Wrap(e); }
        }

        static Exception Wrap(Exception e) => e is FunctionsException ? e : new FunctionsException(FunctionsErrorCode.Internal, "INTERNAL: " + e.Message);

        // The result as it would come back over the wire (JSON) into the SDK.
        static object Convert(object value) => value == null ? null : FromJson(JToken.FromObject(value));

        static object FromJson(JToken token) => token.Type switch
        {
            JTokenType.Object => ((JObject)token).Properties().ToDictionary(p => (object)p.Name, p => FromJson(p.Value)),
            JTokenType.Array => token.Select(FromJson).ToList(),
            JTokenType.Integer => (long)token,
            JTokenType.Float => (double)token,
            JTokenType.Boolean => (bool)token,
            JTokenType.Null => null,
            JTokenType.Undefined => null,
            _ => (object)token.ToString()
        };
    }

    public sealed class HttpsCallableResult
    {
        internal HttpsCallableResult(object data) { Data = data; }
        public object Data { get; }
    }
}
