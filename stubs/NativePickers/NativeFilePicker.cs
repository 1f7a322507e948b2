// Stand-in for NativeFilePicker (yasirkula): the phone's file picker answers with the console's queued `file PATH`; exports copy to EXPORT_DIR.
using System.Collections.Generic;
using System.IO;
using StandIns;
using UnityEngine;

public static class NativeFilePicker
{
    public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }

    public delegate void FilePickedCallback(string path);
    public delegate void MultipleFilesPickedCallback(string[] paths);
    public delegate void FilesExportedCallback(bool success);

    static bool busy;

    static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>
    {
        { "pdf", "application/pdf" }, { "png", "image/png" }, { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" },
        { "gif", "image/gif" }, { "bmp", "image/bmp" }, { "heic", "image/heic" }, { "mp4", "video/mp4" }, { "mov", "video/quicktime" },
        { "mp3", "audio/mpeg" }, { "wav", "audio/wav" }, { "txt", "text/plain" }, { "csv", "text/csv" }, { "json", "application/json" },
        { "zip", "application/zip" }, { "glb", "model/gltf-binary" }, { "gltf", "model/gltf+json" },
        { "doc", "application/msword" }, { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
        { "xls", "application/vnd.ms-excel" }, { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
    };

    // As on Android: the extension's MIME type.
    public static string ConvertExtensionToFileType(string extension)
    {
        var ext = extension.TrimStart('.').ToLowerInvariant();
        return mimeTypes.TryGetValue(ext, out var mime) ? mime : "application/octet-stream";
    }

    public static bool IsFilePickerBusy() => busy;

    public static Permission CheckPermission(bool readPermissionOnly = false) => Permission.Granted;
    public static Permission RequestPermission(bool readPermissionOnly = false) => Permission.Granted;

    // The dialog closes a frame later with the queued file, or null when the user cancels.
    public static Permission PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
    {
        busy = true;
        var path = NativeFilePickerNamespace.FPResultCallback.NextPath();
        FrameLoop.Post(() => { busy = false; callback?.Invoke(path); });
        return Permission.Granted;
    }


    public static Permission ExportFile(string filePath, FilesExportedCallback callback = null)
    {
        busy = true;
        bool ok = PickerAnswers.Export(filePath);
        FrameLoop.Post(() => { busy = false; callback?.Invoke(ok); });
        return Permission.Granted;
    }

}

namespace NativeFilePickerNamespace
{
    // The plug-in's bridge that hands the native dialog's result back to Unity; here it reads the console's queue.
    public static class FPResultCallback
    {
        public static string NextPath() => PickerAnswers.TryNext(out var p) ? p : null;
    }
}
