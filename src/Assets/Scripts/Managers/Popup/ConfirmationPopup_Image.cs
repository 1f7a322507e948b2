/*
 * Shows a confirmation popup with a picture, after the base display has run, and sizes its frame
 * to the texture's width-to-height ratio.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_Image : ConfirmationPopup
    {
        public RawImage Image;
        public AspectRatioFitter aspectRatioFitter;   

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, Texture2D imageTexture, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);
            
            Image.texture = imageTexture;
            // The float cast avoids integer division: a 1920×1080 texture gives about 1.78, not 1.
            aspectRatioFitter.aspectRatio = (float)imageTexture.width / imageTexture.height;
        }
    }
}
