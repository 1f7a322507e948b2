using System;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
	/// <summary>
	/// Represents the CustomerProjectSelectModelState for mobile cutomer to Select Prefered Model
	/// </summary>
	public class CustomerProjectSelectPreferredModelState : State
	{
        // ================================================================================================================
        #region DATA_FIELDS

        // Variables from parameters
        private string projectId;

        // Current project reference
        private Project project;

        private AppStateMachine _sm;

        #endregion DATA_FIELDS

        // ================================================================================================================
        #region CONSTRUCTORS
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stateMachine">The state machine of the state</param>
        public CustomerProjectSelectPreferredModelState(AppStateMachine stateMachine) : base("CustomerProjectSelectPreferredModelState", stateMachine)
        {
            _sm = stateMachine;
        }
        #endregion CONSTRUCTORS

        // ================================================================================================================
        #region STATE_FUNCTIONS

        /// <summary>
        /// Action to perform when this state is entered.
        /// </summary>
        public override void Enter()
		{
			base.Enter();

			// Get data from parameters
			projectId = (string) parameters[0];

            // Show UI
            _sm.CustomerProjectSelectPreferredModel_Canvas.enabled = true;
            _sm.CustomerProjectSelectPreferredModel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerProjectSelectPreferredModel_Button_Proceed.onClick.AddListener(OnButtonProceedClicked);

            // Get project data
            Project projectParam = new Project(projectId);
            _sm.StartCoroutine(projectParam.GetWithTask<Project>(
                (Project project) => {
                this.project = project;
                Product productParam = new Product(project.Product.Id);

                // Get product data
                _sm.StartCoroutine(productParam.GetWithTask<Product>(
                    (Product product) => {

                        if (product.Model != null) {
                            var doesExist = false;
                            foreach(ProductModel productModel in product.Models) {
                                if (productModel.Id.Equals(product.Model.Id)) {
                                    doesExist = true;
                                }
                            }
                            if(!doesExist) {
                                product.Models.Add(product.Model);
                            }
                        }

                        // Fill scroller
                        _sm.CustomerProjectSelectPreferredModel_ScrollerController.SetDelegates(OnModelSelect);
                        _sm.CustomerProjectSelectPreferredModel_ScrollerController.SetList(product.Models, project);
                        _sm.CustomerProjectSelectPreferredModel_ScrollerController.SelectFirstCellView();
                        Display();

                        AppManager.SetLoadingScreen(false);
                    }));
            }));
		}

		/// <summary>
		/// Action to perform when this state is exited.
		/// </summary>
		public override void Exit()
		{
			base.Exit();

            // Hide UI
            _sm.CustomerProjectSelectPreferredModel_Canvas.enabled = false;
            _sm.CustomerProjectSelectPreferredModel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerProjectSelectPreferredModel_Button_Proceed.onClick.RemoveListener(OnButtonProceedClicked);
            _sm.CustomerProjectSelectPreferredModel_ScrollerController.SetList(null);
        }

        /// <summary>
        /// Display all the information of the state to the user.
        /// </summary>
        public override void Display()
		{
			base.Display();
		}

		/// <summary>
		/// Validate the parameters passed to this state.
		/// </summary>
		/// <returns>True if validation is successful, false otherwise.</returns>
		public override bool Validate()
		{
            if (parameters.Length != 1)
            {
                return false;
            }

            if (parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }

            return true;
        }
        #endregion STATE_FUNCTIONS

        // ================================================================================================================
        #region EVENT_HANDLERS

        private void OnModelSelect(ProductModel model)
        {
            project.PreferredModel = model;
            _sm.CustomerProjectSelectPreferredModel_ScrollerController.HandleSelection(model);
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonProceedClicked()
        {
            project.AddOrUpdateDb(OnUpdateSuccess, OnUpdateFail);
        }
        #endregion EVENT_HANDLERS

        // ================================================================================================================
        #region LOCAL_FUNCTIONS

        /// <summary>
        /// On update success
        /// </summary>
        private void OnUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);

            // Go to quote URL
            project.RequestQuote(_sm);
        }

        /// <summary>
        /// On update failed
        /// </summary>
        /// <param name="error">Error message to be displayed</param>
        private void OnUpdateFail(string error)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_ErrorMessagePopup.Display(error);
        }
        #endregion LOCAL_FUNCTIONS
    }
}
