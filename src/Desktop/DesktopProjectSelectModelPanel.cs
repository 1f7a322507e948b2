/*
 * Shows a panel where the user chooses the preferred model of a project's product. Open wires the
 * close, select and outside-click handlers, shows the loading screen and fetches the project by
 * id. OnProjectGet hides the select button for users who may not change the project, makes sure
 * the current product model appears among the choices and fills the scroller. Each pick updates
 * only the in-memory project, and only the select button saves it. A successful save closes the
 * panel and invokes the callback; a failed fetch or save shows the error and closes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopProjectSelectModelPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button selectButton;
        [SerializeField] private App.PreferredModelScrollerController scrollerController;

        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        private App.Project _project;
        private Action _onModelUpdate;

        public void Open(string projectId, Action onModelUpdate)
        {
            _sm = DesktopStateMachine.Instance;
            _onModelUpdate = onModelUpdate;

            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            selectButton.onClick.AddListener(OnButtonProceedClicked);
            outSideClickChecker.AddListener(Close);

            App.AppManager.SetLoadingScreen(true);

            App.Project project = new App.Project(projectId);
            _sm.StartCoroutine(project.GetWithTask<App.Project>(OnProjectGet, OnUpdateFail));
        }

        public void Close()
        {
            scrollerController.SetList(null);
            canvas.enabled = false;
            closeButton.onClick.RemoveListener(Close);
            selectButton.onClick.RemoveListener(OnButtonProceedClicked);
            outSideClickChecker.RemoveListener(Close);
        }

        private void OnProjectGet(App.Project project)
        {
            App.AppManager.SetLoadingScreen(false);

            _project = project;

            // Selecting is hidden when the project is archived, is not editable, or does not list
            // the signed-in user's id among its contributors.
            bool shouldHideSelectButton = (_project.IsArchived || !_project.IsEditable || !_project.Contributors.Contains(_sm.AuthManager.User.Id));
            selectButton.gameObject.SetActive(!shouldHideSelectButton);

            if (_project.Product.Model != null)
            {
                // Check if preferred model in models
                var isModelInModels = false;
                // Matches by Id, so a different object for the same model still counts as present
                // and is not added twice.
                foreach (var m in _project.Product.Models)
                {
                    if (m.Id.Equals(_project.Product.Model.Id))
                    {
                        isModelInModels = true;
                    }
                }

                // Add if preferred model is not in models
                if (!isModelInModels)
                {
                    _project.Product.Models.Add(_project.Product.Model);
                }
            }

            scrollerController.SetDelegates(OnModelSelect);
            scrollerController.SetList(_project.Product.Models, _project);

            if (_project.Product.Models != null && _project.Product.Models.Count > 0)
            {
                // Select the preferred model in the scroller
                scrollerController.HandleSelection(_project.PreferredModel);
            }
            else
            {
                scrollerController.SelectFirstCellView();
            }
        }

        private void OnModelSelect(App.ProductModel model)
        {
            _project.PreferredModel = model;
            // A null pick marks the preferred model as undecided instead of leaving the flag from
            // an earlier choice.
            _project.IsPreferredModelUndecided = (model == null);

            scrollerController.HandleSelection(model);
        }

        private void OnButtonProceedClicked()
        {
            // Saves the whole project with the chosen model; before this click, selections exist
            // only in memory.
            _project.AddOrUpdateDb(OnUpdateSuccess, OnUpdateFail);
        }

        private void OnUpdateSuccess()
        {
            App.AppManager.SetLoadingScreen(false);

            // Closes before invoking the callback, so the callback runs with the panel already
            // hidden.
            Close();
            _onModelUpdate?.Invoke();
        }

        private void OnUpdateFail(string error)
        {
            App.AppManager.SetLoadingScreen(false);

            _sm.Popup_ErrorMessagePopup.Display(error);
            Close();
        }
    }
}
