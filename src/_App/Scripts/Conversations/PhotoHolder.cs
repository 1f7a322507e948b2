/*
 * Shows one project photo thumbnail at its own aspect ratio. When tapped, it passes the texture
 * and its ProjectPhoto to the callback given in SetData. The click listener is added on enable and
 * removed on disable, so a reused holder never fires twice.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class PhotoHolder : MonoBehaviour
    {
        public RawImage icon;
        public AspectRatioFitter arf;
        public RectTransform rectTransform;

        public Button buttonMain;
        
        private Action<Texture2D, ProjectPhoto> _mainButtonClicked;

        private Texture2D _texture;
        private ProjectPhoto _projectPhoto;

        public void SetData(Texture2D iconTexture, ProjectPhoto projectPhoto, Action<Texture2D, ProjectPhoto> mainButtonClicked)
        {
            _mainButtonClicked = mainButtonClicked;

            icon.texture = iconTexture;
            // Width over height: a 300×200 texture gives 1.5, so the fitter shows the photo
            // unstretched.
            arf.aspectRatio = (float)iconTexture.width / iconTexture.height;
            _texture = iconTexture;
            _projectPhoto = projectPhoto;
        }

        private void OnButtonClicked()
        {
            _mainButtonClicked?.Invoke(_texture, _projectPhoto);
        }

        private void OnEnable()
        {
            buttonMain.onClick.AddListener(OnButtonClicked);
        }

        private void OnDisable()
        {
            buttonMain.onClick.RemoveListener(OnButtonClicked);
        }
    }
}
