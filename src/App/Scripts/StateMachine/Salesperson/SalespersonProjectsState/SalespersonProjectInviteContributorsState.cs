/*
 * Lets a salesperson pick company users to add as contributors to a project. Enter takes the
 * project id from parameters[0], wires the buttons, the toggles and the scroller's select
 * callback, and starts two parallel fetches: the project, and every user in the logged-in user's
 * company. OnGotAllData runs after both fetches finish. It goes back if either fetch failed;
 * otherwise it drops users already on the project and splits the rest into a team list
 * (salespeople) and a clients list. The ids in _selectedContributors are shared between the
 * scroller and Invite. Invite appends them to the project's contributors, saves the project and
 * posts one "was added" message per user.
 */
using System.Collections.Generic;
using System.Linq;
using App;
using static App.FirestoreCollection;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Aldalix;

public class SalespersonProjectInviteContributorsState : Aldalix.FiniteStateMachine.State
{
    private AppStateMachine _sm;
    
    private Project _project;
    /// <summary>
    /// Ids picked so far. The same list is passed to the scroller by every ShowList call, so picks
    /// are kept when switching between the team and clients lists.
    /// </summary>
    private List<string> _selectedContributors = new List<string>();
    private List<User> _companyUsers = new List<User>();
    private List<User> _clientsList = new List<User>();
    private List<User> _teamList = new List<User>();

    /// <summary>
    /// Tracks which list is showing. Enter resets it to Salesperson, which is the team list.
    /// </summary>
    private User.UserTypes _contributorsType;
    private string _projectId;
    /// <summary>
    /// Set by the failure callback of either fetch and read once in OnGotAllData.
    /// </summary>
    private bool _failedToGetData;

    public SalespersonProjectInviteContributorsState(AppStateMachine stateMachine) : base(
        "SalespersonProjectInviteContributorsState", stateMachine)
    {
        _sm = stateMachine;
    }

    #region Base State

    public override void Enter()
    {
        base.Enter();

        // Validate accepts only a non-empty parameters array with a string first, and this cast
        // relies on that.
        _projectId = (string) parameters[0];
        _contributorsType = User.UserTypes.Salesperson;
        _failedToGetData = false;
        _sm.SalespersonInviteContributors_Label_NoOneInList.gameObject.SetActive(false);
        _sm.SalespersonInviteContributors_Canvas.enabled = true;
        _sm.SalespersonInviteContributors_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonInviteContributors_Button_Invite.onClick.AddListener(Invite);
        _sm.SalespersonInviteContributors_Toggle_Team.onValueChanged.AddListener(OnSelectTeam);
        _sm.SalespersonInviteContributors_Toggle_Clients.onValueChanged.AddListener(OnSelectClients);
        // Re-enabled on every entry, because OnGotAllData may disable it for an admin who is not
        // on the project.
        _sm.SalespersonInviteContributors_Toggle_Clients.interactable = true;
        _sm.SalespersonInviteContributors_ScrollerController.SetSelectDelegate(OnContributorSelected);
        // Empties the scroller so the previous visit's list is not shown while the data loads.
        _sm.SalespersonInviteContributors_ScrollerController.SetListForInvite(null, null);
        GetAllRequiredData(_projectId);
    }

    public override void Exit()
    {
        // Called with the same state machine object that WaitAllInParallel received in
        // GetAllRequiredData.
        Aldalix.UniTaskUtility.StopRun(_sm);
        base.Exit();
        
        _sm.SalespersonInviteContributors_Canvas.enabled = false;
        _sm.SalespersonInviteContributors_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonInviteContributors_Button_Invite.onClick.RemoveListener(Invite);
        _sm.SalespersonInviteContributors_Toggle_Team.onValueChanged.RemoveListener(OnSelectTeam);
        _sm.SalespersonInviteContributors_Toggle_Clients.onValueChanged.RemoveListener(OnSelectClients);
        // Turned back on after the listeners are removed, so OnSelectTeam does not fire. This
        // matches the Salesperson type that Enter sets.
        _sm.SalespersonInviteContributors_Toggle_Team.isOn = true;
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is string;
    }

    public override void Display()
    {
        base.Display();
    }

    #endregion

    private void GetAllRequiredData(string projectId)
    {
        AppManager.SetLoadingScreen(true);
        var project = new Project(projectId);
        var user = new User();
        // Filter for the user query: only users whose CompanyId equals the logged-in user's
        // company.
        var dict = new Dictionary<string, string> {{"CompanyId", _sm.AuthManager.User.CompanyId}};
        // Both tasks are queued with AddToList before WaitAllInParallel is called, and
        // OnGotAllData waits on both of them.
        project.GetWithTask<Project>(OnGotProject, OnFailure).AddToList();
        user.GetAllWithTask<User>(OnGotUsers, OnFailure, dict).AddToList();
        Aldalix.UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
    }

    private void OnGotUsers(List<User> users)
    {
        _companyUsers = users;
    }

