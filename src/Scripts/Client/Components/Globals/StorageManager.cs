/*
 * Downloads, uploads and deletes Firebase Storage files in two styles: UniTask methods that throw
 * after reporting a failure, and coroutines that report only through callbacks. Every operation
 * shows an optional loading screen through OnFetch and refuses to run when AppManager reports no
 * internet. It obtains FirebaseStorage.DefaultInstance on first use and routes any failure through
 * OnFailure, which can show a popup, hides the loading screen and logs. The coroutines also run
 * AppManager's active connection check and record its result through ShowPopupModalOffline before
 * starting. The static class maps further parameter lists onto the coroutine Download and Upload.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Firebase.Storage;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace App
{
    public class StorageManager : AppComponent
    {
        private static string UriFileScheme = string.Concat(Uri.UriSchemeFile, "://");

        /// <summary>
        /// Fetched lazily by whichever operation runs first and reused afterwards.
        /// </summary>
        private FirebaseStorage _storage;

        public Texture2D DefaultIcon;

        /// <summary>
        /// Forwards to AppComponent's Start.
        /// </summary>
        void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Stops coroutines running on this component, including the connection checks that the
        /// coroutine methods start here.
        /// </summary>
        private void OnApplicationQuit()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// Does nothing unless showLoadingScreen is true; the optional filename and progress go
        /// straight to the loading screen.
        /// </summary>
        public void OnFetch(bool showLoadingScreen, string filename = null,float progress = 0.0f)
        {
            if (showLoadingScreen)
                AppManager.SetLoadingScreen(true, filename, progress);
        }

        public void OnSuccess()
        {
        }
        
        /// <summary>
        /// Returns the local path the file was written to, which outside the Editor is the
        /// whitespace-stripped one. Offline calls throw InvalidOperationException. Any transfer
        /// error, cancellation included, is reported through OnFailure and rethrown.
        /// </summary>
        public async UniTask<string> DownloadAsync(
            string sourceFilePath, 
            string destinationFilePath, 
            string fileName,
            IProgress<float>  progress = null,
            bool showLoadingScreen = false, 
            bool showPopupError = false, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            OnFetch(showLoadingScreen);

            if (!AppManager.instance.HasInternetReachability())
            {
                var offlineError = "Could not download file. You are offline.";
                OnFailure(offlineError, showLoadingScreen, showPopupError);
                throw new InvalidOperationException(offlineError);
            }

            _storage ??= FirebaseStorage.DefaultInstance;

            // Only builds outside the Editor pass the path through RemoveWhitespaces, and the
            // returned path reflects that.
            if (Application.installMode != ApplicationInstallMode.Editor)
                destinationFilePath = destinationFilePath.RemoveWhitespaces();
            
            // A bare file name has no directory part and skips creation; CreateDirectory does
            // nothing for an existing directory.
            var directory = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            
            // Outside the Editor Firebase gets a file URI; in the Editor it gets the plain path.
            var uriFile = Application.installMode != ApplicationInstallMode.Editor ?  "file://" + destinationFilePath : destinationFilePath;
            
            try
            {
                // AttachExternalCancellation ends the await with OperationCanceledException when
                // the token fires; the Firebase transfer itself is not handed the token.
                await _storage.RootReference
                    .Child(sourceFilePath)
                    .GetFileAsync(uriFile, new StorageProgress<DownloadState>(state =>
                    {
                        var total = state.TotalByteCount;
                        // An unknown or zero total reports 0 instead of dividing; 512 of 2048
                        // bytes reports 0.25.
                        float p = total > 0 ? (float)state.BytesTransferred / total : 0f;
                        progress?.Report(p);

                        // Passes no filename or progress to the loading screen, unlike
                        // UploadAsync.
                        if (showLoadingScreen)
                            AppManager.SetLoadingScreen(true);
                    })).AsUniTask().AttachExternalCancellation(cancellationToken);

                // A successful transfer always ends with a report of 1.
                progress?.Report(1f);
                OnSuccess();

                return destinationFilePath;
            }
            catch (Exception e)
            {
                // Includes the source path and only the exception's Message.
                var error = $"Could not download from storage path: {sourceFilePath}. {e.Message}";
                OnFailure(error, showLoadingScreen, showPopupError);
                throw;
            }
        }
        
        /// <summary>
        /// Follows the same flow as DownloadAsync; fileName is only the label passed to the loading
        /// screen. The offline check runs before the null check, so a null file while offline
        /// throws InvalidOperationException rather than ArgumentNullException.
        /// </summary>
        public async UniTask UploadAsync(
            byte[] file, 
            string path, 
            string fileName,
            IProgress<float>  progress = null,
            bool showLoadingScreen = false, 
            bool showPopupError = false, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            OnFetch(showLoadingScreen, fileName);

            if (!AppManager.instance.HasInternetReachability())
            {
                var offlineError = "Could not upload file. You are offline.";
                OnFailure(offlineError, showLoadingScreen, showPopupError);
                throw new InvalidOperationException(offlineError);
            }

            if (file == null)
            {
                var error = "Could not upload file to storage. File is null.";
                OnFailure(error, showLoadingScreen, showPopupError);
                throw new ArgumentNullException(nameof(file), error);
            }

            _storage ??= FirebaseStorage.DefaultInstance;

            try
            {
                // The metadata argument is null, so no custom metadata is set.
                await _storage.RootReference
                    .Child(path)
                    .PutBytesAsync(file, null, 
                        new StorageProgress<UploadState>(state =>
                        {
                            var total =  state.TotalByteCount;
                            float p = total > 0 ? (float)state.BytesTransferred / total : 0f;
                            progress?.Report(p);

                            // The loading screen gets the file name and the current fraction,
                            // unlike in the download.
                            if (showLoadingScreen)
                                AppManager.SetLoadingScreen(true, fileName, p);
                        })).AsUniTask().AttachExternalCancellation(cancellationToken);
                
                progress?.Report(1f);
                OnSuccess();
            }
            catch (Exception e)
            {
                var error = $"Could not save file to storage path: {path}. {e.Message}";
                OnFailure(error, showLoadingScreen, showPopupError);
                throw;
            }
        }
        
        /// <summary>
        /// Same shape as the other async methods but without progress; its error message does not
        /// include the path.
        /// </summary>
        public async UniTask DeleteAsync(
            string path, 
            bool showLoadingScreen = false,
            bool showPopupError = false, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            OnFetch(showLoadingScreen);

            if (!AppManager.instance.HasInternetReachability())
            {
                var offlineError = "Could not delete file. You are offline.";
                OnFailure(offlineError, showLoadingScreen, showPopupError);
                throw new InvalidOperationException(offlineError);
            }
            
            _storage ??= FirebaseStorage.DefaultInstance;

            try
            {
                // useCurrentSynchronizationContext makes the await resume on the synchronization
                // context current at the call, unlike the download and upload.
                await _storage.RootReference
                    .Child(path)
                    .DeleteAsync()
                    .AsUniTask(useCurrentSynchronizationContext:true).AttachExternalCancellation(cancellationToken);
                
                OnSuccess();
            }
            catch (Exception e)
            {
                var error = $"Could not delete from storage. {e.Message}";
                OnFailure(error, showLoadingScreen, showPopupError);
                throw;
            }
        }
        
        /// <summary>
        /// Both popup lookups use null-conditional access, so a missing state machine or popup
        /// skips the popup silently. The error is always logged, and the loading screen is hidden
        /// only when the caller asked for one.
        /// </summary>
        public void OnFailure(string error,bool showLoadingScreen, bool showPopupError)
        {
            if (showPopupError)
            {
                if (AppManager.instance.isDesktop)
                {
                    Desktop.DesktopStateMachine.Instance?.Popup_ErrorMessagePopup?.Display(error, 3.0f);
                }
                else
                {
                    AppStateMachine.Instance?.Popup_ErrorMessagePopup?.Display(error, 3.0f);
                }
            }

            if (showLoadingScreen)
                AppManager.SetLoadingScreen(false);
            Debug.LogError(error);
        }

        /// <summary>
        /// Forwards isOnline to AppManager's internet-access flag; nothing is displayed here.
        /// </summary>
        public void ShowPopupModalOffline(bool isOnline)
        {
            if (isOnline == false)
            {
                AppManager.instance.SetDeviceAccessToInternet(false);
            }
            else
            {
                AppManager.instance.SetDeviceAccessToInternet(true);
            }
        }

        /// <summary>
        /// Reports through callbacks instead of exceptions. onFileDownloading gets ("", 0) at
        /// start, (fileName, fraction) during the transfer and ("", 100) on success.
        /// onFileDownloadError gets a message on each handled failure.
        /// </summary>
        public IEnumerator Download(string sourceFilePath, 
            string destinationFilePath, 
            string fileName,
            Action<string> onFileDownloadSuccess, 
            Action<string> onFileDownloadError=null,
            Action<string, float> onFileDownloading=null,
            bool showLoadingScreen = false,
            bool showPopupError = false )
        {
            OnFetch(showLoadingScreen);

            onFileDownloading?.Invoke("", 0.0f);
            
            // The reachability check runs first; only when it passes does the active connection
            // check run and overwrite the result.
            bool isConnected = true;
            isConnected = AppManager.instance.HasInternetReachability();
            if (isConnected)
            {
                yield return StartCoroutine(AppManager.instance.CheckInternetConnection(isConnectedToInternet =>
                {
                    isConnected = isConnectedToInternet;
                }));
            }
            // Called for both outcomes, so a passing check also records the device as online.
            ShowPopupModalOffline(isConnected);
            
            if (isConnected == false)
            {
                var error = "Could not download file. You are offline.";
                onFileDownloadError?.Invoke(error);
                OnFailure(error, showLoadingScreen, showPopupError);
                // Offline ends the coroutine quietly after the callbacks; DownloadAsync throws
                // instead.
                yield break;
                
            }

            if (_storage == null) 
                _storage = FirebaseStorage.DefaultInstance;
            
            if (Application.installMode != ApplicationInstallMode.Editor)
                destinationFilePath = destinationFilePath.RemoveWhitespaces();

            if (!Directory.Exists(Path.GetDirectoryName(destinationFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath));
            }
            
            StorageReference storageReference = _storage.RootReference.Child(sourceFilePath);

            Task DownloadTask = null;
            // Only the synchronous start of GetFileAsync is inside try; failures during the
            // transfer surface later in DownloadTask.Exception. A synchronous failure is reported
            // with the whole exception text and rethrown, which aborts the coroutine.
            try
            {
                var localFilePath = destinationFilePath;
                // The URI is not an escaped URI, but a retail path, so we need to add the file scheme
                // https://firebase.google.com/docs/storage/unity/download-files
                if (Application.installMode != ApplicationInstallMode.Editor)
                    localFilePath = UriFileScheme + localFilePath;
                DownloadTask = storageReference.GetFileAsync(localFilePath, new StorageProgress<DownloadState>(state =>

                {
                    // called periodically during the download
                    var progress = (float)state.BytesTransferred / state.TotalByteCount;
                    onFileDownloading?.Invoke(fileName, progress);
                    
                    if (showLoadingScreen)
                        AppManager.SetLoadingScreen(showLoadingScreen);
                }));;
            }
            catch (Exception e)
            {
                var error = "Could not download from storage path: " + sourceFilePath + ". " + e;
                onFileDownloadError?.Invoke(error);
                OnFailure(error, showLoadingScreen, showPopupError);
                throw;
            }

            // WaitUntil polls once per frame, so the result callbacks below run on the main thread
            // after the task finishes.
            yield return new WaitUntil(() => DownloadTask.IsCompleted);
            
            if (DownloadTask.Exception != null)
            {
                // GetBaseException unwraps the task's AggregateException to the innermost error
                // for the message.
                var exception = DownloadTask.Exception.GetBaseException();
                {
                    var error = "Could not download from storage path: " + sourceFilePath + ". " + exception.Message;
                    onFileDownloadError?.Invoke(error);
                    OnFailure(error, showLoadingScreen, showPopupError);
                }
            }
            else
            {
                onFileDownloading?.Invoke("", 100.0f);
                
                onFileDownloadSuccess?.Invoke(destinationFilePath);
                OnSuccess();
            }
        }

        /// <summary>
        /// Follows the same flow as Download, but onFileUploading is only invoked when
        /// showLoadingScreen is true, and success reports no final progress. The null-file check
        /// comes after the connection check, so that check still runs for a null file.
        /// </summary>
        public IEnumerator Upload(byte[] file,string path,string fileName, Action onSuccess=null, Action<string> onFileUploadError=null, Action<float> onFileUploading=null, bool showLoadingScreen = false, bool showPopupError = false)
        {
            OnFetch(showLoadingScreen, fileName);
            
            bool isConnected = true;
            isConnected = AppManager.instance.HasInternetReachability();
            if (isConnected)
                yield return StartCoroutine(AppManager.instance.CheckInternetConnection((isConnectedToInternet) =>
                {
                    isConnected = isConnectedToInternet;
                }));
            ShowPopupModalOffline(isConnected);
            
            if (isConnected == false)
            {
                var error = "Could not upload file. You are offline.";
                onFileUploadError?.Invoke(error);
                OnFailure(error, showLoadingScreen, showPopupError);
                yield break;
            }
            
            if (_storage == null) 
                _storage = FirebaseStorage.DefaultInstance;

            if (file == null)
            {
                var error = "Could not Upload file to storage. File is null.";
                onFileUploadError?.Invoke(error);
                OnFailure(error, showLoadingScreen, showPopupError);
                yield break;
            }
            
            StorageReference storageReference = _storage.RootReference.Child(path);
            // Typed as Task<StorageMetadata>; the returned metadata is not read.
            Task<StorageMetadata> UploadTask = null;
            try
            {
                UploadTask = storageReference.PutBytesAsync(file, null, new StorageProgress<UploadState>(state =>

                {
                    // called periodically during the download
                    if (showLoadingScreen)
                    {
                        var progress = (float)state.BytesTransferred / state.TotalByteCount;
                        onFileUploading?.Invoke(progress);
                        AppManager.SetLoadingScreen(showLoadingScreen,fileName, progress);
                    }
                }));
            }
            catch (Exception e)
            {
                var error = "Could not save file to storage path: "+path+". " + e;
                onFileUploadError?.Invoke(error);
                OnFailure(error,showLoadingScreen,showPopupError);
                throw;
            }
            
            yield return new WaitUntil(() => UploadTask.IsCompleted);
            
            if (UploadTask.Exception != null)
            {
                var exception = UploadTask.Exception.GetBaseException();
                var storageException = exception as StorageException;
                var error = "Could not save file to storage path: " + path + ". " + (storageException ?? exception).Message;
                onFileUploadError?.Invoke(error);
                OnFailure(error, showLoadingScreen, showPopupError);
            }
            else
            {
                onSuccess?.Invoke();
                OnSuccess();
            }
        }
        
        /// <summary>
        /// The callback parameters OnSuccess and OnFailure shadow the methods of the same names, so
        /// those methods are reached through this.
        /// </summary>
        public IEnumerator Delete(string path, Action OnSuccess=null,Action<string> OnFailure=null,Action OnCompleted=null, bool showLoadingScreen = false,bool showPopupError = false)
        {
            OnFetch(showLoadingScreen);
            
            bool isConnected = true;
            isConnected = AppManager.instance.HasInternetReachability();
            if (isConnected)
                yield return StartCoroutine(AppManager.instance.CheckInternetConnection((isConnectedToInternet) =>
                {
                    isConnected = isConnectedToInternet;
                }));
            ShowPopupModalOffline(isConnected);
            
            if (isConnected == false)   
            {
                var error = "Could not delete file. You are offline.";
                OnFailure?.Invoke(error);
                this.OnFailure(error,showLoadingScreen,showPopupError);
                yield break;
            }
            
            if (_storage == null) 
                _storage = FirebaseStorage.DefaultInstance;
            StorageReference storageReference = _storage.RootReference.Child(path);
            
            Task DeleteTask = null;
            try
            {
                DeleteTask = storageReference.DeleteAsync();
            }
            catch (Exception e)
            {
                var error = "Could not delete from storage. " +  e;
                OnFailure?.Invoke(error);
                this.OnFailure(error,showLoadingScreen,showPopupError);
                throw;
            }
            
            yield return new WaitUntil(() => DeleteTask.IsCompleted);
            
            if (DeleteTask.Exception != null)
            {
                var exception = DeleteTask.Exception.GetBaseException();
                var storageException = exception as StorageException;
                var error = "Could not delete from storage. " + (storageException ?? exception).Message;
                OnFailure?.Invoke(error);
                this.OnFailure(error,showLoadingScreen,showPopupError);
            }
            else
            {
                OnSuccess?.Invoke();
                this.OnSuccess();
            }
            // Runs after both the success and failure branches of a finished delete, but not after
            // the offline exit or a rethrown start error.
            OnCompleted?.Invoke();
        }
        
        /// <summary>
        /// UnityEngine.Object.Destroy defers the destruction until after the current frame's update
        /// loop.
        /// </summary>
        public void DestroyTexture(Texture2D tex) { Destroy(tex); }
    }

    // Call forms of other versions of Download / Upload; being extensions, they only take calls that no StorageManager method takes.
    public static class StorageManagerCallForms
    {
        // isUnityADB: not used by this project (accepted and ignored)
        public static IEnumerator Download(this StorageManager storageManager, string sourceFilePath, string destinationFilePath, string fileName, Action<string> onFileDownloadSuccess, Action<string> onFileDownloadError, bool isUnityADB)
            => storageManager.Download(sourceFilePath, destinationFilePath, fileName, onFileDownloadSuccess, onFileDownloadError);

        public static IEnumerator Download(this StorageManager storageManager, string sourceFilePath, string destinationFilePath, string fileName, Action<string> onDownloadCallback, Action<string> onFailCallback = null, Action<string, float> onUpdateCallback = null)
            => storageManager.Download(sourceFilePath, destinationFilePath, fileName, onDownloadCallback, onFailCallback, onUpdateCallback);

        // reloadGeneratedFile (false at every call) and reloadFile (Download always fetches the file) are ignored
        public static IEnumerator Download(this StorageManager storageManager, string sourceFilePath, string destinationFilePath, string fileName, Action<string> onFileDownloadSuccess, Action<string> onFileDownloadError, bool reloadGeneratedFile, bool reloadFile)
            => storageManager.Download(sourceFilePath, destinationFilePath, fileName, onFileDownloadSuccess, onFileDownloadError);

        /// <summary>
        /// Each pair of callbacks collapses to its first non-null member, so naming onSuccess and
        /// onFailed works like passing onFileDownloadSuccess and errorCallback; when both of a pair
        /// are given, the later one is dropped. No progress callback is forwarded.
        /// </summary>
        public static IEnumerator Download(this StorageManager storageManager, string sourceFilePath, string destinationFilePath, string fileName, Action<string> onFileDownloadSuccess = null, Action<string> errorCallback = null, Action<string> onSuccess = null, Action<string> onFailed = null)
            => storageManager.Download(sourceFilePath, destinationFilePath, fileName, onFileDownloadSuccess ?? onSuccess, errorCallback ?? onFailed);

        // fireForAll: not used by this project (accepted and ignored)
        public static IEnumerator Download(this StorageManager storageManager, string sourceFilePath, string destinationFilePath, string fileName, Action<string> onFileDownloadSuccess, bool fireForAll)
            => storageManager.Download(sourceFilePath, destinationFilePath, fileName, onFileDownloadSuccess);

        // all named at its only call; listed callback first so that its signature stays distinct
        public static IEnumerator Download(this StorageManager storageManager, Action<string> downloadSuccess, string path, string localFilepath, string displayName, Action<string> downloadFailed, Action<string, float> progress)
            => storageManager.Download(path, localFilepath, displayName, downloadSuccess, downloadFailed, progress);

        // forceFirebaseUpload: Upload always uploads to Firebase Storage (ignored)
        public static IEnumerator Upload(this StorageManager storageManager, byte[] file, string path, string fileName, Action onSuccess, Action<string> onFileUploadError, Action<float> onFileUploading, bool forceFirebaseUpload)
            => storageManager.Upload(file, path, fileName, onSuccess, onFileUploadError, onFileUploading);

        // interferingMenusToCheck: not used by this project (accepted and ignored)
        public static IEnumerator Upload(this StorageManager storageManager, byte[] file, string path, string fileName, Action onSuccess, Action<string> onFileUploadError, bool interferingMenusToCheck, bool showLoading)
            => storageManager.Upload(file, path, fileName, onSuccess, onFileUploadError, showLoadingScreen: showLoading);
    }
}
