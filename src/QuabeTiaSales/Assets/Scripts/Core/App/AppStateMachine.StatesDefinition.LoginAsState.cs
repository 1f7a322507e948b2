/*
 * Lets a signed-in account continue as either its salesperson profile or its customer profile.
 * Enter fetches the main user, queues one fetch per linked profile into _users, and hides the
 * loading screen after the queued tasks run in sequence; Exit stops the runner and clears the
 * list. For the chosen type, two or more profiles lead to company selection. Otherwise the
 * messaging device registration is removed (when a user is set), the first matching profile
 * becomes the user, the initial checks run, and the matching home state opens.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
	public class LoginAsState : State
	{
		private AppStateMachine _sm = null;
		/// <summary>
		/// Filled by the per-profile fetches queued in Enter and emptied in Exit, so its contents
		/// belong to the current visit only.
		/// </summary>
		private List<User> _users = new List<User>();

		public LoginAsState(AppStateMachine stateMachine) : base("LoginAsState", stateMachine)
		{
			_sm = stateMachine;
		}

		public override void Enter()
		{
			base.Enter();
			_sm.LoginAsState_Canvas.enabled = true;
			_sm.LoginAsState_BackButton.onClick.AddListener(OnButtonBackClicked);
			_sm.LoginAsState_SalespersonButton.onClick.AddListener(OnSalespersonButtonClick);
			_sm.LoginAsState_CustomerButton.onClick.AddListener(OnCustomerButtonClick);
			
			var userSelect = new User(_sm.AuthManager.User.FirebaseUserId);

			_sm.StartCoroutine(userSelect.GetWithTask<User>(mainUser =>
			{
				foreach (var userAccount in mainUser.UserProfiles)
				{
					var profileUser = new User(userAccount.Value.ProfileId);
					profileUser.GetWithTask<User>(user =>
					{
						_users.Add(user);
					}).AddToList();
				}
				
				UniTaskUtility.WaitAllInSequence(_sm, () => AppManager.SetLoadingScreen(false)).Forget();

			}));
		}

		public override void Exit()
		{
			UniTaskUtility.StopRun(_sm);
			
			base.Exit();
			_sm.LoginAsState_Canvas.enabled = false;
			_sm.LoginAsState_BackButton.onClick.RemoveListener(OnButtonBackClicked);
			_sm.LoginAsState_SalespersonButton.onClick.RemoveListener(OnSalespersonButtonClick);
			_sm.LoginAsState_CustomerButton.onClick.RemoveListener(OnCustomerButtonClick);
			
			_users.Clear();
		}

		public override bool Validate()
		{
			bool isValid = true;

			return isValid;
		}

		private void OnButtonBackClicked()
		{
			_sm.AuthManager.SignOut();
			_sm.ChangeState(_sm.homeState);
		}

		private void OnSalespersonButtonClick()
		{
			if (MoreThanOneCompany(_users, User.UserTypes.Salesperson))
			{				
				// The bool argument tells the company-selection state which type was chosen: false
				// here, true in the customer path.
				_sm.ChangeState(_sm.selectCompanyState, new object[] { false });
				return;
			}

			if (_sm.AuthManager.User != null)
			{
				// Device removal runs before the user is switched; success and failure both
				// continue to the same home transition, and a failure only adds a log line.
				_sm.FirebaseCloudMessagingManager.RemoveDevice(
					GoToSalespersonHomeState,
					exception => OnFailure(exception, GoToSalespersonHomeState));
				return;
			}
			
			GoToSalespersonHomeState();
		}

		private void GoToSalespersonHomeState()
		{
			// Takes the first salesperson profile in the order the fetches completed; with none,
			// SetUser receives null.
			var user = _users.FirstOrDefault(u => u.UserType == User.UserTypes.Salesperson);

			_sm.AuthManager.SetUser(user);

			_sm.InitialChecks(() =>
			{
				_sm.ResetHomeStates();
				_sm.ChangeState(_sm.salespersonHomeState);
			});
		}

		private void OnCustomerButtonClick()
		{
			if (MoreThanOneCompany(_users, User.UserTypes.Customer))
			{				
				_sm.ChangeState(_sm.selectCompanyState, new object[] { true });
				return;
			}

			if (_sm.AuthManager.User != null)
			{
				_sm.FirebaseCloudMessagingManager.RemoveDevice(
					GoToCustomerHomeState,
					exception => OnFailure(exception, GoToCustomerHomeState));
				return;
			}
			
			GoToCustomerHomeState();
		}

		private void GoToCustomerHomeState()
		{
			var user = _users.FirstOrDefault(u => u.UserType == User.UserTypes.Customer);

			_sm.AuthManager.SetUser(user);

			_sm.InitialChecks(() =>
			{
				_sm.ResetHomeStates();
				_sm.ChangeState(_sm.customerHomeState);
			});
		}
		
		/// <summary>
		/// Counts matches and returns as soon as a second one appears. For example, [Salesperson,
		/// Customer, Salesperson] returns true for Salesperson at the third item and false for
		/// Customer.
		/// </summary>
		private bool MoreThanOneCompany(List<User> users, User.UserTypes targetType)
		{
			int count = 0;

			foreach (var user in users)
			{
				if (user.UserType == targetType)
				{
					count++;

					if (count > 1)
					{
						return true;
					}
				}
			}

			return false;
		}
		
		private void OnFailure(string exception, System.Action onFailure = null)
		{
			Debug.Log("[FCM] Failed to remove device token: " + exception);
			
			if (onFailure != null)
			{
				onFailure();
			}
		}
	}
}
