/*
 * Drives one contributor row, showing a name with either a job title or a client badge, a profile
 * button, and a dot-menu toggle that reveals a remove button. SetData first resets the view
 * through Clear, because views are recycled. It then fills the labels, adds the listeners and
 * decides whether the menu and profile button appear. Opening the menu shows the remove button and
 * lifts it if it would fall below the screen bottom. It then reparents the button higher up and
 * listens for pointer presses; a press outside the remove button and toggle closes the menu. On
 * desktop, scrolling or clicking elsewhere also closes it. Remove asks for confirmation before
 * handing the user to the remove callback; profile opens a profile state on the desktop or mobile
 * state machine.
 */
using System;
using System.Collections;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

namespace App
{
    public class POContributorCellView : EnhancedScrollerCellView
    {
        public TMP_Text NameLabel;
        public GameObject ClientPanel;
        public TMP_Text TitleLabel;

        public Toggle DotToggle;
        public Button ProfileButton;
        public RectTransform ProfileRect;
        public Button RemoveButton;
        public RectTransform RemoveRect;

        public GameObject SelectedBg;


        private POContributorData _data;
        private Action<string, bool> _onMenuClicked;
        private Action<User> _onRemove;
        
        /// <summary>
        /// Fires on any pointer press; OnClick is subscribed while the menu is open.
        /// </summary>
        private readonly InputAction _clickAction = new (type: InputActionType.Button, binding: "<Pointer>/press");

        /// <summary>
        /// One cached wait shared by every cell, so each click does not allocate a new one.
        /// </summary>
        private static WaitForSeconds Waiter = new WaitForSeconds(0.1f);
    
        /// <summary>
        /// Amount the profile button moves left when the dot toggle is visible; desktop uses 67 and
        /// mobile 160.
        /// </summary>
        private static float _profileXShiftMobileValue = 160f;
        private static float _profileXShiftDesktopValue = 67f;
        
        
        /// <summary>
        /// Added to the remove rect's own height when it is lifted above the screen bottom.
        /// </summary>
        private static float _removePanelMobileOffset = 50f;
        private static float _removePanelDesktopOffset = 50f;
        
        /// <summary>
        /// Margin passed to IsBelowScreenBottom when deciding whether to lift the remove rect.
        /// </summary>
        private static float _screenMobileOffset = 50f;
        private static float _screenDesktopOffset = 130f;


        /// <summary>
        /// Opening the menu reparents the remove rect, so its starting parent is kept here to
        /// restore it.
        /// </summary>
        private Transform _initRemoveParentTransform;
        /// <summary>
        /// These flags record shifts that are in effect, so each shift is undone exactly once.
        /// </summary>
        private bool _profileButtonLeftShifted;
        private bool _removeButtonUpShifted;

        public void SetData(POContributorData data, Action<string, bool> onUserSelected, Action<User> onRemove)
        {
            // Clear undoes the previous use of this recycled view and removes its listeners;
            // without it, AddListener below would stack duplicates.
            Clear();
            _data = data;
            // Gives the data a back-reference to the view currently showing it.
            _data.RelatedCellView = this;
            _onMenuClicked = onUserSelected;
            _onRemove = onRemove;
            _profileButtonLeftShifted = false;

            // Read after Clear has restored the parent, so it is the row's own parent and not the
            // reparented one.
            _initRemoveParentTransform = RemoveRect.parent;

            RemoveButton.gameObject.SetActive(false);
            NameLabel.text = _data.Contributor.FullNameOrEmail;
            TitleLabel.text = _data.Contributor.JobTitleOrDefault;
            
            // Customers show the client panel and salespeople show their title; any other user
            // type shows neither.
            ClientPanel.SetActive(_data.Contributor.UserType == User.UserTypes.Customer);
            TitleLabel.gameObject.SetActive(_data.Contributor.UserType == User.UserTypes.Salesperson);

            DotToggle.onValueChanged.AddListener(OnDotMenuClicked);
            RemoveButton.onClick.AddListener(RemoveClicked);
            ProfileButton.onClick.AddListener(ProfileClicked);

            // HandleDotMenu must run first, because HandleProfileButton shifts the button only
            // when the toggle is active.
            HandleDotMenu();
            HandleProfileButton();
        }
        
        /// <summary>
        /// Restores the parent before moving the rect back down. SetIsOnWithoutNotify clears the
        /// toggle without running OnDotMenuClicked again.
        /// </summary>
        public void HideMenu()
        {
            if (_initRemoveParentTransform != null)
            {
                RemoveRect.SetParent(_initRemoveParentTransform);
            }

            if (_removeButtonUpShifted)
            {
                MoveByOwnHeight(RemoveRect, false);
            }
            
            DotToggle.SetIsOnWithoutNotify(false);
            (RemoveButton.gameObject).SetActive(false);
            SelectedBg.SetActive(false);
        }
        private void OnDisable()
        {
            // Resets the row whenever it is disabled, so a hidden cell keeps no open menu or
            // listeners.
            Clear();
        }

        private void Update()
        {
            CheckClicksAndScroll();
        }

