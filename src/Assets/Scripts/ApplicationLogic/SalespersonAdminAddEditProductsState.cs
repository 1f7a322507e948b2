/*
 * Drives the admin panel for creating or editing a product category: its name, visualization type,
 * option flags, icon, 3D models and required measurements. Enter attaches listeners to the panel's
 * controls and, when a product ID is passed, fetches that product, downloads its icon and only
 * then draws the panel; without an ID it edits the blank product built by Clear. Every edit
 * handler changes the shared `product` and sets `changeIsMade`, and most call Display to redraw
 * the panel from it. Saving runs as a callback chain (icon storage, then model storage, then the
 * database write), where `productBeforeEdit`, the snapshot of the loaded product, decides which
 * old files get deleted and whether fresh uploads are removed after a failed write. Exit detaches
 * the same listeners that Enter attached.
 */
using System.Collections.Generic;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using Firebase.Firestore;
using System;
using App;
using Cysharp.Threading.Tasks;

public class SalespersonAdminAddEditProductsState : State
{
    /// <summary>
    /// The `new` modifier hides the base state's `_sm` with the AppStateMachine type, so the
    /// panel's members can be reached without casts.
    /// </summary>
    private new AppStateMachine _sm;

    /// <summary>
    /// `product` is the working copy that every handler changes; `productBeforeEdit` is a deep copy
    /// of the product as it was fetched, and is null when adding, which is how the save, cleanup
    /// and delete paths tell edit from add.
    /// </summary>
    private Product product, productBeforeEdit;
    /// <summary>
    /// Row index of the measurement last pressed in the list; the delete and edit confirmations
    /// both read it.
    /// </summary>
    private int currRequiredMeasurementID;
    /// <summary>
    /// Measurement being filled in by the measurement popup; it joins the product's list only when
    /// the popup reports completion through OnMeasurementAdded.
    /// </summary>
    private ProductMeasurement newRequiredProductMeasurement;
    private List<ListViewerData> requiredMeasurements = new List<ListViewerData>();
    /// <summary>
    /// Last height reported by the measurements list viewer; Display uses it for layout and Clear
    /// resets it to 0.
    /// </summary>
    private float requiredMeasurementPanelHeight;
    private string productID;
    /// <summary>
    /// Dirty flag; when set, the back button asks before leaving.
    /// </summary>
    private bool changeIsMade;

