/*
 * Drives the admin screen that adds a new product category or edits an existing one. Enter reads
 * an optional product id from the state parameters. In edit mode it fetches the product, may
 * download its icon, and then draws the form. Every UI handler mutates the shared `product`
 * directly and sets `changeIsMade`. Saving runs a callback chain: icon upload or delete, then
 * model upload or delete, then the database write, then navigation back. `productBeforeEdit` is a
 * snapshot of the loaded product; it separates edit from add and names the stored files to remove
 * or roll back.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Cysharp.Threading.Tasks;

using UnityEngine;
using UnityEngine.UI;

using TMPro;
using UnityEngine.Events;

using App;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopAdminAddEditProductsState : State
    {
        /// <summary>
        /// State machine that holds every UI reference and manager this screen uses.
        /// </summary>
        private DesktopStateMachine _sm;

        /// <summary>
        /// Working product that all handlers edit in place and that Save writes; Clear replaces it
        /// with an empty product for the signed-in user's company.
        /// </summary>
        private Product product;
        /// <summary>
        /// Deep copy taken when an existing product loads; it stays null in add mode, and several
        /// branches below test it to tell the two modes apart.
        /// </summary>
        private Product productBeforeEdit;

        /// <summary>
        /// Rebuilt on every Display with one row per required measurement in the same order, so a
        /// row index is also an index into product.RequiredMeasurements.
        /// </summary>
        private List<ListViewerData> requiredMeasurements = new List<ListViewerData>();

        /// <summary>
        /// Row index of the last pressed measurement button, read later by the edit and
        /// delete-confirm callbacks.
        /// </summary>
        private int currRequiredMeasurementID;
        /// <summary>
        /// Object handed to the measurement popup; it joins the product only when the popup reports
        /// completion.
        /// </summary>
        private ProductMeasurement newRequiredProductMeasurement;

        /// <summary>
        /// Last list height reported by the measurements list viewer, used by Display to lay out
        /// the panels below it.
        /// </summary>
        private float requiredMeasurementPanelHeight;

        private Color32 _errorColor = new Color32(224, 51, 68, 255);
        private Color32 _normalColor = new Color32(31, 26, 36, 255);

        private string productID;

        /// <summary>
        /// Set by every edit handler and reset on Enter; it decides whether Back asks for
        /// confirmation.
        /// </summary>
        private bool changeIsMade;

        public DesktopAdminAddEditProductsState(DesktopStateMachine stateMachine) : base("DesktopAdminAddEditProductsState", stateMachine) { _sm = stateMachine; }

        public override void Enter()
        {
            base.Enter();

            productID = null;

            // Both the length and the null checks mean that entering with no arguments, or with a
            // null first argument, opens the screen in add mode.
            if(parameters.Length > 0 && parameters[0] != null)
            {
                productID = parameters[0].ToString();
            }

            // Hides error indicators that may remain from a previous visit to this state.
            _sm.SalespersonAdminAddEditProduct_NameErrorPanel.SetActive(false);
            _sm.SalespersonAdminAddEditProduct_MeasurementErrorLabel.SetActive(false);
            _sm.SalespersonAdminAddEditProduct_MeasurementsTitle.color = _normalColor;

            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = true;

            // Every listener added here has a matching RemoveListener in Exit; without that,
            // re-entering the state would register handlers twice.
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_SaveButton.onClick.AddListener(OnMainActionClicked);

            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);

            _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.onValueChanged.AddListener(OnProductNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.onClick.AddListener(OnDeleteActionClicked);

            _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ButtonPressedEvent.AddListener(OnMeasurementsListButtonPressed);
            _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ListUpdatedEvent.AddListener(OnMeasurementsListUpdated);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement.onClick.AddListener(OnAddMeasurementButtonClicked);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels.onClick.AddListener(OnModelManagementClicked);
            _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.onValueChanged.AddListener(OnConfigurationRequiredToggleValueChanged);

            if (productID != null)
            {
                _sm.SalespersonViewsAdminAddEditProductsPanel_Text_Title.text = "Edit product category";

                _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.gameObject.SetActive(true);

                product = new Product(parameters[0].ToString());

                // The fetch runs as a coroutine on the state machine, and the form is drawn only
                // from its callbacks once the product arrives.
                _sm.StartCoroutine(product.GetWithTask<Product>(OnGetProductSuccess, OnGetProductFailure));
            }
            else
            {
                _sm.SalespersonViewsAdminAddEditProductsPanel_Text_Title.text = "Add product category";

                _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.gameObject.SetActive(false);
            }

            // Reset in case it doesn't anylonger due to the change in size
            _sm.SalespersonViewsAdminAddEditProductsPanel_ScrollRect_Content.verticalNormalizedPosition = 1;

            // Reset after all wiring so that a fresh visit starts with no pending changes.
            changeIsMade = false;

            UpdateProductManagementLabel();
        }

        public override void Exit()
        {
            // Stops pending UniTask work started on the state machine, such as parallel model
            // uploads, before the screen is left.
            UniTaskUtility.StopRun(_sm);

            base.Exit();

            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = false;

            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_SaveButton.onClick.RemoveListener(OnMainActionClicked);

            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileChanged.RemoveListener(OnIconChanged);
            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileEdit.RemoveListener(OnIconEdit);

            _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.onValueChanged.RemoveListener(OnProductNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.onClick.RemoveListener(OnDeleteActionClicked);

            _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ButtonPressedEvent.RemoveListener(OnMeasurementsListButtonPressed);
            _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ListUpdatedEvent.RemoveListener(OnMeasurementsListUpdated);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement.onClick.RemoveListener(OnAddMeasurementButtonClicked);
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels.onClick.RemoveListener(OnModelManagementClicked);
            _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.onValueChanged.RemoveListener(OnConfigurationRequiredToggleValueChanged);

            // Resets the toggle for the next visit without raising its event; edit mode sets it
            // again from the loaded product.
            _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.SetIsOnWithoutNotify(false);
        }

        public override bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Null result leaves the screen. The snapshot is deep-copied before use, so later edits to
        /// `product` do not alter `productBeforeEdit`. With an icon, drawing waits for the
        /// download; otherwise the loading screen closes and the form is drawn at once.
        /// </summary>
        protected void OnGetProductSuccess(Product product)
        {
            if (product != null)
            {
                productBeforeEdit = product.DeepCopy();
                this.product = product;
                // Set without notify so that loading the value does not run the toggle handler and
                // mark the form as changed.
                _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.SetIsOnWithoutNotify(product.ConfigurationRequired);
                UpdateProductManagementLabel();

                if(product.Icon != null)
                {
                    DownloadIcon();
                }
                else if(product.Model != null)
                {
                    CloseLoadAndDisplay();
                }
                else
                {
                    AppManager.SetLoadingScreen(false);
                    Display();
                }
            }
            else
            {
                GoBack();
            }
        }

        private void OnGetProductFailure(string error)
        {
            _sm.Back();
        }

        /// <summary>
        /// Downloads the icon from its storage path to a local path; the success callback receives
        /// the local file path.
        /// </summary>
        private void DownloadIcon()
        {
            _sm.StartCoroutine(_sm.StorageManager.Download(product.Icon.GetFirebaseStoragePath(), product.Icon.GetLocalStoragePath(), product.Icon.FileDisplayName, DownloadIconSuccess, DownloadIconFailure));
        }

        /// <summary>
        /// Falls back to the default icon encoded as PNG when the file is missing or reading
        /// throws; `finally` makes the form display in every case.
        /// </summary>
        private void DownloadIconSuccess(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    product.Icon.File = File.ReadAllBytes(filePath);
                }
                else
                {
                    product.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
                }
            }
            catch (Exception)
            {
                product.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
            finally
            {
                CloseLoadAndDisplay();
            }
        }

        private void DownloadIconFailure(string error)
        {
            CloseLoadAndDisplay();
        }

        private void CloseLoadAndDisplay()
        {
            AppManager.SetLoadingScreen(false);
            Display();
        }

        /// <summary>
        /// The popup edits a fresh measurement object. The measurement error state is cleared
        /// because the user is now adding one.
        /// </summary>
        private void OnAddMeasurementButtonClicked()
        {
            newRequiredProductMeasurement = new ProductMeasurement();

            _sm.SalespersonViewsAdminProductMeasurement_Popup.Open(product, newRequiredProductMeasurement, OnMeasurementAdded, true);

            _sm.SalespersonAdminAddEditProduct_MeasurementErrorLabel.SetActive(false);
            _sm.SalespersonAdminAddEditProduct_MeasurementsTitle.color = _normalColor;
        }

        /// <summary>
        /// Runs only on the popup's completion callback, so a cancelled popup leaves the list
        /// unchanged.
        /// </summary>
        private void OnMeasurementAdded()
        {
            product.RequiredMeasurements.Add(newRequiredProductMeasurement);
            Display();

            changeIsMade = true;
        }

        /// <summary>
        /// `id` is the row index. Button 0 edits at once and button 1 asks for delete confirmation;
        /// any other button id does nothing beyond storing the index.
        /// </summary>
        private void OnMeasurementsListButtonPressed(int id, int buttonID)
        {
            currRequiredMeasurementID = id;

            if (buttonID == 0)
            {
                currRequiredMeasurementID = id;
                EditMeasurementConfirm();
            }
            else if (buttonID == 1)
            {
                _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Delete", "Cancel", "Are you sure you want to delete this measurement?", DeleteMeasurementConfirm);
            }
        }

        private void OnMeasurementsListUpdated(float height)
        {
            requiredMeasurementPanelHeight = height;
        }

        private void DeleteMeasurementConfirm()
        {
            // Removes by the index stored when the row button was pressed; Display then rebuilds
            // the rows so indices match the list again.
            product.RequiredMeasurements.RemoveAt(currRequiredMeasurementID);
            changeIsMade = true;
            Display();
        }

        private void EditMeasurementConfirm()
        {
            // The popup receives the stored measurement object itself, so its edits apply in
            // place; OnMeasurementEdit then marks the change and redraws.
            _sm.SalespersonViewsAdminProductMeasurement_Popup.Open(product, product.RequiredMeasurements[currRequiredMeasurementID], OnMeasurementEdit);
            Display();
        }

        private void OnMeasurementEdit()
        {
            changeIsMade = true;
            Display();
        }

        /// <summary>
        /// Both name and bytes are needed to build an icon; otherwise the icon is cleared, and in
        /// edit mode Save then deletes the stored icon.
        /// </summary>
        private void OnIconChanged(string fileName, byte[] file)
        {
            if (file != null && fileName != null)
            {
                product.Icon = new ProductIcon(fileName, product.CompanyId, product.Id, file);
            }
            else
            {
                product.Icon = null;
            }

            changeIsMade = true;
        }

        private void OnIconEdit()
        {
            // The extra "Delete" button arrives as index 0 in OnIconButtonClicked, and confirming
            // "Edit" reopens the file picker.
            _sm.Popup_ConfirmationPopup_Buttons.Display(true, false, "Cancel", "Edit", new List<string>() { "Delete" }, null, OnIconEditConfirm, OnIconButtonClicked);
        }

        private void OnIconEditConfirm()
        {
            // The form counts as changed here even if the user then cancels the picker.
            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.UploadFile();

            changeIsMade = true;
        }

        private void OnIconButtonClicked(int buttonID)
        {
            if (buttonID == 0)
            {
                _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.DeleteUploadedFile();

                changeIsMade = true;
            }
        }

        /// <summary>
        /// With unsaved changes, the popup either leaves through _sm.Back or saves through
        /// OnMainActionClicked.
        /// </summary>
        private void OnButtonBackClicked()
        {
            if (changeIsMade)
            {
                _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far", _sm.Back, OnMainActionClicked);
            }
            else
            {
                _sm.Back();
            }
        }

        /// <summary>
        /// Both checks run before returning, so an empty name with zero measurements shows both
        /// error indicators at once.
        /// </summary>
        private void OnMainActionClicked()
        {
            bool hasError = false;

            // The name is stored trimmed, so a name of only spaces is empty here and fails.
            if (string.IsNullOrEmpty(product.Name))
            {
                _sm.SalespersonAdminAddEditProduct_NameErrorPanel.SetActive(true);
                hasError = true;
            }

            if (product.RequiredMeasurements.Count < 1)
            {
                _sm.SalespersonAdminAddEditProduct_MeasurementErrorLabel.SetActive(true);
                _sm.SalespersonAdminAddEditProduct_MeasurementsTitle.color = _errorColor;
                hasError = true;
            }

            if (hasError == true)
            {
                return;
            }

            AddOrUpdateProduct();
        }

        private void OnDeleteActionClicked()
        {
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Delete", "Cancel", "Are you sure you want to delete this product category?", DeleteProduct);
        }

        private void OnModelManagementClicked()
        {
            // The models panel edits the product in place and reports back through OnModelEdit.
            _sm.SalespersonViewsAdminProductModels_Panel.Open(product, OnModelEdit);
        }

        private void OnModelEdit()
        {
            changeIsMade = true;
            Display();
        }

        private void OnConfigurationRequiredToggleValueChanged(bool value)
        {
            product.ConfigurationRequired = value;
            changeIsMade = true;
        }

        private void OnProductNameInputFieldValueChanged(string value)
        {
            // Trims on every keystroke without rewriting the field; the trimmed text appears only
            // when Display next writes product.Name back.
            product.Name = value.Trim();

            changeIsMade = true;

            _sm.SalespersonAdminAddEditProduct_NameErrorPanel.SetActive(false);
        }

        /// <summary>
        /// Redraws the whole form from `product`; with no icon the file picker receives nulls and
        /// shows as empty.
        /// </summary>
        public override void Display()
        {
            base.Display();

            string fileName = null;
            byte[] file = null;

            if (product.Icon != null)
            {
                fileName = product.Icon.FileName;
                file = product.Icon.File;
            }

            _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.SetData(fileName, file);
            _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.SetTextWithoutNotify(product.Name);

            requiredMeasurements.Clear();

            for (int i = 0; i < product.RequiredMeasurements.Count; i++)
            {
                ProductMeasurement requiredMeasurement = product.RequiredMeasurements[i];

                requiredMeasurements.Add(
                    new ListViewerData(
                        new List<string>()
                        {
                            requiredMeasurement.Name
                        }));
            }

            _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.SetData(requiredMeasurements);
            UpdateProductManagementLabel();

            // Pushes the bottom panel down by the list height and sizes the scroll content to hold
            // all three parts. Example: list 300, top 200, bottom 150 gives the bottom panel y =
            // -300 and a content height of 650.
            _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel.anchoredPosition = new Vector3(0, -1 * requiredMeasurementPanelHeight, 0);
            _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel.sizeDelta = new Vector2(_sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel.sizeDelta.x, requiredMeasurementPanelHeight + _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_TopPanel.sizeDelta.y + _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel.sizeDelta.y);
        }

        public override void Clear()
        {
            requiredMeasurementPanelHeight = 0;
            productBeforeEdit = null;
            product = new Product();
            product.CompanyId = _sm.AuthManager.User.CompanyId;
        }

        private void UpdateProductManagementLabel()
        {
            string labelText = "Manage product models";

            // When `product` is null the lifted comparison is false, so the label keeps its plain
            // text.
            if(product?.Models.Count > 0)
            {
                labelText = $"Manage product models ({product.Models.Count})";
            }

            _sm.SalespersonAdminAddEditProduct_Label_ManageModelsButton.text = labelText;
        }

        /// <summary>
        /// Storage work comes first and the database write comes last; the database write runs only
        /// when both storage steps reach their completion callback.
        /// </summary>
        private void AddOrUpdateProduct()
        {
            UpdateProductIcon(() =>
            {
                UpdateProductModel(AddOrUpdateProductDb);
            });
        }

        /// <summary>
        /// A present icon is uploaded on every save. On failure an error popup shows and
        /// OnCompleted is never called, so the save stops there. An icon removed in edit mode
        /// deletes the stored original before continuing.
        /// </summary>
        private void UpdateProductIcon(Action OnCompleted)
        {
            if (product.Icon != null)
            {
                UploadIcon(() => { OnCompleted(); }, (string error) => { _sm.Popup_ErrorMessagePopup.Display(error, 3); });
            }
            else if (productBeforeEdit != null && productBeforeEdit.Icon != null)
            {
                DeleteIconInStorage(OnCompleted, productBeforeEdit.Icon);
            }
            else
            {
                OnCompleted();
            }
        }

        /// <summary>
        /// Uploads when there is a main model or any models. In add mode an upload failure deletes
        /// the icon this save just uploaded. In edit mode, an original model that is now gone is
        /// deleted from storage.
        /// </summary>
        private void UpdateProductModel(Action OnCompleted)
        {
            if (product.Model != null || product.Models.Count > 0)
            {
                UploadModel(() => { OnCompleted(); }, (string error) =>
                {
                    if (productBeforeEdit == null)
                        DeleteIconInStorage();
                    _sm.Popup_ErrorMessagePopup.Display(error, 3);
                });
            }
            else if (productBeforeEdit != null && productBeforeEdit.Model != null)
            {
                DeleteModelInStorage(OnCompleted, productBeforeEdit.Model);
            }
            else
            {
                OnCompleted();
            }
        }

        private void AddOrUpdateProductDb()
        {
            product.AddOrUpdateDb(AddOrUpdateProductSuccess, AddOrUpdateProductFailure);
        }

        private void AddOrUpdateProductSuccess()
        {
            GoBack();
        }

        /// <summary>
        /// In add mode the files uploaded by this save are removed. In edit mode they are kept, and
        /// the error is only logged.
        /// </summary>
        private void AddOrUpdateProductFailure(string error)
        {
            Debug.LogError(error);

            if (productBeforeEdit == null)
            {
                DeleteIconInStorage();
                DeleteModelInStorage();
            }
        }

        /// <summary>
        /// Defaults to the current product's icon. With no icon at all, the callback runs at once
        /// so the chain continues.
        /// </summary>
        private void DeleteIconInStorage(Action OnCompleted = null, ProductIcon icon = null)
        {
            if (icon == null)
            {
                icon = product.Icon;
            }

            if (icon == null)
            {
                OnCompleted?.Invoke();
                return;
            }

            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(
                icon.GetFirebaseStoragePath(), null, null, OnCompleted));
        }

        /// <summary>
        /// Same pattern as DeleteIconInStorage, applied to the main model.
        /// </summary>
        private void DeleteModelInStorage(Action OnCompleted = null, ProductModel model = null)
        {
            if (model == null)
            {
                model = product.Model;
            }

            if (model == null)
            {
                OnCompleted?.Invoke();
                return;
            }

            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(
                model.GetFirebaseStoragePath(), null, null, OnCompleted));
        }

        private void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload
                (
                    product.Icon.File, product.Icon.GetFirebaseStoragePath(), product.Icon.FileDisplayName,
                    UploadSuccess,
                    UploadFailure
                )
            );
        }

        /// <summary>
        /// Queues one upload per model file and per model icon file and runs them in parallel. The
        /// completion callback then reports success or the recorded error.
        /// </summary>
        private void UploadModel(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            string uploadError = null;
            // `??=` keeps only the first error; if two uploads fail, the earlier reported one is
            // passed to UploadFailure.
            Action<string> onUploadError = error => uploadError ??= error;

            foreach (var model in product.Models)
            {
                if(model.File != null)
                    UniTaskUtility.AddToList(_sm.StorageManager.Upload(model.File, model.GetFirebaseStoragePath(), model.FileDisplayName, null, onUploadError));
                if (model.Icon != null && model.Icon.File != null)
                    UniTaskUtility.AddToList(_sm.StorageManager.Upload(model.Icon.File, model.Icon.GetFirebaseStoragePath(), model.Icon.FileDisplayName, null, onUploadError));
            }

            // Fire-and-forget: the outcome is seen only through the callback inside.
            UniTaskUtility.WaitAllInParallel(_sm.StorageManager, () =>
            {
                if (uploadError == null) UploadSuccess();
                else UploadFailure?.Invoke(uploadError);
            }).Forget();
        }

        /// <summary>
        /// The check reads the snapshot, but DeleteModelInStorage without an argument deletes
        /// `product.Model`. If the user has since cleared that model, the helper finds null and
        /// goes straight to the database delete.
        /// </summary>
        private void DeleteProduct()
        {
            if (productBeforeEdit.Model != null)
            {
                DeleteModelInStorage(() =>
                {
                    product.DeleteFromDb(DeleteProductSuccess);
                });
            }
            else
            {
                product.DeleteFromDb(DeleteProductSuccess);
            }
        }

        private void DeleteProductSuccess()
        {
            GoBack();
        }

        /// <summary>
        /// Closes the loading screen before navigating back, so the previous state does not open
        /// under it.
        /// </summary>
        private void GoBack()
        {
            AppManager.SetLoadingScreen(false);
            _sm.Back();
        }
    }
}
