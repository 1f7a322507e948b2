/*
 * Implements an AR app state that captures the current screen as a photo and passes it to a
 * caller-supplied callback once the user confirms it. Validate requires the first parameter to be
 * an Action<Texture2D>, which OnPermissionSuccess then stores before it wires the back and capture
 * buttons. A capture click runs a coroutine that hides the on-screen UI, waits for the frame to
 * finish rendering and then grabs a screenshot. The UI is then restored and a Retry/Confirm popup
 * shows the image. Confirming goes back and hands the stored texture to the callback.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using Aldalix;

namespace App
{
    public class TakePhotoState : ARState
    {
        Texture2D photoTexture;
        Action<Texture2D> onCompleted;
        bool extraElementCallMinimizedOverlay;


        EventTrigger.Entry entry = new EventTrigger.Entry();

        public TakePhotoState(AppStateMachine stateMachine) : base("TakePhotoState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
        }

        protected override void OnPermissionSuccess()
        {
            base.OnPermissionSuccess();

            // This cast cannot fail because Validate has already checked that the first parameter
            // is non-null and exactly of this delegate type.
            onCompleted = (Action<Texture2D>)parameters[0];

            _sm.bothUserViewsTakePhoto_BackButton.onClick.AddListener(OnBackButtonClick);
            _sm.bothUserViewsTakePhoto_Button.onClick.AddListener(OnTakePhotoButtonClicked);
            _sm.bothUserViewsTakePhoto_Canvas.enabled = true;
            _sm.bothUserViewsTakePhoto_BackButton.gameObject.SetActive(true);

            ShowPhotoButton();
        }

        protected override void OnPermissionFailed()
        {
            // Without camera access the only options are going back through the state machine or
            // opening the device settings.
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(
                false,
                false,
                "Cancel",
                "Settings",
                "QuaririaAR needs access to your camera to allow you to take a picture.\n\n" +
                        "Please enable camera permissions in your device settings to continue.",
                _sm.Back,
                OpenSettingsClicked,
                false
            );
        }

        public override void Exit()
        {
            base.Exit();

            _sm.bothUserViewsTakePhoto_Canvas.enabled = false;
            // These listeners were added in OnPermissionSuccess, and removing them keeps re-entry
            // from stacking duplicate handlers that would fire twice per click.
            _sm.bothUserViewsTakePhoto_Button.onClick.RemoveListener(OnTakePhotoButtonClicked);
            _sm.bothUserViewsTakePhoto_BackButton.onClick.RemoveListener(OnBackButtonClick);
            _sm.bothUserViewsTakePhoto_Button.gameObject.SetActive(false);
            _sm.bothUserViewsTakePhoto_BackButton.gameObject.SetActive(false);
            _sm.Popup_ConfirmationPopup_Photo.Close();
        }

        public override bool Validate()
        {
            if (parameters.Length == 0)
            {
                return false;
            }

            if (parameters[0] == null || parameters[0].GetType() != typeof(Action<Texture2D>))
            {
                return false;
            }

            return true;
        }
        
        void OnTakePhotoButtonClicked()
        {
            _sm.StartCoroutine(RecordFrame(RecordFrameCallback));
        }

        IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            HidePhotoButton();
            HideExtraElements();
            // Waiting until the end of the frame lets the hidden buttons and overlay drop out of
            // the rendered image before the screenshot is taken.
            yield return new WaitForEndOfFrame();

            callback(ScreenshotUtility.TakeScreenshot());
        }

        void RecordFrameCallback(Texture2D texture)
        {
            ShowPhotoButton();
            ShowExtraElements();
            DisplayConfirmationPopup(texture);
        }

        void DisplayConfirmationPopup(Texture2D texture)
        {
            // The texture is kept in a field so that the confirm handler, which takes no
            // arguments, can pass it on.
            photoTexture = texture;
            _sm.Popup_ConfirmationPopup_Photo.Display(
                true,
                false,
                "Retry",
                "Confirm",
                texture,
                null,
                DisplayConfirmationPopupConfirmed,
                true
            );

            // HideExtraElements hid the back button for the capture, so it is shown again here.
            _sm.bothUserViewsTakePhoto_BackButton.gameObject.SetActive(true);
        }

        void DisplayConfirmationPopupConfirmed()
        {
            _sm.Back();
            // Invoked only after navigating back, using the texture from the most recent capture.
            onCompleted.Invoke(photoTexture);
        }

        void ShowPhotoButton()
        {
            _sm.bothUserViewsTakePhoto_Button.gameObject.SetActive(true);
        }

        void HidePhotoButton()
        {
            _sm.bothUserViewsTakePhoto_Button.gameObject.SetActive(false);
        }

        void OnBackButtonClick()
        {
            _sm.Back();
        }

        void ShowExtraElements()
        {
            // The minimized call overlay is only toggled during a call, so it is left untouched
            // otherwise.
            if (CallState.IsOnCall)
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.gameObject.SetActive(true);
            }
        }

        void HideExtraElements()
        {
            if (CallState.IsOnCall)
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.gameObject.SetActive(false);
            }

            _sm.bothUserViewsTakePhoto_BackButton.gameObject.SetActive(false);
        }
    }
}
