/*
 * Lets the user pick a file through a desktop or native picker and delivers its name and bytes to
 * caller-supplied callbacks. LoadFile stores the callbacks in static fields and opens the picker,
 * which then calls OnPickedFile. On desktop, OnPickedFile reads the raw bytes through a
 * UnityWebRequest coroutine; elsewhere it first tries TryLoadNormalizedImage, which re-encodes
 * rotated or HEIC images. Because the callbacks are static, a later LoadFile replaces the earlier
 * ones. Read failures from the coroutine go to an error popup, not to the failure callback.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace App
{
    public static class FilePickerUtility
    {
        /// <summary>
        /// Set by each LoadFile call and read when the picker or the coroutine finishes; shared by
        /// all callers.
        /// </summary>
        private static Action<string, byte[]> OnFileLoadedSuccess;
        private static Action<string> OnFileLoadedFailure;

        public static void LoadFile(string[] allowedFileTypes, Action<string, byte[]> OnFileLoadedSuccess, Action<string> OnFileLoadedFailure)
        {
            FilePickerUtility.OnFileLoadedSuccess = OnFileLoadedSuccess;
            FilePickerUtility.OnFileLoadedFailure = OnFileLoadedFailure;

            if (AppManager.instance.isDesktop)
            {
                // If a picker is already open, no second one is opened, but the callbacks were
                // already replaced above, so the pending pick reports to the newest caller.
                if (DesktopFilePicker.IsFilePickerBusy()) return;
                DesktopFilePicker.PickFile(new Action<string>(OnPickedFile), allowedFileTypes);
                return;
            }

            if (NativeFilePicker.IsFilePickerBusy()) return;
            NativeFilePicker.PickFile(new NativeFilePicker.FilePickedCallback(OnPickedFile), allowedFileTypes);
        }

        public static void LoadFileWithExtensions(string[] extensions, Action<string, byte[]> OnFileLoadedSuccess, Action<string> OnFileLoadedFailure)
        {
            string[] fileTypes = new string[extensions.Length];
            for (int i = 0; i < extensions.Length; i++)
            {
                // The native picker's conversion is used for every platform, including desktop,
                // where its result goes to DesktopFilePicker.
                fileTypes[i] = NativeFilePicker.ConvertExtensionToFileType(extensions[i]);
            }
            LoadFile(fileTypes, OnFileLoadedSuccess, OnFileLoadedFailure);
        }

        public static void LoadFileVideo(Action<string, byte[]> OnFileLoadedSuccess, Action<string> OnFileLoadedFailure)
        {
            // MIME-style filter; each of these wrappers passes a single pattern to LoadFile.
            string fileType = "video/*";
            LoadFile(new[] { fileType }, OnFileLoadedSuccess, OnFileLoadedFailure);
        }

        public static void LoadFileImagePng(Action<string, byte[]> OnFileLoadedSuccess, Action<string> OnFileLoadedFailure)
        {
            string fileType = "image/png";
            LoadFile(new[] { fileType }, OnFileLoadedSuccess, OnFileLoadedFailure);
        }

        public static void LoadFileImage(Action<string, byte[]> OnFileLoadedSuccess, Action<string> OnFileLoadedFailure)
        {
            string fileType = "image/*";
            LoadFile(new[] { fileType }, OnFileLoadedSuccess, OnFileLoadedFailure);
        }

        private static void OnPickedFile(string path)
        {
            // A null path means the picker was dismissed, which is reported to the failure
            // callback.
            if (path == null)
            {
                OnFileLoadedFailure?.Invoke("Operation cancelled");
                return;
            }

            if (AppManager.instance.isDesktop)
            {
                // Desktop skips image normalization; the coroutine needs a MonoBehaviour host, so
                // the state machine runs it.
                Desktop.DesktopStateMachine.Instance.StartCoroutine(LoadFileIntoByteArray("file://" + path, OnLoadedFileIntoByteArray, OnFileLoadedIntoByteArrayFailure));
                return;
            }

            // True means the file was handled there, failure included; false falls through to a
            // plain byte read.
            if (TryLoadNormalizedImage(path)) return;

            AppStateMachine.Instance.StartCoroutine(LoadFileIntoByteArray("file://" + path, OnLoadedFileIntoByteArray, OnFileLoadedIntoByteArrayFailure));
        }

        // Re-encodes rotated images and HEIC/HEIF files so the receiver gets upright PNG/JPG bytes.
        private static bool TryLoadNormalizedImage(string path)
        {
            // Only HEIC/HEIF, PNG and JPEG extensions are considered, compared case-insensitively;
            // any other file falls back to the raw read.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            bool isHeic = extension == ".heic" || extension == ".heif";
            bool isPng = extension == ".png";
            bool isJpg = extension == ".jpg" || extension == ".jpeg";
            if (!isHeic && !isPng && !isJpg) return false;

            try
            {
                NativeGallery.ImageProperties properties = NativeGallery.GetImageProperties(path);
                bool isUpright = properties.orientation == NativeGallery.ImageOrientation.Normal
                                 || properties.orientation == NativeGallery.ImageOrientation.Unknown;
                // Upright PNG and JPEG files are left to the raw read, while HEIC is always
                // converted, even when upright: photo.heic becomes photo.jpg.
                if (isUpright && !isHeic) return false;

                // -1 keeps the full resolution, and the false flags leave the texture readable so
                // that it can be encoded below.
                Texture2D texture = NativeGallery.LoadImageAtPath(path, -1, false, false, false);
                if (texture == null)
                {
                    OnFileLoadedFailure?.Invoke("Couldn't load image at path: " + path);
                    return true;
                }

                byte[] bytes;
                string fileName;
                // PNG stays PNG under its original name; JPEG and HEIC are written as JPEG at
                // quality 92 with a .jpg extension.
                if (isPng)
                {
                    bytes = texture.EncodeToPNG();
                    fileName = Path.GetFileName(path);
                }
                else
                {
                    bytes = texture.EncodeToJPG(92);
                    fileName = Path.GetFileNameWithoutExtension(path) + ".jpg";
                }
                // The texture is needed only for encoding, so it is destroyed before the bytes are
                // delivered.
                UnityEngine.Object.Destroy(texture);
                OnLoadedFileIntoByteArray(fileName, bytes);
            }
            catch (Exception exc)
            {
                // Any exception is logged and sent to the failure callback; the method still
                // returns true, so no second read is attempted.
                Debug.LogException(exc);
                OnFileLoadedFailure?.Invoke(exc.Message);
            }
            return true;
        }

        private static IEnumerator LoadFileIntoByteArray(string path, Action<string, byte[]> result, Action<string> error)
        {
            UnityWebRequest www = new UnityWebRequest(path);
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                error?.Invoke(www.error);
            }
            else
            {
                result?.Invoke(Path.GetFileName(path), www.downloadHandler.data);
            }
        }

        private static void OnLoadedFileIntoByteArray(string name, byte[] file)
        {
            OnFileLoadedSuccess?.Invoke(name, file);
        }

        private static void OnFileLoadedIntoByteArrayFailure(string error)
        {
            // Shows the error for 3 seconds in the active state machine's popup;
            // OnFileLoadedFailure is not invoked on this path.
            Debug.Log(error);
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3f);
                return;
            }
            AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3f);
        }
    }
}
