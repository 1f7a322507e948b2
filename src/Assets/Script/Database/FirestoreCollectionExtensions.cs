using System;
using System.Collections;
using System.Collections.Generic;

namespace App
{
    // Calls on a concrete collection without a type argument (user.GetWithTask(OnUserGot)) take the
    // collection type from the receiver; C# cannot infer it from a method group or an untyped lambda.
    public static class FirestoreCollectionExtensions
    {
        public static IEnumerator GetWithTask<T>(this T collection, Action<T> onGetSuccess, Action<string> onFailure = null, bool showLoadingScreen = false, bool suppressErrorPopup = false, bool canUseCache = true, int maxRetries = 3) where T : FirestoreCollection
            => collection.GetWithTask<T>(onGetSuccess, onFailure, showLoadingScreen, suppressErrorPopup, canUseCache, maxRetries);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure = null,
            string filterIdValue = null, string filterIdName = "CompanyId", bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filterIdValue, filterIdName, showLoadingScreen, retryAttempts, limit);

        public static IEnumerator GetAllWithTask<T>(this T collection, Action<List<T>> onGetAllSuccess, Action<string> onGetAllFailure, Dictionary<string, string> filters = null, Dictionary<string, string> arrayContainsFilters = null, bool orderByDescending = true, bool showLoadingScreen = false, int retryAttempts = 3, int limit = 0) where T : FirestoreCollection
            => collection.GetAllWithTask<T>(onGetAllSuccess, onGetAllFailure, filters, arrayContainsFilters, orderByDescending, showLoadingScreen, retryAttempts, limit);

        public static void GetAndListenForIndividualUpdates<T>(this T collection, Action<T> onDocumentChanged, Action<T> onDocumentRemoved, Dictionary<string, string> filters) where T : FirestoreCollection
            => collection.GetAndListenForIndividualUpdates<T>(onDocumentChanged, onDocumentRemoved, filters);
    }
}
