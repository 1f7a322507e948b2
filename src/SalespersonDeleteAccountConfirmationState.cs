/*
 * Confirms and carries out deactivation of the signed-in account. On entry the confirmation canvas
 * opens, along with a password popup asking the user to sign in again; cancelling, or an error
 * during reauthentication, returns to the previous state. The delete button fetches every User
 * record that shares the current FirebaseUserId and archives them one at a time through the
 * Firebase functions manager. If nothing failed, it then shows a popup that signs out and returns
 * home. GainUserRelatedData and DeleteAll collect a user's activities, calls and invitations and
 * delete them together with the current user record and auth account.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using static Aldalix.UniTaskUtility;

public class SalespersonDeleteAccountConfirmationState : State
{
    AppStateMachine _sm;

    /// <summary>
    /// Buffers for records gathered per user; Clear empties all of them, so a later visit starts
    /// empty.
    /// </summary>
    List<Activity> activities = new List<Activity>();
    List<Call> calls = new List<Call>();
    List<Invitation> invitations = new List<Invitation>();
    List<Message> messages = new List<Message>();
    List<Product> products = new List<Product>();
    List<Project> projects = new List<Project>();
    List<SharedFile> sharedFiles = new List<SharedFile>();
    /// <summary>
    /// Company Ids already sent for archiving, used to skip users whose company has been handled.
    /// </summary>
    List<string> companies = new List<string>();

    public SalespersonDeleteAccountConfirmationState(AppStateMachine stateMachine) : base("SalespersonDeleteAccountConfirmationState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonViewsDeleteConfirmation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsDeleteConfirmation_Button_Delete.onClick.AddListener(OnButtonDeleteClicked);
        _sm.SalespersonViewsDeleteConfirmation_Button_Cancel.onClick.AddListener(OnButtonBackClicked);

        _sm.SalespersonViewsDeleteConfirmation_Canvas.enabled = true;

        // Cancel goes back. The confirm action reauthenticates with the entered value and
        // password, hiding the loading screen on success and going back on error.
        _sm.Popup_ConfirmationPopup_TitleInputPassword.Display(
            true,
            false,
            "Cancel",
            "Login",
            "You must sign-in again in order to deactivate your account",
            "",
            "",
            () => _sm.Back(),
            null,
            (string value, string password) =>
            {
                _sm.StartCoroutine(_sm.AuthManager.Reauthenticate(value, password, () => AppManager.SetLoadingScreen(false), (error) => _sm.Back()));
            },
            false);
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        // Pending queued tasks are stopped before the listeners are removed and the canvas hidden.
        StopRun(_sm);

        base.Exit();

        _sm.SalespersonViewsDeleteConfirmation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsDeleteConfirmation_Button_Delete.onClick.RemoveListener(OnButtonDeleteClicked);
        _sm.SalespersonViewsDeleteConfirmation_Button_Cancel.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsDeleteConfirmation_Canvas.enabled = false;
    }
    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

    }
    public override void Clear()
    {
        base.Clear();

        activities.Clear();
        projects.Clear();
        calls.Clear();
        sharedFiles.Clear();
        messages.Clear();
        invitations.Clear();
        products.Clear();
        companies.Clear();
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }

    void OnButtonDeleteClicked()
    {
        ArchiveAll();
    }
    /// <summary>
    /// The query returns every User record whose FirebaseUserId matches the signed-in user. A
    /// lookup error is shown in a popup and the loading screen is hidden.
    /// </summary>
    void ArchiveAll()
    {
        // User and its company and all user and company data are archived.
        User tempUser = new User();
        _sm.StartCoroutine(tempUser.GetAllWithTask<User>((users) => {
            _sm.StartCoroutine(ArchiveUsersAndCompanies(users));
        }, (error) =>
        {
            _sm.Popup_ErrorMessagePopup.Display(error);
            AppManager.SetLoadingScreen(false);
        }, _sm.AuthManager.User.FirebaseUserId, "FirebaseUserId"));
    }
    IEnumerator ArchiveUsersAndCompanies(List<User> users)
    {
        // done starts true so the first user goes ahead at once. Each archive call sets it false
        // and its callbacks set it back, so the loop waits for one request before starting the
        // next.
        bool done = true;
        bool failed = false;
        foreach (User user in users)
        {
            while (!done)
            {
                yield return null;
            }

            if (!user.IsArchived)
            {

                // An admin salesperson archives the whole company and records its Id. Any other
                // user is archived alone unless an earlier admin in the list already recorded its
                // company. Example: an admin of company C followed by a customer of C leaves the
                // customer skipped, while the reverse order makes both calls.
                if (user.UserType == User.UserTypes.Salesperson && user.UserRole == User.UserRoles.Admin)
                {
                    companies.Add(user.CompanyId);
                    done = false;
                    _sm.FirebaseFunctionsManager.ArchiveCompanyData(user.CompanyId, () =>
                    {
                        done = true;
                    }, (error) =>
                    {
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        // A failure shows its error but does not stop the loop; the remaining
                        // users are still archived.
                        failed = true;
                        done = true;
                    });
                }
                else if (!companies.Contains(user.CompanyId))
                {
                    done = false;
                    _sm.FirebaseFunctionsManager.ArchiveUserData(user.Id, () =>
                    {
                        done = true;
                    }, (error) =>
                    {
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        failed = true;
                        done = true;
                    });
                }
            }
        }

        // Waits for the last request to finish before the loading screen is hidden.
        while (!done)
        {
            yield return null;
        }

        AppManager.SetLoadingScreen(false);

        // On any failure the success popup, sign-out and return home are skipped, leaving the user
        // on this screen.
        if (failed)
            yield break;

        _sm.GotIt_Popup.Open("All your profiles have been deactivated", () =>
        {
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        });
    }

    /// <summary>
    /// Queues lookups for the user's activities and calls, keyed by the salesperson or customer
    /// side according to UserType, plus invitations with the user as inviter. A user of another
    /// type gets only the invitation lookup, and the null failure callbacks mean an error adds
    /// nothing.
    /// </summary>
    void GainUserRelatedData(User user)
    {
        // Get activities.
        Activity activity = new();
        if (user.UserType == User.UserTypes.Salesperson)
        {
            AddToList(activity.GetAllWithTask<Activity>((List<Activity> activities) =>
            {
                this.activities.AddRange(activities);
            }, null, user.Id /* Ignoring security warning intentionally. */, "SalespersonId"));
        }
        if (user.UserType == User.UserTypes.Customer)
        {
            AddToList(activity.GetAllWithTask<Activity>((List<Activity> activities) =>
            {
                this.activities.AddRange(activities);
            }, null, user.Id /* Ignoring security warning intentionally. */, "CustomerId"));
        }

        // Get calls.
        Call call = new();
        if (user.UserType == User.UserTypes.Salesperson)
        {
            AddToList(call.GetAllWithTask<Call>((List<Call> calls) =>
            {
                this.calls.AddRange(calls);
            }, null, user.Id /* Ignoring security warning intentionally. */, "CalleeId"));
        }
        if (user.UserType == User.UserTypes.Customer)
        {
            AddToList(call.GetAllWithTask<Call>((List<Call> calls) =>
            {
                this.calls.AddRange(calls);
            }, null, user.Id /* Ignoring security warning intentionally. */, "CallerId"));
        }

        // Get invites.
        Invitation invitation = new();
        AddToList(invitation.GetAllWithTask<Invitation>((List<Invitation> invitations) =>
        {
            this.invitations.AddRange(invitations);
        }, null, user.Id /* Ignoring security warning intentionally. */, "InviterId"));
    }

    IEnumerator DeleteAll()
    {
        // Waits for the end of the frame before queuing deletes for everything in the collected
        // lists.
        yield return new WaitForEndOfFrame();

        // Delete all user related data.
        activities.ForEach((activity) =>
        {
            AddToList(activity.DeleteFromDbWithTask());
        });
        calls.ForEach((call) =>
        {
            AddToList(call.DeleteFromDbWithTask());
        });
        invitations.ForEach((invitation) =>
        {
            AddToList(invitation.DeleteFromDbWithTask());
        });

        // Delete the user, then delete auth.
        AddToList(_sm.AuthManager.User.DeleteFromDbWithTask());
        AddToList(_sm.AuthManager.DeleteAccount());

        yield return new WaitForEndOfFrame();

        WaitAllInSequence(_sm, () =>
        {
            _sm.AuthManager.SignOut();
            AppManager.SetLoadingScreen(false);
            _sm.ChangeState(_sm.homeState);
        }).Forget();
    }
}