        /// <summary>
        /// Runs every frame, but only on desktop and only while the remove button is showing. Any
        /// wheel movement closes the menu, and a left click starts a delayed hit test.
        /// </summary>
        private void CheckClicksAndScroll()
        {
            if (!AppManager.instance.isDesktop)
            {
                return;
            }
            
            if (!RemoveButton.gameObject.activeInHierarchy)
            {
                return;
            }
            
            if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.0001f || Mathf.Abs(Input.mouseScrollDelta.x) > 0.0001f)
            {
                DotToggle.isOn = false;
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                StartCoroutine(HandleDesktopClickCor());
            }
        }

        private IEnumerator HandleDesktopClickCor()
        {
            // Waits 0.1 seconds before reading the pointer position.
            yield return Waiter;
            
            var position = Pointer.current.position.ReadValue();

            // A press on the remove button or the toggle leaves the menu open, so those controls
            // handle it themselves.
            if(RectTransformUtility.RectangleContainsScreenPoint(RemoveRect, position))
            {
                yield break;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(DotToggle.gameObject.transform as RectTransform, position))
            {
                yield break;
            }

            DotToggle.isOn = false;
        }
        


        private void ProfileClicked()
        {
            // On desktop, customers open the client profile and everyone else the team-member
            // profile, keyed by the contributor's id.
            if (AppManager.instance.isDesktop)
            {
                var stateMachine = Desktop.DesktopStateMachine.Instance;

                if (_data.Contributor.UserType == User.UserTypes.Customer)
                {
                    stateMachine.ChangeState(stateMachine.salespersonClientProfileState, _data.Contributor.Id);
                }
                else
                {
                    stateMachine.ChangeState(stateMachine.salespersonAdminTeamMembersProfileState, _data.Contributor.Id);
                }
                
                return;
            }
            
            
            ProfileMobileHandler();
        }

        private void ProfileMobileHandler()
        {
            var stateMachine = AppStateMachine.Instance;

            // When the signed-in viewer is a customer, the sales profile state opens whatever type
            // the contributor is.
            if (GetUser().UserType == User.UserTypes.Customer)
            {
                stateMachine.ChangeState(stateMachine.customerProjectOverviewSalesProfileState, _data.Contributor.Id);
                return;
            }

            if (_data.Contributor.UserType == User.UserTypes.Customer)
            {
                stateMachine.ChangeState(stateMachine.salespersonClientProfileState,
                        _data.Contributor.Id);
            }
            else
            {
                stateMachine.ChangeState(stateMachine.salespersonAdminTeamMembersProfileState,
                    _data.Contributor.Id);
            }
        }

