/*
 * Deactivates the signed-in account after the user confirms. Delete fetches every user record with
 * the signed-in FirebaseUserId, and a coroutine archives those records one at a time. A
 * salesperson admin record archives its whole company; other records are archived individually. On
 * success the state turns off remembered credentials, signs out, goes home and shows a message.
 * After the first failure it shows the error and stops.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App;
using Aldalix;
using Aldalix.FiniteStateMachine;


namespace Desktop
{
   public class DesktopDeleteAccountConfirmationState: State
    {
        private DesktopStateMachine _sm;

        List<Activity> activities = new List<Activity>();
        List<Call> calls = new List<Call>();
        List<Invitation> invitations = new List<Invitation>();
        List<Message> messages = new List<Message>();
        List<Product> products = new List<Product>();
        List<Project> projects = new List<Project>();
        List<SharedFile> sharedFiles = new List<SharedFile>();
        /// <summary>
        /// Company ids archived during this run. Later records in these companies are skipped, so a
        /// non-admin record listed before its company's admin is still archived on its own.
        /// </summary>
        List<string> companies = new List<string>();
        public DesktopDeleteAccountConfirmationState(DesktopStateMachine stateMachine): base("DesktopDeleteAccountConfirmationState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsDeleteConfirmation_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsDeleteConfirmation_Button_Delete.onClick.AddListener(OnButtonDeleteClicked);
            // Cancel and Back share one handler, and both return to the previous state.
            _sm.SalespersonViewsDeleteConfirmation_Button_Cancel.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsDeleteConfirmation_Canvas.enabled = true;
        }

        public override void Exit()
        {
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

        void ArchiveAll()
        {             
            User user = new User();
            // The query can return several user records for one login, and all of them are handed
            // to ArchiveUsersAndCompanies.
            _sm.StartCoroutine(user.GetAllWithTask<User>(users =>
            {
                _sm.StartCoroutine(ArchiveUsersAndCompanies(users));
            }, error =>
            {
                _sm.Popup_ErrorMessagePopup.Display(error);
                AppManager.SetLoadingScreen(false);
            }, _sm.AuthManager.User.FirebaseUserId, "FirebaseUserId"));
        }
        /// <summary>
        /// Calls run in sequence: done starts true and each loop pass waits until the previous
        /// call's callback sets it. For example, [admin of company C, member of C, member of E]
        /// archives C, skips the member of C, then archives the member of E.
        /// </summary>
        IEnumerator ArchiveUsersAndCompanies(List<User> users)
        {
            bool done = true;
            bool failed = false;
            foreach (User user in users)
            {
                while (!done)
                {
                    yield return null;
                }
                // Stops starting new calls after any callback reports an error.
                if (failed) break;

                if (user.IsArchived) continue;
                if (user.UserType == User.UserTypes.Salesperson &&
                        user.UserRole == User.UserRoles.Admin)
                {
                    companies.Add(user.CompanyId);
                    done = false;
                    _sm.FirebaseFunctionsManager.ArchiveCompanyData(user.CompanyId, () =>
                    {
                        done = true;
                    }, (error) =>
                    {
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        failed = true;
                        done = true;
                    });
                    continue;
                }
                if (companies.Contains(user.CompanyId)) continue;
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

            // Waits for the final call's callback before deciding the outcome.
            while (!done)
            {
                yield return null;
            }

            // The loading screen is hidden on both success and failure.
            AppManager.SetLoadingScreen(false);
            if (failed) yield break;
            // Clearing remembered credentials before sign-out keeps the deactivated account from
            // being signed in again automatically.
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            _sm.Popup_SuccessMessagePopup.Display("Your profile has been deactivated");
        }
    }
}
