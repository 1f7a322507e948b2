// Stand-in for Firebase.Storage (Firebase Unity SDK): objects kept as files under <data folder>/storage/<path>;
// download URLs are file:// URLs of those files. Progress handlers get one report when the transfer is done; a missing
// object fails with StorageException ErrorObjectNotFound.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Firebase;

namespace Firebase.Storage
{
    public sealed class StorageException : Exception
    {
        public const int ErrorObjectNotFound = -13010, ErrorDownloadSizeExceeded = -13032, ErrorCanceled = -13040;

        public int ErrorCode { get; }
        public int HttpResultCode { get; }
        internal StorageException(int errorCode, int httpResultCode, string message) : base(message) { ErrorCode = errorCode; HttpResultCode = httpResultCode; }

        internal static StorageException NotFound(string path) => new StorageException(ErrorObjectNotFound, 404, "Object does not exist at location " + path + ".");
    }

    public sealed class FirebaseStorage
    {
        static FirebaseStorage instance;
        internal readonly string Root;
        FirebaseStorage(string root) { Root = root; }

        public static FirebaseStorage DefaultInstance
        {
            get
            {
                var root = Path.Combine(FirebaseApp.DataFolder, "storage");
                if (instance?.Root != root) instance = new FirebaseStorage(root);
                return instance;
            }
        }

        /// <summary>
        /// The url argument is ignored and the default instance always comes back, where the SDK
        /// gives the instance for the bucket that URL names.
        /// </summary>
        public static FirebaseStorage GetInstance(string url) => DefaultInstance;
        public FirebaseApp App => FirebaseApp.DefaultInstance;
        public StorageReference RootReference => new StorageReference(this, "");


