using UnityEngine;
using UnityEngine.UI;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace App
{
    public class ImageOrVideoPicker : AppComponent
    {
        public ImageOrVideoPicker.OnImageSelect onImageSelect;
        public ImageOrVideoPicker.OnImageLoad onImageLoad;
        public ImageOrVideoPicker.OnError onError;
        public ImageOrVideoPicker.OnCancel onCancel;
        public ImageOrVideoPicker.OnVideoSelect onVideoSelect;

        void OnEnable()
        {
            PickerEventListener.onImageSelect += OnImageSelectEvent;
            PickerEventListener.onImageLoad += OnImageLoadEvent;
            PickerEventListener.onError += OnErrorEvent;
            PickerEventListener.onCancel += OnCancelEvent;
            PickerEventListener.onVideoSelect += this.OnVideoSelectEvent;
        }

        void OnDisable()
        {
            PickerEventListener.onImageSelect -= OnImageSelectEvent;
            PickerEventListener.onImageLoad -= OnImageLoadEvent;
            PickerEventListener.onError -= OnErrorEvent;
            PickerEventListener.onCancel -= OnCancelEvent;
            PickerEventListener.onVideoSelect -= this.OnVideoSelectEvent;
        }

        public void BrowseImage()
        {
        }

        public void BrowseImageAndCrop(int aspectX = 1, int aspectY = 1)
        {
        }

        void BrowseInEditor()
        {
        }

        Texture2D LoadTexture2DFromPath(string filePath)
        {
            return null;
        }

        public void BrowseVideo()
        {
        }

        void OnImageSelectEvent(string imgPath, ImageAndVideoPicker.ImageOrientation imgOrientation)
        {
            if (onImageSelect != null)
            {
                onImageSelect(imgPath, imgOrientation);
            }
        }

        void OnImageLoadEvent(string imgPath, Texture2D tex, ImageAndVideoPicker.ImageOrientation imgOrientation)
        {
            if (onImageLoad != null)
            {
                onImageLoad(imgPath, tex, imgOrientation);
            }
        }

        void OnErrorEvent(string errorMsg)
        {
            if (onError != null)
            {
                onError(errorMsg);
            }
        }

        void OnCancelEvent()
        {
            if (onCancel != null)
            {
                onCancel();
            }
        }

        void OnVideoSelectEvent(string vidPath)
        {
            if (onVideoSelect != null)
            {
                onVideoSelect(vidPath);
            }
        }

        // Events
        public delegate void OnCancel();

        public delegate void OnError(string errorMsg);

        public delegate void OnImageLoad(string imgPath, Texture2D tex, ImageAndVideoPicker.ImageOrientation imgOrientation);

        public delegate void OnImageSelect(string imgPath, ImageAndVideoPicker.ImageOrientation imgOrientation);

        public delegate void OnVideoSelect(string vidPath);
    }
}
