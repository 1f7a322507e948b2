/*
 * Base for AR states: Enter caches the AR session, subscribes to session state changes and asks
 * for camera permission, sending the answer to overridable hooks whose default success enables AR.
 * Exit undoes the subscription, disables AR and stops the geolocation checker. When a subclass
 * sets IsGeoAnchoringInUse, UpdateLogic starts a coroutine that every three seconds leaves the
 * state if location services are off or a tethering interface is found. IsPointerOverUI lets
 * subclasses ignore touches on UI.
 */
using System.Collections;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Aldalix;


namespace App
{
    public class ARState : Aldalix.FiniteStateMachine.State
    {
        protected AppStateMachine _sm;

        /// <summary>
        /// Null when the state machine has no ARManager.
        /// </summary>
        protected ARSession _session;
        public ARSession Session { get { return _session; } }

        protected Camera MainCam { get { return Camera.main; } }
        /// <summary>
        /// Set by subclasses; the checker coroutine starts on the next UpdateLogic.
        /// </summary>
        protected bool IsGeoAnchoringInUse;
        private Coroutine _geoAnchoringCheckerCor;
        /// <summary>
        /// One wait object reused on every loop of the checker.
        /// </summary>
        private WaitForSeconds _waiter = new WaitForSeconds(3);

        public ARState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _session = _sm.ARManager != null ? _sm.ARManager.ArSession : null;

            // A static event, so Exit must remove it or the handler stays subscribed after the
            // state ends.
            ARSession.stateChanged += OnARSessionStateChanged;

            CheckPermissions(OnPermissionSuccess, OnPermissionFailed);
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();

            // The stored handle keeps the checker to one running instance until Exit clears it.
            if (IsGeoAnchoringInUse && _geoAnchoringCheckerCor == null)
            {
                _geoAnchoringCheckerCor = _sm.StartCoroutine(CheckGeolocationAndTetheringCor());
            }
        }

        public override void Exit()
        {
            base.Exit();

            ARSession.stateChanged -= OnARSessionStateChanged;

            _sm.ARManager.DisableAR();
            IsGeoAnchoringInUse = false;

            if (_geoAnchoringCheckerCor == null)
                return;

            _sm.StopCoroutine(_geoAnchoringCheckerCor);
            _geoAnchoringCheckerCor = null;
        }

        private void OnARSessionStateChanged(ARSessionStateChangedEventArgs e)
        {
            OnARSessionStateChanged(e.state);
        }

        protected virtual void OnARSessionStateChanged(ARSessionState state)
        {

        }

        /// <summary>
        /// Checks the mouse first, then the first touch by finger id, then falls back to a full UI
        /// raycast where any result at all counts as over UI.
        /// </summary>
        protected bool IsPointerOverUI()
        {
            if (EventSystem.current == null)
                return false;

            // We need a different check for when it's a touch device or a mouse click
            if (Input.GetMouseButton(0) && EventSystem.current.IsPointerOverGameObject())
            {
                return true;
            }

            if (Input.touchCount > 0)
            {
                var touch = Input.GetTouch(0);
                if (EventSystem.current.IsPointerOverGameObject(touch.fingerId))
                {
                    return true;
                }

                // This is in case GetInstanceID is being bugged, we do a more expensive check to be safe
                var pointerEventData = new PointerEventData(EventSystem.current);
                pointerEventData.position = touch.position;
                var raycastResults = new System.Collections.Generic.List<RaycastResult>();
                EventSystem.current.RaycastAll(pointerEventData, raycastResults);

                return raycastResults.Count > 0;
            }

            return false;
        }

        void CheckPermissions(System.Action onPermissionsSuccess, System.Action onPermissionFailed)
        {
            _sm.PermissionManager.CheckCameraPermissions(onPermissionsSuccess, onPermissionFailed);
        }

        protected virtual void OnPermissionSuccess()
        {
            _sm.ARManager.EnableAR();
        }

        protected virtual void OnPermissionFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", 
                "This action requires camera permission. Please, enable it in the settings.", _sm.Back, OpenSettingsClicked);
        }

        protected void OpenSettingsClicked()
        {
            _sm.Back();
        }

        private IEnumerator CheckGeolocationAndTetheringCor()
        {
            while (true)
            {
                yield return _waiter;
                CheckGeolocationAndTethering();
            }
        }

        /// <summary>
        /// Location is checked before tethering; either problem leaves the state and explains why
        /// in a popup.
        /// </summary>
        private void CheckGeolocationAndTethering()
        {
            if (!Input.location.isEnabledByUser)
            {
                _sm.Back();
                _sm.GotIt_Popup.Open("Location Services Disabled.\nTo ensure accurate AR tracking, please enable Location Services in your iPhone settings.");
                return;
            }

            if (IsUsingTethering())
            {
                _sm.Back();
                _sm.GotIt_Popup.Open("Unstable AR Tracking Detected.\nAR performance may be reduced when using a Personal Hotspot.\nPlease switch to a regular Wi-Fi network or mobile data for proper tracking.");
                return;
            }
        }
        /// <summary>
        /// Case-insensitive name match: any interface whose name or description contains "bridge"
        /// or "tether" counts as tethering.
        /// </summary>
        private bool IsUsingTethering()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var iface in interfaces)
            {
                string name = iface.Name.ToLower();
                string desc = iface.Description.ToLower();

                if (name.Contains("bridge") || name.Contains("tether") ||
                    desc.Contains("bridge") || desc.Contains("tether"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
