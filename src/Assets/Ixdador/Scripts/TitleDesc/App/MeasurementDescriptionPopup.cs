/*
 * Shows a popup with a product measurement's name, description, icon and video link, using one of
 * eight panel layouts picked by which of text, image and video are present, each in a portrait and
 * a landscape variant. Open stores the measurement and close callback, shows the canvas and, off
 * desktop, rebuilds the layout on every orientation change until Close removes that listener and
 * runs the callback once. The watch buttons hide the canvas while a web view plays the embed link,
 * and its back button brings the popup back.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Desktop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aldalix;

namespace App
{
    public class MeasurementDescriptionPopup : AppComponent
    {
        [SerializeField] Canvas canvas = null!;

        [Header("Portrait Panels")]
        [SerializeField] GameObject fullDescriptionPanel = null!;
        [SerializeField] GameObject textAndImagePanel = null!;
        [SerializeField] GameObject textAndVideoPanel = null!;
        [SerializeField] GameObject imageAndVideoPanel = null!;
        [SerializeField] GameObject videoOnlyPanel = null!;
        [SerializeField] GameObject imageOnlyPanel = null!;
        [SerializeField] GameObject textOnlyPanel = null!;
        [SerializeField] GameObject nameOnlyPanel = null!;

        [Space]
        [Header("Landscape Panels")]
        [SerializeField] GameObject fullDescriptionPanelLandscape = null!;
        [SerializeField] GameObject textAndImagePanelLandscape = null!;
        [SerializeField] GameObject textAndVideoPanelLandscape = null!;
        [SerializeField] GameObject imageAndVideoPanelLandscape = null!;
        [SerializeField] GameObject videoOnlyPanelLandscape = null!;
        [SerializeField] GameObject imageOnlyPanelLandscape = null!;
        [SerializeField] GameObject textOnlyPanelLandscape = null!;
        [SerializeField] GameObject nameOnlyPanelLandscape = null!;

        [Space]
        [Header("Elements")]
        [SerializeField] List<GameObject> panels = new();
        /// <summary>
        /// Filled for every layout at once by FulfillData, whether or not their panel is the active
        /// one.
        /// </summary>
        [SerializeField] List<TextMeshProUGUI> nameLabels = new();
        [SerializeField] List<TextMeshProUGUI> descriptionLabels = new();
        [SerializeField] List<Button> closeButtons = new();
        [SerializeField] List<Button> watchButtons = new();
        [SerializeField] List<FilePicker> icons = new();

        ProductMeasurement? _productMeasurement;
        /// <summary>
        /// Embed form of the measurement's video link; an empty or whitespace value means the
        /// measurement has no video and selects a layout without one.
        /// </summary>
        string _embedLink = "";

        GameObject? _activePanel = null;

        Action? _onClose = null;

        protected override void Start()
        {
            base.Start();
            AssignButtons();
        }

        /// <summary>
        /// Must run before the popup is shown: it sets the measurement and embed link that the
        /// layout choice and the label filling read.
        /// </summary>
        public void Open(ProductMeasurement productMeasurement, Action onClose)
        {
            _productMeasurement = productMeasurement;
            _onClose = onClose;
            _embedLink = VimeoLinkUtility.ConvertToEmbedUrl(_productMeasurement.VideoEmbedLink);

            canvas.enabled = true;
            ShowMeasurementData();
            // Desktop has no orientation changes to follow, so the listener is added only on other
            // platforms; Close removes it under the same check.
            if (!AppManager.instance.isDesktop)
            {
                ScreenManager.onOrientationChange.AddListener(ShowMeasurementData);
            }
        }

        public void Close()
        {
            CloseAllPanels();
            canvas.enabled = false;
            // The callback is cleared after running, so a second Close, for example from another
            // close button, does not invoke it again.
            _onClose?.Invoke();
            _onClose = null;
            _productMeasurement = null;
            if (!AppManager.instance.isDesktop)
            {
                ScreenManager.onOrientationChange.RemoveListener(ShowMeasurementData);
            }
        }

        void ShowMeasurementData()
        {
            // Hiding all panels first means a re-run after an orientation change leaves only the
            // newly picked variant visible.
            CloseAllPanels();
            HandleActivePanel();
            _activePanel!.SetActive(true);
            FulfillData();
        }

        void CloseAllPanels()
        {
            foreach (GameObject panel in panels)
            {
                panel.SetActive(false);
            }
        }

        void FulfillData()
        {
            string productName = _productMeasurement!.Name.Trim();
            string? productDescription = _productMeasurement!.Description?.Trim();

            foreach (TextMeshProUGUI nameLabel in nameLabels)
            {
                nameLabel.text = productName;
            }

            foreach (TextMeshProUGUI descriptionLabel in descriptionLabels)
            {
                descriptionLabel.text = productDescription;
            }

            // Without an icon file the pickers are left untouched.
            if (_productMeasurement.Icon?.File != null)
            {
                foreach (FilePicker icon in icons)
                {
                    icon.SetData(_productMeasurement.Icon!.FileName!, _productMeasurement.Icon.File!);
                }
            }
        }

        void HandleActivePanel()
        {
            // Text counts only if it is non-blank after trimming and an image only if the icon
            // carries file data, matching what FulfillData can actually show.
            bool hasVideo = !string.IsNullOrWhiteSpace(_embedLink);
            bool hasText = !string.IsNullOrWhiteSpace(_productMeasurement!.Description?.Trim());
            bool hasImage = _productMeasurement.Icon?.File != null;

            bool isLandscape = !AppManager.instance.isDesktop && ScreenManager.isLandscape;

            // The eight combinations map one to one onto panels; e.g. image and video without text
            // picks imageAndVideoPanel, and nothing but a name picks nameOnlyPanel.
            if (hasVideo && hasText && hasImage)
            {
                _activePanel = isLandscape ? fullDescriptionPanelLandscape : fullDescriptionPanel;
            }
            else if (hasImage)
            {
                if (hasText)
                {
                    _activePanel = isLandscape ? textAndImagePanelLandscape : textAndImagePanel;
                }
                else if (hasVideo)
                {
                    _activePanel = isLandscape ? imageAndVideoPanelLandscape : imageAndVideoPanel;
                }
                else
                {
                    _activePanel = isLandscape ? imageOnlyPanelLandscape : imageOnlyPanel;
                }
            }
            else if (hasText)
            {
                if (hasVideo)
                {
                    _activePanel = isLandscape ? textAndVideoPanelLandscape : textAndVideoPanel;
                }
                else
                {
                    _activePanel = isLandscape ? textOnlyPanelLandscape : textOnlyPanel;
                }
            }
            else
            {
                if (hasVideo)
                {
                    _activePanel = isLandscape ? videoOnlyPanelLandscape : videoOnlyPanel;
                }
                else
                {
                    _activePanel = isLandscape ? nameOnlyPanelLandscape : nameOnlyPanel;
                }
            }
        }

        void ShowYoutubeVideo()
        {
            WebViewManager youTube = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.WebViewManager : AppStateMachine.Instance.WebViewManager;
            // The back-button handler is added per watch and removed again in
            // OnBrowserBackButtonClicked, so repeated watches do not stack handlers.
            youTube.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);
            youTube.LoadUrl(_embedLink);
            canvas.enabled = false;
        }

        void OnBrowserBackButtonClicked()
        {
            WebViewManager youTube = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.WebViewManager : AppStateMachine.Instance.WebViewManager;
            youTube.HideBrowser();
            youTube.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);
            canvas.enabled = true;
            // On desktop, leaving the video also closes the popup and runs its close callback;
            // elsewhere the popup stays open.
            if (AppManager.instance.isDesktop)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs once from Start; calling it again would register each handler a second time.
        /// </summary>
        void AssignButtons()
        {
            foreach (Button closeButton in closeButtons)
            {
                closeButton.onClick.AddListener(Close);
            }

            foreach (Button watchButton in watchButtons)
            {
                watchButton.onClick.AddListener(ShowYoutubeVideo);
            }
        }
    }
}
