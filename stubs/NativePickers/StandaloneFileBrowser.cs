// Stand-in for StandaloneFileBrowser (SFB, gkngkc): the desktop's open dialog answers with the console's queued `file PATH`; the save dialog picks a file in EXPORT_DIR.
using System.Collections.Generic;
using System.IO;
using StandIns;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public class StandaloneFileBrowser
    {
        // The chosen files, or an empty array when the user cancels.
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            var paths = new List<string>();
            while (PickerAnswers.TryNext(out var path))
            {
                paths.Add(path);
                if (!multiselect) break;
            }
            return paths.ToArray();
        }

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
            => OpenFilePanel(title, directory, string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", extension) }, multiselect);

        public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            var name = string.IsNullOrEmpty(extension) || Path.GetExtension(defaultName) == "." + extension ? defaultName : defaultName + "." + extension;
            return Path.Combine(PickerAnswers.ExportDir, name);
        }
    }
}
