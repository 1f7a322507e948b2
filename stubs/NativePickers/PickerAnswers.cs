// Stand-in for the user in the phone's and desktop's file dialogs: the console's `file PATH` queues the answers; exports land in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StandIns
{
    public static class PickerAnswers
    {
        static readonly Queue<string> answers = new Queue<string>();

        public static void Enqueue(string path) { lock (answers) answers.Enqueue(path); }

        // The next queued answer; none queued means the user cancels the dialog.
        public static bool TryNext(out string path)
        {
            lock (answers)
            {
                path = answers.Count > 0 ? answers.Dequeue() : null;
                if (!string.IsNullOrEmpty(path)) path = Path.GetFullPath(path);
                return !string.IsNullOrEmpty(path);
            }
        }

        internal static string ExportDir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("EXPORT_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Application.persistentDataPath, "exports");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Copies a file into the export folder, as saving it with the share sheet or save dialog does.
        internal static bool Export(string filePath, string fileName = null)
        {
            if (!File.Exists(filePath)) { Debug.LogError("Export failed: no file at " + filePath); return false; }
            var dest = Path.Combine(ExportDir, fileName ?? Path.GetFileName(filePath));
            File.Copy(filePath, dest, true);
            Debug.Log("Exported " + Path.GetFileName(filePath) + " to " + dest);
            return true;
        }

        internal static bool Export(byte[] bytes, string fileName)
        {
            var dest = Path.Combine(ExportDir, fileName);
            File.WriteAllBytes(dest, bytes);
            Debug.Log("Exported " + fileName + " to " + dest);
            return true;
        }
    }
}
