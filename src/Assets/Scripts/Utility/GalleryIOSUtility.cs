/*
 * Opens the gallery for an image and hands the loaded texture to the callback; blank or cancelled
 * picks never call it.
 */
using System;
using UnityEngine;

namespace App
{
    public static class GalleryIOSUtility
    {
        private static int MaxSize = 2048;

        public static void GetImageFromGallery(Action<Texture2D> onImageReceived)
        {
            NativeGallery.GetImageFromGallery(path =>
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // MaxSize limits the loaded texture to 2048 pixels; each pick loads a new
                // Texture2D that the callback receives.
                Texture2D texture = NativeGallery.LoadImageAtPath(path, MaxSize, true, true, false);
                onImageReceived(texture);
            }, "", "image/*");
        }
    }
}
