/*
 * Feeds an EnhancedScroller with one fixed-height row per user in a project's contributor list,
 * and handles removing a contributor. SetList builds a POContributorData entry for each user and
 * reloads the scroller. The scroller then calls GetNumberOfCells, GetCellViewSize and GetCellView
 * to build the rows. Each row gets OnRemove as its remove callback. OnRemove drops the user from
 * the row data, the user list and the project's contributor ids, then saves the project. When the
 * save succeeds, it hides the loading screen, saves a text message naming the removed user and
 * invokes the caller's callback. Start registers the delegate, so the scroller needs it to have
 * run before it asks for data.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class POContributorScrollerController: MonoBehaviour, IEnhancedScrollerDelegate
    {
        public EnhancedScroller scroller;
        public POContributorCellView CellViewPrefab;

        /// <summary>
        /// Every row gets this same height, whatever its content.
        /// </summary>
        [SerializeField] private float cellHeight = 350;

        private List<POContributorData> _data = new ();
        private List<User> _users = new ();
        private POContributorCellView _clickedCellView;
        private Project _project;
        private POContributorCellView _openedCellView;
        private Action _onContributorRemoved;

        void Start()
        {
            scroller.Delegate = this;
        }

        /// <summary>
        /// Setting isOn to false fires the row's own toggle listener, which closes its remove menu
        /// before this list is hidden.
        /// </summary>
        private void OnDisable()
        {
            if (_openedCellView == null)
            {
                return;
            }
            
            _openedCellView.DotToggle.isOn = false;
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }
        /// <summary>
        /// Parameterless overload of the delegate method, for callers other than the scroller.
        /// </summary>
        public int GetNumberOfCells()
        {
            return _data.Count;
        }
    
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }
    
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // get a reference to a cell
            
            var cellView = scroller.GetCellView(CellViewPrefab) as POContributorCellView;

            // Null is passed for the menu callback, so rows do not report when their menu opens;
            // OnRemove is passed for removal.
            cellView!.SetData(_data[dataIndex], null, OnRemove);

            return cellView;
        }

        /// <summary>
        /// Every argument is optional. With null or empty users the list ends up empty and the
        /// scroller reloads to zero rows. The same users list is stored in _users and handed to
        /// every entry as ContributorList, so removing from _users later is visible to those
        /// entries.
        /// </summary>
        public void SetList(List<User> users = null, Project project = null, Action onContributorRemoved = null)
        {
            _data.Clear();
            _project = project;
            _users = users;
            _onContributorRemoved = onContributorRemoved;

            if (users is {Count: > 0})
            {
                for (int i = 0; i < users.Count; i++)
                {
                    // A user counts as creator when their id equals either the project's CreatorId
                    // or its CustomerId. For example, if CustomerId is "c1", the user with Id "c1"
                    // gets IsCreator true.
                    var isCreator = project != null && !string.IsNullOrEmpty(project.CreatorId) &&
                                    project.CreatorId.Equals(users[i].Id);
                    var isClientCreator = project != null && !string.IsNullOrEmpty(project.CustomerId) &&
                                          project.CustomerId.Equals(users[i].Id);

                    _data.Add(new POContributorData(users[i], isCreator || isClientCreator, project, users));
                }
            }

            // Makes the scroller ask again for the count and the cell views.
            scroller.ReloadData();
        }

        private void OnRemove(User user)
        {
            scroller!.ScrollRect.vertical = true;
                
            var fullName = string.Empty;
            
            // Finds the first entry with the same contributor id and keeps its display name for
            // the message. The break right after Remove stops the foreach before it can step over
            // the changed list, which List enumeration does not allow.
            foreach (var data in _data)
            {
                if (!data.Contributor.Id.Equals(user.Id))
                {
                    continue;
                }
                fullName = data.Contributor.FullNameOrEmail;
                _data.Remove(data);
                break;
            }

            _users.Remove(user);
            // Changes the project's contributor ids before the save, so the stored project no
            // longer lists the user.
            _project.Contributors.Remove(user.Id);
            // The success callback captures fullName, which stays empty if no entry matched.
            _project.AddOrUpdateDb(()=> OnContributorRemoved(fullName), OnFailure, null, true, false);
        }

        private void OnContributorRemoved(string fullName)
        {
            AppManager.SetLoadingScreen(false);
            SendOnRemoveServiceMessage(fullName);
            _onContributorRemoved?.Invoke();
        }

        /// <summary>
        /// Only hides the loading screen; the removals OnRemove already made to the local lists
        /// stay in place.
        /// </summary>
        private void OnFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
        }

        private void SendOnRemoveServiceMessage(string fullName)
        {
            // The name is wrapped in bold rich-text tags and tied to the project's company and
            // project ids.
            var message = new Message($"<b>{fullName}</b> was removed from this project.",
                MessageCategory.Text, _project.CompanyId, _project.Id);
                            
            message.AddOrUpdateDb(null, null, null, false, false);
        }
    }
}
