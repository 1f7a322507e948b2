/*
 * Lets a salesperson edit the list of models of one product in a panel shown over the desktop
 * admin screens. Open copies the product's models into a working list plus a deep-copied snapshot,
 * shows the models canvas and wires the Back, Save and Add buttons and the scroller's change and
 * delete callbacks. Adding, changing or deleting a model marks the panel as changed. Save
 * validates every working model and writes the working list back into the product, while Back can
 * restore the snapshot instead. Close undoes what Open wired and empties both lists, so each Open
 * must be followed by a Close or ForceClose.
 */
using App;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Desktop
{
    public class DesktopProductModelManagementPanel : AppComponent
    {
        /// <summary>
        /// Working list that Save writes back into the product; Add and Delete change it, not the
        /// product's own Models.
        /// </summary>
        private List<ProductModel> _productModels = new List<ProductModel>();
        /// <summary>
        /// Deep copies taken at Open, used by "Exit without saving" to put the product's models
        /// back as they were.
        /// </summary>
        private List<ProductModel> _productModelsBeforeEdit = new List<ProductModel>();

        private DesktopStateMachine _sm;
        private Product _product;
        private Action _onSaveAction;
        /// <summary>
        /// Set by any add, change or delete; while it is true Back asks for confirmation and Save
        /// writes the list back.
        /// </summary>
        private bool _changeIsMade;

        protected override void Start()
        {
            base.Start();
            // Open and Close both use _sm, so Open must not run before Start has assigned it.
            _sm = DesktopStateMachine.Instance;
        }

        public void Open(Product product, Action onSaveAction)
        {
            _product = product;
            _onSaveAction = onSaveAction;
            _changeIsMade = false;


            // Runs before the scroller gets the list, so a current Model missing from Models has
            // already been appended and is shown with the rest.
            GetModelList();

            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminProductModels_Canvas.enabled = true;

            _sm.SalespersonViewsAdminProductModels_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductModels_Button_Save.onClick.AddListener(OnButtonSaveClicked);
            _sm.SalespersonViewsAdminProductModels_Button_AddModel.onClick.AddListener(OnButtonAddModelClicked);


            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetDelegates(OnModelChanged, OnModelDeleteClick);
            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetList(_product.Models);
        }


        /// <summary>
        /// Closes without re-enabling the add/edit product canvas, leaving the caller to show
        /// whichever canvas comes next.
        /// </summary>
        public void ForceClose()
        {
            Close(false);
        }

        /// <summary>
        /// The three RemoveListener calls match the AddListener calls in Open one for one, so
        /// handlers do not pile up across opens.
        /// </summary>
        private void Close(bool reopenProductPanel = true)
        {
            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = reopenProductPanel;
            _sm.SalespersonViewsAdminProductModels_Canvas.enabled = false;

            _sm.SalespersonViewsAdminProductModels_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductModels_Button_Save.onClick.RemoveListener(OnButtonSaveClicked);
            _sm.SalespersonViewsAdminProductModels_Button_AddModel.onClick.RemoveListener(OnButtonAddModelClicked);

            // Emptying both lists here means the next Open starts from the product's current
            // models.
            _product = null;
            _productModels.Clear();
            _productModelsBeforeEdit.Clear();
            _sm.SalespersonViewsAdminProductModels_ScrollerController.SetList(null);
        }

        private void OnButtonBackClicked()
        {
            if (_changeIsMade)
            {
                // Discarding clears the product's Models and refills them from the deep-copied
                // snapshot before closing; choosing to save runs the normal Save path, which can
                // still stop on a validation popup.
                _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far", () => { _product.Models.Clear(); foreach (ProductModel mod in _productModelsBeforeEdit) { _product.Models.Add(mod); } Close(true); }, OnButtonSaveClicked);
            }
            else
            {
                Close(true);
            }
        }

        private void OnButtonSaveClicked()
        {
            // Validation runs even when nothing changed; on failure a popup is already showing and
            // the panel stays open.
            if (!ValidateModelList())
            {
                return;
            }


            if (!_changeIsMade)
            {
                // Nothing changed: goes back to the product panel without calling the save
                // callback.
                Close();
                return;
            }


            // Clears and refills the existing list rather than assigning a new one, so any code
            // holding the same list object sees the saved models.
            _product.Models.Clear();
            foreach (ProductModel mod in _productModels)
            {
                _product.Models.Add(mod);
            }


            // After a saved change the product holds its models only in Models, with Model left
            // null.
            if (_product.Model != null)
            {
                _product.Model = null;
            }
            _onSaveAction?.Invoke();
            Close(true);
        }

        private void OnButtonAddModelClicked()
        {
            // A new model carries the product's company and product ids; its name starts unset, so
            // Save rejects it until it is named.
            ProductModel add = new ProductModel(_product.CompanyId, _product.Id);
            _productModels.Add(add);
            _sm.SalespersonViewsAdminProductModels_ScrollerController.AddDataToList(add);
            _changeIsMade = true;
        }

        private void GetModelList()
        {
            // If the product has a current Model whose Id matches none in Models, it is appended
            // to Models so it can be edited too; a matching Id leaves Models unchanged.
            if (_product.Model != null)
            {
                bool hasModel = false;
                foreach (ProductModel model in _product.Models)
                {
                    if (model.Id.Equals(_product.Model.Id))
                    {
                        hasModel = true;
                    }
                }

                if (!hasModel)
                {
                    _product.Models.Add(_product.Model);
                }
            }

            foreach (ProductModel model in _product.Models)
            {
                _productModels.Add(model);
                // Working entries are the same objects as in Models, so edits made in place reach
                // the product at once; only the snapshot holds copies.
                _productModelsBeforeEdit.Add(model.DeepCopy());
            }
        }

        private void OnModelChanged()
        {
            _changeIsMade = true;
        }

        private void OnModelDeleteClick(ProductModel model)
        {
            // Deletion waits for the popup's confirm button; cancelling leaves the model and
            // _changeIsMade as they were.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Delete", "Cancel", "Are you sure you want to delete this product?", () => { DeleteModel(model); });
        }


        private void DeleteModel(ProductModel model)
        {
            
            // Removes from the working list and the scroller only; the product's Models change on
            // Save.
            _productModels.Remove(model);
            _sm.SalespersonViewsAdminProductModels_ScrollerController.RemoveDataFromList(model);
            _changeIsMade = true;
        }

        private bool ValidateModelList()
        {
            // Stops at the first failing model, so one Save shows at most one popup.
            foreach (ProductModel model in _productModels)
            {
                if (!ValidateModel(model))
                {
                    return false;
                }
            }
            return true;
        }

        private bool ValidateModel(ProductModel validatedModel)
        {
            if (string.IsNullOrEmpty(validatedModel.ModelName)
                     || string.IsNullOrWhiteSpace(validatedModel.ModelName))
            {
                _sm.GotIt_Popup.Open("One or more products are missing names. Please name them.");
                return false;
            }

            // Example: "  ab " trims to "ab", length 2, and is rejected; "abc" passes.
            if (validatedModel.ModelName.Trim().Length < 3)
            {
                _sm.GotIt_Popup.Open($"Product names must be at least 3 characters long.");
                return false;
            }

            // Every model with a different Id must have a name, a different trimmed name and, when
            // both have one, a different trimmed FileName; comparisons are case-sensitive, and
            // models sharing the checked one's Id, itself included, are skipped.
            foreach (ProductModel model in _productModels)
            {
                if (!model.Id.Equals(validatedModel.Id))
                {
                    if (string.IsNullOrEmpty(model.ModelName)
                        || string.IsNullOrWhiteSpace(model.ModelName))
                    {
                        _sm.GotIt_Popup.Open("One or more products are missing names. Please name them.");
                        return false;
                    }

                    if (model.ModelName.Trim().Equals(validatedModel.ModelName.Trim()))
                    {
                        _sm.GotIt_Popup.Open("Duplicate product names found. Please use unique names.");
                        return false;
                    }

                    if (!string.IsNullOrEmpty(validatedModel.FileName)
                        && !string.IsNullOrEmpty(model.FileName)
                        && model.FileName.Trim().Equals(validatedModel.FileName.Trim()))
                    {
                        _sm.GotIt_Popup.Open("Duplicate model names detected. Please use unique models.");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
