/*
 * Loads and lists the signed-in salesperson's conversations with team members, associated
 * customers and projects, filtered by three toggles. Enter resets all buffers, bumps
 * _loadGeneration and starts three parallel queries; when all finish, OnGetAllData drops the user
 * from the partner list and queues one message query per project and two per partner (received and
 * sent). When those finish, OnGetAllMessages splits the conversations into customer, team and
 * project lists, and ShowConversations renders them newest first. Every callback carries the
 * generation it was started under and does nothing once Exit, a later Enter or a failure has
 * incremented _loadGeneration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App;
using Cysharp.Threading.Tasks;
using EnhancedUI.EnhancedScroller;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopChatListState : State
    {
        private DesktopStateMachine _sm;
        private List<User> _chatPartners = new List<User>();
        private List<Project> _projects = new List<Project>();
        private List<Conversation> _allConversations = new List<Conversation>();
        private List<Conversation> _customerConversations = new List<Conversation>();
        private List<Conversation> _teamConversations = new List<Conversation>();
        private List<Conversation> _projectConversations = new List<Conversation>();
        /// <summary>
        /// Per partner id, messages collected from both the received and the sent query until both
        /// have answered.
        /// </summary>
        private Dictionary<string, List<Message>> _userMessagesBuffer = new Dictionary<string, List<Message>>();
        /// <summary>
        /// Per partner id, how many of the two message queries have answered; the conversation is
        /// built when this reaches 2.
        /// </summary>
        private Dictionary<string, int> _userMessageCallbackCount = new Dictionary<string, int>();
        /// <summary>
        /// Index 0 is customers, 1 team, 2 projects, mirroring the toggles after each change; it is
        /// not reset on Enter, so the last filter choice carries over.
        /// </summary>
        private readonly bool[] _appliedFilters = new bool[3] { true, true, true };
        /// <summary>
        /// Incremented to invalidate every pending callback; each callback compares the value it
        /// captured against this one.
        /// </summary>
        private int _loadGeneration = 0;

        public DesktopChatListState(DesktopStateMachine stateMachine) : base("DesktopChatListState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            App.AppManager.SetLoadingScreen(true);
            _allConversations.Clear();
            _teamConversations.Clear();
            _projectConversations.Clear();
            _customerConversations.Clear();
            _chatPartners.Clear();
            _projects.Clear();
            _userMessagesBuffer.Clear();
            _userMessageCallbackCount.Clear();
            // Cancels queued tasks left from an earlier visit before the generation bump and the
            // first new query.
            UniTaskUtility.StopRun(_sm);
            _loadGeneration++;
            // Empties the scroller while loading so the previous visit's rows are not shown.
            _sm.salespersonViewsChatListConversationScrollerController.SetList(null);
            _sm.SalespersonViewsChatList_Canvas.enabled = true;
            _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(false);
            _sm.SalespersonViewsChatList_GameObject_NoResults.SetActive(false);
            _sm.salespersonViewsChatListConversationScrollerController.transform.parent.gameObject.SetActive(true);
            _sm.SalespersonViewsChatList_Toggle_Customers.onValueChanged.AddListener(OnToggleValueChanged);
            _sm.SalespersonViewsChatList_Toggle_Team.onValueChanged.AddListener(OnToggleValueChanged);
            _sm.SalespersonViewsChatList_Toggle_Projects.onValueChanged.AddListener(OnToggleValueChanged);
            GetChatPartnersAndProjects();
        }

        public override void Exit()
        {
            // Stops pending tasks and bumps the generation first, so a callback still arriving
            // after Exit returns at once instead of filling the cleared lists.
            UniTaskUtility.StopRun(_sm);
            _loadGeneration++;
            base.Exit();
            _sm.SalespersonViewsChatList_Canvas.enabled = false;
            _sm.salespersonViewsChatListConversationScrollerController.transform.parent.gameObject.SetActive(false);
            _sm.SalespersonViewsChatList_Toggle_Customers.onValueChanged.RemoveListener(OnToggleValueChanged);
            _sm.SalespersonViewsChatList_Toggle_Team.onValueChanged.RemoveListener(OnToggleValueChanged);
            _sm.SalespersonViewsChatList_Toggle_Projects.onValueChanged.RemoveListener(OnToggleValueChanged);
            _allConversations.Clear();
            _teamConversations.Clear();
            _projectConversations.Clear();
            _customerConversations.Clear();
            _chatPartners.Clear();
            _projects.Clear();
            _userMessagesBuffer.Clear();
            _userMessageCallbackCount.Clear();
            UniTaskUtility.StopRun(_sm);
        }

        private void GetChatPartnersAndProjects()
        {
            // Captured so every callback of this load can tell whether it has been superseded.
            int generation = _loadGeneration;
            User customer = new User();
            Project project = new Project();
            // Projects of the company that list the user as a contributor; this query has no
            // failure handler.
            UniTaskUtility.AddToList(project.GetAllWithTask<Project>((projects) => OnGetAllProjectsSuccess(generation, projects), null, new Dictionary<string, string>() {
                {
                "CompanyId",
                _sm.AuthManager.User.CompanyId
                }}, new Dictionary<string, string>() {
          {
           "Contributors",
           _sm.AuthManager.User.Id
         }}, true, false, 3, 0));
            // Salespeople of the company, which includes the user, who is removed later in
            // OnGetAllData; a failure here or in the customer query goes through
            // GetCustomersFailure.
            UniTaskUtility.AddToList(customer.GetAllWithTask<User>((users) => GetTeamSuccess(generation, users), (error) => { if (generation == _loadGeneration) GetCustomersFailure(error); }, new Dictionary<string, string> {
        {
         "UserType",
         User.UserTypes.Salesperson.ToString()
       },
        {
         "CompanyId",
         _sm.AuthManager.User.CompanyId
       }}, null, true, false, 3, 0));
            UniTaskUtility.AddToList(customer.GetAllWithTask<User>((users) => GetCustomersSuccess(generation, users), (error) => { if (generation == _loadGeneration) GetCustomersFailure(error); }, new Dictionary<string, string> {
        {
         "UserType",
         User.UserTypes.Customer.ToString()
       },
        {
         "AssociatedUserId",
         _sm.AuthManager.User.Id
       },
        {
         "CompanyId",
         _sm.AuthManager.User.CompanyId
       }}, null, true, false, 3, 0));
            // OnGetAllData runs as a coroutine on the state machine only after all three queries
            // have completed.
            UniTaskUtility.WaitAllInParallel(_sm, () => _sm.StartCoroutine(OnGetAllData(generation))).Forget();
        }

        private void OnGetAllProjectsSuccess(int generation, List<Project> projects)
        {
            if (generation != _loadGeneration)
                return;
            _projects = projects;
        }

        private void GetTeamSuccess(int generation, List<User> team)
        {
            if (generation != _loadGeneration)
                return;
            _chatPartners.AddRange(team);
        }

        private void GetCustomersSuccess(int generation, List<User> customers)
        {
            if (generation != _loadGeneration)
                return;
            _chatPartners.AddRange(customers);
        }

        private IEnumerator OnGetAllData(int generation)
        {
            if (generation != _loadGeneration)
                yield break;
            // The team query returns the signed-in salesperson too; removing that entry keeps a
            // self-conversation from being built.
            _chatPartners.RemoveAll((User u) => u.Id.Equals(_sm.AuthManager.User.Id));
            yield return null;
            foreach (Project item in _projects)
            {
                // Copied into a local so each lambda keeps its own project.
                Project capturedProject = item;
                UniTaskUtility.AddToList(new Message().GetAllWithTask<Message>((messages) => GetProjectMessageSuccess(generation, capturedProject, messages), null, new Dictionary<string, string>() {
          {
           "ProjectId",
           item.Id
         }}, null, true, false, 1, 1));
            }

            foreach (User chatPartner in _chatPartners)
            {
                User capturedUser = chatPartner;
                // Buffer and counter must exist before the queries start, because
                // GetUserMessageSuccess ignores partners without them.
                _userMessagesBuffer[chatPartner.Id] = new List<Message>();
                _userMessageCallbackCount[chatPartner.Id] = 0;
                Message message = new Message();
                // Messages the partner sent to the user.
                UniTaskUtility.AddToList(message.GetAllWithTask<Message>((messages) => GetUserMessageSuccess(generation, capturedUser, messages), null, new Dictionary<string, string> {
          {
           "SenderId",
           chatPartner.Id
         },
          {
           "CompanyId",
           _sm.AuthManager.User.CompanyId
         },
          {
           "ReceiverId",
           _sm.AuthManager.User.Id
         }}, null, true, false, 3, 1));
                // Messages the user sent to the partner; both results land in the same buffer.
                UniTaskUtility.AddToList(message.GetAllWithTask<Message>((messages) => GetUserMessageSuccess(generation, capturedUser, messages), null, new Dictionary<string, string> {
          {
           "SenderId",
           _sm.AuthManager.User.Id
         },
          {
           "ReceiverId",
           chatPartner.Id
         },
          {
           "CompanyId",
           _sm.AuthManager.User.CompanyId
         }}, null, true, false, 3, 1));
            }

            // For example, 2 projects and 3 partners queue 2 + 6 = 8 queries, and OnGetAllMessages
            // runs once all of them complete.
            UniTaskUtility.WaitAllInParallel(_sm, () => OnGetAllMessages(generation)).Forget();
        }

        private void GetCustomersFailure(string error)
        {
            // Invalidates the rest of this load so remaining callbacks do nothing, then hides the
            // loading screen and leaves; team and customer failures share this path.
            _loadGeneration++;
            App.AppManager.SetLoadingScreen(false);
            _sm.Back();
        }

        private void GetProjectMessageSuccess(int generation, Project project, List<Message> messages)
        {
            if (generation != _loadGeneration)
                return;
            Message message = null;
            // A project with no messages still gets a conversation with a null message; otherwise
            // the first returned message is used.
            if (messages.Count > 0)
            {
                message = messages[0];
            }

            _projectConversations.Add(new Conversation(project, message));
        }

        private void GetUserMessageSuccess(int generation, User user, List<Message> messages)
        {
            if (generation != _loadGeneration || user == null)
                return;
            if (!_userMessagesBuffer.TryGetValue(user.Id, out var buffer) || !_userMessageCallbackCount.ContainsKey(user.Id))
            {
                return;
            }

            buffer.AddRange(messages);
            _userMessageCallbackCount[user.Id]++;
            // The first of a partner's two queries only buffers; the second builds the
            // conversation from both, e.g. 2 received plus 1 sent gives 3 candidates.
            if (_userMessageCallbackCount[user.Id] < 2)
            {
                return;
            }

            CreateUserConversation(user, buffer);
        }

        private void CreateUserConversation(User user, List<Message> messages)
        {
            // OrderBy sorts ascending, so Last is the newest message; a null timestamp key sorts
            // first and is chosen only if no message has a timestamp.
            Message message = (messages.Count <= 0) ? null : messages.OrderBy((Message x) => x?.GetTimestampDateTime(_sm.AuthManager.User)).Last();
            _allConversations.Add(new Conversation(user, message));
        }

        private void OnGetAllMessages(int generation)
        {
            if (generation != _loadGeneration)
                return;
            // Project conversations are appended to the partner ones and the three filter lists
            // are rebuilt from this combined list; a partner of neither user type appears only in
            // the unfiltered view.
            _allConversations.AddRange(_projectConversations);
            _teamConversations = _allConversations.FindAll((Conversation c) => c.ChatPartner != null && c.ChatPartner.UserType == User.UserTypes.Salesperson);
            _customerConversations = _allConversations.FindAll((Conversation c) => c.ChatPartner != null && c.ChatPartner.UserType == User.UserTypes.Customer);
            _projectConversations = _allConversations.FindAll((Conversation c) => c.Project != null);
            App.AppManager.SetLoadingScreen(false);
            ShowConversations();
        }

        private void ShowConversations()
        {
            // No conversation at all shows the no-messages panel rather than the no-results one.
            if (_allConversations.Count < 1)
            {
                _sm.salespersonViewsChatListConversationScrollerController.SetList(null);
                _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(true);
                return;
            }

            _sm.SalespersonViewsChatList_GameObject_NoMessages.SetActive(false);
            // Reads the toggles directly: with all three off nothing is listed.
            if (!_sm.SalespersonViewsChatList_Toggle_Customers.isOn && !_sm.SalespersonViewsChatList_Toggle_Team.isOn && !_sm.SalespersonViewsChatList_Toggle_Projects.isOn)
            {
                _sm.salespersonViewsChatListConversationScrollerController.SetList(null);
                _sm.SalespersonViewsChatList_GameObject_NoResults.SetActive(true);
                return;
            }

            // With every filter on, all conversations are listed newest first; those without a
            // message have a null key and sort last in descending order.
            if (_appliedFilters[0] && _appliedFilters[1] && _appliedFilters[2])
            {
                _allConversations = (from x in _allConversations
                                     orderby x.Message?.GetTimestampDateTime(_sm.AuthManager.User) descending
                                     select x).ToList();
                _sm.SalespersonViewsChatList_GameObject_NoResults.SetActive(false);
                _sm.salespersonViewsChatListConversationScrollerController.SetList(_allConversations);
                return;
            }

            // Otherwise the selected categories are concatenated and sorted the same way, and an
            // empty result shows the no-results panel.
            List<Conversation> list = new List<Conversation>();
            if (_appliedFilters[0])
            {
                list.AddRange(_customerConversations);
            }

            if (_appliedFilters[1])
            {
                list.AddRange(_teamConversations);
            }

            if (_appliedFilters[2])
            {
                list.AddRange(_projectConversations);
            }

            list = (from x in list
                    orderby x.Message?.GetTimestampDateTime(_sm.AuthManager.User) descending
                    select x).ToList();
            _sm.SalespersonViewsChatList_GameObject_NoResults.SetActive(list.Count < 1);
            _sm.salespersonViewsChatListConversationScrollerController.SetList(list);
        }

        /// <summary>
        /// The argument is ignored; all three toggles are re-read, so one handler serves every
        /// toggle.
        /// </summary>
        private void OnToggleValueChanged(bool isOn)
        {
            _appliedFilters[0] = _sm.SalespersonViewsChatList_Toggle_Customers.isOn;
            _appliedFilters[1] = _sm.SalespersonViewsChatList_Toggle_Team.isOn;
            _appliedFilters[2] = _sm.SalespersonViewsChatList_Toggle_Projects.isOn;
            ShowConversations();
        }
    }
}
