/*
 * Base screen for showing one project. Enter takes a project id from the state parameters and
 * starts an asynchronous fetch on the state machine's coroutine runner. It also shows the canvas
 * and wires the back and action buttons; Exit hides the canvas and unwires them. When the fetch
 * returns, the project and its product are stored and the OnDataFetched hook runs. Display fills
 * whichever optional labels and icon are set, with fallbacks for missing data.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Piglet;

namespace App
{
	public class ProjectOverviewState : Aldalix.FiniteStateMachine.State
	{
		protected Project project;
		protected Product product;

		// UI references
		protected TMP_Text productNameLabel;
		protected TMP_Text projectNameLabel;
		protected Canvas canvas;
		protected Button backButton;

		protected Button actionButton;
		protected TMP_Text actionButtonLabel;
		protected TMP_Text noPhotosLabel;

		protected TMP_Text preferredModelNameLabel;
		protected DownloadImageProgressBar preferredModelIcon;

		private AppStateMachine _sm;

		public ProjectOverviewState(AppStateMachine stateMachine) : base("ProjectOverviewState", stateMachine)
		{
			_sm = stateMachine;
		}

		public ProjectOverviewState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
		{
			_sm = stateMachine;
		}

		#region Load

		/// <summary>
		/// canvas, backButton and actionButton are used without null checks, so they must be set
		/// before Enter runs.
		/// </summary>
		public override void Enter()
		{
			base.Enter();

			// load
			AppManager.SetLoadingScreen(true);

			// The cast expects exactly what Validate accepts: a single non-empty string.
			project = new Project((string)parameters[0]);
			// The fetch runs as a coroutine, so Enter returns before data arrives. Until
			// OnGetProjectSuccess runs, project is only the instance built from the id and product
			// is not set.
			_sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess));

			// show ui
			canvas.enabled = true;

			// add listeners
			backButton.onClick.AddListener(OnButtonBackClicked);
			actionButton.onClick.AddListener(OnMainActionButtonClicked);
		}

		public override void Exit()
		{
			base.Exit();

			// remove ui
			canvas.enabled = false;

			// remove listeners
			backButton.onClick.RemoveListener(OnButtonBackClicked);
			actionButton.onClick.RemoveListener(OnMainActionButtonClicked);
		}

		public override void UpdateLogic()
		{
			base.UpdateLogic();

		}

		/// <summary>
		/// Accepts exactly one non-null, non-empty string parameter; for example, an empty string
		/// or two ids both return false.
		/// </summary>
		public override bool Validate()
		{
			if (parameters.Length != 1)
				return false;

			if (parameters[0] == null || parameters[0].GetType() != typeof(string) || ((string)parameters[0]) == "")
				return false;

			return true;
		}

		/// <summary>
		/// The parameter shadows the field, hence the this. prefix. product is taken from the
		/// fetched project, then OnDataFetched lets a derived state react.
		/// </summary>
		void OnGetProjectSuccess(Project project)
		{
			this.project = project;
			this.product = project.Product;
			OnDataFetched();
		}

		#endregion

		#region Display

		/// <summary>
		/// Each UI element is optional and is skipped when unset. The no-photos label shows when
		/// there is no project, no photo list, or an empty list.
		/// </summary>
		public override void Display()
		{
			base.Display();

			// update product name text
			if (productNameLabel)
				productNameLabel.text = product != null ? product.Name : "";

			// update project name text
			if (projectNameLabel)
				projectNameLabel.text = project != null ? project.Name : "";

			// display no photos text
			if (noPhotosLabel)
				noPhotosLabel.gameObject.SetActive(project == null || project.Photos == null || project.Photos.Count == 0);

			// display preferred model icon
			if (preferredModelIcon)
			{
				// The icon shows only when the project, its preferred model and that model's icon
				// all exist; otherwise its object is hidden.
				if (project != null && project.PreferredModel != null && project.PreferredModel.Icon != null)
				{
					preferredModelIcon.gameObject.SetActive(true);
					preferredModelIcon.SetIcon(project.PreferredModel.Icon.GetFirebaseStoragePath(), project.PreferredModel.Icon.GetLocalStoragePath(), project.PreferredModel.Icon.FileDisplayName, null);
				}
				else
				{
					preferredModelIcon.gameObject.SetActive(false);
				}
			}

			// display preferred model name text
			if (preferredModelNameLabel)
			{
				// Without a project or preferred model, the label reads "Undecided".
				preferredModelNameLabel.text =
					project?.PreferredModel != null ?
					project.PreferredModel.ModelName :
					"Undecided";
			}
		}
		#endregion

		#region Clear

		public override void Clear()
		{
			product = null;
			project = null;
		}

		#endregion

		#region Listeners

		protected virtual void OnMainActionButtonClicked()
		{

		}

		protected virtual void OnDataFetched()
		{

		}

		/// <summary>
		/// Delegates to the state machine's Back.
		/// </summary>
		protected virtual void OnButtonBackClicked()
		{
			_sm.Back();
		}

		#endregion
	}
}