        private void RemoveClicked()
        {
            // Closing the menu first runs OnDotMenuClicked(false), which puts the remove rect back
            // before the popup appears.
            DotToggle.isOn = false;
            
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false,
                    "Cancel", "Remove",
                    "Remove contributor", "Are you sure that you want to remove this contributor?", null,
                    RemoveContributor, true);
                return;
            }

            // The mobile popup joins the bold title and the question into one string, while the
            // desktop popup takes them separately.
            AppStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel", "Remove",
                "<b>Remove contributor</b>\nAre you sure that you want to remove this contributor?", null,
                RemoveContributor, true);
        }
        
        
        private void RemoveContributor()
        {
            // The user is handed to the callback from SetData, which is OnRemove when the
            // contributor scroller built the row.
            _onRemove.Invoke(_data.Contributor);
        }
        
        


        
        private void OnDotMenuClicked(bool isOn)
        {
            RemoveButton.gameObject.SetActive(isOn);
            
            SelectedBg.SetActive(isOn);

            // Example: on desktop the rect counts as too low when it falls within 130 units of the
            // bottom; on mobile within 50.
            var screenOffset = AppManager.instance.isDesktop ? _screenDesktopOffset : _screenMobileOffset;

            if (isOn && RemoveRect.IsBelowScreenBottom(screenOffset))
            {
                MoveByOwnHeight(RemoveRect, true);  
            }
            
            _onMenuClicked?.Invoke(_data.Contributor.Id, isOn);

            if (isOn)
            {
                // The below-screen check and the lift happen before this reparent. SetParent keeps
                // the world position, so the button stays where it is on screen while moving under
                // its great-great-grandparent.
                RemoveRect.SetParent(RemoveRect.parent.parent.parent.parent);
                _clickAction.performed += OnClick;
                _clickAction.Enable();
            }
            else
            {
                // Reparents before moving back down, mirroring HideMenu.
                RemoveRect.SetParent(_initRemoveParentTransform);
                
                if (_removeButtonUpShifted)
                {
                    MoveByOwnHeight(RemoveRect, false);
                }
                
                _clickAction.performed -= OnClick;
            }
        }

        private void HandleDotMenu()
        {
            DotToggle.gameObject.SetActive(CheckIfShowMenu());
        }

        /// <summary>
        /// Checks run in order and the first failing one hides the menu. The menu shows only when
        /// all of these hold: the project is not archived and not QuoteRequested, the viewer is a
        /// non-customer listed in Project.Contributors, and the row is not the viewer's own. The
        /// row must also not be a creator customer, nor a salesperson that some listed customer is
        /// associated with.
        /// </summary>
        private bool CheckIfShowMenu()
        {
            var user = GetUser();

            if (_data.Project.IsArchived)
            {
                return false;
            }
            
            // if user is a customer, return false
            if (user.UserType == User.UserTypes.Customer)
            {
                return false;
            }
            
            // if Status == QuoteRequested, return false
            if (_data.Project.Status == ProjectStatus.QuoteRequested)
            {
                return false;
            }
            
            // if user id equals target contributor id, return false
            if (user.Id.Equals(_data.Contributor.Id))
            {
                return false;
            }
            
            // if target contributor is a customer and IsCreator, return false
            // For the cases when a customer is shared to a developer, and the developer shared it later to the realtor
            if (_data.Contributor.UserType == User.UserTypes.Customer && _data.IsCreator)
            {
                return false;
            }

            // if user does not exist in project contributors, return false
            if (!_data.Project.Contributors.Contains(user.Id))
            {
                return false;
            }
            
            // if target contributor is a realtor and found a customer in the contributor list with the same associated id, return false
            if (_data.Contributor.UserType == User.UserTypes.Salesperson &&
                HasAssociatedCustomerInContributorList())
            {
                return false;
            }
            
            return true;

        }

        private bool HasAssociatedCustomerInContributorList()
        {
            // Example: if customer C in the list has AssociatedUserId equal to salesperson S's id,
            // S's row returns true here and gets no menu. Exists stops at the first match.
            return _data.ContributorList.Exists(contributor =>
                contributor.UserType == User.UserTypes.Customer &&
                contributor.AssociatedUserId.Equals(_data.Contributor.Id));
        }

        private void HandleProfileButton()
        {
            var user = GetUser();

            // The profile button is hidden only on the viewer's own row.
            var isNotCurrentUser = !_data.Contributor.Id.Equals(user.Id);   
            
            ProfileButton.gameObject.SetActive(isNotCurrentUser);
            
            // activeInHierarchy is true only when the toggle was enabled by HandleDotMenu and the
            // cell itself is active.
            if (!DotToggle.gameObject.activeInHierarchy)
            {
                return;
            }

            ShiftProfileButton(true);

        }
        
        /// <summary>
        /// Example on desktop: a left shift moves x from 300 to 233, and the later right shift adds
        /// 67 back. The flag records the latest direction.
        /// </summary>
        private void ShiftProfileButton(bool shiftDirectionLeft)
        {
            var anchPos = ProfileRect.anchoredPosition;

            var shiftValue = AppManager.instance.isDesktop ? _profileXShiftDesktopValue : _profileXShiftMobileValue;
            
            anchPos.x += shiftDirectionLeft ? -shiftValue : shiftValue;
            ProfileRect.anchoredPosition = anchPos;

            _profileButtonLeftShifted = shiftDirectionLeft;
        }

        /// <summary>
        /// Moves the rect in world space by its height plus the offset. For example, a height of 80
        /// with the mobile offset of 50 moves it 130 up, and the same amount back down when
        /// closing.
        /// </summary>
        private void MoveByOwnHeight(RectTransform rect, bool directionUp)
        {
            var offset = AppManager.instance.isDesktop ? _removePanelDesktopOffset : _removePanelMobileOffset;
            var value = rect.rect.height + offset;

            Vector2 pos = rect.position;
            pos.y += directionUp ? + value : - value;
            rect.position = pos;
            _removeButtonUpShifted = directionUp;
        }
        
        
        private void Clear()
        {
            // Data and the menu callback are dropped before HideMenu, which reads neither.
            _onMenuClicked = null;
            _data = null;

            HideMenu();

            if (_profileButtonLeftShifted)
            {
                ShiftProfileButton(false);
            }

            // Removing a listener that was never added does nothing, so Clear is harmless on a
            // fresh view.
            DotToggle.onValueChanged.RemoveListener(OnDotMenuClicked);
            RemoveButton.onClick.RemoveListener(RemoveClicked);
            ProfileButton.onClick.RemoveListener(ProfileClicked);
        }

        /// <summary>
        /// Does the same hit test as the desktop coroutine, but straight away and on every
        /// platform.
        /// </summary>
        private void OnClick(InputAction.CallbackContext _)
        {
            var position = Pointer.current.position.ReadValue();

            if(RectTransformUtility.RectangleContainsScreenPoint(RemoveRect, position))
            {
                return;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(DotToggle.gameObject.transform as RectTransform, position))
            {
                return;
            }

            DotToggle.isOn = false;
        }
        
        /// <summary>
        /// Reads the signed-in user from whichever state machine matches the platform.
        /// </summary>
        private User GetUser()
        {
            if (!AppManager.instance.isDesktop)
            {
                return AppStateMachine.Instance.AuthManager.User;
            }

            return Desktop.DesktopStateMachine.Instance.AuthManager.User;
        }
    }
}
