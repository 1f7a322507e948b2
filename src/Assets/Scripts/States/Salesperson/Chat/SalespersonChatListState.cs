/*
 * Builds a salesperson's chat list in two stages. First, projects the user contributes to, the
 * company's salespeople and the user's own customers are fetched in parallel. Then, for each
 * project and each chat partner, messages are fetched, and one conversation per partner or project
 * is built from the latest message. The conversations are sorted newest first and split into
 * customer, team and project lists. The filter panel's three toggles choose which of these lists
 * are shown.
 */
#nullable enable

using System.Collections.Generic;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using System.Linq;
using UnityEngine.UI;
using System.Collections;
using Cysharp.Threading.Tasks;
using App;

public class SalespersonChatListState : SalespersonMainState
{
    private AppStateMachine _sm;
    private List<User> _chatPartners = new List<User>();
    private List<Project> _projects = new List<Project>();
    private List<Conversation> _allConversations = new List<Conversation>();
    private List<Conversation> _customerConversations = new List<Conversation>();
    private List<Conversation> _teamConversations = new List<Conversation>();
    private List<Conversation> _projectConversations = new List<Conversation>();
    /// <summary>
    /// The filters are indexed 0 for customers, 1 for team and 2 for projects; when all are true,
    /// the unfiltered sorted list is shown.
    /// </summary>
    readonly bool[] _appliedFilters = { true, true, true };
    /// <summary>
    /// Each partner has two message queries, one for messages received from them and one for
    /// messages sent to them. The buffer and the counter, both keyed by partner Id, collect both
    /// results before a conversation is built.
    /// </summary>
    private Dictionary<string, List<Message>> _userMessagesBuffer = new Dictionary<string, List<Message>>();
    private Dictionary<string, int> _userMessageCallbackCount = new Dictionary<string, int>();

    public SalespersonChatListState(AppStateMachine stateMachine) : base("SalespersonChatListState", stateMachine)
    {
        this._sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        App.AppManager.SetLoadingScreen(true);

        _sm.SalespersonViewsChatList_Canvas.enabled = true;
        _sm.SalespersonViewsMain_Canvas_ChatSelected.enabled = true;
        _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(false);
        _sm.salespersonViewsChatListConversationScrollerController.transform.parent.gameObject.SetActive(true);
        _sm.SalespersonViewsChatList_Canvas_FilterPanel.enabled = false;

        _sm.SalespersonViewsChatList_Button_FilterCancel.onClick.AddListener(OnButtonFilterCancelClicked);
        _sm.SalespersonViewsChatList_Button_Apply.onClick.AddListener(OnButtonApplyClicked);
        _sm.SalespersonViewsChatList_Button_ResetAll.onClick.AddListener(OnButtonResetAllClicked);
        _sm.SalespersonViewsChatList_Button_Filters.onClick.AddListener(OnButtonFiltersClicked);
        _sm.SalespersonViewsChatList_Toggle_Customers.onValueChanged.AddListener(OnToggleValueChanged);
        _sm.SalespersonViewsChatList_Toggle_Team.onValueChanged.AddListener(OnToggleValueChanged);
        _sm.SalespersonViewsChatList_Toggle_Projects.onValueChanged.AddListener(OnToggleValueChanged);

        GetChatPartnersAndProjects();
    }

