/*
 * Runs the customer settings screen as a state of the app state machine. Entering shows the
 * settings canvas, subscribes a handler to each button and resets the scrollbar; exiting hides the
 * canvas and unsubscribes the same handlers. Most buttons switch to another state, Back returns
 * through the machine's Back, and Logout asks for confirmation before a sign-out chain runs:
 * device-token removal, then local cleanup and the switch to the home state. Widgets are read
 * through virtual properties so subclasses can point the same logic at other views.
 */
using App;
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;

public class CustomerSettingsState : State
{
    private AppStateMachine _sm;

    /// <summary>
    /// Each property reads the machine on every access, so overriding one swaps which widget Enter
    /// and Exit touch; the permissions button comes from the CallRecording field.
    /// </summary>
    protected virtual Canvas SettingsCanvas => _sm.CustomerViewsSettings_Canvas;
    protected virtual Button Button_ProfileInformation => _sm.CustomerViewsSettings_Button_ProfileInformation;
    protected virtual Button Button_Permissions => _sm.CustomerViewsSettings_Button_CallRecording;
    protected virtual Button Button_Notification => _sm.CustomerViewsSettings_Button_Notification;
    protected virtual Button Button_TermsOfUse => _sm.CustomerViewsSettings_Button_TermsOfUse;
    protected virtual Button Button_PrivacyPolicy => _sm.CustomerViewsSettings_Button_PrivacyPolicy;
    protected virtual Button Button_Logout => _sm.CustomerViewsSettings_Button_Logout;
    protected virtual Button Button_Back => _sm.CustomerViewsSettings_Button_Back;
    protected virtual Scrollbar Scrollbar => _sm.CustomerViewsSettings_Scrollbar;

    public CustomerSettingsState(AppStateMachine stateMachine, string name = "CustomerSettingsState") : base(name, stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        SettingsCanvas.enabled = true;
        
        Button_ProfileInformation.onClick.AddListener(OnProfileInformationClick);
        Button_Notification.onClick.AddListener(OnNotificationInformationClick);
        Button_TermsOfUse.onClick.AddListener(OnTermsOfUseClick);
        Button_PrivacyPolicy.onClick.AddListener(OnPrivacyPolicyClick);
        Button_Logout.onClick.AddListener(OnLogoutClick);
        Button_Back.onClick.AddListener(OnButtonBackClicked);
        Button_Permissions.onClick.AddListener(OnCallRecordingClick);

        // Resets the scroll position to 1, one end of the 0 to 1 range, on every entry instead of
        // keeping the last position.
        Scrollbar.value = 1;

    }

    public override void Exit()
    {
        base.Exit();

        SettingsCanvas.enabled = false;

        // Removing the same handlers keeps subscriptions from piling up: without this, each
        // re-entry would add another copy and one click would change state several times.
        Button_ProfileInformation.onClick.RemoveListener(OnProfileInformationClick);
        Button_Notification.onClick.RemoveListener(OnNotificationInformationClick);
        Button_TermsOfUse.onClick.RemoveListener(OnTermsOfUseClick);
        Button_PrivacyPolicy.onClick.RemoveListener(OnPrivacyPolicyClick);
        Button_Logout.onClick.RemoveListener(OnLogoutClick);
        Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        Button_Permissions.onClick.RemoveListener(OnCallRecordingClick);
    }

    protected virtual void OnProfileInformationClick()
    {
        _sm.ChangeState(_sm.customerProfileInformation);
    }

    protected virtual void OnNotificationInformationClick()
    {
        _sm.ChangeState(_sm.customerNotifications);
    }

    protected virtual void OnTermsOfUseClick()
    {
        _sm.ChangeState(_sm.customerTermsOfUse);
    }

    protected virtual void OnPrivacyPolicyClick()
    {
        _sm.ChangeState(_sm.customerPrivacyPolicy);
    }

    protected virtual void OnCallRecordingClick()
    {
        _sm.ChangeState(_sm.permissionsSettingsState);
    }

    protected virtual void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnLogoutClick()
    {
        // Nothing logs out here; the popup's onCancelPress callback is what calls StartLogOut.
        _sm.Popup_ConfirmationPopup_Title.Display(
            top: false,
            bottom: true,
            topString: "Log out",
            bottomString: "Cancel",
            content: "Are you sure that you want to log out?",
            onCancelPress: () =>
            {
                StartLogOut();
            });
    }

    public void StartLogOut(System.Action onLogout = null)
    {
        // Both the success and failure callbacks end in LogOut, so sign-out continues even when
        // the device token can't be removed, and onLogout is forwarded either way.
        _sm.FirebaseCloudMessagingManager.RemoveDevice(
            () => LogOut(onLogout),
            (exception) => OnFailure(exception, onLogout)
        );
    }

    private void LogOut(System.Action onLogout = null)
    {
        _sm.ARManager.ClearUserData();
        _sm.ResetHomeStates();
        _sm.AuthManager.RememberUserCredentials = false;
        _sm.AuthManager.SignOut();
        _sm.ChangeState(_sm.homeState);
        AppManager.SetLoadingScreen(false);
        // The optional callback isn't run inline; it runs on the machine's coroutine 0.1 seconds
        // after the switch to the home state.
        if (onLogout != null) _sm.StartCoroutine(HandleLogoutPostAction(onLogout));
    }

    private System.Collections.IEnumerator HandleLogoutPostAction(System.Action onLogout)
    {
        yield return new WaitForSeconds(0.1f);
        onLogout?.Invoke();
    }

    private void OnFailure(string exception, System.Action onFailure = null)
    {
        Debug.LogWarning("[FCM] Failed to remove device token: " + exception);
        LogOut(onFailure);
    }
}
