/*
 * Lets a salesperson choose a project's contributors: colleagues when the second parameter is
 * true, clients when it is false. Enter reads the project id and mode, wires the buttons and the
 * scroller, then queues two fetches: one for the project and one for the filtered users. When both
 * finish, OnGotAllData fills the list and counts the preselected users. Selection events keep an
 * id list and a counter in step. Next and Back write that list into the project and save it before
 * changing state, while Skip moves on without saving. The colleague step leads to the client step,
 * and the client step leads to the project overview with history cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Aldalix;
using Aldalix.FiniteStateMachine;

public class SalespersonProjectContributorsState : State
{
    private App.AppStateMachine _sm;
    private App.Project _project;
    private App.User.UserTypes _contributorsType;
    /// <summary>
    /// Holds user ids, not users. It is seeded from the project's existing contributors and
    /// assigned back to the project when saving.
    /// </summary>
    private List<string> _selectedContributors = new();
    private List<App.User> _contributors = new();
    /// <summary>
    /// Counts selected ids that appear in the fetched user list, excluding the signed-in user. Next
    /// needs it to be at least 1.
    /// </summary>
    private int _selectionCounter;
    private string _projectId;

    public SalespersonProjectContributorsState(App.AppStateMachine stateMachine) 
        : base(nameof(SalespersonProjectContributorsState), stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        App.AppManager.SetLoadingScreen(true);

        // Validate guarantees that index 0 is a string project id and index 1 is a bool, where
        // true selects colleagues (Salesperson).
        _projectId = (string)parameters[0];
        _contributorsType = (bool)parameters[1] ? App.User.UserTypes.Salesperson : App.User.UserTypes.Customer;

        _sm.SalespersonProjectContributors_Label_None.gameObject.SetActive(false);
        _sm.SalespersonProjectContributors_Label_None.text = _contributorsType == App.User.UserTypes.Customer
            ? "No clients yet"
            : "No colleagues yet";
        _sm.SalespersonProjectContributors_Label_Subtitle.text = _contributorsType == App.User.UserTypes.Customer
            ? "Add clients"
            : "Add colleagues";

        _sm.SalespersonProjectContributors_Canvas.enabled = true;
        _sm.SalespersonProjectContributors_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonProjectContributors_Button_Next.onClick.AddListener(Next);
        _sm.SalespersonProjectContributors_Button_Skip.onClick.AddListener(Skip);

        _sm.SalespersonProjectContributors_Scroller_Controller.SetSelectDelegate(OnContributorSelected);
        _sm.SalespersonProjectContributors_Scroller_Controller.SetListForInvite(null, null);

        GetAllRequiredData(_contributorsType, _projectId);
    }

    public override void Exit()
    {
        _sm.StopRun();
        
        base.Exit();
        
        _sm.SalespersonProjectContributors_Canvas.enabled = false;
        _sm.SalespersonProjectContributors_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonProjectContributors_Button_Next.onClick.RemoveListener(Next);
        _sm.SalespersonProjectContributors_Button_Skip.onClick.RemoveListener(Skip);
    }

    public override bool Validate()
    {
        // Check if parameters is of correct types
        return parameters.Length > 1 && parameters[1] is bool && parameters[0] is string;
    }
    
    public override void Display()
    {
        base.Display();
    }

    void GetAllRequiredData(App.User.UserTypes contributorType, string projectId)
    {
        App.AppManager.SetLoadingScreen(true);

        App.Project project = new App.Project(projectId);
        UniTaskUtility.AddToList(project.GetWithTask<App.Project>
        (
            OnGotProject,
            OnFailure
        ));

        App.User usersGetter = new App.User();
        // Users are limited to the signed-in user's company and the chosen type. For clients,
        // non-admins also only see users whose AssociatedUserId equals their own.
        Dictionary<string, string> filters = new Dictionary<string, string>
        {
            { nameof(App.User.CompanyId), _sm.AuthManager.User.CompanyId },
            { nameof(App.User.UserType), Enum.GetName(typeof(App.User.UserTypes), contributorType) }
        };

        if (contributorType == App.User.UserTypes.Customer &&
            _sm.AuthManager.User.UserRole != App.User.UserRoles.Admin)
        {
            filters.Add(nameof(App.User.AssociatedUserId), _sm.AuthManager.User.AssociatedUserId);
        }

        UniTaskUtility.AddToList(usersGetter.GetAllWithTask<App.User>
        (
            OnGotUsers,
            OnFailure,
            filters
        ));

        // OnGotAllData depends on OnGotProject and OnGotUsers having set _selectedContributors and
        // _contributors first.
        _sm.WaitAllInParallel(OnGotAllData).Forget();
    }

    void OnGotUsers(List<App.User> users)
    {
        _contributors = users;
    }

    void OnFailure(string error)
    {
        // Failures that arrive after this state has been left are ignored.
        if (_sm.GetCurrentState() != this) return;

        // In client mode, the previous history entry is this state in colleague mode, so it is
        // given (projectId, true) to reopen the colleague step.
        if (_contributorsType == App.User.UserTypes.Customer)
        {
            _sm.GetHistory().Peek().parameters = new object[]{_projectId, true};
        }
        _sm.Back();
    }

    void OnGotProject(App.Project project)
    {
        _project = project;
        _selectedContributors = new List<string>(project.Contributors);
    }
    
    void OnGotAllData()
    {
        App.AppManager.SetLoadingScreen(false);
        
        // For example, with project contributors [self, A, B] and fetched users [self, A, C], the
        // counter starts at 1.
        _selectionCounter = _contributors.Where(c => 
                _selectedContributors.Contains(c.Id) && 
                !c.Id.Equals(_sm.AuthManager.User.Id)
            ).ToList().Count;
        
        _sm.SalespersonProjectContributors_Scroller_Controller.
            SetListForInvite(_contributors, _selectedContributors);

        // The "none" label shows when the fetched list is null or has fewer than 2 colleagues or
        // fewer than 1 client.
        int minimumContributorsCount = _contributorsType == App.User.UserTypes.Salesperson ? 2 : 1;

        _sm.SalespersonProjectContributors_Label_None.gameObject.SetActive(_contributors == null ||
                                                                           _contributors.Count < minimumContributorsCount);
    }
    
    public override void Clear()
    {
        // Both fields are refilled by the fetches that the next Enter starts.
        base.Clear();
        _project = null;
        _selectedContributors = null;
    }
    
    void OnContributorSelected(string userId, bool selected)
    {
        // The counter and list change only when the selection actually flips, so repeated events
        // for the same id cannot make the counter drift.
        if (selected && !_selectedContributors.Contains(userId))
        {
            _selectionCounter++;
            _selectedContributors.Add(userId);
        }
        else if (!selected && _selectedContributors.Contains(userId))
        {
            _selectionCounter--;
            _selectedContributors.Remove(userId);
        }
    }

    void OnButtonBackClicked()
    {
        // Back saves the current selection before leaving. In client mode it also restores
        // colleague mode on the previous history entry.
        _project.Contributors = _selectedContributors;
        if (_contributorsType == App.User.UserTypes.Salesperson)
        {
            _project.AddOrUpdateDb(_sm.Back);
        }
        else
        {
            _project.AddOrUpdateDb(() =>
            {
                _sm.GetHistory().Peek().parameters = new object[]{_projectId, true};
                _sm.Back();
            });
        }
    }

    void Next()
    {
        if (_selectionCounter < 1)
        {
            _sm.Popup_ErrorMessagePopup.Display("Please, add contributor or press SKIP", displayTime: 3f);
            return;
        }

        GoToNextState(false);
    }

    void Skip()
    {
        GoToNextState(true);
    }

    /// <summary>
    /// Colleague mode re-enters this same state in client mode and keeps history; client mode goes
    /// to the overview and clears history.
    /// </summary>
    void GoToNextState(bool skip)
    {
        bool isSalesperson = _contributorsType == App.User.UserTypes.Salesperson;

        State nextState = isSalesperson
            ? _sm.salespersonProjectContributorsState
            : _sm.salespersonProjectOverviewNewState;

        object[] nextParams = isSalesperson
            ? new object[] { _projectId, false }
            : new object[] { _projectId };

        bool clearHistory = !isSalesperson;

        // Skip leaves the project unchanged and unsaved.
        if (skip)
        {
            _sm.ChangeState(nextState, clearHistory, nextParams);
        }
        else
        {
            _project.Contributors = _selectedContributors;

            if (!isSalesperson)
            {
                // Messages are started before the save completes, using the selection just
                // assigned.
                SendServiceMessages();
            }

            _project.AddOrUpdateDb(() =>
            {
                _sm.ChangeState(nextState, clearHistory, nextParams);
            });
        }
    }

    void SendServiceMessages()
    {
        // Covers every contributor in the list, including ones already on the project before this
        // visit. Each user is fetched separately on a coroutine.
        foreach (string userId in _project.Contributors)
        {
            App.User user = new App.User(userId);
            _sm.StartCoroutine(user.GetWithTask<App.User>(SendServiceMessageToGroupChat));
        }
    }

    void SendServiceMessageToGroupChat(App.User user)
    {
        // The chat message names the user in bold and is tagged with that user's CompanyId and
        // this project's id.
        App.Message message = new App.Message("<b>" + user.FullNameOrEmail + "</b> was invited to this project. Say hi!",
            App.MessageCategory.Text, user.CompanyId, _project.Id);
        message.AddOrUpdateDb();
    }
}