    public override void Exit()
    {
        UniTaskUtility.StopRun(_sm);
        base.Exit();
        _sm.SalespersonViewsChatList_Canvas.enabled = false;
        _sm.SalespersonViewsMain_Canvas_ChatSelected.enabled = false;
        _sm.salespersonViewsChatListConversationScrollerController.transform.parent.gameObject.SetActive(false);

        _sm.SalespersonViewsChatList_Button_FilterCancel.onClick.RemoveListener(OnButtonFilterCancelClicked);
        _sm.SalespersonViewsChatList_Button_Apply.onClick.RemoveListener(OnButtonApplyClicked);
        _sm.SalespersonViewsChatList_Button_ResetAll.onClick.RemoveListener(OnButtonResetAllClicked);
        _sm.SalespersonViewsChatList_Button_Filters.onClick.RemoveListener(OnButtonFiltersClicked);
        _sm.SalespersonViewsChatList_Toggle_Customers.onValueChanged.RemoveListener(OnToggleValueChanged);
        _sm.SalespersonViewsChatList_Toggle_Team.onValueChanged.RemoveListener(OnToggleValueChanged);
        _sm.SalespersonViewsChatList_Toggle_Projects.onValueChanged.RemoveListener(OnToggleValueChanged);

        // These lists are emptied so that the next Enter starts fresh; _chatPartners grows through
        // AddRange, so without this each visit would add the same partners again.
        _chatPartners.Clear();
        _allConversations.Clear();
        _projectConversations.Clear();
        _userMessagesBuffer.Clear();
        _userMessageCallbackCount.Clear();
    }

