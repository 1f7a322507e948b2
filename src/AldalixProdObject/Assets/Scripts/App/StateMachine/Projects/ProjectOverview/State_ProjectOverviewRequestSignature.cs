/*
 * Lets the user pick project contributors and send them a signature request for one shared file.
 * Enter takes the project id and the file id, then loads the project. After that, the file and
 * every contributor user are fetched as one batch run in parallel, and any failure sets a shared
 * flag. When the batch ends, the state either goes back or lists the contributors, whose selection
 * is tracked by id. Sending needs at least one selection and returns to the previous state when
 * the request completes.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
    using System.Collections.Generic;
    using System.Linq;
    using Cysharp.Threading.Tasks;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

	public class ProjectOverviewRequestSignatureState : State
	{
		private AppStateMachine _sm;
		private Project _project;
		private SharedFile _sharedFile;
		private string _sharedFileId;
		private string _projectId;
		/// <summary>
		/// Set by any failed fetch and acted on in OnGotAllData after the whole batch finishes.
		/// </summary>
		private bool _failedToGetData;
		private List<string> _selectedContributors = new List<string>();
		private List<User> _contributors = new List<User>();

		public ProjectOverviewRequestSignatureState(AppStateMachine stateMachine) : base("ProjectOverviewRequestSignatureState", stateMachine)
		{
			_sm = stateMachine;
		}

		public override void Enter()
		{
			base.Enter();

			_projectId = (string)parameters[0];
			_sharedFileId = (string)parameters[1];
			_failedToGetData = false;

			UpdateParameters();

			_sm.ProjectRequestSignature_Label_NoOneInList.gameObject.SetActive(false);
			_sm.ProjectRequestSignature_Canvas.enabled = true;
			_sm.ProjectRequestSignature_Button_Back.onClick.AddListener(OnButtonBackClicked);
			_sm.ProjectRequestSignature_Button_Request.onClick.AddListener(RequestSignature);

			_sm.ProjectRequestSignature_ScrollerController.SetSelectDelegate(OnContributorSelected);
			_sm.ProjectRequestSignature_ScrollerController.SetList(null);

			GetAllRequiredData();
		}

		public override void Exit()
		{
			// Stops the parallel batch run on _sm before the rest of the teardown.
			Aldalix.UniTaskUtility.StopRun(_sm);
			
			base.Exit();

			_sm.ProjectRequestSignature_Canvas.enabled = false;
			_sm.ProjectRequestSignature_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
			_sm.ProjectRequestSignature_Button_Request.onClick.RemoveListener(RequestSignature);
		}

		public override bool Validate()
		{
			// Both the project id and the shared file id must be strings, because Enter casts them
			// directly.
			return parameters.Length > 1 && parameters[0] is string && parameters[1] is string;
		}

		private void UpdateParameters()
		{
			// Rewrites the previous state's parameters to just the project id. The shared files
			// state reads its upload flag only when a second parameter exists, so it would see
			// that flag as false.
			_sm.GetPreviousState().parameters = new object[]
			{
				_projectId
			};
		}

		private void GetAllRequiredData()
		{
			AppManager.SetLoadingScreen(true, null, 0f);
			
			Project proj = new Project(_projectId);
			_sm.StartCoroutine(proj.GetWithTask<Project>(OnGotProject, OnFailure));
		}
		
		private void OnGotProject(Project project)
		{
			_project = project;

			if (_failedToGetData)
			{
				_sm.Back();
			}
			
			SharedFile sharedFile = new SharedFile(_sharedFileId);
			// Queues the file fetch and then one fetch per contributor id; the batch is awaited
			// together below and then OnGotAllData runs.
			Aldalix.UniTaskUtility.AddToList(sharedFile.GetWithTask<SharedFile>(OnGotFile, OnFailure));

			foreach (string contributorId in _project.Contributors)
			{
				User contributor = new User(contributorId);
				Aldalix.UniTaskUtility.AddToList(contributor.GetWithTask<User>(OnGotUser, OnFailure));
			}
			
			Aldalix.UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
		}

		private void OnGotUser(User user)
		{
			// Appends each fetched user; _contributors is emptied only by Clear.
			_contributors.Add(user);
		}
		
		private void OnFailure(string error)
		{
			_failedToGetData = true;
		}

		private void OnGotFile(SharedFile file)
		{
			_sharedFile = file;
			
			_selectedContributors = new List<string>();
		}
		
		private void OnGotAllData()
		{
			// Hides the loading screen on both outcomes before deciding whether to go back.
			AppManager.SetLoadingScreen(false, null, 0f);

			if (_failedToGetData)
			{
				_sm.Back();
				return;
			}
			
			ShowList();
		}
		
		private void ShowList()
		{
			_sm.ProjectRequestSignature_ScrollerController.SetList(_contributors);
			_sm.ProjectRequestSignature_Label_NoOneInList.gameObject.SetActive(_contributors == null || _contributors.Count < 1);
		}

		public override void Clear()
		{
			base.Clear();

			_project = null;
			_sharedFile = null;
			_selectedContributors.Clear();
			_contributors.Clear();
		}

		private void OnContributorSelected(string userId, bool selected)
		{
			// Keeps the selection free of duplicates: selecting an id already selected, or
			// deselecting one not selected, changes nothing.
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
		
		private void RequestSignature()
		{
			if (_selectedContributors.Count < 1)
			{
				_sm.Popup_ErrorMessagePopup.Display("Please, select contributor to sign", 3f);
				return;
			}
			
			List<User> signers = GetSignersList();
			
			DocumentSignManager.Instance.RequestDocumentSign(_sm.AuthManager.User, _sharedFile, signers, CompleteSigningRequest);
		}

		private List<User> GetSignersList()
		{
			// Keeps only selected contributors and, among those sharing an email, the first in
			// _contributors order. For example, selected users A and B with the same email give
			// one signer, A.
			return _contributors
				.Where(x => _selectedContributors.Contains(x.Id))
				.GroupBy(x => x.Email)
				.Select(g => g.First())
				.ToList();
		}
        
		private void CompleteSigningRequest()
		{
			// Hides the loading screen and returns once the sign request reports completion.
			AppManager.SetLoadingScreen(false, null, 0f);
			_sm.Back();
		}
	}
}
