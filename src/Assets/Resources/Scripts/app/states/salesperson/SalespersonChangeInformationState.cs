/*
 * Screen state where a salesperson edits their first and last name. Enter shows the canvas, hooks
 * the button and input listeners and fills the inputs from the signed-in user, and Exit hides the
 * canvas and unhooks the same listeners. Every edit reruns Display, which enables Save only when
 * both trimmed names are non-blank. Saving writes the trimmed names to the database. Then, if a
 * sender identity exists for the user's email, its name is updated before the screen returns to
 * the previous state.
 */
using App;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

public class SalespersonChangeInformation : State
{
    private AppStateMachine _sm; //state machine is mainly used to reference the script that stores all the screens. ie. our app state machine

    public SalespersonChangeInformation(AppStateMachine stateMachine) : base("SalespersonChangeInformation", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonViewsChangeInformation_Canvas.enabled = true;

        // Listeners are added on each Enter and removed in Exit; without the matching removal,
        // re-entering the screen would register the handlers again and each click or edit would
        // fire them more than once.
        _sm.SalespersonViewsChangeInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsChangeInformation_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);
        _sm.SalespersonViewsChangeInformation_Input_FirstName.onValueChanged.AddListener(OnFirstNameChanged);
        _sm.SalespersonViewsChangeInformation_Input_LastName.onValueChanged.AddListener(OnLastNameChanged);

        // The inputs are filled after the change listeners are attached, so the screen starts from
        // the user's stored names.
        _sm.SalespersonViewsChangeInformation_Input_FirstName.text = _sm.AuthManager.User.FirstName;
        _sm.SalespersonViewsChangeInformation_Input_LastName.text = _sm.AuthManager.User.LastName;

        // Called directly so the Save button state matches the prefilled names even when assigning
        // the text raised no change event.
        Display();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsChangeInformation_Canvas.enabled = false;

        _sm.SalespersonViewsChangeInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsChangeInformation_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
        _sm.SalespersonViewsChangeInformation_Input_FirstName.onValueChanged.RemoveListener(OnFirstNameChanged);
        _sm.SalespersonViewsChangeInformation_Input_LastName.onValueChanged.RemoveListener(OnLastNameChanged);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        // Whitespace-only input counts as empty: a first name of only spaces disables Save even
        // when the last name is filled.
        if (_sm.SalespersonViewsChangeInformation_Input_FirstName.text.Trim() == "" || _sm.SalespersonViewsChangeInformation_Input_LastName.text.Trim() == "")
            _sm.SalespersonViewsChangeInformation_Button_SaveChanges.interactable = false;
        else
            _sm.SalespersonViewsChangeInformation_Button_SaveChanges.interactable = true;
    }

    public override void Clear()
    {
        base.Clear();
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnSaveChangesClicked()
    {
        // Rebuilds the full name by trimming both inputs, dropping blank parts and joining them
        // with a single space, so "Ana " and " Li" become "Ana Li"; if that equals the user's
        // current FullName, nothing is written and the screen just goes back.
        if(string.Join(" ", new string[] { _sm.SalespersonViewsChangeInformation_Input_FirstName.text.Trim(), _sm.SalespersonViewsChangeInformation_Input_LastName.text.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())).Equals(_sm.AuthManager.User.FullName))
        {
            _sm.Back();
            AppManager.SetLoadingScreen(false);
            return;
        }

        // The trimmed names are sent to the database; the callback runs once that update reports
        // success, and only then is the local user object changed.
        _sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>()
        {
            {"FirstName", _sm.SalespersonViewsChangeInformation_Input_FirstName.text.Trim()},
            {"LastName", _sm.SalespersonViewsChangeInformation_Input_LastName.text.Trim() },
        },
            () =>
            {
                _sm.AuthManager.User.FirstName = _sm.SalespersonViewsChangeInformation_Input_FirstName.text;
                _sm.AuthManager.User.LastName = _sm.SalespersonViewsChangeInformation_Input_LastName.text;

                // Looks up the sender identity for the user's email through BoldSignManager; only
                // when one is found is its name updated to the new FullName, and the screen goes
                // back after that update completes, otherwise it goes back right away.
                _sm.StartCoroutine(BoldSignManager.instance.GetSenderIdentity(_sm.AuthManager.User.Email,(BoldSign.Model.SenderIdentityViewModel senderIdentityViewModel) =>
                {
                    if(senderIdentityViewModel != null)
                    {
                        _sm.StartCoroutine(BoldSignManager.instance.UpdateSenderIdentity(_sm.AuthManager.User.Email, _sm.AuthManager.User.FullName,() =>
                        {
                            _sm.Back();
                            AppManager.SetLoadingScreen(false);
                        }));
                    }
                    else
                    {
                        _sm.Back();
                        AppManager.SetLoadingScreen(false);
                    }

                }));
            });
    }

    private void OnFirstNameChanged(string value)
    {
        Display();
    }

    private void OnLastNameChanged(string value)
    {
        Display();
    }
}
