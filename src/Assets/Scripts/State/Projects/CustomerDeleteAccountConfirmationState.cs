/*
 * Shows the account-deactivation confirmation screen, first asking the user to sign in again
 * through a password popup. When Delete is pressed, it loads every user record tied to the
 * signed-in Firebase account and archives them through cloud functions, one call at a time. On
 * success it signs out and returns to the home state. A second path (OnButtonDeleteClicked, then
 * DeleteAll) queues fetches into the list fields and then queues deletes of those records, the
 * user record and the auth account. Enter wires the buttons and Exit unwires them and stops queued
 * task runs.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Cysharp.Threading.Tasks;
using Aldalix;
using EnhancedUI.EnhancedScroller;
using DG.Tweening;
using System;
using Aldalix.FiniteStateMachine;

public class CustomerDeleteAccountConfirmationState : State
{
    /// <summary>
    /// Shared state machine holding the UI widgets, managers and navigation used by every method
    /// here.
    /// </summary>
    private App.AppStateMachine _sm;

    /// <summary>
    /// Record lists filled by fetch callbacks and later walked by DeleteAll; OnButtonDeleteClicked
    /// replaces them, while GainUserRelatedData appends to them.
    /// </summary>
    List<App.Activity> activities = new List<App.Activity>();
    List<App.Project> projects = new List<App.Project>();
    List<App.Call> calls = new List<App.Call>();
    List<App.SharedFile> sharedFiles = new List<App.SharedFile>();
    List<App.Message> messages = new List<App.Message>();
    List<App.Product> products = new List<App.Product>();
    List<App.Invitation> invitations = new List<App.Invitation>();

    /// <summary>
    /// Company ids already sent for company-wide archiving, used to skip individual archiving of
    /// those companies' employees.
    /// </summary>
    List<string> companies = new List<string>();

    public CustomerDeleteAccountConfirmationState(App.AppStateMachine stateMachine) : base("CustomerDeleteAccountConfirmationState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.CustomerViewsDeleteConfirmation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        // Delete runs the archive flow (ArchiveAll), not OnButtonDeleteClicked.
        _sm.CustomerViewsDeleteConfirmation_Button_Delete.onClick.AddListener(ArchiveAll);
        _sm.CustomerViewsDeleteConfirmation_Button_Cancel.onClick.AddListener(OnButtonBackClicked);
        _sm.CustomerViewsDeleteConfirmation_Canvas.enabled = true;

        // Cancelling the sign-in popup leaves the state, and a failed reauthentication does too; a
        // successful one only hides the loading screen so the confirmation canvas stays usable.
        _sm.Popup_ConfirmationPopup_TitleInputPassword.Display(
            true, false, "Cancel", "Login",
            "You must sign-in again in order to deactivate your account", "", "",
            () => {
                _sm.Back();
            },
            null,
            (value, password) => {
                _sm.StartCoroutine(
                    _sm.AuthManager.Reauthenticate(
                        value, password,
                        () => { App.AppManager.SetLoadingScreen(false); },
                        (error) => { _sm.Back(); },
                        true
                    )
                );
            },
            false
        );
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        // Halts UniTask work queued on the state machine before the screen is torn down.
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        // Listeners are removed so a later Enter does not add a second copy and fire each handler
        // twice.
        _sm.CustomerViewsDeleteConfirmation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsDeleteConfirmation_Button_Delete.onClick.RemoveListener(ArchiveAll);
        _sm.CustomerViewsDeleteConfirmation_Button_Cancel.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsDeleteConfirmation_Canvas.enabled = false;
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
        // Resets the collected record lists and company ids so a later pass does not reuse them.
        base.Clear();

        activities.Clear();
        projects.Clear();
        calls.Clear();
        sharedFiles.Clear();
        messages.Clear();
        companies.Clear();
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }

    void ArchiveAll()
    {
        // An empty User serves only as the query object; the lookup matches the FirebaseUserId
        // field against the signed-in user's id, returning every profile record under that
        // sign-in.
        App.User user = new App.User();

        _sm.StartCoroutine(
            user.GetAllWithTask<App.User>(
                (users) => {
                    _sm.StartCoroutine(ArchiveUsersAndCompanies(users));
                },
                (error) => {

                    _sm.Popup_ErrorMessagePopup.Display(error);
                    App.AppManager.SetLoadingScreen(false);
                },
                _sm.AuthManager.User.FirebaseUserId, "FirebaseUserId"
            )
        );
    }

    IEnumerator ArchiveUsersAndCompanies(List<App.User> users)
    {
        // done starts true so the first user does not wait; each archive call sets it false and
        // its callbacks set it true, keeping at most one call in flight.
        bool done = true;
        bool failed = false;

        foreach (App.User user in users)
        {
            while (!done) {
                yield return null;
            }

            // Already archived records are skipped entirely.
            if (!user.IsArchived)
            {
                if (
                    user.UserType == App.User.UserTypes.Salesperson &&
                    user.UserRole == App.User.UserRoles.Admin
                ) {
                    // It's a company admin account. Delete all company related data, which includes the users too.
                    companies.Add(user.CompanyId);
                    // The company id is recorded before the call returns, so later employees of
                    // that company are skipped even if this archive fails.
                    done = false;
                    _sm.FirebaseFunctionsManager.ArchiveCompanyData(
                        user.CompanyId,
                        () => { done = true; },
                        (error) => {
                            _sm.Popup_ErrorMessagePopup.Display(error);
                            failed = true;
                            done = true; ;
                        },
                        true
                    );
                } 
                else if (
                    !companies.Contains(user.CompanyId)
                ) {
                    // It's a company employee account. Delete only this user.
                    // In this case company admin is not being archived.
                    done = false;
                    _sm.FirebaseFunctionsManager.ArchiveUserData(
                        user.Id,
                        () => { done = true; },
                        (error) => {
                            _sm.Popup_ErrorMessagePopup.Display(error);
                            failed = true;
                            done = true;
                        },
                        true
                    );
                }
            }
        }

        // Waits for the last outstanding archive call, which the loop itself never waits on.
        while (!done) {
            yield return null;
        }

        // The loading screen is hidden either way; on failure the error popup has already been
        // shown and the user stays on this screen.
        App.AppManager.SetLoadingScreen(false);

        if (failed) {
            yield break;
        }

        // Sign-out and the return home happen only after the user dismisses the success popup.
        _sm.GotIt_Popup.Open("All your profiles have been deactivated", () => {
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        });
    }

    /// <summary>
    /// Queues five fetches, each filtered by the current user's record Id on a different field;
    /// each callback replaces its list. WaitAllInSequence runs the queued tasks and then starts
    /// DeleteAll.
    /// </summary>
    void OnButtonDeleteClicked()
    {
        App.Message messageCriteria = new App.Message();
        messageCriteria.GetAllWithTask<App.Message>((messages) => {
            this.messages = messages;
        },
        null,
        _sm.AuthManager.User.Id, "SenderId").AddToList();

        App.SharedFile sharedFileCriteria = new App.SharedFile();
        sharedFileCriteria.GetAllWithTask<App.SharedFile>((sharedFiles) => {
            this.sharedFiles = sharedFiles;
        },
        null,
        _sm.AuthManager.User.Id, "OwnerId").AddToList();

        App.Call callCriteria = new App.Call();
        callCriteria.GetAllWithTask<App.Call>((calls) => {
            this.calls = calls;
        },
        null,
        _sm.AuthManager.User.Id, "CallerId").AddToList();

        App.Activity activityCriteria = new App.Activity();
        activityCriteria.GetAllWithTask<App.Activity>((activities) =>
        {
            this.activities = activities;
        },
        null,
        _sm.AuthManager.User.Id, "CustomerId").AddToList();

        App.Project projectCriteria = new App.Project();
        projectCriteria.GetAllWithTask<App.Project>((projects) =>
        {
            this.projects = projects;
        },
        null,
        _sm.AuthManager.User.Id, "CustomerId").AddToList();

        UniTaskUtility.WaitAllInSequence(
            _sm,
            () => {
                _sm.StartCoroutine(DeleteAll());
            }
        ).Forget();
    }

    IEnumerator DeleteAll()
    {
        // Yields a frame before queueing deletes, so the work starts only after the frame ends.
        yield return new WaitForEndOfFrame();

        messages.ForEach((message) => {
            message.DeleteFromDbWithTask().AddToList();
        });

        sharedFiles.ForEach((sharedFile) => {
            sharedFile.DeleteFromDbWithTask().AddToList();
        });

        calls.ForEach((call) => {
            call.DeleteFromDbWithTask().AddToList();
        });

        activities.ForEach((activity) => {
            activity.DeleteFromDbWithTask().AddToList();
        });

        projects.ForEach((project) => {
            // Photos may be null, in which case a project has no storage files to remove;
            // otherwise each photo's storage object is queued before the project record.
            project.Photos?.ForEach((photo) => {
                _sm.StorageManager.Delete(photo.GetFirebaseStoragePath()).AddToList();
            });

            project.DeleteFromDbWithTask().AddToList();
        });

        // The user's database record is queued before the auth account deletion, after all related
        // records.
        _sm.AuthManager.User.DeleteFromDbWithTask().AddToList();
        _sm.AuthManager.DeleteAccount().AddToList();
        

        yield return new WaitForEndOfFrame();

        // Sign-out, hiding the loading screen and returning home happen only in this completion
        // callback.
        UniTaskUtility.WaitAllInSequence(_sm, () => {
            _sm.AuthManager.SignOut();
            App.AppManager.SetLoadingScreen(false);
            _sm.ChangeState(_sm.homeState);
        }).Forget();
    }

    bool CheckConditionToDeleteSenderIdentity(App.User user, string companyId)
    {
        // True only for the main record of a single-profile user that has a profile in the given
        // company; the && order stops at the first false check.
        return IsMainUser(user) && HasSingleUserProfile(user) && HasCompanyProfile(user, companyId);
    }

    bool IsMainUser(App.User user)
    {
        // A record counts as main when its own Id equals its Firebase user id.
        return user.Id.Equals(user.FirebaseUserId);
    }
    bool HasSingleUserProfile(App.User user)
    {
        // A missing profile collection or one with zero or one entry counts as single.
        return user.UserProfiles == null || user.UserProfiles.Count < 2;
    }
    bool HasCompanyProfile(App.User user, string companyId)
    {
        // Returns true at the first profile whose CompanyId matches, and false if none match.
        foreach (var userProfileItem in user.UserProfiles)
        {
            if (userProfileItem.Value.CompanyId.Equals(companyId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends, rather than replaces, the user's activities, calls and invitations so that several
    /// users can be gathered into the same lists. The filter field depends on UserType: a
    /// Salesperson matches by SalespersonId and CalleeId, and a Customer by CustomerId and
    /// CallerId. Invitations match InviterId for any type.
    /// </summary>
    void GainUserRelatedData(App.User user)
    {
        App.Activity activityCriteria = new App.Activity();
        if (user.UserType == App.User.UserTypes.Salesperson)
        {
            activityCriteria.GetAllWithTask<App.Activity>((activities) => {
                this.activities.AddRange(activities);
            },
            null,
            user.Id, "SalespersonId").AddToList();
        }
        if (user.UserType == App.User.UserTypes.Customer)
        {
            activityCriteria.GetAllWithTask<App.Activity>((activities) => {
                this.activities.AddRange(activities);
            },
            null,
            user.Id, "CustomerId").AddToList();
        }

        App.Call callCriteria = new App.Call();
        if (user.UserType == App.User.UserTypes.Salesperson)
        {
            callCriteria.GetAllWithTask<App.Call>((calls) => {
                this.calls.AddRange(calls);
            },
            null,
            user.Id, "CalleeId").AddToList();
        }
        if (user.UserType == App.User.UserTypes.Customer)
        {
            callCriteria.GetAllWithTask<App.Call>((calls) => {
                this.calls.AddRange(calls);
            },
            null,
            user.Id, "CallerId").AddToList();
        }

        App.Invitation invitationCriteria = new App.Invitation();
        invitationCriteria.GetAllWithTask<App.Invitation>((invitations) => {
            this.invitations.AddRange(invitations);
        },
        null,
        user.Id, "InviterId").AddToList();

        // For a main, single-profile user it also starts the sender-identity deletion for the
        // user's email as a separate coroutine that is not waited on.
        if (IsMainUser(user) && HasSingleUserProfile(user))
        {
            _sm.StartCoroutine(App.BoldSignManager.instance.DeleteSenderIdentity(user.Email, null, null, true));
        }
    }
}
