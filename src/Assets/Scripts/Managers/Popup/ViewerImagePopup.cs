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

        protected new void Start()
        {
            base.Start();

            CloseButton.onClick.AddListener(ForceHide);
        }

        public void Display(string filePath)
        {
            var texture = new Texture2D(2, 2);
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
