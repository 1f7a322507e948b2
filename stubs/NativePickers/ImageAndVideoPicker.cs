// Stand-in for the Image and Video Picker plug-in: the listener's events that the native picker raises.
namespace ImageAndVideoPicker
{
    public enum ImageOrientation { UP = 0, DOWN = 1, LEFT = 2, RIGHT = 3, UP_MIRRORED = 4, DOWN_MIRRORED = 5, LEFT_MIRRORED = 6, RIGHT_MIRRORED = 7 }
}

public class PickerEventListener : UnityEngine.MonoBehaviour
{
    public delegate void ImageSelectDelegate(string imgPath, ImageAndVideoPicker.ImageOrientation imgOrientation);
    public delegate void ImageLoadDelegate(string imgPath, UnityEngine.Texture2D tex, ImageAndVideoPicker.ImageOrientation imgOrientation);
    public delegate void ErrorDelegate(string errorMsg);
    public delegate void CancelDelegate();
    public delegate void VideoSelectDelegate(string vidPath);

    /// <summary>
    /// Nothing in this stub raises these events, unlike the plug-in, whose native picker does.
    /// </summary>
    public static event ImageSelectDelegate onImageSelect;
    public static event ImageLoadDelegate onImageLoad;
    public static event ErrorDelegate onError;
    public static event CancelDelegate onCancel;
    public static event VideoSelectDelegate onVideoSelect;
}
