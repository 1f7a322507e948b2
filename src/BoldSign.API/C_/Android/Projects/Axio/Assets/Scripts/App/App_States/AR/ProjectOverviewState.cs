/*
 * Shows a project's product models so the user can choose the preferred one. Enter reads the
 * project id, loads the project, shows Select only when the project is editable, not archived and
 * lists the current user as a contributor, folds a single legacy model into the models list, fills
 * the scroller and highlights a selection. Picking a cell sets PreferredModel on the in-memory
 * project; Select writes the project to the database and goes back, and Exit unbinds the buttons
 * and clears the scroller list.
 */
using System;
using System.Linq;
using Firebase.Auth;
using Firebase.Firestore;
using Lean.Touch;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using DG.Tweening;
using I2.Loc;
using Newtonsoft.Json;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App
{
    public class ProjectOverviewNewModels : State
    {
        private AppStateMachine _sm;
        /// <summary>
        /// Read from the first state parameter on Enter.
        /// </summary>
        private string _projectId;
        /// <summary>
        /// Null until the load callback runs; the button handlers use it, so they only work once it
        /// is set.
        /// </summary>
        private Project _project;

        public ProjectOverviewNewModels(AppStateMachine stateMachine) : base("ProjectOverviewNewModels", stateMachine)
        {
            _sm = stateMachine;
        }

        #region STATE

        public override void Enter()
        {
            base.Enter();
            _projectId = (string)parameters[0];

            _sm.ProjectModels_Canvas.enabled = true;
            // Hidden until the project is loaded and its editability is known, so Select cannot
            // save before _project exists.
            _sm.ProjectModels_Button_Select.gameObject.SetActive(false);

            _sm.ProjectModels_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.ProjectModels_Button_Select.onClick.AddListener(OnButtonProceedClicked);

            Project projectToLoad = new Project(_projectId);
            _sm.StartCoroutine(projectToLoad.GetWithTask<Project>(project =>
            {
                _project = project;
                // All three conditions must hold; an archived project stays read-only even when it
                // is flagged editable and the user is a contributor.
                var isEditable = !_project.IsArchived && _project.IsEditable && _project.Contributors
                    .Contains(_sm.AuthManager.User.Id);
                _sm.ProjectModels_Button_Select.gameObject.SetActive(isEditable);
                
                // Legacy Handling: Move list of model data to models list if it doesn't exist in it
                if (_project.Product.Model != null)
                {
                    // Matching is by Id, so a legacy model already in the list is not added a
                    // second time.
                    bool exists = false;
                    foreach (ProductModel model in _project.Product.Models)
                    {
                        if (model.Id.Equals(_project.Product.Model.Id))
                        {
                            exists = true;
                        }
                    }
                    if (!exists)
                    {
                        _project.Product.Models.Add(_project.Product.Model);
                    }
                }
                
                _sm.ProjectModels_ScrollerController.SetDelegates(OnModelSelect);
                _sm.ProjectModels_ScrollerController.SetList(_project.Product.Models, _project);

                // With at least one model the project's preferred model is highlighted; otherwise
                // the scroller falls back to selecting its first cell.
                if (_project.Product.Models != null && _project.Product.Models.Count > 0)
                {
                    _sm.ProjectModels_ScrollerController.HandleSelection(_project.PreferredModel);
                }
                else
                {
                    _sm.ProjectModels_ScrollerController.SelectFirstCellView();
                }

                AppManager.SetLoadingScreen(false);
            }));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.ProjectModels_Canvas.enabled = false;

            _sm.ProjectModels_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.ProjectModels_Button_Select.onClick.RemoveListener(OnButtonProceedClicked);

            _sm.ProjectModels_ScrollerController.SetList(null, null); // free data
        }

        public override bool Validate()
        {
            // At least one parameter whose first is a string; any extra parameters are allowed.
            if (parameters.Length == 0) return false;
            if (parameters[0] is not string) return false;
            return true;
        }

        #endregion

        #region BUTTONS

        void OnModelSelect(ProductModel model)
        {
            _project.PreferredModel = model;
            // A null model marks the choice undecided, and any real model clears that flag.
            _project.IsPreferredModelUndecided = (model == null);
            _sm.ProjectModels_ScrollerController.HandleSelection(model);
        }

        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void OnButtonProceedClicked()
        {
            // Persists the PreferredModel and undecided flag set by OnModelSelect.
            _project.AddOrUpdateDb(OnUpdateSuccess, OnUpdateFail);
        }

        #endregion

        void OnUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);
            _sm.Back();
        }

        void OnUpdateFail(string error)
        {
            AppManager.SetLoadingScreen(false);
            // The error is shown and the state still goes back, so the selection exists only on
            // the in-memory project.
            _sm.Popup_ErrorMessagePopup.Display(error);
            _sm.Back();
        }
    }
}
