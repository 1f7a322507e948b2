/*
 * Shows a salesperson's profile screen within the app state machine. Enter reads the salesperson
 * id, enables the canvas, wires the back, phone and email buttons, and starts a coroutine that
 * fetches the user. On success the user is stored and Display fills the labels; on failure the
 * machine goes back. Exit disables the canvas and removes the same listeners Enter added. Clear
 * drops the cached user, so a later Display shows empty labels.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CustomerProjectOverviewSalesProfileState : Aldalix.FiniteStateMachine.State
{
    private App.AppStateMachine _sm;
    private string _salespersonId;
    private App.User _salesperson;
    private bool _showBackButton;

    public CustomerProjectOverviewSalesProfileState(App.AppStateMachine stateMachine) : base("CustomerProjectOverviewSalesProfileState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Validate has already ensured the first parameter is a string. A second parameter, when
        // given, must be a bool; with only the id, the back button is shown.
        _salespersonId = parameters[0] as string;
        _showBackButton = parameters.Length >= 2 ? (bool)parameters[1] : true;

        _sm.CustomerProjectOverviewSalesProfile_Canvas.enabled = true;

        // These listeners are added on every Enter and removed in Exit, so each entry wires each
        // handler exactly once.
        _sm.CustomerProjectOverviewSalesProfile_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.CustomerProjectOverviewSalesProfile_Button_Phone.onClick.AddListener(OnClickPhoneClicked);
        _sm.CustomerProjectOverviewSalesProfile_Button_Email.onClick.AddListener(OnButtonSendEmailClicked);

        _sm.CustomerProjectOverviewSalesProfile_Button_Back.gameObject.SetActive(_showBackButton);
        App.User user = new App.User(_salespersonId);
        // The fetch is asynchronous. Until its callback runs, _salesperson can be null, and the
        // phone and email buttons show an error popup instead of opening anything.
        _sm.StartCoroutine(user.GetWithTask<App.User>(OnGetSalespersonSuccess, OnGetSalespersonFailure));
    }

    public override void Exit()
    {
        base.Exit();

        _sm.CustomerProjectOverviewSalesProfile_Canvas.enabled = false;

        _sm.CustomerProjectOverviewSalesProfile_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerProjectOverviewSalesProfile_Button_Phone.onClick.RemoveListener(OnClickPhoneClicked);
        _sm.CustomerProjectOverviewSalesProfile_Button_Email.onClick.RemoveListener(OnButtonSendEmailClicked);
    }

    public override bool Validate()
    {
        // Only the id parameter is checked here; the optional bool flag is not.
        if (parameters.Length == 0) return false;
        if (!(parameters[0] is string)) return false;

        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.CustomerProjectOverviewSalesProfile_Label_Name.text = _salesperson != null ? _salesperson.FullNameOrEmail : "";
        _sm.CustomerProjectOverviewSalesProfile_Label_Title.text = _salesperson != null ? _salesperson.JobTitleOrDefault : "";
        _sm.CustomerProjectOverviewSalesProfile_Label_Email.text = _salesperson != null ? _salesperson.Email : "";
        // PhoneNumber is an object rather than a string, so it is null-checked separately before
        // ToString.
        _sm.CustomerProjectOverviewSalesProfile_Label_Phone.text = _salesperson != null && _salesperson.PhoneNumber != null ? _salesperson.PhoneNumber.ToString(): "";
   }

    public override void Clear()
    {
        base.Clear();
        _salesperson = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonSendEmailClicked()
    {
        if (_salesperson == null || string.IsNullOrEmpty(_salesperson.Email))
        {
            const string message = "Could not send email. Could not find email.";
            _sm.Popup_ErrorMessagePopup.Display(message, 3);
            Debug.LogError(message);
            return;
        }

        App.UrlOpener.Open(string.Concat("mailto:", _salesperson.Email));
    }

    private void OnClickPhoneClicked()
    {
        if (_salesperson == null || _salesperson.PhoneNumber == null)
        {
            const string message = "Could not not find phone number.";
            _sm.Popup_ErrorMessagePopup.Display(message, 3);
            Debug.LogError(message);
            return;
        }

        // Dials with the numeric-only string rather than the display form shown in the label.
        App.UrlOpener.Open(string.Concat("tel://", _salesperson.PhoneNumber.GetNumericalString()));
    }

    private void OnGetSalespersonSuccess(App.User user)
    {
        _salesperson = user;
        Display();
    }

    private void OnGetSalespersonFailure(string error)
    {
        // The error text is neither shown nor logged; the screen is simply left.
        _sm.Back();
    }
}
