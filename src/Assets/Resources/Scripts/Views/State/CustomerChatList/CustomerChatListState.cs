/*
 * Builds the customer's chat list in two rounds of parallel requests. The first round loads the
 * projects the user contributes to and the user's associated user, held as the salesperson. The
 * second round loads messages for each project and, if a salesperson was loaded, the messages in
 * both directions between the user and that salesperson. The results are collected in the list
 * fields and turned into conversations, with the salesperson conversation placed first, and then
 * handed to the scroller; Exit clears the conversation lists.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Aldalix;

namespace App {
    /// <summary>
    /// Represents the Customer's ChatList
    /// </summary>
    public class CustomerChatListState : CustomerMainState
    {
        #region DATA_FIELDS

        private AppStateMachine _sm;

        /// <summary>
        /// Replaced wholesale by the project query result and read once by OnGetAllData.
        /// </summary>
        private List<Project> _projects = new List<Project>();
        private List<Message> _currMessages = new List<Message>();
        private List<Conversation> _allConversations = new List<Conversation>();
        private List<Conversation> _projectConversations = new List<Conversation>();

        private User _salesperson;
        /// <summary>
        /// Marks that one of the two directional salesperson message queries has answered, so the
        /// second answer knows to build the conversation.
        /// </summary>
        private bool _onePartReceived;

        #endregion DATA_FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stateMachine">The state machine of the state</param>
        public CustomerChatListState(AppStateMachine stateMachine) : base("CustomerChatListState", stateMachine)
        {
            _sm = stateMachine;
        }
        #endregion CONSTRUCTORS

        #region STATE_FUNCTIONS


        /// <summary>
        /// Action to perform when this state is entered.
        /// </summary>
        public override void Enter()
        {
            base.Enter();

            // Enable base UI
            _sm.CustomerChatList_Canvas.enabled = true;
            // Empties the scroller so conversations from an earlier visit are not shown while the
            // new data loads.
            _sm.CustomerChatListConversationScrollerController.SetList(null);
            _sm.CustomerViewsMain_Canvas_ChatSelected.enabled = true;
            _sm.CustomerViewsMain_Image_ChatUnselected.enabled = false;

            GetChatPartnersAndProjects();
        }

        /// <summary>
        /// Action to perform when this state is exited.
        /// </summary>
        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);

            base.Exit();
            _sm.CustomerChatList_Canvas.enabled = false;
            _sm.CustomerViewsMain_Canvas_ChatSelected.enabled = false;
            _sm.CustomerViewsMain_Image_ChatUnselected.enabled = true;
            _allConversations.Clear();
            _projectConversations.Clear();
        }

        private void GetChatPartnersAndProjects()
        {
            AppManager.SetLoadingScreen(true);

            User userParam = new User(_sm.AuthManager.User.AssociatedUserId);
            Project projectParam = new Project();

            // Only projects in the user's company that list the user's id under Contributors are
            // requested.
            UniTaskUtility.AddToList(projectParam.GetAllWithTask<Project>(
            OnGetAllProjectsSuccess,
            null,
            new Dictionary<string, string> { { "CompanyId", _sm.AuthManager.User.CompanyId } },
            new Dictionary<string, string> { { "Contributors", _sm.AuthManager.User.Id } },
            true,
            false,
            3,
            0));

            // If this fails, _salesperson is set to null and OnGetAllData skips the salesperson
            // message queries.
            UniTaskUtility.AddToList(userParam.GetWithTask<User>(
            GetSalespersonSuccess,
            GetUserFailure));

            // OnGetAllData is started only after both queued requests have finished, because it
            // reads _projects and _salesperson.
            UniTaskUtility.WaitAllInParallel(_sm, () => _sm.StartCoroutine(OnGetAllData())).Forget();
        }

        private void OnGetAllProjectsSuccess(List<Project> projects) {
            _projects = projects;
        }

        private void GetSalespersonSuccess(User salesperson)
        {
            _salesperson = salesperson;
        }

        private IEnumerator OnGetAllData() {
            yield return null;
            foreach (Project project in _projects)
            {
                // Each callback is given its own project, so its messages are paired with the
                // project that requested them.
                Project capturedProject = project;
                Message messageParam = new Message();
                UniTaskUtility.AddToList(messageParam.GetAllWithTask<Message>(
                (List<Message> messages) => {
                    GetProjectMessageSuccess(capturedProject, messages);
                }, 
                null,
                new Dictionary<string, string> { {"ProjectId", project.Id} },
                null,
                true,
                false,
                1,
                1));
            }

            // Without a salesperson, the list holds only project conversations.
            if (_salesperson != null)
            {
            Message userMessageParam = new Message();
            // This query and the next cover both directions of the chat, and both results go to
            // GetUserMessageSuccess, which joins them.
            UniTaskUtility.AddToList(userMessageParam.GetAllWithTask<Message>(
                GetUserMessageSuccess,
                null,
                new Dictionary<string, string> { { "SenderId", _salesperson.Id }, { "CompanyId", _sm.AuthManager.User.CompanyId }, { "ReceiverId", _sm.AuthManager.User.Id} },
                null,
                true,
                false,
                3,
                1)
                );

            UniTaskUtility.AddToList(userMessageParam.GetAllWithTask<Message>(
                GetUserMessageSuccess,
                null,
                new Dictionary<string, string> { { "SenderId", _sm.AuthManager.User.Id }, { "ReceiverId", _salesperson.Id }, { "CompanyId", _sm.AuthManager.User.CompanyId } },
                null,
                true,
                false,
                3,
                1)
                );

            }

            // Sorting and display wait until every queued message query has answered.
            UniTaskUtility.WaitAllInParallel(_sm, OnGetAllMessages).Forget();
        }

        private void GetUserFailure(string error)
        {
            _salesperson = null;
        }

        private void GetProjectMessageSuccess(Project project, List<Message> messages)
        {
            // A project with no messages still gets a conversation, with a null message.
            var message = messages.Count > 0 ? messages[0] : null;
            _projectConversations.Add(new Conversation(project, message));
        }

        private void GetUserMessageSuccess(List<Message> messages)
        {
            // For example, 2 messages from the salesperson and then 3 to the salesperson give a
            // first call that keeps 2, and a second call that makes 5 and builds the conversation.
            if (!_onePartReceived)
            {
                _currMessages.Clear();
                _onePartReceived = true;
                _currMessages.AddRange(messages);
            }
            else
            {
                _currMessages.AddRange(messages);
                CreateUserConversation();
            }
        }

        private void CreateUserConversation()
        {
            Message message = null;
            if (_currMessages.Count > 0)
            {
                // OrderBy sorts ascending by timestamp, so Last picks the newest of the combined
                // messages.
                message = _currMessages.OrderBy(x => x?.GetTimestampDateTime(_sm.AuthManager.User)).Last();
            }
            _allConversations.Add(new Conversation(_salesperson, message));

            // Reset so a later pair of answers starts over with a cleared _currMessages.
            _onePartReceived = false;
        }

        private void OnGetAllMessages()
        {
            // Sorts newest first; conversations with a null message have a null key and land at
            // the end of the descending order.
            _projectConversations = _projectConversations.OrderByDescending(x => x.Message?.GetTimestampDateTime(_sm.AuthManager.User)).ToList();
            // Appended after the salesperson conversation, so that one stays at the top.
            _allConversations.AddRange(_projectConversations);
            ShowConversations();
        }

        /// <summary>
        /// Action to perform when this state is cleared.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // Only the combined list is cleared here; _projectConversations is cleared in Exit.
            _allConversations.Clear();
        }

        #endregion STATE_FUNCTIONS

        private void ShowConversations()
        {
            AppManager.SetLoadingScreen(false);
            _sm.CustomerChatListConversationScrollerController.SetList(_allConversations);
        }
    }
}
