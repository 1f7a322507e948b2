// Stand-in for NativeGallery (yasirkula): the phone's gallery answers with the console's queued `file PATH`; saves copy to EXPORT_DIR.
using System.IO;
using StandIns;
using UnityEngine;

public static class NativeGallery
{
    public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }
    public enum PermissionType { Read = 0, Write = 1 }
    public enum MediaType { Image = 1, Video = 2, Audio = 4 }
    public enum ImageOrientation { Unknown = -1, Normal = 0, Rotate90 = 1, Rotate180 = 2, Rotate270 = 3, FlipHorizontal = 4, Transpose = 5, FlipVertical = 6, Transverse = 7 }

    public delegate void MediaSaveCallback(bool success, string path);
    public delegate void MediaPickCallback(string path);
    public delegate void MediaPickMultipleCallback(string[] paths);

    public struct ImageProperties
    {
        public readonly int width, height;
        public readonly string mimeType;
        public readonly ImageOrientation orientation;
        public ImageProperties(int width, int height, string mimeType, ImageOrientation orientation)
        { this.width = width; this.height = height; this.mimeType = mimeType; this.orientation = orientation; }
    }

    public static Permission CheckPermission(PermissionType permissionType, MediaType mediaTypes) => Permission.Granted;
    public static Permission RequestPermission(PermissionType permissionType, MediaType mediaTypes) => Permission.Granted;

    /// <summary>
    /// title and mime are ignored here, so nothing is filtered by type, where the plug-in passes
    /// both to the native gallery.
    /// </summary>
    public static Permission GetImageFromGallery(MediaPickCallback callback, string title = "", string mime = "image/*") => Pick(callback);

    static Permission Pick(MediaPickCallback callback)
    {
        var path = NativeGalleryNamespace.NGMediaReceiveCallback.NextPath();
        FrameLoop.Post(() => callback?.Invoke(path));
        return Permission.Granted;
    }

    /// <summary>
    /// album is ignored in these overloads and the file is copied into the export folder, where the
    /// plug-in saves into the named gallery album.
    /// </summary>
    public static Permission SaveImageToGallery(byte[] mediaBytes, string album, string filename, MediaSaveCallback callback = null)
        => Saved(PickerAnswers.Export(mediaBytes, filename), filename, callback);
    public static Permission SaveImageToGallery(string existingMediaPath, string album, string filename, MediaSaveCallback callback = null)
        => Saved(PickerAnswers.Export(existingMediaPath, filename), filename, callback);
    public static Permission SaveImageToGallery(Texture2D image, string album, string filename, MediaSaveCallback callback = null)
        => SaveImageToGallery(filename.EndsWith(".png") ? image.EncodeToPNG() : image.EncodeToJPG(100), album, filename, callback);

    static Permission Saved(bool ok, string filename, MediaSaveCallback callback)
    {
        var dest = ok ? Path.Combine(PickerAnswers.ExportDir, filename) : null;
        FrameLoop.Post(() => callback?.Invoke(ok, dest));
        return Permission.Granted;
    }

    // Reads the file into a texture (null if it is not an image); maxSize is not applied (nothing is drawn).
    public static Texture2D LoadImageAtPath(string imagePath, int maxSize = -1, bool markTextureNonReadable = true, bool generateMipmaps = true, bool linearColorSpace = false)
    {
        if (!File.Exists(imagePath)) return null;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, generateMipmaps, linearColorSpace) { name = Path.GetFileNameWithoutExtension(imagePath) };
        if (tex.LoadImage(File.ReadAllBytes(imagePath), markTextureNonReadable)) return tex;
        Object.DestroyImmediate(tex);
        return null;
    }

    public static ImageProperties GetImageProperties(string imagePath)
    {
        var bytes = File.ReadAllBytes(imagePath);
        var tex = new Texture2D(2, 2);
        bool isImage = tex.LoadImage(bytes);
        var ext = Path.GetExtension(imagePath).TrimStart('.').ToLowerInvariant();
        string mime = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 'P' ? "image/png" : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : "image/" + (ext == "jpg" ? "jpeg" : ext);
        var props = new ImageProperties(isImage ? tex.width : 0, isImage ? tex.height : 0, mime, ExifOrientation(bytes));
        Object.DestroyImmediate(tex);
        return props;
    }

    // The Orientation tag (0x0112) of a JPEG's Exif block; Unknown when there is none.
    static ImageOrientation ExifOrientation(byte[] b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return ImageOrientation.Unknown;
        int i = 2;
        while (i + 4 < b.Length && b[i] == 0xFF)
        {
            int marker = b[i + 1], len = (b[i + 2] << 8) | b[i + 3];
            if (marker == 0xE1 && i + 10 < b.Length && b[i + 4] == 'E' && b[i + 5] == 'x' && b[i + 6] == 'i' && b[i + 7] == 'f')
            {
                int t = i + 10;
                bool le = b[t] == 'I';
                int U16(int o) => le ? b[o] | (b[o + 1] << 8) : (b[o] << 8) | b[o + 1];
                int U32(int o) => le ? U16(o) | (U16(o + 2) << 16) : (U16(o) << 16) | U16(o + 2);
                int ifd = t + U32(t + 4), n = U16(ifd);
                for (int e = 0; e < n; e++)
                {
                    int entry = ifd + 2 + e * 12;
                    if (entry + 10 > b.Length) break;
                    if (U16(entry) == 0x0112)
                        switch (U16(entry + 8))
                        {
                            case 1: return ImageOrientation.Normal;
                            case 2: return ImageOrientation.FlipHorizontal;
                            case 3: return ImageOrientation.Rotate180;
                            case 4: return ImageOrientation.FlipVertical;
                            case 5: return ImageOrientation.Transpose;
                            case 6: return ImageOrientation.Rotate90;
                            case 7: return ImageOrientation.Transverse;
                            case 8: return ImageOrientation.Rotate270;
                            default: return ImageOrientation.Unknown;
                        }
                }
                return ImageOrientation.Unknown;
            }
            if (marker == 0xDA) break;
            i += 2 + len;
        }
        return ImageOrientation.Unknown;
    }
}

namespace NativeGalleryNamespace
{
    // The plug-in's receiver of the native gallery's answer; here it reads the console's queue.
    public static class NGMediaReceiveCallback
    {
        public static string NextPath() => StandIns.PickerAnswers.TryNext(out var p) ? p : null;
    }
}
