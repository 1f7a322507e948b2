/*
 * Shows an image in a popup sized to its aspect ratio. A file path is decoded into a texture this
 * popup owns, and the texture from the previous file is destroyed first. Textures passed in
 * directly stay with their caller.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ViewerImagePopup : Popup
    {
        public RawImage Image;
        public AspectRatioFitter aspectRatioFitter;
        public Button CloseButton;

        private Texture2D loadedTexture;

        protected new void Start()
        {
            base.Start();

            CloseButton.onClick.AddListener(ForceHide);
        }

        public void Display(string filePath)
        {
            if (loadedTexture != null)
                Destroy(loadedTexture);
            // LoadImage resizes this 2x2 placeholder to the decoded image's size.
            var texture = new Texture2D(2, 2);
            loadedTexture = texture;
            texture.LoadImage(File.ReadAllBytes(filePath));

            Display(texture);
        }

        public void Display(Texture2D texture)
        {
            Image.texture = texture;
            aspectRatioFitter.aspectRatio = (float)texture.width / texture.height;

            Show();
        }
    }
}
