/*
 * Lets the user edit a product's list of models in a separate panel. Open hides the add/edit
 * product panels and fills a working list with the product's own model instances. It also keeps a
 * deep-copied snapshot of them and wires the buttons and the scroller's callbacks. Adding,
 * deleting or changing a model sets a change flag. Save validates the list, writes it back into
 * the product, clears the legacy single model and runs the caller's save callback. Back with
 * changes offers to discard, which restores the snapshot, or to save. Close undoes the wiring and
 * empties all per-product state.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

using UnityEngine;
using Aldalix.FiniteStateMachine;
using System.Linq;
using UnityEngine.Networking;
using Firebase.Auth;
using Firebase.Firestore;
using Shapes;

namespace App
{
    public class ProductModelManagementPanel : AppComponent
    {
        /// <summary>
        /// Cached in Start, so Open must not run before Start has.
        /// </summary>
        private AppStateMachine _sm;

        private Product _product;
        /// <summary>
        /// Supplied by the caller and run only after a successful save that had changes; persisting
        /// is left to it.
        /// </summary>
        private System.Action _onSaveAction;
        private bool _changeIsMade;
        
        /// <summary>
        /// Holds the same instances as the product's Models, so edits made through the scroller
        /// change the product's objects directly.
        /// </summary>
        List<ProductModel> _productModels = new List<ProductModel>();
        /// <summary>
        /// Deep copies taken at Open, so edits to the shared instances leave this snapshot
        /// untouched.
        /// </summary>
        List<ProductModel> _productModelsBeforeEdit = new List<ProductModel>();

        protected override void Start()
        {
            base.Start();

            _sm = AppStateMachine.Instance;
        }

        public void Open(Product product, Action onSaveAction)
        {
            // Hide the old panels
            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.gameObject.SetActive(false);
            _sm.SalespersonViewsAdminProductModels_NoModelPanel.SetActive(false);

            _product = product;
            _onSaveAction = onSaveAction;

            _changeIsMade = false;

            // IMPORTANT: call this BEFORE calling SetList() in the scroller controller
            GetModelList();

            _sm.SalespersonViewsAdminProductModels_Canvas.enabled = true;
            // Listeners are added on every Open and removed in Close; without that pairing a
            // second Open would fire each handler twice.
            _sm.SalespersonViewsAdminProductModels_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductModels_Button_Save.onClick.AddListener(OnButtonSaveClicked);
            _sm.SalespersonViewsAdminProductModels_Button_AddModel.onClick.AddListener(OnButtonAddModelClicked);


            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetDelegates(OnModelChanged, OnModelDeleteClick);
            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetList(_productModels);
            // The empty-state panel shows only when the product has no models, including the
            // legacy one.
            _sm.SalespersonViewsAdminProductModels_NoModelPanel.SetActive(_productModels.Count < 1);
        }

        private void Close()
        {
            _sm.SalespersonViewsAdminProductModels_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductModels_Button_Save.onClick.RemoveListener(OnButtonSaveClicked);
            _sm.SalespersonViewsAdminProductModels_Button_AddModel.onClick.RemoveListener(OnButtonAddModelClicked);

            // Bring back old panels
            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = true;

            _sm.SalespersonViewsAdminProductModels_Canvas.enabled = false;
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.gameObject.SetActive(true);

            _product = null;
            _productModels.Clear();
            _productModelsBeforeEdit.Clear();

            // Passing null leaves the scroller without a list once the panel is closed.
            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetList(null);
        }

        private void OnButtonBackClicked()
        {
            // If user made changes, show confirmation popup
            if (_changeIsMade)
            {
                // The second action is Save, which can fail validation and leave the panel open
                // with the popup's message.
                _sm.Popup_ConfirmationPopup_Title.Display(false, false,
                    "Exit without saving", "Save and exit",
                    "Are you sure you want to leave, you'll loose all the changes you've done so far",
                    DiscardChangesAndClose,
                    OnButtonSaveClicked,
                    true
                );
            }
            else
            {
                Close();
            }
        }

        private void DiscardChangesAndClose()
        {
            // Rebuilds Models from the deep copies, because the working instances may already have
            // been edited in place.
            _product.Models.Clear();
            foreach (ProductModel model in _productModelsBeforeEdit)
            {
                _product.Models.Add(model);
            }

            Close();
        }

        private void OnButtonSaveClicked()
        {
            // Validation runs even without changes, so an invalid list cannot be left through
            // Save.
            if (!ValidateModelList())
            {
                return;
            }
            
            // Nothing changed, so the caller's save callback is skipped.
            if (!_changeIsMade)
            {
                Close();
                return;
            }

            // The product's existing list object is kept; only its contents are replaced with the
            // working list.
            _product.Models.Clear();
            foreach (ProductModel model in _productModels)
            {
                _product.Models.Add(model);
            }

            // Clear the legacy single model
            if (_product.Model != null)
            {
                // GetModelList already merged the legacy model into Models, so dropping it loses
                // no data.
                _product.Model = null;
            }

            _onSaveAction?.Invoke(); // save logic handled by main AddEditProductsPanel

            Close();
        }

        private void OnButtonAddModelClicked()
        {
            // Create a new model to edit
            ProductModel newModel = new ProductModel(_product.CompanyId, _product.Id);
            _productModels.Add(newModel);

            _sm.SalespersonViewsAdminProductModels_ScrollerController.AddDataToList(newModel);
            _sm.SalespersonViewsAdminProductModels_NoModelPanel.SetActive(_productModels.Count < 1);

            _changeIsMade = true;
        }

        private void GetModelList()
        {
            // Legacy Handling: Move model data to models list if it doesn't exist in it
            if (_product.Model != null)
            {
                // The legacy model is added only if no entry has its Id; for example, if Model's
                // Id matches an item already in Models, nothing is added.
                bool exists = false;
                foreach (ProductModel model in _product.Models)
                {
                    if (model.Id.Equals(_product.Model.Id))
                    {
                        exists = true;
                    }
                }
                if (!exists)
                {
                    _product.Models.Add(_product.Model);
                }
            }

            // Add appropriate models to model list.
            foreach (ProductModel model in _product.Models)
            {
                _productModels.Add(model);
                // The working list keeps the instance; the snapshot gets a copy for discard.
                _productModelsBeforeEdit.Add(model.DeepCopy());
            }
        }

        private void OnModelChanged()
        {
            _changeIsMade = true;
        }

        private void OnModelDeleteClick(ProductModel model)
        {
            // Cancel passes null, so declining leaves the model in place.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, 
                "Delete", "Cancel",
                "Are you sure you want to delete this product?",
                () => { DeleteModel(model); },
                null,
                true
            );
        }

        private void DeleteModel(ProductModel model)
        {
            // Removal is by reference, so the scroller must hand back the same instance it was
            // given.
            _productModels.Remove(model);
            _sm.SalespersonViewsAdminProductModels_ScrollerController.RemoveDataFromList(model);
            _sm.SalespersonViewsAdminProductModels_NoModelPanel.SetActive(_productModels.Count < 1);
            _changeIsMade = true;
        }
        
        #region VALIDATION
        /// <summary>
        /// Stops at the first invalid model, so only one popup is shown.
        /// </summary>
        private bool ValidateModelList()
        {
            foreach (var model in _productModels)
            {
                if (!ValidateModel(model)) return false;
            }
            return true;
        }
        
        private bool ValidateModel(ProductModel validatedModel)
        {
            // Product Name empty check
            if (string.IsNullOrEmpty(validatedModel.ModelName) || string.IsNullOrWhiteSpace(validatedModel.ModelName))
            {
                _sm.GotIt_Popup.Open("One or more products are missing names. Please name them.", null);
                return false;
            }

            // Product Name minimum length check
            if (validatedModel.ModelName.Trim().Length < 3)
            {
                _sm.GotIt_Popup.Open("Product names must be at least 3 characters long.", null);
                return false;
            }

            // Duplicate name check
            foreach (var model in _productModels)
            {
                // Comparing Ids skips the model being validated; models sharing an Id are never
                // compared with each other.
                if (!model.Id.Equals(validatedModel.Id))
                {
                    if (string.IsNullOrEmpty(model.ModelName) || string.IsNullOrWhiteSpace(model.ModelName))
                    {
                        _sm.GotIt_Popup.Open("One or more products are missing names. Please name them.", null);
                        return false;
                    }

                    // string.Equals is ordinal and case-sensitive, so "Chair" and "chair" both
                    // pass.
                    if (model.ModelName.Trim().Equals(validatedModel.ModelName.Trim()))
                    {
                        _sm.GotIt_Popup.Open("Duplicate product names found. Please use unique names.", null);
                        return false;
                    }

                    // File names are compared only when both are non-empty, so several models
                    // without a file are allowed.
                    if (!String.IsNullOrEmpty(validatedModel.FileName) && !String.IsNullOrEmpty(model.FileName) &&
                        model.FileName.Trim().Equals(validatedModel.FileName.Trim()))
                    {
                        _sm.GotIt_Popup.Open("Duplicate model names detected. Please use unique models.", null);
                        return false;
                    }
                }
            }
            // Reached only when the name is valid and no other model repeats its trimmed name or
            // file name.
            return true;
        }
        
        #endregion
    }
}
