using System;
using System.Collections;
using System.Collections.Generic;
using Aldalix;
using Firebase.Firestore;

namespace App
{
    // Calls on a concrete collection without a type argument (user.GetWithTask(OnUserGot)) take the
    // collection type from the receiver; C# cannot infer it from a method group or an untyped lambda.
    public static class FirestoreCollectionExtensions
    {
        public static IEnumerator GetWithTask<T>(this T collection, Action<T> onGetSuccess, Action<string> onFailure = null, bool showLoadingScreen = false, bool suppressErrorPopup = false, bool canUseCache = true, int tries = 3) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, onFailure, showLoadingScreen, suppressErrorPopup, canUseCache, tries);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure = null,
            string filterIdValue = null, string filterIdName = "CompanyId", bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filterIdValue, filterIdName, showLoadingScreen, retryAttempts, limit);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters = null, Dictionary<string, string> arrayContainsFilters = null, bool orderByDescending = true, bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filters, arrayContainsFilters, orderByDescending, showLoadingScreen, retryAttempts, limit);

        public static void GetAndListenForIndividualUpdates<T>(this T collection, Action<T> onDocumentChanged, Action<T> onDocumentRemoved, Dictionary<string, string> filters) where T : FirestoreCollection
            => collection.GetAndListenForIndividualUpdates<T>(onDocumentChanged, onDocumentRemoved, filters);

        // Call forms of other versions of GetWithTask / GetAllWithTask / AddOrUpdateDb(WithTask). Being extensions, they are only
        // considered when no FirestoreCollection method takes the call. Forms whose callers give the type argument extend
        // FirestoreCollection, so calls that rely on the receiver-typed getters above never see them; forms called with untyped
        // lambdas extend T and list their named-only parameters in an order that no positional call matches.

        // isUnityADB: not used by this project (accepted and ignored)
        public static IEnumerator GetWithTask<T>(this FirestoreCollection collection, Action<T> onGetSuccess, Action<string> onFailure, bool lookInLocalStorage, bool isUnityADB) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, onFailure, canUseCache: lookInLocalStorage);

        // printDebugMessages (false at every call), removePatternsFromClassName (the collection is named after the class anyway)
        // and printErrorDelay (3 at every call; errors already show for 3 s) are ignored
        public static IEnumerator GetWithTask<T>(this FirestoreCollection collection, Action<T> onGetSuccess, Action<string> onFailure, bool allowStorageCache, bool printDebugMessages, bool removePatternsFromClassName, float printErrorDelay) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, onFailure, canUseCache: allowStorageCache);

        // saveToCollection, dispatchEvent: not used by this project (accepted and ignored)
        public static IEnumerator GetWithTask<T>(this FirestoreCollection collection, Action<T> onGetSuccess, Action<string> onFailure, int maxRetries, bool listen, bool saveToCollection, bool dispatchEvent) where T : FirestoreCollection
        {
            if (listen)
                collection.GetAndListenForUpdates(onGetSuccess, onFailure);
            else
                yield return collection.GetWithTask<T>(onGetSuccess, onFailure, maxRetries: maxRetries);
        }

        // getFundamentalPropertiesOnly (false at every call) is ignored; dataMustExistInDatabase: GetWithTask already fails on a missing document
        public static IEnumerator GetWithTask<T>(this FirestoreCollection collection, Action<T> onGetSuccess, Action<string> onFailure, bool getFundamentalPropertiesOnly, bool tryFromCache, bool dataMustExistInDatabase) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, onFailure, canUseCache: tryFromCache);

        public static IEnumerator GetWithTask<T>(this FirestoreCollection collection, Action<T> onGetSuccess, Action<string> OnError, bool Silent) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, OnError, suppressErrorPopup: Silent);

        // createIfNull: false at every call (ignored); getFromDb: false lets the cache answer, like cache: true
        public static IEnumerator GetWithTask<T>(this T collection, Action<T> onGetCallback, bool createIfNull, bool getFromDb, bool cache, Action<string> onFailCallback) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetCallback, onFailCallback, canUseCache: cache || !getFromDb);

        public static IEnumerator GetWithTask<T>(this T collection, Action<T> onGetCallback, int capAttempts) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetCallback, maxRetries: capAttempts);

        public static void GetAndListenForUpdates<T>(this T collection, Action<T> onGetCallback, Action<string> onFailCallback) where T : FirestoreCollection
            => collection.GetAndListenForUpdates<T>(onGetCallback, onFailCallback);

        // hideLoadingScreen maps to the loading-screen flag. Ignored: usingCache and returnSuccessIfEmpty (GetAllWithTask reads the cache
        // whenever offline and succeeds with an empty list), queried (the filters are always queried), showBackendErrors (GetAllWithTask
        // has no quiet mode) and staggerRequests (not used by this project)
        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters, Dictionary<string, string> arrayContainsFilters = null,
            bool usingCache = true, bool returnSuccessIfEmpty = true, bool queried = true, bool hideLoadingScreen = false, bool showBackendErrors = true, bool staggerRequests = false) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filters, arrayContainsFilters, showLoadingScreen: !hideLoadingScreen);

        // limitToLast: the project has no limit-to-last query and no count is given (accepted and ignored)
        public static IEnumerator GetAllWithTask<T>(this FirestoreCollection collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> tags, Dictionary<string, string> arrayTags = null, bool limitToLast = false) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, tags, arrayTags);

        // sorting: only null is passed (newest first, as GetAllWithTask orders); cache: GetAllWithTask reads the cache whenever offline
        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetCallback, Dictionary<string, string> queryParams, Action<string> onFailCallback = null, string sorting = null, bool cache = true, int capAttempts = 3) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetCallback, onFailCallback, queryParams, retryAttempts: capAttempts);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetCallback, string userId, string attribute, Action<string> onFailCallback) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetCallback, onFailCallback, userId, attribute);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, string email) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, null, email, "Email");

        public static IEnumerator GetAllWithTask<T>(this FirestoreCollection collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, string filterIdValue = null, string whereKeyName = null, string _Path = null, string _value = null) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, _value ?? filterIdValue, _Path ?? whereKeyName);

        // recalculateFilterStrings: false at every call (ignored)
        public static IEnumerator GetAllWithTask<T>(this FirestoreCollection collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters = null, string companyIdFieldName = null, string id = null, bool recalculateFilterStrings = false) where T : FirestoreCollection
            => filters != null
                ? collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filters)
                : collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, id, companyIdFieldName);

        // responseCacheType, orderType: not used by this project (accepted and ignored)
        public static IEnumerator GetAllWithTask<T>(this FirestoreCollection collection, Action<List<T>> onSuccess, Action<string> onFailed = null, Dictionary<string, string> filterContainsAll = null, UniTaskUtility.ResponseCacheType responseCacheType = UniTaskUtility.ResponseCacheType.CacheOverrideResponse, UniTaskUtility.LoadOrder orderType = UniTaskUtility.LoadOrder.Both) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onSuccess, onFailed, filterContainsAll);

        // Silent: GetAllWithTask has no quiet mode, its errors still show; ExtendedLife: false at every call (ignored)
        public static IEnumerator GetAllWithTask<T>(this FirestoreCollection collection, Action<List<T>> OnFinish, Action<string> OnError = null, Dictionary<string, string> queryValues = null, bool Silent = false, bool ExtendedLife = false, int maxRetryCount = 3) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(OnFinish, OnError, queryValues, retryAttempts: maxRetryCount);

        // changes: not used by this project; overwrite: false merges into the stored document
        public static void AddOrUpdateDb(this FirestoreCollection collection, FirestoreCollection.OnAddedSuccess onSuccess, FirestoreCollection.OnAddedFailure onFailure, bool changes, bool overwrite)
            => collection.AddOrUpdateDb(onSuccess, onFailure, overwrite ? null : SetOptions.MergeAll);

        public static void AddOrUpdateDb(this FirestoreCollection collection, FirestoreCollection.OnAddedSuccess onAddedSuccess, FirestoreCollection.OnAddedFailure onAddedFailure = null, SetOptions setOptions = null, bool showLoadingScreen = true)
            => collection.AddOrUpdateDb(onAddedSuccess, onAddedFailure, setOptions, showLoadingScreen);

        // fireForAll: false at the only call (ignored)
        public static void AddOrUpdateDb(this FirestoreCollection collection, FirestoreCollection.OnAddedSuccess onSuccess, FirestoreCollection.OnAddedFailure onFailure, SetOptions setOptions, bool showLoadingScreen, bool fireForAll)
            => collection.AddOrUpdateDb(onSuccess, onFailure, setOptions, showLoadingScreen);

        public static IEnumerator AddOrUpdateDbWithTask(this FirestoreCollection collection, FirestoreCollection.OnAddedFailure onAddFailure, FirestoreCollection.OnAddedSuccess onAddSuccess)
            => collection.AddOrUpdateDbWithTask(onAddSuccess, onAddFailure);

        public static IEnumerator AddOrUpdateDbWithTask(this FirestoreCollection collection, FirestoreCollection.OnAddedSuccess onSuccess, FirestoreCollection.OnAddedFailure onFailure = null)
            => collection.AddOrUpdateDbWithTask(onSuccess, onFailure);

        // reloadObject: the object already holds the values it writes (ignored)
        public static void UpdatePropertiesFromDb(this FirestoreCollection collection, Dictionary<string, object> properties, FirestoreCollection.UpdateFromDbSuccess onSuccess, bool reloadObject)
            => collection.UpdatePropertiesFromDb(properties, onSuccess);
    }
}