        internal static string Clean(string path) => string.Join("/", (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
    }

    public sealed class StorageReference
    {
        readonly FirebaseStorage storage;
        readonly string path;
        internal StorageReference(FirebaseStorage storage, string path) { this.storage = storage; this.path = path; }

        public FirebaseStorage Storage => storage;
        public string Path => "/" + path;
        public string Name => path.Substring(path.LastIndexOf('/') + 1);
        /// <summary>
        /// The bucket name is fixed here, where the SDK reports the bucket the reference's storage
        /// was made for.
        /// </summary>
        public string Bucket => "enterprise-app.appspot.com";
        public StorageReference Root => storage.RootReference;
        public StorageReference Parent => path.Length == 0 ? null : new StorageReference(storage, path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "");
        public StorageReference Child(string pathString) => new StorageReference(storage, FirebaseStorage.Clean(path + "/" + pathString));

        string FilePath => System.IO.Path.Combine(storage.Root, path.Replace('/', System.IO.Path.DirectorySeparatorChar));
        string MetaPath => System.IO.Path.Combine(storage.Root, ".metadata", path.Replace('/', System.IO.Path.DirectorySeparatorChar) + ".type");

        /// <summary>
        /// The work runs at once on the calling thread and the task comes back already finished, so
        /// the token is checked only before starting, unlike the SDK, which transfers in the
        /// background and can cancel midway.
        /// </summary>
        static Task<T> Run<T>(CancellationToken token, Func<T> work)
        {
            if (token.IsCancellationRequested) return Task.FromException<T>(new StorageException(StorageException.ErrorCanceled, 0, "The operation was cancelled."));
            try { return Task.FromResult(work()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }

        static void Report<T>(IProgress<T> progress, T state) => progress?.Report(state);

        void CheckExists() { if (!File.Exists(FilePath)) throw StorageException.NotFound(Path); }

        /// <summary>
        /// previousSessionUri is ignored here, so an upload never resumes an earlier session as it
        /// can in the SDK.
        /// </summary>
        public Task<StorageMetadata> PutBytesAsync(byte[] bytes, MetadataChange customMetadata = null, IProgress<UploadState> progressHandler = null,
            CancellationToken cancelToken = default, Uri previousSessionUri = null) => Run(cancelToken, () =>
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, bytes);
            SaveType(customMetadata);
            Report(progressHandler, new UploadState(this, bytes.LongLength, bytes.LongLength));
            return Metadata();
        });

        public Task<StorageMetadata> PutFileAsync(string filePath, MetadataChange customMetadata = null, IProgress<UploadState> progressHandler = null,
            CancellationToken cancelToken = default, Uri previousSessionUri = null) => Run(cancelToken, () =>
        {
            var source = LocalPath(filePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.Copy(source, FilePath, true);
            SaveType(customMetadata);
            var size = new FileInfo(FilePath).Length;
            Report(progressHandler, new UploadState(this, size, size));
            return Metadata();
        });



        public Task GetFileAsync(string destinationFilePath, IProgress<DownloadState> progressHandler = null, CancellationToken cancelToken = default) => Run(cancelToken, () =>
        {
            CheckExists();
            var target = LocalPath(destinationFilePath);
            var folder = System.IO.Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Through a file of its own, then renamed into place: two downloads of one file to one cache path may overlap.
            var part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            File.Copy(FilePath, part);
            File.Move(part, target, true);
            var size = new FileInfo(target).Length;
            Report(progressHandler, new DownloadState(this, size, size));
            return true;
        });





        public Task DeleteAsync() => Run(default, () =>
        {
            CheckExists();
            File.Delete(FilePath);
            if (File.Exists(MetaPath)) File.Delete(MetaPath);
            return true;
        });

        // Callers pass plain paths or file:// URIs (the SDK's GetFileAsync/PutFileAsync take either).
        static string LocalPath(string pathOrUri) => pathOrUri.StartsWith("file://") ? new Uri(pathOrUri).LocalPath : pathOrUri;

        void SaveType(MetadataChange change)
        {
            if (change?.ContentType == null) return;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(MetaPath));
            File.WriteAllText(MetaPath, change.ContentType);
        }

        StorageMetadata Metadata()
        {
            var info = new FileInfo(FilePath);
            return new StorageMetadata
            {
                Reference = this, Name = Name, Path = path, Bucket = Bucket, SizeBytes = info.Length,
                ContentType = File.Exists(MetaPath) ? File.ReadAllText(MetaPath) : GuessType(Name),
                CreationTimeMillis = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeMilliseconds(),
                UpdatedTimeMillis = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            };
        }

        static string GuessType(string name) => System.IO.Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" => "image/jpeg", ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".pdf" => "application/pdf",
            ".txt" => "text/plain", ".json" => "application/json", ".mp4" => "video/mp4", ".glb" => "model/gltf-binary", _ => "application/octet-stream"
        };

        public override string ToString() => "gs://" + Bucket + Path;
        public override bool Equals(object obj) => obj is StorageReference r && r.path == path;
        public override int GetHashCode() => path.GetHashCode();
    }

    public sealed class StorageMetadata
    {
        public StorageReference Reference { get; internal set; }
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public string Bucket { get; internal set; }
        public long SizeBytes { get; internal set; }
        public string ContentType { get; internal set; }
        public long CreationTimeMillis { get; internal set; }
        public long UpdatedTimeMillis { get; internal set; }
    }

    /// <summary>
    /// The only field carried is ContentType, where the SDK's MetadataChange also has settings such
    /// as cache control, content encoding and custom metadata.
    /// </summary>
    public sealed class MetadataChange
    {
        public string ContentType { get; set; }
    }

    public class UploadState
    {
        internal UploadState(StorageReference reference, long transferred, long total) { Reference = reference; BytesTransferred = transferred; TotalByteCount = total; }
        public StorageReference Reference { get; }
        public long BytesTransferred { get; }
        public long TotalByteCount { get; }
    }

    public class DownloadState
    {
        internal DownloadState(StorageReference reference, long transferred, long total) { Reference = reference; BytesTransferred = transferred; TotalByteCount = total; }
        public StorageReference Reference { get; }
        public long BytesTransferred { get; }
        public long TotalByteCount { get; }
    }

    // Progress reports run on the thread that made the handler (the main thread, through its SynchronizationContext).
    public class StorageProgress<T> : IProgress<T>
    {
        readonly Action<T> handler;
        readonly SynchronizationContext context = SynchronizationContext.Current;
        public StorageProgress(Action<T> handler) { this.handler = handler; }

        public void Report(T value)
        {
            if (context == null) handler(value);
            else context.Post(_ => handler(value), null);
        }
    }
}