    private void GetChatPartnersAndProjects()
    {
        User user = new User();
        Project project = new Project();

        // The projects are limited to the user's company, with a second dictionary keyed on
        // Contributors holding the current user's Id; no failure callback is given.
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetAllProjectsSuccess, null, new Dictionary<string, string> { { "CompanyId", _sm.AuthManager.User.CompanyId } }, new Dictionary<string, string> { { nameof(Project.Contributors), _sm.AuthManager.User.Id } }));
        // Team members are the salespeople of the same company; this query also matches the
        // current user, who is removed later in OnGetAllData.
        UniTaskUtility.AddToList(user.GetAllWithTask<User>(onSuccess: GetTeamSuccess, onFailed: GetCustomersFailure, filterContainsAll: new Dictionary<string, string> { { "UserType", User.UserTypes.Salesperson.ToString() }, { "CompanyId", _sm.AuthManager.User.CompanyId } }));
        // Customers must belong to the company and have AssociatedUserId equal to the current
        // user. A failure in either user query only shows the no-messages object.
        UniTaskUtility.AddToList(user.GetAllWithTask<User>(onSuccess: GetCustomersSuccess, onFailed: GetCustomersFailure, filterContainsAll: new Dictionary<string, string> { { "UserType", User.UserTypes.Customer.ToString() }, { "AssociatedUserId", _sm.AuthManager.User.Id }, { "CompanyId", _sm.AuthManager.User.CompanyId } }));
        // The message stage is started as a coroutine only after all three first-stage queries
        // have finished.
        UniTaskUtility.WaitAllInParallel(_sm, onSuccess: () => { _sm.StartCoroutine(OnGetAllData()); }).Forget();
    }

    private void OnGetAllProjectsSuccess(List<Project> projects)
    {
        _projects = projects;
    }

    private void GetTeamSuccess(List<User> team)
    {
        _chatPartners.AddRange(team);
    }

    private void GetCustomersSuccess(List<User> customers)
    {
        _chatPartners.AddRange(customers);
    }

    private IEnumerator OnGetAllData()
    {
        // Removes the current user, who comes back from the salesperson query, so no one has a
        // conversation with themselves.
        _chatPartners.RemoveAll(u => u.Id.Equals(_sm.AuthManager.User.Id));
        // Waits one frame before the message queries are queued.
        yield return null;
        foreach (Project project in _projects)
        {
            Project capturedProject = project;
            // Each project's callback receives its own project, so every result is paired with the
            // right project; the project's conversation uses the first message returned.
            UniTaskUtility.AddToList(new Message().GetAllWithTask<Message>((List<Message> messages) => { GetProjectMessageSuccess(capturedProject, messages); }, filterContainsAll: new Dictionary<string, string>{
                {nameof(Message.ProjectId), project.Id}
            }, responseCacheType: UniTaskUtility.ResponseCacheType.CacheOverrideResponse, orderType: UniTaskUtility.LoadOrder.CompanyOnly));
        }

        foreach (User partner in _chatPartners)
        {
            User capturedUser = partner;

            // The buffer and counter are reset before either callback for this partner can run.
            _userMessagesBuffer[partner.Id] = new List<Message>();
            _userMessageCallbackCount[partner.Id] = 0;

            Message message = new Message();
            // This query fetches messages the partner sent to the current user, and the next one
            // fetches messages the current user sent to the partner; both results feed the same
            // buffer.
            UniTaskUtility.AddToList(message.GetAllWithTask<Message>((List<Message> messages) => { GetUserMessageSuccess(capturedUser, messages); }, filterContainsAll: new Dictionary<string, string>{
                {nameof(Message.SenderId), partner.Id}, {nameof(Message.CompanyId), _sm.AuthManager.User.CompanyId}, {nameof(Message.ReceiverId), _sm.AuthManager.User.Id}
            }, responseCacheType: UniTaskUtility.ResponseCacheType.CacheOverrideResponse, orderType: UniTaskUtility.LoadOrder.Both));

            UniTaskUtility.AddToList(message.GetAllWithTask<Message>((List<Message> messages) => { GetUserMessageSuccess(capturedUser, messages); }, filterContainsAll: new Dictionary<string, string>{
                {nameof(Message.SenderId), _sm.AuthManager.User.Id}, {nameof(Message.ReceiverId), partner.Id}, {nameof(Message.CompanyId), _sm.AuthManager.User.CompanyId}
            }, responseCacheType: UniTaskUtility.ResponseCacheType.CacheOverrideResponse, orderType: UniTaskUtility.LoadOrder.Both));
        }

        // OnGetAllMessages runs once every project and partner message query has finished.
        UniTaskUtility.WaitAllInParallel(_sm, onSuccess: OnGetAllMessages).Forget();
    }

    private void GetCustomersFailure(string error)
    {
        _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(true);
    }

    private void GetProjectMessageSuccess(Project project, List<Message> messages)
    {
        // A project with no messages still gets a conversation, with a null message.
        Message? message = messages.Count > 0 ? messages[0] : null;
        _projectConversations.Add(new Conversation(project, message));
    }

    private void GetUserMessageSuccess(User user, List<Message> messages)
    {
        _userMessagesBuffer[user.Id].AddRange(messages);
        _userMessageCallbackCount[user.Id]++;

        // The first callback for a partner only buffers its results. For example, with 3 received
        // and 2 sent messages, the first callback leaves 3 in the buffer and a count of 1, and the
        // second brings the buffer to 5 and builds the conversation.
        if (_userMessageCallbackCount[user.Id] < 2)
        {
            return;
        }

        CreateUserConversation(user, _userMessagesBuffer[user.Id]);
    }

    private void CreateUserConversation(User user, List<Message> messages)
    {
        // Sorting ascending by timestamp and taking Last picks the newest of the received and sent
        // messages combined.
        Message? message = messages.Count > 0
            ? messages.OrderBy(x => x?.GetTimestampDateTime(_sm.AuthManager.User)).Last()
            : null;
        _allConversations.Add(new Conversation(user, message));
    }

    private void OnGetAllMessages()
    {
        // Project conversations are merged in so that a single sort orders every kind of
        // conversation together.
        _allConversations.AddRange(_projectConversations);

        // The sort key is a nullable DateTime, and the default comparer puts null below any date,
        // so conversations with no message end up last when sorted in descending order.
        _allConversations = _allConversations.OrderByDescending(x => x.Message?.GetTimestampDateTime(_sm.AuthManager.User)).ToList();
        // The category lists are taken from the already sorted list, so each keeps the
        // newest-first order; _projectConversations is replaced by its sorted subset.
        _teamConversations = _allConversations.FindAll(c => c.ChatPartner != null && c.ChatPartner.UserType == User.UserTypes.Salesperson);
        _customerConversations = _allConversations.FindAll(c => c.ChatPartner != null && c.ChatPartner.UserType == User.UserTypes.Customer);
        _projectConversations = _allConversations.FindAll(c => c.Project != null);

        App.AppManager.SetLoadingScreen(false);
        this.Display();
    }

    public override void Display()
    {
        base.Display();
        ShowConversations();
    }

    /// <summary>
    /// Only the merged list is emptied here; the category lists and partners are left as they are.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        _allConversations.Clear();
    }

    private void ShowConversations()
    {
        // The no-messages object is shown only when there are no partners and no projects at all.
        _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(_chatPartners.Count < 1 && _projects.Count < 1);

        if (_appliedFilters[0] && _appliedFilters[1] && _appliedFilters[2])
        {
            _sm.salespersonViewsChatListConversationScrollerController.SetList(_allConversations);
            return;
        }

        List<Conversation> conversations = new List<Conversation>();
        if (_appliedFilters[0])
        {
            conversations.AddRange(_customerConversations);
        }

        if (_appliedFilters[1])
        {
            conversations.AddRange(_teamConversations);
        }

        if (_appliedFilters[2])
        {
            conversations.AddRange(_projectConversations);
        }

        // Joining the selected category lists breaks the overall order, so the combined list is
        // sorted again, newest first.
        conversations = conversations.OrderByDescending(x => x.Message?.GetTimestampDateTime(_sm.AuthManager.User)).ToList();
        _sm.salespersonViewsChatListConversationScrollerController.SetList(conversations);
    }

    private void OnButtonFiltersClicked()
    {
        _sm.SalespersonViewsChatList_Canvas_FilterPanel.enabled = true;
        _sm.SalespersonViewsChatList_Canvas.enabled = false;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(false);
    }

    private void OnToggleValueChanged(bool isOn)
    {
        // Apply is disabled when all three toggles are off, so at least one category must stay
        // selected.
        _sm.SalespersonViewsChatList_Button_Apply.interactable = _sm.SalespersonViewsChatList_Toggle_Customers.isOn || _sm.SalespersonViewsChatList_Toggle_Team.isOn || _sm.SalespersonViewsChatList_Toggle_Projects.isOn;
    }

    private void OnButtonApplyClicked()
    {
        _sm.SalespersonViewsChatList_Canvas_FilterPanel.enabled = false;
        _sm.SalespersonViewsChatList_Canvas.enabled = true;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(true);

        _appliedFilters[0] = _sm.SalespersonViewsChatList_Toggle_Customers.isOn;
        _appliedFilters[1] = _sm.SalespersonViewsChatList_Toggle_Team.isOn;
        _appliedFilters[2] = _sm.SalespersonViewsChatList_Toggle_Projects.isOn;

        Display();
    }

    private void OnButtonResetAllClicked()
    {
        // Two toggles are set without notifying their listeners, and the last is set through isOn,
        // which raises onValueChanged if its value changes and so recomputes Apply's state.
        _sm.SalespersonViewsChatList_Toggle_Customers.SetIsOnWithoutNotify(true);
        _sm.SalespersonViewsChatList_Toggle_Projects.SetIsOnWithoutNotify(true);
        _sm.SalespersonViewsChatList_Toggle_Team.isOn = true;
        // Applying copies the toggles into _appliedFilters, closes the panel and redisplays the
        // list.
        OnButtonApplyClicked();
    }

    private void OnButtonFilterCancelClicked()
    {
        CancelChangesInToggles();
        _sm.SalespersonViewsChatList_Canvas_FilterPanel.enabled = false;
        _sm.SalespersonViewsChatList_Canvas.enabled = true;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(true);
    }

    private void CancelChangesInToggles()
    {
        // The toggles are restored from the last applied filters, using the same pattern: two are
        // set silently and the last through isOn.
        _sm.SalespersonViewsChatList_Toggle_Customers.SetIsOnWithoutNotify(_appliedFilters[0]);
        _sm.SalespersonViewsChatList_Toggle_Team.SetIsOnWithoutNotify(_appliedFilters[1]);
        _sm.SalespersonViewsChatList_Toggle_Projects.isOn = _appliedFilters[2];
    }
}
