/*
 * Shows a captured measurement image in a title and subtitle confirmation popup whose buttons read
 * Retry and Save.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class TakeMeasurementPopup : ConfirmationPopup_TitleSubtitle
    {
        public RawImage Image;
        public AspectRatioFitter aspectRatioFitter;

        public void Display(Texture2D imageTexture, CancelButtonPress onRetryButtonClicked, ConfirmButtonPress onSaveButtonClicked, string title, string subtitle)
        {
            Display(true, false, "Retry", "Save", title, subtitle, onRetryButtonClicked, onSaveButtonClicked, false);

            Image.texture = imageTexture;
            // Image and aspect ratio are set after the base Display call, with the ratio taken as
            // width over height.
            aspectRatioFitter.aspectRatio = (float)imageTexture.width / imageTexture.height;
        }
    }
}
