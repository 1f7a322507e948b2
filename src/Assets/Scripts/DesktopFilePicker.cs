#if !UNITY_ANDROID && !UNITY_IOS && !UNITY_WEBGL
using System.Collections.Generic;
using System.IO;
using SFB;
using UnityEngine;

namespace App
{
    /// <summary>
    /// A desktop stand-in for the native file picker.
    /// Only use these methods if IsFilePickerBusy() returns false!
    /// </summary>
    public static class DesktopFilePicker
    {
        public static bool IsFilePickerBusy()
        {
            // Desktop dialogs are modal/blocking, so there is no async "busy" state to report.
            return false;
        }

        /// <summary>
        /// Open a file selection dialog.
        /// </summary>
        /// <param name="callback">The callback when user selects a file or cancels the process.</param>
        public static Permission PickFile(System.Action<string> callback, params string[] allowedFileTypes)
        {
            try
            {
                var filters = BuildFilters(allowedFileTypes);
                var selectedPaths = StandaloneFileBrowser.OpenFilePanel("Select file", string.Empty, filters, false);
                string selectedPath = selectedPaths != null && selectedPaths.Length > 0 ? selectedPaths[0] : null;
                callback?.Invoke(selectedPath);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                callback?.Invoke(null);
            }

            return Permission.Granted;
        }

        /// <summary>
        /// Open a file save dialog.
        /// </summary>
        /// <param name="filePath">The source file you want to save.</param>
        /// <param name="callback">The action to run when the user makes a decision or something fails.</param>
        public static Permission ExportFile(string filePath, System.Action<bool> callback = null)
        {
            // Verify filePath isn't null or empty.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new System.ArgumentException("Parameter 'filePath' is null or empty!");
            }

            try
            {
                var extension = Path.GetExtension(filePath);
                if (!string.IsNullOrEmpty(extension))
                {
                    extension.TrimStart('.');
                }

                var fileName = Path.GetFileName(filePath);
                var initialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                var destinationPath = StandaloneFileBrowser.SaveFilePanel("Select destination", initialDirectory, fileName, string.Empty);

                if (string.IsNullOrEmpty(destinationPath))
                {
                    callback?.Invoke(false);
                }
                else
                {
                    File.Copy(filePath, destinationPath, true);
                    callback?.Invoke(true);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                callback?.Invoke(false);
            }

            return Permission.Granted;
        }

        private static ExtensionFilter[] BuildFilters(string[] allowedFileTypes)
        {
            if (allowedFileTypes == null || allowedFileTypes.Length == 0)
            {
                return new[] { new ExtensionFilter("All Files", "*") };
            }

            var filters = new List<ExtensionFilter>();
            foreach (var type in allowedFileTypes)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    continue;
                }

                if (type.Contains("*"))
                {
                    if (type == "image/*")
                    {
                        filters.Add(new ExtensionFilter("Image files", "png", "jpg", "jpeg", "bmp", "gif"));
                    }
                    else if (type == "video/*")
                    {
                        filters.Add(new ExtensionFilter("Video files", "mp4", "mov", "avi", "mkv", "wmv"));
                    }
                    else if (type == "audio/*")
                    {
                        filters.Add(new ExtensionFilter("Audio files", "mp3", "aac", "flac", "wav", "ogg"));
                    }
                    else
                    {
                        filters.Add(new ExtensionFilter("All Files", "*"));
                    }

                    continue;
                }

                var extension = NormalizeExtensionToken(type);
                if (!string.IsNullOrEmpty(extension))
                {
                    filters.Add(new ExtensionFilter($"{extension.ToUpperInvariant()} files", extension));
                }
            }

            if (filters.Count == 0)
            {
                filters.Add(new ExtensionFilter("All Files", "*"));
            }

            return filters.ToArray();
        }

        private static string NormalizeExtensionToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            var slashIndex = token.IndexOf('/');
            if (slashIndex >= 0)
            {
                token = token.Substring(slashIndex + 1);
            }

            if (token.StartsWith("public.", System.StringComparison.OrdinalIgnoreCase))
            {
                token = token.Substring("public.".Length);
            }

            if (token.StartsWith("."))
            {
                token = token.Substring(1);
            }

            token = token.Trim();
            return string.IsNullOrEmpty(token) ? null : token.ToLowerInvariant();
        }

        public enum Permission
        {
            Denied = 0,
            Granted = 1,
            ShouldAsk = 2,
        }
    }
}
#endif
