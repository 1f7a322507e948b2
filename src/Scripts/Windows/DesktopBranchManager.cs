/*
 * Receives Windows deep-link results as JSON, unwraps the nested 'data' object, and turns a
 * clicked link into control parameters plus a universal object carrying the click timestamp, then
 * hands both to the base class's DispatchDeepLink. Start runs the base setup, caches the desktop
 * state machine, then subscribes to the bridge and opens a session with the cold-start URI.
 * OnDestroy unsubscribes and OnApplicationQuit shuts the bridge down. The remaining overrides
 * route the base class's auth, popup and navigation hooks to the state machine and its
 * AuthManager.
 */
using App;
using App.BranchWindows;
using Firebase.Auth;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Desktop
{
    public class DesktopBranchManager : BranchManagerBase
    {
        private DesktopStateMachine _sm;

        private void Start()
        {
            base.Start();

            // _sm is cached before InitWindowsBranch opens the session, because the overrides
            // below all dereference it.
            _sm = DesktopStateMachine.Instance;

            InitWindowsBranch();
        }

        // ---------- Windows SDK wiring ----------

        public void HandleWindowsDeepLink(string sdkJson)
        {
            // Null or empty payloads are logged and dropped before any parsing.
            if (string.IsNullOrEmpty(sdkJson))
            {
                Debug.Log("[BRANCH] Windows deep link: empty payload.");
                return;
            }

            Dictionary<string, object> payload = ExtractWindowsDeepLinkPayload(sdkJson);
            if (payload == null)
                return;

            // Only payloads whose '+clicked_branch_link' parses as true go on. A boolean true
            // becomes "True" and parses, while a missing or null value, or text such as "yes",
            // counts as false and the open is ignored.
            if (!GetBool(payload, "+clicked_branch_link"))
            {
                if (showDebugs)
                    Debug.Log("[BRANCH] Windows: not a Branch link open, ignoring.");
                return;
            }

            // Only these four keys are copied, as strings, and absent or null ones are left out of
            // controlParams instead of being stored empty.
            BranchLinkProperties linkProperties = new BranchLinkProperties();
            CopyIfPresent(payload, linkProperties.controlParams, "token");
            CopyIfPresent(payload, linkProperties.controlParams, "action");
            CopyIfPresent(payload, linkProperties.controlParams, "use_jwt");
            CopyIfPresent(payload, linkProperties.controlParams, "remember");

            BranchUniversalObject buo = new BranchUniversalObject();
            // The click timestamp is kept as string custom metadata, again only when present and
            // non-null.
            if (payload.TryGetValue("+click_timestamp", out object click_timestamp) && click_timestamp != null)
                buo.metadata.AddCustomMetadata("+click_timestamp", click_timestamp.ToString());

            DispatchDeepLink(buo, linkProperties);
        }

        /// <summary>
        /// The SDK envelope is a JSON object whose 'data' field holds the link payload as a JSON
        /// string, so it is deserialized a second time. For example {"data":"{\"token\":\"x\"}"}
        /// yields a dictionary with token. It returns null with a warning when the envelope isn't
        /// an object, 'data' is missing or not a string, or the inner text isn't an object.
        /// </summary>
        private Dictionary<string, object> ExtractWindowsDeepLinkPayload(string sdkJson)
        {
            Dictionary<string, object> envelope = BranchThirdParty_MiniJSON.Json.Deserialize(sdkJson) as Dictionary<string, object>;
            if (envelope == null)
            {
                Debug.LogWarning($"[BRANCH] Windows deep link: unparseable payload: {sdkJson}");
                return null;
            }

            Dictionary<string, object> payload = null;
            if (envelope.TryGetValue("data", out object dataValue))
            {
                if (dataValue is string dataJson)
                    payload = BranchThirdParty_MiniJSON.Json.Deserialize(dataJson) as Dictionary<string, object>;
            }

            if (payload == null)
                Debug.LogWarning($"[BRANCH] Windows deep link: no nested 'data' payload: {sdkJson}");

            return payload;
        }

        /// <summary>
        /// An existing entry for key in dst is overwritten, and null source values are skipped.
        /// </summary>
        private static void CopyIfPresent(Dictionary<string, object> src, Dictionary<string, string> dst, string key)
        {
            if (src.TryGetValue(key, out object value) && value != null)
                dst[key] = value.ToString();
        }

        private static bool GetBool(Dictionary<string, object> src, string key) =>
            src.TryGetValue(key, out object value) && value != null && bool.TryParse(value.ToString(), out bool result) && result;

        private void InitWindowsBranch()
        {
            // A secondary instance skips all bridge wiring, so it neither subscribes nor opens a
            // session.
            if (BranchWindowsBootstrap.IsSecondaryInstance)
                return;

            BranchData branchData = Resources.Load<BranchData>("BranchData");

            // Handlers are attached before Init and OpenSession so results raised while the
            // session opens reach them.
            BranchWindowsBridge.DeepLinkResolved += HandleWindowsDeepLink;
            BranchWindowsBridge.DeepLinkFailed += OnWindowsBranchError;
            // If the BranchData resource can't be loaded, Init receives an empty key instead of
            // throwing on a null asset.
            BranchWindowsBridge.Init(branchData != null ? branchData.liveBranchKey : string.Empty, Application.version);
            BranchWindowsBridge.OpenSession(BranchWindowsBootstrap.ColdStartUri);
        }

        private void OnWindowsBranchError(string message) =>
            Debug.Log($"[BRANCH] Windows session error: {message}");

        private void OnDestroy()
        {
            // The bridge events are static, so without this the destroyed component would stay
            // subscribed.
            BranchWindowsBridge.DeepLinkResolved -= HandleWindowsDeepLink;
            BranchWindowsBridge.DeepLinkFailed -= OnWindowsBranchError;
        }

        private void OnApplicationQuit() =>
            BranchWindowsBridge.Shutdown();

        // ---------- Hooks (BranchManagerBase) ----------

        protected override IEnumerator LogOutAndCreateUserCor(string token)
        {
            // The salesperson settings state is entered and the loading screen shown, and the
            // half-second wait runs before logging out. The callback then either redeems the token
            // as an invite in a coroutine or stores it as FirebaseToken and signs in with it,
            // depending on UseJwt.
            _sm.ChangeState(_sm.salespersonUserSettingsState);

            AppManager.SetLoadingScreen(true);
            yield return new WaitForSeconds(.5f);

            // Log out to use the invitation token, create a new user, and set it as the current user
            _sm.salespersonUserSettingsState.StartLogOut(() =>
            {
                if (UseJwt)
                {
                    StartCoroutine(RedeemInviteTokenCor(token));
                }
                else
                {
                    FirebaseToken = token;
                    CreateAndSignInWithToken(FirebaseToken);
                }
            });
        }

        /// <summary>
        /// Coroutines handed to the base run on the state machine's MonoBehaviour, so their
        /// lifetime follows it and not this component.
        /// </summary>
        protected override void StartCoroutineOnStateMachine(IEnumerator routine) => _sm.StartCoroutine(routine);

        protected override bool AutologinFinished => DesktopLoadingState.AutologinFinished;

        protected override User CurrentUser => _sm.AuthManager.User;
        protected override FirebaseUser CurrentFirebaseUser => _sm.AuthManager.FirebaseUser;
        protected override void SetRememberCredentials(bool remember) => _sm.AuthManager.RememberUserCredentials = remember;

        protected override IEnumerator LoginAndRegisterWithToken(string token, Action<User> onComplete, Action<string> onError) =>
            _sm.AuthManager.LoginAndRegisterWithToken(token, onComplete, onError);

        protected override IEnumerator LoginWithCustomToken(string token, Action<User> onComplete, Action<string> onError, bool showLoadingScreen) =>
            _sm.AuthManager.LoginWithCustomToken(token, onComplete, onError, showLoadingScreen);

        protected override void CreateUserWithInvitation(Invitation inv, Action<User> onComplete, Action<string> onError, bool useCurrentUserId) =>
            _sm.AuthManager.CreateUserWithInvitation(inv, onComplete, onError, useCurrentUserId);

        protected override IEnumerator DeleteAccount(Action onComplete, Action<string> onError, bool showLoadingScreen) =>
            _sm.AuthManager.DeleteAccount(onComplete, onError, showLoadingScreen);

        protected override void SignOutAuth() => _sm.AuthManager.SignOut();

        protected override void ShowErrorPopup(string message) => _sm.Popup_ErrorMessagePopup.Display(message);
        protected override void ShowSuccessPopup(string message) => _sm.Popup_SuccessMessagePopup.Display(message);
        protected override void ResetHomeStates() => _sm.ResetHomeStates();

        protected override void GoToHomeState(bool checkIfEmailIsVerified, bool checkIfPasswordWasSet) =>
            _sm.GoToHomeState(checkIfEmailIsVerified, checkIfPasswordWasSet);

        /// <summary>
        /// Logged-out home goes straight to homeState, without the email and password checks
        /// GoToHomeState takes.
        /// </summary>
        protected override void GoToLoggedOutHomeState() => _sm.ChangeState(_sm.homeState);
    }
}