    public SalespersonAdminAddEditProductsState(AppStateMachine stateMachine) : base("SalespersonAdminAddEditProductsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Reset on every Enter so an ID left from an earlier edit can't keep the panel in edit
        // mode; a non-null first parameter is taken through ToString.
        productID = null;
        if (parameters.Length > 0 && parameters[0] != null)
        {
            productID = parameters[0].ToString();
        }

        // Subscribe to events
        _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = true;
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonAdminAddEditProduct_Toggle_TypeStatic.onValueChanged.AddListener(OnVisualizationTypeStaticToggleValueChanged);
        _sm.SalespersonAdminAddEditProduct_Toggle_TypeCustomizable.onValueChanged.AddListener(OnVisualizationTypeCustomizableToggleValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction.onClick.AddListener(OnMainActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction2.onClick.AddListener(OnMainActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);
        _sm.SalespersonAdminAddEditProduct_Toggle_ExtraMeasurement.onValueChanged.AddListener(OnExtraMeasurementToggleValueChanged);
        _sm.SalespersonAdminAddEditProduct_Toggle_PhotosAllowed.onValueChanged.AddListener(OnPhotosAllowedToggleValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.onValueChanged.AddListener(OnProductNameInputFieldValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Model.OnFileChanged.AddListener(OnModelChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.onClick.AddListener(OnDeleteActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ButtonPressedEvent.AddListener(OnMeasurementsListButtonPressed);
        _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ListUpdatedEvent.AddListener(OnMeasurementsListUpdated);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement.onClick.AddListener(OnAddMeasurementButtonClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels.onClick.AddListener(OnModelManagementClicked);
        _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.onValueChanged.AddListener(OnConfigurationRequiredToggleValueChanged);

        // A value of 1 here and for the scroll rect's normalized position below puts the form back
        // at its top on each entry.
        _sm.SalespersonAdminAddEditProduct_Scrollbar.value = 1;
        if (productID != null)
        {
            // The loading screen stays up until the fetch ends; on success it is lowered by
            // CloseLoadAndDisplay, the no-icon branch or GoBack.
            AppManager.SetLoadingScreen(true);
            // The product starts with only its ID, and the fetched product is handed to
            // OnGetProductSuccess, which is where Display first runs in edit mode.
            product = new Product(parameters[0].ToString());
            _sm.SalespersonViewsAdminAddEditProductsPanel_Text_Title.text = "Edit product category";
            _sm.SalespersonAdminAddEditProduct_Panel_ActionTypeEdit.SetActive(true);
            _sm.SalespersonAdminAddEditProduct_Panel_ActionTypeAdd.SetActive(false);
            _sm.StartCoroutine(product.GetWithTask<Product>(OnGetProductSuccess, OnGetProductFailure, false, false, true, 3));
        }
        else
        {
            _sm.SalespersonViewsAdminAddEditProductsPanel_Text_Title.text = "Add product category";
            _sm.SalespersonAdminAddEditProduct_Panel_ActionTypeEdit.SetActive(false);
            _sm.SalespersonAdminAddEditProduct_Panel_ActionTypeAdd.SetActive(true);
        }
        _sm.SalespersonViewsAdminAddEditProductsPanel_ScrollRect_Content.verticalNormalizedPosition = 1;

        // Cleared after setup; the fetch callback sets the toggles without notify, so loading the
        // product does not count as a change.
        changeIsMade = false;
        // Runs before the product is fetched, so in edit mode it shows the count for the
        // not-yet-loaded product and is redrawn once data arrives.
        UpdateProductManagementLabel();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        _sm.StopRun();
        base.Exit();

        // Unsubscribe from events
        _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = false;
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonAdminAddEditProduct_Toggle_TypeStatic.onValueChanged.RemoveListener(OnVisualizationTypeStaticToggleValueChanged);
        _sm.SalespersonAdminAddEditProduct_Toggle_TypeCustomizable.onValueChanged.RemoveListener(OnVisualizationTypeCustomizableToggleValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction.onClick.RemoveListener(OnMainActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction2.onClick.RemoveListener(OnMainActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileChanged.RemoveListener(OnIconChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.OnFileEdit.RemoveListener(OnIconEdit);
        _sm.SalespersonAdminAddEditProduct_Toggle_ExtraMeasurement.onValueChanged.RemoveListener(OnExtraMeasurementToggleValueChanged);
        _sm.SalespersonAdminAddEditProduct_Toggle_PhotosAllowed.onValueChanged.RemoveListener(OnPhotosAllowedToggleValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.onValueChanged.RemoveListener(OnProductNameInputFieldValueChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Model.OnFileChanged.RemoveListener(OnModelChanged);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Delete.onClick.RemoveListener(OnDeleteActionClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ButtonPressedEvent.RemoveListener(OnMeasurementsListButtonPressed);
        _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.ListUpdatedEvent.RemoveListener(OnMeasurementsListUpdated);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement.onClick.RemoveListener(OnAddMeasurementButtonClicked);
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels.onClick.RemoveListener(OnModelManagementClicked);
        _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.onValueChanged.RemoveListener(OnConfigurationRequiredToggleValueChanged);

        // Reset without notify so its handler doesn't write into the product or set the dirty
        // flag.
        _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.SetIsOnWithoutNotify(false);

    }

    public override bool Validate()
    {
        return true;
    }

    /// <summary>
    /// The deep copy is taken before `product` is replaced so later edits cannot change the
    /// snapshot used by the save and delete paths. Toggles are set without notify so their handlers
    /// neither mark the form dirty nor redraw early, and the checkmark objects are switched on and
    /// off separately to match.
    /// </summary>
    protected void OnGetProductSuccess(Product product)
    {
        if (product != null)
        {
            productBeforeEdit = product.DeepCopy();
            this.product = product;
            _sm.SalespersonAdminAddEditProduct_Toggle_TypeStatic.SetIsOnWithoutNotify(product.VisualizationOption == ProductVisualizationOptions.Static);
            _sm.SalespersonAdminAddEditProduct_Toggle_TypeCustomizable.SetIsOnWithoutNotify(product.VisualizationOption == ProductVisualizationOptions.Customizable);
            _sm.SalespersonAdminAddEditProduct_ToggleCheckmark_TypeStatic.SetActive(product.VisualizationOption == ProductVisualizationOptions.Static);
            _sm.SalespersonAdminAddEditProduct_ToggleCheckmark_TypeCustomizable.SetActive(product.VisualizationOption == ProductVisualizationOptions.Customizable);
            _sm.SalespersonAdminAddEditProduct_Toggle_ExtraMeasurement.SetIsOnWithoutNotify(product.ExtraMeasurementsAllowed);
            _sm.SalespersonAdminAddEditProduct_Toggle_PhotosAllowed.SetIsOnWithoutNotify(product.PhotosAllowed);
            _sm.SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired.SetIsOnWithoutNotify(product.ConfigurationRequired);
            UpdateProductManagementLabel();
            // With an icon, drawing waits for its download; otherwise the panel is drawn at once,
            // and the model-only and neither branches both just lower the loading screen and
            // Display.
            if (product.Icon != null)
            {
                DownloadIcon();
            }
            else if (product.Model != null)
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
            // A null result leaves the state through GoBack, which also lowers the loading screen.
            GoBack();
        }
    }

    private void OnGetProductFailure(string error)
    {
        _sm.Back();
    }

    /// <summary>
    /// Copies the icon from its remote storage path to its local path; the success callback
    /// receives the local file path.
    /// </summary>
    private void DownloadIcon()
    {
        _sm.StartCoroutine(_sm.StorageManager.Download(product.Icon.GetFirebaseStoragePath(), product.Icon.GetLocalStoragePath(), product.Icon.FileDisplayName,
            DownloadIconSuccess, DownloadIconFailure, reloadGeneratedFile: false, reloadFile: true));
    }

    /// <summary>
    /// Falls back to the storage manager's default icon encoded as PNG when the file is absent or
    /// reading it throws, and the finally block makes the panel draw in every case.
    /// </summary>
    private void DownloadIconSuccess(string filePath)
    {
        try
        {
            if (System.IO.File.Exists(filePath))
            {
                product.Icon.File = System.IO.File.ReadAllBytes(filePath);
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
    /// A read error is shown in a popup and logged, but the loading screen is still lowered and the
    /// panel drawn.
    /// </summary>
    private void DownloadModelSuccess(string filePath)
    {
        try
        {
            product.Model.File = System.IO.File.ReadAllBytes(filePath);
        }
        catch (Exception e)
        {
            _sm.Popup_ErrorMessagePopup.Display(e.ToString(), 3);
            Debug.LogError(e.ToString());
        }

        AppManager.SetLoadingScreen(false);
        Display();
    }

    private void DownloadModelFailure(string error)
    {
        AppManager.SetLoadingScreen(false);
        Display();
    }

    private void OnAddMeasurementButtonClicked()
    {
        ShowAddMeasurementPanel();
    }

    private void ShowAddMeasurementPanel()
    {
        // No action is passed for the cancel button; confirming calls AddMeasurementConfirm.
        _sm.Popup_ConfirmationPopup_Title.Display(safetyMode: true, safetyButtonYesNoOrder: false, 
            cancelButtonText: "Cancel", confirmButtonText: "Add", textMessage: "Add product's measurement", 
            null, AddMeasurementConfirm, true);
    }

    private void AddMeasurementConfirm()
    {
        // A fresh object each time, so a cancelled popup leaves nothing in the product's list.
        newRequiredProductMeasurement = new ProductMeasurement();
        _sm.SalespersonViewsAdminProductMeasurement_Popup.Open(product, newRequiredProductMeasurement, OnMeasurementAdded);
        return;
    }

    private void OnMeasurementAdded()
    {
        product.RequiredMeasurements.Add(newRequiredProductMeasurement);
        Display();
        changeIsMade = true;
    }

    private void OnMeasurementsListButtonPressed(int id, int buttonID)
    {
        // Only button 0 of a row is handled, and `id` is the row index, which matches
        // RequiredMeasurements because Display builds the rows in that order.
        if (buttonID == 0)
        {
            currRequiredMeasurementID = id;
            // The cancel slot is labelled Delete, so choosing it runs DeleteMeasurementConfirm
            // while the confirm slot runs EditMeasurementConfirm.
            _sm.Popup_ConfirmationPopup_Title.Display(safetyMode: false, safetyButtonYesNoOrder: false,
                cancelButtonText: "Delete", confirmButtonText: "Edit", textMessage: "Edit product's measurement?", 
                DeleteMeasurementConfirm, EditMeasurementConfirm, true);
        }
    }

    /// <summary>
    /// Only stores the height; it takes effect on the next Display.
    /// </summary>
    private void OnMeasurementsListUpdated(float height)
    {
        requiredMeasurementPanelHeight = height;
    }

    private void DeleteMeasurementConfirm()
    {
        // Removing shifts the indices of later measurements, and Display rebuilds the rows so they
        // match again.
        product.RequiredMeasurements.RemoveAt(currRequiredMeasurementID);
        changeIsMade = true;
        Display();
    }

    private void EditMeasurementConfirm()
    {
        // The popup edits the stored measurement object in place; the change is marked dirty only
        // through the OnMeasurementEdit callback.
        _sm.SalespersonViewsAdminProductMeasurement_Popup.Open(product, product.RequiredMeasurements[currRequiredMeasurementID], OnMeasurementEdit);
        Display();
    }

    private void OnMeasurementEdit()
    {
        changeIsMade = true;
        Display();
    }

    private void OnModelChanged(string fileName, byte[] file)
    {
        // A missing name or byte array clears the model; either way the form counts as changed.
        if (file != null && fileName != null)
        {
            product.Model = new ProductModel(fileName, product.CompanyId, product.Id, file);
        }
        else
        {
            product.Model = null;
        }
        changeIsMade = true;
    }

    /// <summary>
    /// Same rule as for the model: both a name and bytes are needed, otherwise the icon is removed.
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
        // The extra Delete button arrives as index 0 in OnIconButtonClicked, the Edit button
        // reopens the file picker and Cancel has no action.
        _sm.Popup_ConfirmationPopup_Buttons.Display(true, false, "Cancel", "Edit", new List<string>() { "Delete" }, null, OnIconEditConfirm, OnIconButtonClicked, true);
    }

    private void OnIconEditConfirm()
    {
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

    private void OnButtonBackClicked()
    {
        // With no changes the state leaves at once; otherwise "Exit without saving" goes back and
        // "Save and exit" goes through the same validation and save as the main button, whose
        // success path leaves via GoBack.
        if (!changeIsMade)
        {
            _sm.Back();
        }
        else
        {
            _sm.Popup_ConfirmationPopup_Title.Display(safetyMode: false, safetyButtonYesNoOrder: false, "Exit without saving", "Save and exit",
                textMessage: "Are you sure you want to leave, you'll loose all the changes you've done so far", 
                _sm.Back, OnMainActionClicked, true);
        }
    }

    private void OnMainActionClicked()
    {
        // Both conditions block saving; a product named "Shirt" with zero measurements, for
        // example, gets the popup and nothing is uploaded or written.
        if (product.RequiredMeasurements.Count < 1 || string.IsNullOrEmpty(product.Name))
        {
            _sm.GotIt_Popup.Open("A product must have a name and at least one measurement to proceed.");
            return;
        }

        AddOrUpdateProduct();

    }

    private void OnDeleteActionClicked()
    {
        // Here the cancel slot is labelled Delete and runs DeleteProduct, while the confirm slot,
        // labelled Cancel, has no action.
        _sm.Popup_ConfirmationPopup_Title.Display(safetyMode: false, safetyButtonYesNoOrder: false,
            cancelButtonText: "Delete", confirmButtonText: "Cancel", textMessage: "Are you sure you want to delete this product category?",
            DeleteProduct, focusOnOption2: true);
    }

    private void OnModelManagementClicked()
    {
        // The models panel edits the product's Models list; OnModelEdit then marks the form dirty
        // and redraws, which also updates the model count on the button label.
        _sm.SalespersonViewsAdminProductModels_Panel.Open(product, OnModelEdit);
    }

    private void OnModelEdit()
    {
        changeIsMade = true;
        Display();
    }

    /// <summary>
    /// The two type toggles map to one product field, so unchecking Static selects Customizable and
    /// vice versa; Display then shows the matching panel.
    /// </summary>
    private void OnVisualizationTypeStaticToggleValueChanged(bool value)
    {
        if (value)
        {
            product.VisualizationOption = ProductVisualizationOptions.Static;
        }
        else
        {
            product.VisualizationOption = ProductVisualizationOptions.Customizable;
        }
        changeIsMade = true;
        Display();
    }

    private void OnVisualizationTypeCustomizableToggleValueChanged(bool value)
    {
        if (value)
        {
            product.VisualizationOption = ProductVisualizationOptions.Customizable;
        }
        else
        {
            product.VisualizationOption = ProductVisualizationOptions.Static;
        }
        changeIsMade = true;
        Display();
    }
    /// <summary>
    /// The flag and name handlers below skip Display because the control already shows the new
    /// value.
    /// </summary>
    private void OnExtraMeasurementToggleValueChanged(bool value)
    {
        product.ExtraMeasurementsAllowed = value;
        changeIsMade = true;
    }

    private void OnPhotosAllowedToggleValueChanged(bool value)
    {
        product.PhotosAllowed = value;
        changeIsMade = true;
    }

    private void OnConfigurationRequiredToggleValueChanged(bool value)
    {
        product.ConfigurationRequired = value;
        changeIsMade = true;
    }

    private void OnProductNameInputFieldValueChanged(string value)
    {
        product.Name = value;
        changeIsMade = true;
    }

    /// <summary>
    /// Redraws the whole form from `product`, so it must run after any change made outside the
    /// form's own controls. Rows are rebuilt from measurement names, and the main action buttons
    /// are made interactable again. Layout uses the last reported list height: with a list of 300,
    /// a top panel 500 high and a bottom panel 200 high, the bottom panel sits at y = -300 and the
    /// content becomes 1000 high.
    /// </summary>
    public override void Display()
    {
        base.Display();

        string fileName = null;
        byte[] file = null;
        // With no icon the picker is given a null name and null bytes.
        if (product.Icon != null)
        {
            fileName = product.Icon.FileName;
            file = product.Icon.File;
        }

        _sm.SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon.SetData(fileName, file);

        _sm.SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName.SetTextWithoutNotify(product.Name);

        requiredMeasurements.Clear();
        foreach (ProductMeasurement measurement in product.RequiredMeasurements)
        {
            requiredMeasurements.Add(new ListViewerData(new List<string>() { measurement.Name }));
        }
        _sm.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements.SetData(requiredMeasurements);

        _sm.SalespersonAdminAddEditProduct_Panel_TypeStatic.SetActive(product.VisualizationOption == ProductVisualizationOptions.Static);
        _sm.SalespersonAdminAddEditProduct_Panel_TypeCustomizable.SetActive(product.VisualizationOption == ProductVisualizationOptions.Customizable);
        UpdateProductManagementLabel();
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction.interactable = true;
        _sm.SalespersonViewsAdminAddEditProductsPanel_Button_MainAction2.interactable = true;

        _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel.anchoredPosition = new Vector3(0, -requiredMeasurementPanelHeight);
        _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel.sizeDelta = new Vector2(_sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel.sizeDelta.x, requiredMeasurementPanelHeight + _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_TopPanel.sizeDelta.y + _sm.SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel.sizeDelta.y);
    }

    /// <summary>
    /// Starts a blank product carrying the signed-in user's company ID and drops the snapshot, so
    /// the save and delete paths treat what follows as a new product.
    /// </summary>
    public override void Clear()
    {
        requiredMeasurementPanelHeight = 0;
        productBeforeEdit = null;
        product = new Product();
        product.CompanyId = _sm.AuthManager.User.CompanyId;
    }

    /// <summary>
    /// The null-conditional makes a null product compare as not greater than 0, so the plain label
    /// is shown.
    /// </summary>
    private void UpdateProductManagementLabel()
    {
        string label = "Manage product models";
        if (product?.Models.Count > 0)
        {
            label = $"Manage product models ({product.Models.Count})";
        }

        _sm.SalespersonAdminAddEditProduct_Label_ManageModelsButton.text = label;
    }

    /// <summary>
    /// Nested callbacks fix the order icon, then models, then database; the upload failure handlers
    /// only show an error and never call the continuation, so a failed upload stops the chain
    /// before the database write.
    /// </summary>
    private void AddOrUpdateProduct()
    {
        UpdateProductIcon(() =>
        {
            UpdateProductModel(() =>
            {
                AddOrUpdateProductDb();
            });
        });
    }

    private void UpdateProductIcon(Action OnCompleted)
    {
        // A present icon is uploaded whether or not it changed; an icon removed from an edited
        // product has its old stored file deleted before continuing; with no icon in either, the
        // chain just continues.
        if (product.Icon != null)
        {
            UploadIcon(
                () => { OnCompleted(); },
                (string error) => { _sm.Popup_ErrorMessagePopup.Display(error, 3); });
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

    private void UpdateProductModel(Action OnCompleted)
    {
        // Uploads when there is a single model or any entry in Models. On failure for a new
        // product, the icon uploaded in the previous step is deleted. When an edited product has
        // lost its model, the old stored file is deleted before continuing.
        if (product.Model != null || product.Models.Count > 0)
        {
            UploadModel(
                () => { OnCompleted(); },
                (string error) =>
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
        // On success GoBack lowers the loading screen and leaves the state.
        product.AddOrUpdateDb(AddOrUpdateProductSuccess, AddOrUpdateProductFailure);
    }

    private void AddOrUpdateProductSuccess()
    {
        GoBack();
    }

    private void AddOrUpdateProductFailure(string error)
    {
        // Only for a new product: the icon and model just uploaded are deleted from storage, while
        // an edited product keeps its files.
        if (productBeforeEdit == null)
        {
            DeleteIconInStorage();
            DeleteModelInStorage();
        }
    }

    /// <summary>
    /// Defaults to the current product's icon; with none, the continuation runs at once so a
    /// callback chain still advances. The delete runs as a coroutine on the storage manager, which
    /// calls OnCompleted.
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
        _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(icon.GetFirebaseStoragePath(), OnCompleted: OnCompleted));
    }

    /// <summary>
    /// Same pattern as DeleteIconInStorage, defaulting to the current product's model.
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
        _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(model.GetFirebaseStoragePath(), OnCompleted: OnCompleted));
    }

    private void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
    {
        _sm.StorageManager.StartCoroutine(
            _sm.StorageManager.Upload(product.Icon.File,
                product.Icon.GetFirebaseStoragePath(),
                product.Icon.FileDisplayName,
                UploadSuccess,
                UploadFailure));
    }

    /// <summary>
    /// Queues every upload through UniTaskUtility.AddToList and waits for all of them in parallel.
    /// The `??=` keeps only the first error: if two uploads fail with "A" and then "B", the failure
    /// callback gets "A". Success is reported only when no upload failed. Entries whose bytes are
    /// null are not uploaded.
    /// </summary>
    private void UploadModel(Action UploadSuccess, Action<string> UploadFailure = null)
    {
        string uploadError = null;
        Action<string> onUploadError = error => uploadError ??= error;

        if (product.Model != null && product.Model.File != null)
        {
            UniTaskUtility.AddToList(
                _sm.StorageManager.Upload(product.Model.File,
                    product.Model.GetFirebaseStoragePath(),
                    product.Model.FileDisplayName,
                    null,
                    onUploadError));
        }

        foreach (ProductModel productModel in product.Models)
        {
            if (productModel.File != null)
            {
                UniTaskUtility.AddToList(
                    _sm.StorageManager.Upload(productModel.File,
                        productModel.GetFirebaseStoragePath(),
                        productModel.FileDisplayName,
                        null,
                        onUploadError));
            }

            if (productModel.Icon != null && productModel.Icon.File != null)
            {
                UniTaskUtility.AddToList(
                    _sm.StorageManager.Upload(productModel.Icon.File,
                        productModel.Icon.GetFirebaseStoragePath(),
                        productModel.Icon.FileDisplayName,
                        null,
                        onUploadError));
            }
        }

        _sm.StorageManager.WaitAllInParallel(() =>
        {
            if (uploadError == null) UploadSuccess();
            else UploadFailure?.Invoke(uploadError);
        }).Forget();
    }

    /// <summary>
    /// Reads the snapshot, so it relies on edit mode where `productBeforeEdit` is set. Called with
    /// no model, DeleteModelInStorage deletes the current `product.Model`, and when that is null
    /// the database delete runs at once.
    /// </summary>
    private void DeleteProduct()
    {
        // if product.Model is not empty, then delete the model in storage and follow up with the deletion of the DB document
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
    /// Lowers the loading screen before leaving so it doesn't remain over the previous state.
    /// </summary>
    private void GoBack()
    {
        AppManager.SetLoadingScreen(false);
        _sm.Back();
    }
}
