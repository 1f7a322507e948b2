/*
 * Maps each subclass onto Firestore documents: the subclass's type name, upper-cased, is the
 * collection, and Id is the document key. Writes and deletes each come as a UniTask method, a
 * coroutine and a fire-and-forget callback method. Reads come as async methods with coroutine
 * wrappers. The single-document operations reject an empty Id before any call, and every method
 * lazily fills the shared _db with the default Firestore instance. Results go to the caller's
 * callbacks and to the shared OnFetch/OnSuccess/OnFailure hooks, which drive the loading screen
 * and the error popups. Reads pick between the server and the local cache using AppManager's
 * connectivity flag, retry with a half-second pause, and update that flag through
 * ShowPopupModalOffline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App;
using Cysharp.Threading.Tasks;
using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using Firebase.Firestore;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Query = Firebase.Firestore.Query;

namespace App
{
    /// <summary>
    /// The attribute lets the Firestore SDK convert instances to and from documents, as
    /// SetAsync(this) and ConvertTo&lt;T&gt; below rely on.
    /// </summary>
    [FirestoreData]
    public class FirestoreCollection: FirestoreDataModel
    {
        /// <summary>
        /// Shared Firestore handle. Each method assigns the default instance on first use, and
        /// subclasses can reuse it because it is protected.
        /// </summary>
        protected FirebaseFirestore _db;
        /// <summary>
        /// Holds the registration from the most recent Listen call. Each listen method overwrites
        /// it, so StopListening ends only the latest listener.
        /// </summary>
        protected ListenerRegistration liveUpdateListener;
        /// <summary>
        /// Collection name comes from the runtime type: a subclass named Order reads and writes
        /// collection "ORDER". Renaming a subclass therefore points it at a different collection.
        /// </summary>
        private string collectionID => GetType().Name.ToUpper();

        // the two actions below are supplied by the user if they want to update the UI based on firestore success or failure
        public delegate void OnGetSuccess(FirestoreCollection firestoreCollection);
        public delegate void OnGetFailure(string exception);
        public delegate void OnAddedSuccess();
        public delegate void OnAddedFailure(string exception);
        public delegate void OnUpdated(FirestoreCollection firestoreCollection);
        public delegate void UpdateFromDbSuccess();
        public delegate void UpdateFromDbFailure(string exception);
        public delegate void OnDeleteSuccess();
        public delegate void OnDeleteFailure(string exception);

        /// <summary>
        /// Pause between attempts in the read retry loops. With 3 attempts, a read that keeps
        /// failing waits twice, about one second in all, before it reports.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// The Firestore SDK builds instances through this parameterless constructor in
        /// ConvertTo&lt;T&gt;, so any work put here would also run for every converted document.
        /// </summary>
        public FirestoreCollection()
        {
            // constructor MUST remain empty
        }

        /// <summary>
        /// Forwards the document id to the base model constructor.
        /// </summary>
        public FirestoreCollection(string id) : base(id)
        {
        }

        /// <summary>
        /// Shared start of fetches and writes. It turns the loading screen on only when asked;
        /// OnFailure turns it off again on errors, and OnSuccess does not touch it.
        /// </summary>
        public void OnFetch(bool showLoadingScreen = false)
        {
            if (showLoadingScreen)
            {
                AppManager.SetLoadingScreen(true);
            }
        }
    
        /// <summary>
        /// Runs after each success callback. Its body is empty, so a success has no shared side
        /// effect such as hiding the loading screen.
        /// </summary>
        public void OnSuccess()
        {
        }

        /// <summary>
        /// Shared failure sink. It shows the error in the popup of the state machine that matches
        /// the platform, hides the loading screen and logs the error. Callers invoke their own
        /// failure callback before this.
        /// </summary>
        public void OnFailure(string error)
        {
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3f);
            }
            else
            {
                AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3f);
            }

            AppManager.SetLoadingScreen(false);
            Debug.LogError(error);
        }
        
        /// <summary>
        /// Despite its name, this shows no popup itself. It records on AppManager whether the
        /// snapshot came from the local cache. A cache-served result therefore marks the device
        /// offline, and the next read runs a connectivity check before choosing its source.
        /// </summary>
        public void ShowPopupModalOffline(DocumentSnapshot documentSnapshot)
        {
            if (documentSnapshot.Metadata.IsFromCache)
            {
                AppManager.instance.SetDeviceAccessToInternet(false);
                return;
            }

            AppManager.instance.SetDeviceAccessToInternet(true);
        }

        /// <summary>
        /// Firestore settings can only be changed before the instance is first used, so this must
        /// run before any other database call on it.
        /// </summary>
        public void DisablePersistentCache()
        {
            _db ??= FirebaseFirestore.DefaultInstance;
            _db.Settings.PersistenceEnabled = false;
        }

        /// <summary>
        /// Clears Firestore's local disk cache. Firestore allows this only while the instance is
        /// not started or after it is terminated. Called at any other time, the task faults and the
        /// failure path runs.
        /// </summary>
        public void ClearPersistentCache(Action onSuccess = null, Action<string> onFailure = null)
        {
            _db ??= FirebaseFirestore.DefaultInstance;
            _db.ClearPersistenceAsync().ContinueWithOnMainThread(task =>
            {
                try
                {
                    // A faulted task reports through both the caller's callback and OnFailure. A
                    // task that is cancelled without an exception reports to neither.
                    if (task.Exception != null)
                    {
                        // GetBaseException digs through the AggregateException to the innermost
                        // error. Only a Firebase error gets the explanatory prefix; other errors
                        // pass their own message.
                        var firebaseException = task.Exception.GetBaseException() as FirebaseException;
                        var error = firebaseException == null
                            ? task.Exception.Message
                            : "Could not clear persistent cache because:" + firebaseException.Message;
                        onFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else if (!task.IsCanceled)
                    {
                        onSuccess?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    // Exceptions thrown by the caller's callbacks are shown and then rethrown,
                    // which faults the continuation task; nothing here awaits that task.
                    OnFailure(e.ToString());
                    throw;
                }
            });
        }

        

        //-------------------------------------------------------------------------
        // UPDATE AND ADD METHODS
        //-------------------------------------------------------------------------

        public async UniTask AddOrUpdateDbAsync(OnAddedSuccess onAddedSuccess = null, OnAddedFailure onAddedFailure = null, SetOptions setOptions = null, bool showLoadingScreen = true, CancellationToken cancellationToken = default)
        {
            // Awaitable create-or-replace of this object as document Id. Unlike the coroutine
            // variant, it shows the loading screen by default.
            OnFetch(showLoadingScreen);
                
            // An empty Id addresses no document. The failure is reported without throwing, so an
            // awaiting caller sees normal completion.
            if (string.IsNullOrEmpty(Id))
            {
                var error = "Cannot add " + GetType().Name.ToLower() + " to DB. The " + GetType().Name.ToLower() + " has some incorrect or missing property values.";
                onAddedFailure?.Invoke(error);
                OnFailure(error);
                return;
            }

            _db ??= FirebaseFirestore.DefaultInstance;
            
            // Stores Firestore's server-timestamp sentinel, so the server writes its own commit
            // time. The list queries below order on this field.
            Timestamp = FieldValue.ServerTimestamp;

            try
            {
                // A null setOptions replaces the whole document, while SetOptions.MergeAll keeps
                // fields this object lacks. AttachExternalCancellation only abandons the await;
                // the write itself is not withdrawn. The continuation resumes on the caller's
                // synchronization context.
                await _db.Collection(collectionID).Document(Id).SetAsync(this, setOptions)
                    .AsUniTask(useCurrentSynchronizationContext: true)
                    .AttachExternalCancellation(cancellationToken);

                onAddedSuccess?.Invoke();
                OnSuccess();
            }
            catch (Exception e)
            {
                // Cancellation also lands here. Its message reaches both failure paths and the
                // exception is rethrown, so awaiting callers must catch it.
                var error = e.GetBaseException() is FirebaseException firebaseException
                    ? "Could not get or update document because:" + firebaseException.Message
                    : e.Message;
                onAddedFailure?.Invoke(error);
                OnFailure(error);
                throw;
            }
        }

        /// <summary>
        /// Coroutine form of the same write, for StartCoroutine callers. It never shows the loading
        /// screen, and it ends only after the continuation below has run the callbacks.
        /// </summary>
        public IEnumerator AddOrUpdateDbWithTask(OnAddedSuccess onAddedSuccess = null, OnAddedFailure onAddedFailure = null, SetOptions setOptions = null)
        {
            OnFetch();

            // yield break ends the coroutine at once, and the failure is reported during the first
            // MoveNext.
            if (string.IsNullOrEmpty(Id))
            {
                var error = "Cannot add " + GetType().Name.ToLower() + " to DB. The " + GetType().Name.ToLower() + " has some incorrect or missing property values.";
                onAddedFailure?.Invoke(error);
                OnFailure(error);
                yield break;
            }

            _db ??= FirebaseFirestore.DefaultInstance;
            
            Timestamp = FieldValue.ServerTimestamp;

            // The continuation task is kept rather than the write task, so the coroutine waits for
            // the callbacks as well as for the server.
            var write = _db.Collection(collectionID).Document(Id).SetAsync(this, setOptions).ContinueWithOnMainThread(task =>
            {
                try
                {
                    // Same reporting rules as ClearPersistentCache: an exception goes to both
                    // failure paths, and a pure cancellation goes to neither.
                    if (task.Exception != null)
                    {
                        var firebaseException = task.Exception.GetBaseException() as FirebaseException;
                        var error = firebaseException == null
                            ? task.Exception.Message
                            : "Could not get or update document because:" + firebaseException.Message;
                        onAddedFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else if (!task.IsCanceled)
                    {
                        onAddedSuccess?.Invoke();
                        OnSuccess();
                    }
                }
                catch (Exception e)
                {
                    OnFailure(e.ToString());
                    throw;
                }
            });
            // IsCompleted is also true for a faulted continuation, so a rethrown callback
            // exception still lets the coroutine finish.
            yield return new WaitUntil(() => write.IsCompleted);
        }

        /// <summary>
        /// Fire-and-forget write that returns before the server answers. With waitForServerResponse
        /// false, success is scheduled at once. With true, both callbacks wait for the server
        /// result.
        /// </summary>
        public void AddOrUpdateDb(OnAddedSuccess onSuccess = null, OnAddedFailure onFailure = null, SetOptions setOptions = null, bool showLoadingScreen = true, bool waitForServerResponse = false)
        {
            OnFetch(showLoadingScreen);
            try
            {
                // This try covers only synchronous work such as building the reference. Errors
                // from the write arrive later in the continuation instead.
                if (string.IsNullOrEmpty(Id))
                {
                    var error = "Cannot add " + GetType().Name.ToLower() + " to DB. The " + GetType().Name.ToLower() + " has some incorrect or missing property values.";
                    onFailure?.Invoke(error);
                    OnFailure(error);
                    return;
                }

                _db ??= FirebaseFirestore.DefaultInstance;
                
                Timestamp = FieldValue.ServerTimestamp;
                
                var docRef = _db.Collection(collectionID).Document(Id);
                // For example, with waitForServerResponse false and a write the server rejects,
                // onSuccess has already run. The later error then only reaches OnFailure's popup,
                // and onFailure is never called.
                if (!waitForServerResponse)
                {
                    // If we're not waiting for the response, immediately alert the app that the add/update was a success.
                    Task.FromResult(0).ContinueWithOnMainThread(_ => {
                        onSuccess?.Invoke();
                        OnSuccess();
                    });
                }
                docRef.SetAsync(this, setOptions).ContinueWithOnMainThread(task =>
                {
                    // Unlike the coroutine variant, a cancelled task counts as a failure here, and
                    // the message embeds the full exception text.
                    if (task.IsCanceled || task.IsFaulted)
                    {
                        var error = "Error adding/updating document in collection " + collectionID + " :" + task.Exception;
                        // When success was already reported, the caller's failure callback is
                        // withheld, so the caller never receives both outcomes.
                        if (waitForServerResponse)
                            onFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else if (waitForServerResponse)
                    {
                        onSuccess?.Invoke();
                        OnSuccess();
                    }
                });
            }
            catch (Exception e)
            {
                // Synchronous errors reach both failure paths and are rethrown to the caller.
                onFailure?.Invoke(e.ToString());
                OnFailure(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes only the given fields to the existing document through UpdateAsync and leaves
        /// other fields untouched. Firestore rejects an update to a document that does not exist,
        /// and that rejection arrives below as a faulted task.
        /// </summary>
        public void UpdatePropertiesFromDb(Dictionary<string, object> properties, UpdateFromDbSuccess onSuccess = null, UpdateFromDbFailure updateFromDbFailure = null, bool updateTimestamp = true)
        {
            OnFetch();

            try
            {
                if (string.IsNullOrEmpty(Id))
                {
                    var error = "Cannot update " + GetType().Name.ToLower() + " from DB. Firebase " + GetType().Name.ToLower() + " ID cannot be null or empty.";
                    updateFromDbFailure?.Invoke(error);
                    OnFailure(error);
                    return;
                }

                // A null or empty map is rejected before any call, so no update is sent that would
                // change nothing the caller asked for.
                if (properties == null || properties.Count == 0)
                {
                    var error = "Cannot update " + GetType().Name.ToLower() + " to DB. Properties value parameter cannot be null or empty.";
                    updateFromDbFailure?.Invoke(error);
                    OnFailure(error);
                    return;
                }

                // Copies the map, so adding Timestamp never alters the caller's dictionary.
                var mergedProperties = new Dictionary<string, object>(properties);
                if (updateTimestamp)
                {
                    // Dictionary.Add throws ArgumentException if the caller already supplied a
                    // "Timestamp" key; the outer catch then reports and rethrows it. Pass
                    // updateTimestamp false to set Timestamp yourself.
                    mergedProperties.Add("Timestamp", FieldValue.ServerTimestamp);
                }
                    
                _db ??= FirebaseFirestore.DefaultInstance;
                
                _db.Collection(collectionID).Document(Id).UpdateAsync(mergedProperties).ContinueWithOnMainThread(task =>
                {
                    // Cancelled and faulted tasks both count as failures. A cancelled task carries
                    // no exception, which is why the fallback text exists.
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        var error = task.Exception?.ToString() ?? "Unknown error updating document.";
                        updateFromDbFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else
                    {
                        onSuccess?.Invoke();
                        OnSuccess();
                    }
                });
            }
            catch (Exception e)
            {
                updateFromDbFailure?.Invoke(e.ToString());
                OnFailure(e.ToString());
                throw;
            }
        }
        
        //-------------------------------------------------------------------------
        // DELETE METHODS
        //-------------------------------------------------------------------------
        
        public async UniTask DeleteFromDbAsync(OnDeleteSuccess onDeleteSuccess = null, OnDeleteFailure onDeleteFailure = null, bool showLoadingScreen = false, CancellationToken cancellationToken = default)
        {
            // Awaitable delete of document Id, with the loading screen off by default. Firestore
            // treats deleting a document that does not exist as a success.
            OnFetch(showLoadingScreen);

            if (string.IsNullOrEmpty(Id))
            {
                var error = "Cannot delete " + GetType().Name.ToLower() + " from DB. Firebase " + GetType().Name.ToLower() + " ID cannot be null or empty.";
                onDeleteFailure?.Invoke(error);
                OnFailure(error);
                return;
            }

            _db ??= FirebaseFirestore.DefaultInstance;

            try
            {
                // As with the write, the token only abandons the await; the delete may still reach
                // the server.
                await _db.Collection(collectionID).Document(Id).DeleteAsync()
                    .AsUniTask(useCurrentSynchronizationContext: true)
                    .AttachExternalCancellation(cancellationToken);

                onDeleteSuccess?.Invoke();
                OnSuccess();
            }
            catch (Exception e)
            {
                // Server errors and cancellation both land here. They are reported to both failure
                // paths and rethrown.
                var error = e.GetBaseException() is FirebaseException firebaseException
                    ? "Could not delete document because:" + firebaseException.Message
                    : e.Message;
                onDeleteFailure?.Invoke(error);
                OnFailure(error);
                throw;
            }
        }

        /// <summary>
        /// Coroutine delete that mirrors AddOrUpdateDbWithTask: no loading screen, and when it ends
        /// the callbacks have run.
        /// </summary>
        public IEnumerator DeleteFromDbWithTask(OnDeleteSuccess onDeleteSuccess = null, OnDeleteFailure onDeleteFailure = null)
        {
            OnFetch();

            if (string.IsNullOrEmpty(Id))
            {
                var error = "Cannot delete " + GetType().Name.ToLower() + " from DB. Firebase " + GetType().Name.ToLower() + " ID cannot be null or empty.";
                onDeleteFailure?.Invoke(error);
                OnFailure(error);
                yield break;
            }

            _db ??= FirebaseFirestore.DefaultInstance;

            var delete = _db.Collection(collectionID).Document(Id).DeleteAsync().ContinueWithOnMainThread(task =>
            {
                try
                {
                    if (task.Exception != null)
                    {
                        var firebaseException = task.Exception.GetBaseException() as FirebaseException;
                        var error = firebaseException == null
                            ? task.Exception.Message
                            : "Could not delete document because:" + firebaseException.Message;
                        onDeleteFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else if (!task.IsCanceled)
                    {
                        onDeleteSuccess?.Invoke();
                        OnSuccess();
                    }
                }
                catch (Exception e)
                {
                    OnFailure(e.ToString());
                    throw;
                }
            });
            // The wait also ends when the continuation faults, so a throwing callback does not
            // stall the coroutine.
            yield return new WaitUntil(() => delete.IsCompleted);
        }

        /// <summary>
        /// Fire-and-forget delete. Unlike AddOrUpdateDb, its callbacks always wait for the server
        /// result.
        /// </summary>
        public void DeleteFromDb(OnDeleteSuccess onDeleteSuccess = null, OnDeleteFailure onDeleteFailure = null, bool showLoadingScreen = false)
        {
            OnFetch(showLoadingScreen);
            try
            {
                if (string.IsNullOrEmpty(Id))
                {
                    var error = "Cannot delete " + GetType().Name.ToLower() + " from DB. Firebase " + GetType().Name.ToLower() + " ID cannot be null or empty.";
                    onDeleteFailure?.Invoke(error);
                    OnFailure(error);
                    return;
                }

                _db ??= FirebaseFirestore.DefaultInstance;

                _db.Collection(collectionID).Document(Id).DeleteAsync().ContinueWithOnMainThread(task =>
                {
                    // A cancelled delete is reported as a failure, with fallback text because it
                    // carries no exception.
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        var error = task.Exception?.ToString() ?? "Unknown error deleting document.";
                        onDeleteFailure?.Invoke(error);
                        OnFailure(error);
                    }
                    else
                    {
                        onDeleteSuccess?.Invoke();
                        OnSuccess();
                    }
                });
            }
            catch (Exception e)
            {
                onDeleteFailure?.Invoke(e.ToString());
                OnFailure(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Coroutine wrapper over GetWithTaskAsync. It passes CancellationToken.None, so no token
        /// can cancel this read.
        /// </summary>
        public IEnumerator GetWithTask<T>(Action<T> onGetSuccess, Action<string> onFailure = null, bool showLoadingScreen = false, bool suppressErrorPopup = false, bool canUseCache = true, int maxRetries = 3) where T : FirestoreCollection
        {
            return GetWithTaskAsync(onGetSuccess, onFailure, showLoadingScreen, suppressErrorPopup, canUseCache, maxRetries, CancellationToken.None).ToCoroutine();
        }

        /// <summary>
        /// Reads document Id and converts it to T, choosing the source and retrying. onGetSuccess
        /// is invoked without a null check, so it must be supplied.
        /// </summary>
        public async UniTask GetWithTaskAsync<T>(Action<T> onGetSuccess, Action<string> onGetFailure, bool showLoadingScreen, bool suppressErrorPopup, bool canUseCache, int maxRetries, CancellationToken cancellationToken = default) where T : FirestoreCollection
        {
            OnFetch(showLoadingScreen);

            if (string.IsNullOrEmpty(Id))
            {
                var error = "Could not get " + GetType().Name.ToLower() + " from DB. Id cannot be null or empty.";
                onGetFailure?.Invoke(error);
                OnFailure(error);
                return;
            }

            // Source.Default lets Firestore use the server and fall back to its cache when the
            // server cannot be reached. Source.Cache skips the server entirely.
            Source dataSource = Source.Default;

            // Connectivity is rechecked only when AppManager already holds the device offline, for
            // example after an earlier read came from cache.
            if (!AppManager.HasDeviceAccessToInternet)
            {
                // With the cache disallowed, this polls the connectivity check until it reports a
                // connection. Only the token ends the wait, so with CancellationToken.None it can
                // last indefinitely.
                if (!canUseCache)
                {
                    bool hasConnection = false;
                    while (!hasConnection)
                    {
                        // ToUniTask runs the check coroutine on AppManager's MonoBehaviour, and
                        // the lambda copies its result into the loop flag.
                        await AppManager.instance.CheckInternetConnection(connected => { hasConnection = connected; })
                            .ToUniTask(AppManager.instance).AttachExternalCancellation(cancellationToken);
                    }
                }
                else
                {
                    // A cheap reachability test runs first, and the full check runs only when it
                    // claims a connection. If either says offline, the read uses the cache.
                    bool isConnected = AppManager.instance.HasInternetReachability();
                    if (isConnected)
                    {
                        await AppManager.instance.CheckInternetConnection(connected => { isConnected = connected; })
                            .ToUniTask(AppManager.instance).AttachExternalCancellation(cancellationToken);
                    }
                    if (!isConnected)
                    {
                        dataSource = Source.Cache;
                    }
                }
            }

            _db ??= FirebaseFirestore.DefaultInstance;

            var docRef = _db.Collection(collectionID).Document(Id);
            // Attempts count from 1, so the loop runs maxRetries times. With zero or less it never
            // runs and no callback fires.
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                DocumentSnapshot snap = null;
                Exception exceptionCaught = null;

                try
                {
                    snap = await docRef.GetSnapshotAsync(dataSource)
                        .AsUniTask(useCurrentSynchronizationContext: true)
                        .AttachExternalCancellation(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling during the read ends the loop quietly: no callback, no popup, and
                    // the loading screen stays as it was.
                    break;
                }
                catch (Exception e)
                {
                    exceptionCaught = e;
                }

                if (exceptionCaught != null)
                {
                    if (attempt == maxRetries)
                    {
                        // Only an AggregateException is unwrapped to look for a Firebase error;
                        // any other exception reports its own message.
                        var firebaseException = (exceptionCaught as AggregateException)?.GetBaseException() as FirebaseException;
                        var error = firebaseException != null
                            ? "Could not get document: " + firebaseException.Message
                            : exceptionCaught.Message;
                        onGetFailure?.Invoke(error);
                        // suppressErrorPopup skips OnFailure entirely, so on this path the loading
                        // screen is not turned off either.
                        if (!suppressErrorPopup)
                        {
                            OnFailure(error);
                        }
                        Debug.LogError($"[{collectionID}] doc '{Id}' failed after {attempt} attempts: {error}");
                        return;
                    }

                    Debug.LogWarning(
                        $"Retry {attempt}/{maxRetries} for {collectionID}/{Id} due to error: {exceptionCaught.Message}");
                    // UniTask.Delay throws when the token is cancelled, and nothing here catches
                    // it. Cancelling during a pause therefore surfaces to the caller, unlike
                    // cancelling during the read.
                    await UniTask.Delay(RetryDelay, cancellationToken: cancellationToken);
                    attempt++;
                    continue;
                }

                exceptionCaught = null;

                // A missing document is retried as well. With maxRetries 3: not found on attempts
                // 1 and 2, each followed by a 0.5 s pause, then the failure is reported on attempt
                // 3.
                if (!snap.Exists)
                {
                    if (attempt == maxRetries)
                    {
                        var error = "No document in '" + collectionID + "' with ID '" + Id + "'.";
                        onGetFailure?.Invoke(error);
                        if (!suppressErrorPopup)
                        {
                            OnFailure(error);
                        }
                        Debug.LogWarning($"{error} (after {attempt} attempts)");
                        return;
                    }
                    Debug.LogWarning($"Attempt {attempt}/{maxRetries}: document not found yet, retrying...");
                    await UniTask.Delay(RetryDelay, cancellationToken: cancellationToken);
                    attempt++;
                    continue;
                }

                // Records whether the result came from cache before handing it to the caller.
                ShowPopupModalOffline(snap);
                // ServerTimestampBehavior.None makes a still-pending server timestamp read as null
                // rather than an estimate.
                onGetSuccess(snap.ConvertTo<T>(ServerTimestampBehavior.None));
                OnSuccess();
                return;
            }
        }

        /// <summary>
        /// Gets all Documents in the collection
        /// </summary>
        public IEnumerator GetAllWithTask<T>(Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure = null,
            string filterIdValue = null, string filterIdName = "CompanyId", bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T: FirestoreCollection
        {
            // Coroutine wrapper, again with no cancellation token.
            return GetAllWithTaskAsync(onGetAllSuccess, onGetAllFailure, filterIdValue, filterIdName, showLoadingScreen, retryAttempts, limit, CancellationToken.None).ToCoroutine();
        }

        public async UniTask GetAllWithTaskAsync<T>(Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure,
            string filterIdValue, string filterIdName, bool showLoadingScreen, int retryAttempts, int limit, CancellationToken cancellationToken = default) where T : FirestoreCollection
        {
            // Lists documents whose filterIdName field, CompanyId by default, equals
            // filterIdValue, newest Timestamp first. Unlike the single read, it never waits for a
            // connection; it switches to the cache when offline.
            OnFetch(showLoadingScreen);

            Source dataSource = Source.Default;

            if (!AppManager.HasDeviceAccessToInternet)
            {
                bool isConnected = AppManager.instance.HasInternetReachability();
                if (isConnected)
                {
                    await AppManager.instance.CheckInternetConnection(connected => { isConnected = connected; })
                        .ToUniTask(AppManager.instance).AttachExternalCancellation(cancellationToken);
                }
                if (!isConnected)
                {
                    dataSource = Source.Cache;
                }
            }

            _db ??= FirebaseFirestore.DefaultInstance;

            int attempt = 1;

            while (attempt <= retryAttempts)
            {
                // The query is rebuilt each attempt with the same clauses. Ordering on Timestamp
                // leaves out documents that lack that field.
                Query query = _db.Collection(collectionID)
                    .WhereEqualTo(filterIdName, filterIdValue)
                    .OrderByDescending("Timestamp");

                // A limit of zero or less means no limit; a limit of 20 returns the twenty newest
                // matches.
                if (limit > 0)
                    query = query.Limit(limit);

                QuerySnapshot result = null;
                Exception exceptionCaught = null;

                try
                {
                    result = await query.GetSnapshotAsync(dataSource)
                        .AsUniTask(useCurrentSynchronizationContext: true)
                        .AttachExternalCancellation(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    exceptionCaught = e;
                }

                if (exceptionCaught != null)
                {
                    if (attempt == retryAttempts)
                    {
                        // Handles Firebase errors both wrapped in an AggregateException and thrown
                        // directly.
                        var firebaseException = (exceptionCaught as AggregateException)?.GetBaseException() as FirebaseException ?? exceptionCaught as FirebaseException;
                        var error = firebaseException != null
                            ? "Could not get all documents because: " + firebaseException.Message
                            : exceptionCaught.Message;
                        onGetAllFailure?.Invoke(error);
                        OnFailure(error);
                        return;
                    }
                    Debug.LogWarning(
                        $"Retry {attempt}/{retryAttempts} for {collectionID} due to error: {exceptionCaught.Message}");
                    await UniTask.Delay(RetryDelay, cancellationToken: cancellationToken);
                    attempt++;
                    continue;
                }

                try
                {
                    // Documents are converted in query order. An empty result still reaches
                    // onGetAllSuccess, as an empty list.
                    var resultList = new List<T>(result.Count);
                    foreach (var documentSnapshot in result.Documents)
                    {
                        if (!documentSnapshot.Exists)
                        {
                            var error = "Could not get all documents in DB. Snapshot does not exist.";
                            onGetAllFailure?.Invoke(error);
                            OnFailure(error);
                            return;
                        }

                        // Runs once per document, so AppManager keeps the cache status of the last
                        // document. An empty result leaves the flag unchanged.
                        ShowPopupModalOffline(documentSnapshot);
                        resultList.Add(documentSnapshot.ConvertTo<T>(ServerTimestampBehavior.None));
                    }

                    onGetAllSuccess?.Invoke(resultList);
                    OnSuccess();
                }
                catch (Exception e)
                {
                    // Conversion errors and exceptions from the success callback are reported,
                    // then rethrown out of the async method.
                    onGetAllFailure?.Invoke(e.ToString());
                    OnFailure(e.ToString());
                    throw;
                }

                // A successful pass leaves the loop; only the error path above continues it.
                break;
            }
        }
        
        // Only filters given, possibly as a target-typed new(): this form is preferred over the two optional-parameter ones, which both take it
        public IEnumerator GetAllWithTask<T>(Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters) where T: FirestoreCollection
        {
            // filters is a Dictionary, which rules out the string-filter overload. The null fills
            // arrayContainsFilters, and the remaining defaults apply.
            return GetAllWithTask(onGetAllSuccess, onGetAllFailure, filters, null);
        }

        public IEnumerator GetAllWithTask<T>(Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters = null, Dictionary<string, string> arrayContainsFilters = null, bool orderByDescending = true, bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T: FirestoreCollection
        {
            return GetAllWithTaskAsync(onGetAllSuccess, onGetAllFailure, filters, arrayContainsFilters, orderByDescending, showLoadingScreen, retryAttempts, limit, CancellationToken.None).ToCoroutine();
        }

        /// <summary>
        /// General list read. Each filters entry becomes an equality clause and each
        /// arrayContainsFilters entry an array-contains clause, all combined with AND. For example,
        /// {"CompanyId": "c1"} and {"Tags": "x"} with limit 10, descending, gives the ten newest c1
        /// documents whose Tags array holds "x".
        /// </summary>
        public async UniTask GetAllWithTaskAsync<T>(Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters, Dictionary<string, string> arrayContainsFilters, bool orderByDescending, bool showLoadingScreen, int retryAttempts, int limit, CancellationToken cancellationToken = default) where T : FirestoreCollection
        {
            OnFetch(showLoadingScreen);

            Source dataSource = Source.Default;

            if (!AppManager.HasDeviceAccessToInternet)
            {
                bool isConnected = AppManager.instance.HasInternetReachability();
                if (isConnected)
                {
                    await AppManager.instance.CheckInternetConnection(v => isConnected = v)
                        .ToUniTask(AppManager.instance).AttachExternalCancellation(cancellationToken);
                }
                if (!isConnected)
                {
                    dataSource = Source.Cache;
                }
            }

            _db ??= FirebaseFirestore.DefaultInstance;

            int attempt = 1;

            while (attempt <= retryAttempts)
            {
                Query query = _db.Collection(collectionID);

                if (filters != null)
                {
                    foreach (var kvp in filters)
                    {
                        query = query.WhereEqualTo(kvp.Key, kvp.Value);
                    }
                }

                if (arrayContainsFilters != null)
                {
                    foreach (var kvp in arrayContainsFilters)
                    {
                        // Firestore allows one array-contains clause per query. A second entry
                        // makes the query fail, and that failure then goes through the retry loop.
                        query = query.WhereArrayContains(kvp.Key, kvp.Value);
                    }
                }

                // Either direction leaves out documents that have no Timestamp field.
                query = orderByDescending ? query.OrderByDescending("Timestamp") : query.OrderBy("Timestamp");

                if (limit > 0)
                    query = query.Limit(limit);

                QuerySnapshot snapshot = null;
                Exception exceptionCaught = null;

                try
                {
                    snapshot = await query.GetSnapshotAsync(dataSource)
                        .AsUniTask(useCurrentSynchronizationContext: true)
                        .AttachExternalCancellation(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    exceptionCaught = e;
                }

                if (exceptionCaught != null)
                {
                    if (attempt == retryAttempts)
                    {
                        var firebaseException = (exceptionCaught as AggregateException)?.GetBaseException() as FirebaseException ?? exceptionCaught as FirebaseException;
                        var error = firebaseException != null
                            ? "Could not get all documents because: " + firebaseException.Message
                            : exceptionCaught.Message;
                        onGetAllFailure?.Invoke(error);
                        OnFailure(error);
                        return;
                    }

                    // Unlike the other list read, retries here are not logged.
                    await UniTask.Delay(RetryDelay, cancellationToken: cancellationToken);
                    attempt++;
                    continue;
                }

                try
                {
                    var resultList = new List<T>(snapshot.Count);
                    foreach (var documentSnapshot in snapshot.Documents)
                    {
                        if (!documentSnapshot.Exists)
                        {
                            onGetAllFailure?.Invoke("Could not get all documents in DB. Snapshot does not exist.");
                            OnFailure("Could not get all documents in DB. Snapshot does not exist.");
                            return;
                        }

                        ShowPopupModalOffline(documentSnapshot);
                        resultList.Add(documentSnapshot.ConvertTo<T>(ServerTimestampBehavior.None));
                    }

                    onGetAllSuccess?.Invoke(resultList);
                    OnSuccess();
                }
                catch (Exception e)
                {
                    onGetAllFailure?.Invoke(e.ToString());
                    OnFailure(e.ToString());

                    throw;
                }

                break;
            }
        }

        /// <summary>
        /// Gets and listens for individual updates to a list of documents in the firestore database.
        /// </summary>
        /// <param name="onDocumentChanged">
        /// The method to invoke when a document in the list is added or modified. Not that this is different from
        /// GetAllAndListenForUpdates, as this method is called, each time a single document is added or modified.
        /// </param>
        /// <param name="onDocumentRemoved">
        /// The method to invoke when a document is removed from the list.
        /// Not that this is different from GetAllAndListenForUpdates,
        /// as this method is called each time a single document is removed.
        /// </param>
        /// <param name="filters">The where fields to use when getting the list of documents.</param>
        /// <typeparam name="T">The type of FirestoreCollection object to map the firestore document to</typeparam>
        public void GetAndListenForIndividualUpdates<T>(Action<T> onDocumentChanged, Action<T> onDocumentRemoved,
            Dictionary<string, string> filters) where T : FirestoreCollection
        {
            // Equality filters only. filters must not be null, because the loop below reads it
            // directly. The registration replaces any earlier one in liveUpdateListener.
            _db ??= FirebaseFirestore.DefaultInstance;

            Query documentListeningQuery = _db.Collection(collectionID);

            foreach (var filter in filters)
            {
                documentListeningQuery = documentListeningQuery.WhereEqualTo(filter.Key, filter.Value);
            }

            liveUpdateListener = documentListeningQuery.Listen(snapshot =>
            {
                // GetChanges reports only what differs from the previous snapshot. The first
                // snapshot lists every matching document as Added, so onDocumentChanged first runs
                // once per existing match.
                foreach (var change in snapshot.GetChanges())
                {
                    if (change.ChangeType == DocumentChange.Type.Added)
                    {
                        onDocumentChanged?.Invoke(change.Document.ConvertTo<T>());
                    }
                    else if (change.ChangeType == DocumentChange.Type.Modified)
                    {
                        onDocumentChanged?.Invoke(change.Document.ConvertTo<T>());
                    }
                    else if (change.ChangeType == DocumentChange.Type.Removed)
                    {
                        // Removed also fires when a document stops matching the filters, not only
                        // when it is deleted.
                        onDocumentRemoved?.Invoke(change.Document.ConvertTo<T>());
                    }
                }
            });
        }
        
        /// <summary>
        /// Listens to document Id and converts each snapshot to T. Both callbacks are invoked
        /// without null checks, so both must be supplied. While the document is absent, every
        /// snapshot triggers onFailure.
        /// </summary>
        public void GetAndListenForUpdates<T>(Action<T> onSuccess, Action<string> onFailure) where T: FirestoreCollection
        {
            _db ??= FirebaseFirestore.DefaultInstance;

            DocumentReference documentListeningQuery = _db.Collection(collectionID).Document(Id);

            liveUpdateListener = documentListeningQuery.Listen(snapshot =>
            {
                if (!snapshot.Exists)
                {
                    var error = "Could not find document in collection :" + collectionID + " with Id: " + Id;
                    Debug.LogError(error);
                    onFailure(error);
                    return;
                }
                
                var document = snapshot.ConvertTo<T>();
                // The document is converted inside the listener, and only delivery to onSuccess is
                // posted to the main-thread dispatcher.
                Task.FromResult(0).ContinueWithOnMainThread(_ => {
                    onSuccess(document);
                });
            });
        }

        public void StopListening()
        {
            // Does nothing when no listener was registered. The field is not cleared, so a repeat
            // call stops the same registration again.
            liveUpdateListener?.Stop();
        }
    }
}