    private void OnFailure(string error)
    {
        _failedToGetData = true;
    }

    private void OnGotProject(Project project)
    {
        _project = project;
        // The selection starts empty each time the project arrives.
        _selectedContributors = new List<string>();
    }

    private void OnGotAllData()
    {
        AppManager.SetLoadingScreen(false);

        // On any fetch failure, _project may be null, so the state leaves before the filtering
        // below runs.
        if (_failedToGetData)
        {
            _sm.Back();
            return;
        }

        // Example: company users A, B and C with contributors [B] leave A and C. If A is a
        // salesperson and C a customer accepted by ClientRule, the team list is [A] and the
        // clients list is [C].
        _companyUsers =
            _companyUsers.Where(user => !_project.Contributors.Contains(user.Id)).ToList();
        _teamList = _companyUsers.Where(user => user.UserType == User.UserTypes.Salesperson).ToList();
        _clientsList = _companyUsers.Where(ClientRule).ToList();
        ShowList(_contributorsType);

        var loggedInUser = _sm.AuthManager.User;
        // An admin who is not a contributor cannot switch to the clients tab, even though the
        // clients list is still built.
        if (loggedInUser.UserRole == User.UserRoles.Admin &&
            !_project.Contributors.Contains(loggedInUser.Id))
        {
            _sm.SalespersonInviteContributors_Toggle_Clients.interactable = false;
        }
    }

    private bool ClientRule(User user)
    {
        // Admins get every customer in the company. Other users get only customers whose
        // AssociatedUserId equals their own id.
        return _sm.AuthManager.User.UserRole == User.UserRoles.Admin
            ? user.UserType == User.UserTypes.Customer
            : user.UserType == User.UserTypes.Customer &&
              user.AssociatedUserId.Equals(_sm.AuthManager.User.Id);
    }

    private void ShowList(User.UserTypes userType)
    {
        // Any type other than Customer shows the team list.
        var userList = userType == User.UserTypes.Customer ? _clientsList : _teamList;
        _sm.SalespersonInviteContributors_ScrollerController
            .SetListForInvite(userList, _selectedContributors);
        // The "no one" label shows when the chosen list is null or empty.
        _sm.SalespersonInviteContributors_Label_NoOneInList.gameObject
            .SetActive(userList == null || userList.Count < 1);
    }

    public override void Clear()
    {
        base.Clear();
        _project = null;
        _selectedContributors.Clear();
        _companyUsers.Clear();
        _teamList.Clear();
        _clientsList.Clear();
    }

    private void OnContributorSelected(string userId, bool selected)
    {
        // An id is added only if it is absent and removed only if it is present, so repeated
        // events never create duplicates.
        if (selected && !_selectedContributors.Contains(userId))
        {
            _selectedContributors.Add(userId);
        }
        else if (!selected && _selectedContributors.Contains(userId))
        {
            _selectedContributors.Remove(userId);
        }
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnSelectTeam(bool isOn)
    {
        // Toggles fire both when turned on and when turned off. Only the toggle being switched on
        // acts, so one switch calls ShowList once.
        if (!isOn)
        {
            return;
        }

        _contributorsType = User.UserTypes.Salesperson;
        ShowList(_contributorsType);
    }

    private void OnSelectClients(bool isOn)
    {
        if (!isOn)
        {
            return;
        }

        _contributorsType = User.UserTypes.Customer;
        ShowList(_contributorsType);
    }

    private void Invite()
    {
        if (_selectedContributors.Count < 1)
        {
            _sm.Popup_ErrorMessagePopup.Display("Please, select new contributor to invite", 3f);
            return;
        }

        // The contributors change in memory first. The failure callback removes the selected ids
        // again, so the project object does not keep unsaved contributors.
        _project.Contributors.AddRange(_selectedContributors);
        _project.AddOrUpdateDb(() =>
            {
                // Messages are written without callbacks before going back, so navigation does not
                // wait on them.
                SentServiceMessages();
                OnProjectUpdate();
            },
            (error) =>
            {
                _project.Contributors.RemoveAll(id => _selectedContributors.Contains(id));
                AppManager.SetLoadingScreen(false);
                _sm.Popup_ErrorMessagePopup.Display("Failed to invite contributors", 3f);
            }, changes: true, overwrite: false);
    }

    private void OnProjectUpdate()
    {
        AppManager.SetLoadingScreen(false);
        _sm.Back();
    }


    private void SentServiceMessages()
    {
        foreach (var newContributor in _selectedContributors)
        {
            // Looks up each picked id among the fetched company users and skips any id that is not
            // found.
            var user = _companyUsers.FirstOrDefault(x => x.Id.Equals(newContributor));
            if (user == null)
            {
                continue;
            }

            // Each message carries the added user's company id and this project's id.
            var message = new Message(
                $"<b>{user.FullNameOrEmail}</b> was added to this project. Say hi!",
                MessageCategory.Text,
                user.CompanyId,
                _projectId);

            message.AddOrUpdateDb();
        }
    }
}
