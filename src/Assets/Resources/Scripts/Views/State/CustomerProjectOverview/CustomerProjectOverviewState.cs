/*
 * Customer view of one project, built on ProjectOverviewState. Enter points the inherited widget
 * fields at this screen and subscribes to the in-app browser's JavaScript messages and back
 * button. Exit removes those subscriptions and clears the photos and product icon. When the base
 * class reports that data has been fetched, the product icon is set and the project's photo
 * textures are loaded, and each finished load stores the textures and redraws through Display.
 * Display sizes the measurements panel according to whether the photo strip is shown, then refills
 * the photo and measurement scrollers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
    /// <summary>
    /// Represents the CustomerProjectOverviewState to view project
    /// </summary>
    public class CustomerProjectOverviewState : ProjectOverviewState
    {
        // ================================================================================================================
        #region DATA_FIELDS

        private AppStateMachine _sm;
        /// <summary>
        /// Replaced as a whole by each photo load and emptied in Exit; the photo scroller and the
        /// layout choice in Display both read it.
        /// </summary>
        private List<Texture2D> photoIcons = new List<Texture2D>();
        private Texture2D productIconTexture;

        /// <summary>
        /// Bottom offset given to the measurements panel when the photo strip is hidden.
        /// </summary>
        private const float photosPanelHeight = 320;
        private const float bottomActionPanelHeight = 260;
        private const float panelSpacing = 60;

        #endregion DATA_FIELDS

        // ================================================================================================================
        #region CONSTRUCTORS

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stateMachine">The state machine of the state</param>
        public CustomerProjectOverviewState(AppStateMachine stateMachine) : base("CustomerProjectOverviewState", stateMachine)
        {
            _sm = stateMachine;
        }
        #endregion CONSTRUCTORS

        // ================================================================================================================
        #region STATE_FUNCTIONS


        /// <summary>
        /// Action to perform when this state is entered.
        /// </summary>
        public override void Enter()
        {
            canvas = _sm.CustomerProjectOverview_Canvas;
            backButton = _sm.CustomerProjectOverview_Button_Back;
            actionButton = _sm.CustomerProjectOverview_Button_MainAction;
            productNameLabel = _sm.CustomerProjectOverview_Text_ProductName;
            projectNameLabel = _sm.CustomerProjectOverview_Text_ProjectName;
            actionButtonLabel = _sm.CustomerProjectOverview_Label_MainAction;
            noPhotosLabel = _sm.CustomerProjectOverview_Text_NoPhotos;

            // Add callback for in-browser purposes
            _sm.WebViewManager.OnMessageFromJS += OnInAppBrowserCallback;
            // Both subscriptions are undone in Exit; if the removal were skipped, each re-entry
            // would add another handler and callbacks would run several times.
            _sm.WebViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);

            // The base Enter runs last, so the widget fields assigned above are set before it uses
            // them.
            base.Enter();
        }

        /// <summary>
        ///  Action to perform while in this state.
        /// </summary>
        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        /// <summary>
        /// Action to perform when this state is exited.
        /// </summary>
        public override void Exit()
        {
            // Remove callback for in-browser purposes
            _sm.WebViewManager.OnMessageFromJS -= OnInAppBrowserCallback;
            _sm.WebViewManager.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);

            // Scrollers, photo textures and the icon are cleared before base.Exit, so the next
            // project does not briefly show this one's images.
            _sm.CustomerProjectOverviewPhotos_Scroller_Controller.Clear();
            photoIcons.Clear();
            _sm.CustomerProjectOverview_ProductIcon.ClearIcon();
            
            base.Exit();
        }

        /// <summary>
        /// Display all the information of the state to the user.
        /// </summary>
        public override void Display()
        {
            base.Display();

            // Show photos
            _sm.CustomerProjectOverviewPhotos_Scroller_Controller.SetList(project, photoIcons, UpdateAllPhotos);
            // The photo strip stays visible if there are photos or the project is editable.
            // Example: with no photos on a non-editable project, the measurements panel's bottom
            // becomes 320 and the strip is hidden; otherwise the bottom is 700 and the strip is
            // shown.
            if ((photoIcons != null && photoIcons.Count > 0) || (project != null && project.IsEditable))
            {
                _sm.CustomerProjectOverview_Panel_Measurements.SetBottom(700);
                _sm.CustomerProjectOverview_RectTransform_Photos.gameObject.SetActive(true);
            }
            else
            {
                _sm.CustomerProjectOverview_Panel_Measurements.SetBottom(photosPanelHeight);
                _sm.CustomerProjectOverview_RectTransform_Photos.gameObject.SetActive(false);
            }

            // Show main action
            var actionLabel = "";
            // The button is shown only when the label is non-empty; with the empty label set here,
            // it is hidden.
            actionButtonLabel.text = actionLabel;
            actionButton.gameObject.SetActive(actionLabel != "");

            // Show Measurements
            _sm.CustomerProjectOverview_Scroller_Controller.SetList(project, Display);
            
            // Show/Hide no measurements
            _sm.CustomerProjectOverview_Text_NoMeasurements.gameObject.SetActive(project != null && project.Measurements.Count > 0 ? false : true);
        }

        /// <summary>
        /// Clear all the information of the state on this state's exit.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // The cached icon texture is dropped along with the base state's data.
            productIconTexture = null;
        }

        #endregion STATE_FUNCTIONS

        // ================================================================================================================
        #region EVENT_HANDLERS

        /// <summary>
        /// Go back to the previous state.
        /// </summary>
        protected override void OnButtonBackClicked()
        {
            _sm.Back();
        }

        /// <summary>
        /// Runs after the base class has loaded the project and product; the icon is set first,
        /// then the photo textures are requested.
        /// </summary>
        protected override void OnDataFetched()
        {
            DownloadProductIconFile();
            GetAllPhotosTexture(project);
        }

        protected override void OnMainActionButtonClicked()
        {

        }

        #endregion EVENT_HANDLERS

        // ================================================================================================================
        #region LOCAL_FUNCTIONS
        private void UpdateAllPhotos()
        {
            GetAllPhotosTexture(project);
        }
        private void GetAllPhotosTexture(Project project)
        {
            // When the textures arrive, they replace the current list, the loading screen is
            // hidden and Display redraws the strip and layout.
            project.GetAllPhotosTexture(_sm.StorageManager, (List<Texture2D> textures) =>
            {
                photoIcons = textures;

                AppManager.SetLoadingScreen(false);
                Display();
            });
        }

        /// <summary>
        /// A product with an icon has it loaded from its remote and local storage paths; one
        /// without an icon gets the default texture and an immediate redraw.
        /// </summary>
        private void DownloadProductIconFile()
        {
            // Download icon file
            if (product.Icon != null) 
            {
                _sm.CustomerProjectOverview_ProductIcon.SetIcon(product.Icon.GetFirebaseStoragePath(), product.Icon.GetLocalStoragePath(), product.Icon.FileDisplayName);
            }
            else
            {
                _sm.CustomerProjectOverview_ProductIcon.SetTexture(_sm.StorageManager.DefaultIcon);
                Display();
            }
        }

        private void DownloadSuccess(string filePath)
        {
            GetTexture(filePath);
        }

        private void GetTexture(string filePath)
        {
            _sm.StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            // A null or destroyed texture counts as false in Unity, so the default icon is used
            // instead.
            productIconTexture = texture ? texture : _sm.StorageManager.DefaultIcon;
            Display();
        }

        private void DownloadFailure(string error)
        {
            productIconTexture = _sm.StorageManager.DefaultIcon;
            Display();
        }

        private void Downloading(string fileName, float progress)
        {
            // Download progress is written straight into the loading bar's fill amount.
            _sm.CustomerProjectOverview_Image_LoadingBarFill.fillAmount = progress;
        }

        /// <summary>
        /// Callback from in-app browser with signature
        /// </summary>
        public void OnInAppBrowserCallback(string callback)
        {
            // The browser message is handed to the project to process as a signed-quote callback.
            project.HandleInAppBrowserSignedQuoteCallback(_sm, callback);

            // Reload all updated photos
            UpdateAllPhotos();
        }
        /// <summary>
        /// Hides the in-app browser.
        /// </summary>
        private void OnBrowserBackButtonClicked()
        {
            // The browser's back button only hides the browser; it does not change state.
            _sm.WebViewManager.HideBrowser();
        }

        #endregion LOCAL_FUNCTIONS
    }
}
