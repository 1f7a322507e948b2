// Stand-in for UnityEngine.Application, Screen, SystemInfo and Input (Unity engine): the data folder is a setting
// (environment variable ENTERPRISE_DATA, default ~/.enterprise-app), OpenURL prints the URL, the platform is set by the
// player, and the console stands in for screen and touch (so Input reports nothing pressed).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, OSXDashboardPlayer = 4, WindowsWebPlayer = 5,
        WindowsEditor = 7, IPhonePlayer = 8, XBOX360 = 10, PS3 = 9, Android = 11, NaCl = 12, FlashPlayer = 15, LinuxPlayer = 13,
        LinuxEditor = 16, WebGLPlayer = 17, MetroPlayerX86 = 18, WSAPlayerX86 = 18, MetroPlayerX64 = 19, WSAPlayerX64 = 19,
        MetroPlayerARM = 20, WSAPlayerARM = 20, WP8Player = 21, BlackBerryPlayer = 22, TizenPlayer = 23, PSP2 = 24, PS4 = 25,
        PSM = 26, XboxOne = 27, SamsungTVPlayer = 28, WiiU = 30, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34,
        CloudRendering = 35, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, EmbeddedLinuxArm64 = 39,
        EmbeddedLinuxArm32 = 40, EmbeddedLinuxX64 = 41, EmbeddedLinuxX86 = 42, LinuxServer = 43, WindowsServer = 44,
        OSXServer = 45, QNXArm32 = 46, QNXArm64 = 47, QNXX64 = 48, QNXX86 = 49, VisionOS = 50
    }

    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }
    public enum ApplicationSandboxType { Unknown, NotSandboxed, Sandboxed, SandboxBroken }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18
    }

    public static class Application
    {
        static string dataFolderMade;

        // The folder named by ENTERPRISE_DATA, else ~/.enterprise-app; made on first use.
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("ENTERPRISE_DATA");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".enterprise-app");
                path = Path.GetFullPath(path);
                if (dataFolderMade != path) { Directory.CreateDirectory(path); dataFolderMade = path; }
                return path;
            }
        }

        public static string temporaryCachePath
        {
            // Here the cache is a folder named cache inside the data folder, created on every
            // read; Unity uses a separate folder chosen by the platform.
            get { var path = Path.Combine(persistentDataPath, "cache"); Directory.CreateDirectory(path); return path; }
        }


        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform { get; set; }
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static ApplicationInstallMode installMode { get; set; } = ApplicationInstallMode.Unknown;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Enterprise";
        public static string identifier { get; set; } = "com.aldalix.enterprise";




        public static event Action<string> UrlOpened;

        public static void OpenURL(string url)
        {
            Console.WriteLine("[OpenURL] " + url);
            UrlOpened?.Invoke(url);
        }

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        // Quit asks the frame loop to stop; it calls OnApplicationQuit and ends the run.
        public static bool quitRequested { get; set; }
        public static event Action QuitRequested;

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is not used here, while Unity's player returns it to the system when it
        /// ends.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            quitRequested = true;
            quitting?.Invoke();
            QuitRequested?.Invoke();
        }

    }

    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, Landscape = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static Rect? safeAreaSet;

        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static float dpi { get; set; } = 420f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea { get => safeAreaSet ?? new Rect(0, 0, width, height); set => safeAreaSet = value; }

        /// <summary>
        /// Width and height change during the call here; in Unity a resolution switch only takes
        /// effect after the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {

        // A GUID kept in the data folder, so it stays the same for that folder.
        public static string deviceUniqueIdentifier
        {
            get
            {
                var file = Path.Combine(Application.persistentDataPath, "device-id");
                if (File.Exists(file))
                {
                    var id = File.ReadAllText(file).Trim();
                    if (id.Length > 0) return id;
                }
                var newId = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, newId);
                return newId;
            }
        }

        public static string deviceModel { get; set; } = "PC";
        public static DeviceType deviceType => Application.isMobilePlatform ? DeviceType.Handheld : DeviceType.Desktop;
        public static string operatingSystem { get; set; } = RuntimeInformation.OSDescription;
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float radius { get; set; }
        public TouchType type { get; set; }
    }

    public enum LocationServiceStatus { Stopped = 0, Initializing = 1, Running = 2, Failed = 3 }

    public struct LocationInfo
    {
        public double timestamp { get; set; }
    }

    // No location device: the user has it switched off.
    public class LocationService
    {
        public bool isEnabledByUser { get; set; }
        public LocationServiceStatus status { get; private set; } = LocationServiceStatus.Stopped;
        /// <summary>
        /// Status jumps straight to Running or Failed here; in Unity it passes through Initializing
        /// while the device starts.
        /// </summary>
        public void Start() { status = isEnabledByUser ? LocationServiceStatus.Running : LocationServiceStatus.Failed; }
        /// <summary>
        /// The accuracy and distance are ignored in this stub.
        /// </summary>
        public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) => Start();
        public void Stop() { status = LocationServiceStatus.Stopped; }
    }

    // There is no mouse or keyboard: the console stands in for them, so no key or button is ever pressed. The
    // phone's touch screen is touched only by the console's gestures, a frame of touches each: a tap (Pointer.current.Press)
    // is down (Began) in the first frame that reads the touches after it, and up (Ended) in the frame after that; a drag
    // or a twist moves its fingers frame by frame from that first frame on.
    public static class Input
    {
        static Touch[][] gesture = new Touch[0][];
        static int startFrame = -1;
        static bool pending;

        internal static void Tap(Vector2 position) => Play(new[] { new[] { new Touch { position = position, phase = TouchPhase.Began } },
            new[] { new Touch { position = position, phase = TouchPhase.Ended } } });

        internal static void Play(Touch[][] frames) { gesture = frames; pending = true; startFrame = Time.frameCount; }

        // A gesture is playing: it has begun and has frames left.
        internal static bool Playing => !pending && startFrame >= 0 && Time.frameCount - startFrame < gesture.Length;

        static Touch[] Current
        {
            get
            {
                if (!touchSupported) return new Touch[0];
                int frame = Time.frameCount;
                if (frame < startFrame) { pending = false; startFrame = -1; }
                if (pending && frame > startFrame) { pending = false; startFrame = frame; }
                return Playing ? gesture[frame - startFrame] : new Touch[0];
            }
        }

        public static int touchCount => Current.Length;
        public static Touch[] touches => Current;
        public static bool touchSupported => Application.isMobilePlatform;
        public static bool mousePresent => !Application.isMobilePlatform;
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool anyKeyDown => false;
        public static LocationService location { get; } = new LocationService();

        public static Touch GetTouch(int index)
        {
            var current = Current;
            if (index < 0 || index >= current.Length) throw new ArgumentException("Index out of bounds.");
            var touch = current[index];
            // fingerId is just the index within this frame and tapCount is always 1; in Unity
            // fingerId stays with a finger for its whole touch and tapCount counts quick repeated
            // taps.
            touch.fingerId = index;
            touch.rawPosition = touch.position;
            touch.tapCount = 1;
            return touch;
        }
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
    }
}

namespace UnityEngine
{
    // No on-screen keyboard here.
    public static class TouchScreenKeyboard
    {
        public static bool isSupported => false;
        public static bool visible => false;

        public static class Android
        {
            public static bool consumesOutsideTouches { get; set; } = true;
        }
    }
}

// Unity's device-simulator aware versions of Application, Screen and SystemInfo; on a player they are the same.
namespace UnityEngine.Device
{
    public static class Application
    {
        public static string persistentDataPath => UnityEngine.Application.persistentDataPath;
        public static RuntimePlatform platform => UnityEngine.Application.platform;
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
        public static bool isEditor => UnityEngine.Application.isEditor;
    }

    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => UnityEngine.SystemInfo.deviceUniqueIdentifier;
        public static string deviceModel => UnityEngine.SystemInfo.deviceModel;
        public static DeviceType deviceType => UnityEngine.SystemInfo.deviceType;
        public static string operatingSystem => UnityEngine.SystemInfo.operatingSystem;
    }
}
