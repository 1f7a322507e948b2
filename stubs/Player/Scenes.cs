// Stand-in for the Unity scenes of the two apps and for the player's start: the root objects each scene
// holds, their wiring (stubs/UnityEngine/Wiring.cs), the layout the scene gives the state machine's
// canvases, and the [RuntimeInitializeOnLoadMethod] calls Unity makes around the scene load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Player
{
    public static class Scenes
    {
        // The root objects of each scene, by type name: the state machine first, the main camera, then the managers
        // and the components that the code reaches through a static Instance and that nothing creates.
        static readonly Dictionary<string, string[]> roots = new Dictionary<string, string[]>
        {
            ["mobile"] = new[]
            {
                "App.AppStateMachine", "UnityEngine.Camera", "App.AppManager", "App.AuthManager", "App.PermissionManager", "App.ARManager", "App.CacheManager",
                "App.StorageManager", "App.ImageOrVideoPicker", "App.AgoraManager", "App.LeanManager", "App.PigletManager",
                "App.FirebaseFunctionsManager", "App.ScreenManager", "App.BoldSignManager", "App.FirebaseCloudMessagingManager",
                "App.BranchManager", "Crashlytics.CrashlyticsLogger", "App.WebViewManager", "App.DocumentSignManager",
                "App.FilterActivitiesStateMachine", "App.SelectDateStateMachine", "App.ThermalStateListener",
            },
            ["desktop"] = new[]
            {
                "Desktop.DesktopStateMachine", "UnityEngine.Camera", "App.AppManager", "Desktop.DesktopAuthManager", "App.PermissionManager", "App.CacheManager",
                "App.StorageManager", "App.AgoraManager", "App.LeanManager", "App.PigletManager", "App.FirebaseFunctionsManager",
                "App.ScreenManager", "App.BoldSignManager", "App.WebViewManager", "App.FirebaseCloudMessagingManager",
                "App.DocumentSignManager", "Desktop.AutoLogoutManager", "Desktop.SideMenu.SideMenuController", "Desktop.DesktopBranchManager",
            },
        };

        // The toggles the scenes hold on: the filters the screens start from (their states' first appliedFilters).
        static readonly string[] togglesOn =
        {
            "ProjectsFilterPanel_Toggle_Active", "SalespersonViewsProjects_Toggle_ActiveProjects", "SalespersonViewsClients_Toggle_ActiveClients",
            "SalespersonViewsChatList_Toggle_Customers", "SalespersonViewsChatList_Toggle_Projects", "SalespersonViewsChatList_Toggle_Team",
        };

        // The single-choice toggles the scenes hold in one ToggleGroup, by their common name start (...Toggle..., or Type. for a panel's),
        // or by their names, comma-separated.
        static readonly string[] toggleGroups =
        {
            "AdminAutoLogoutSettings_", "AdminLateActivitySettings_", "AdminOverdueActivitiesSettings_", "ProjectOverview",
            "AdminCompanyHomeCTASettings_", "AdminHomeScreenCTAState_", "SalespersonInviteContributors_", "DesktopProjectInviteContributorPanel.",
            "ConfirmationPopup_TitleTimeslot.Toggle_From", "ConfirmationPopup_TitleTimeslot.Toggle_To", "SalespersonViewsCreateActivity_",
            "SalespersonViewsClients_Toggle_GeneralInformation,SalespersonViewsClients_Toggle_Projects,SalespersonViewsClients_Toggle_FilesShared",
        };

        // The panels of a screen that hold some of its controls: the profile switches, that the code shows only to a user
        // with several profiles, the customer home's pending-signature banner, the project overview's lock and validation
        // panels, the call's minimized overlay (a canvas of its own, hidden until the call's screen hides and it shows), the
        // desktop clients screen's no-clients panel, the desktop client profile's Projects and Files tabs, the project
        // overviews' dot menus, info and action panels, the desktop project overview's tabs (canvas groups) and preferred
        // model panel, the customer home's project and call panels, the product editor's edit-only panel, the mobile clients
        // filter panel, a chat's attachment menu and attached file, and the phone's AR overlays (back button, photo button,
        // measuring dropdown). Such a panel starts hidden (a GameObject inactive, a canvas disabled): the code shows it.
        static readonly Dictionary<string, string[]> panels = new Dictionary<string, string[]>
        {
            ["SalespersonViewsProfileInformation_LoginPanel"] = new[] { "SalespersonViewsProfileInformation_CustomerSwitch_Button", "SalespersonViewsProfileInformation_ChangeCompany_Button" },
            ["CustomerViewsProfileInformation_GameObject_LoginAsPanel"] = new[] { "CustomerViewsProfileInformation_Button_SalespersonSwitch", "CustomerViewsProfileInformation_Button_ChangeCompany" },
            ["CustomerViewsHome_GameObject_PendingSignaturePanel"] = new[] { "CustomerViewsHome_Button_ViewDocumentButton" },
            ["SalespersonProjectOverviewNew_LockPanel"] = new[] { "SalespersonProjectOverviewNew_Button_CancelRequest" },
            ["CustomerProjectOverviewNew_LockPanel"] = new[] { "CustomerProjectOverviewNew_Button_CancelRequest" },
            ["SalespersonProjectOverviewNew_ValidationPanel"] = new[] { "SalespersonProjectOverviewNew_Button_CloseValidation", "SalespersonProjectOverviewNew_Label_Validation" },
            ["CustomerProjectOverviewNew_ValidationPanel"] = new[] { "CustomerProjectOverviewNew_Button_CloseValidation", "CustomerProjectOverviewNew_Label_Validation" },
            ["SalespersonCall_Canvas_MinimizedOverlay"] = new[] { "SalespersonCall_Button_MinimizedOverlay", "SalespersonCall_RecordingIndicatorMinimized" },
            ["SalespersonViewsClients_GameObject_NoClientsPanel"] = new[] { "SalespersonViewsClients_Button_NoClientsInviteButton" },
            ["SalespersonViewsClients_GameObject_Projects"] = new[] { "SalespersonClientProjectsScroller_Scroller_Controller", "SalespersonViewsClients_GameObject_NoProjectsLabel" },
            ["SalespersonViewsClients_GameObject_Files"] = new[] { "SalespersonViewsCustomerFiles_Scroller_Controller", "SalespersonViewsClients_GameObject_NoFilesLabel" },
            ["SalespersonProjectOverviewNew_MenuPanel"] = new[] { "SalespersonProjectOverviewNew_Button_RenameProject", "SalespersonProjectOverviewNew_Button_ProjectInfo",
                "SalespersonProjectOverviewNew_Button_ArchiveProject", "SalespersonProjectOverviewNew_Button_RestoreProject" },
            ["CustomerProjectOverviewNew_MenuPanel"] = new[] { "CustomerProjectOverviewNew_Button_RenameProject", "CustomerProjectOverviewNew_Button_ProjectInfo",
                "CustomerProjectOverviewNew_Button_ArchiveProject", "CustomerProjectOverviewNew_Button_RestoreProject" },
            ["MenuPanel"] = new[] { "ProjectInfoButton", "ProjectRenameButton", "ProjectArchiveButton", "ProjectRestoreButton" },
            ["ProjectMeasurements_GameObject_PreferredModelPanel"] = new[] { "ProjectOverviewModelsButton", "ProductModelIcon", "ProjectOverviewModelName", "ProjectOverviewSelectButtonLabel" },
            ["YellowInfoPanel"] = new[] { "YellowInfoTitleLabel", "YellowInfoSubTitleLabel" }, ["ProjectActionButton"] = new[] { "ProjectOverviewActionLabel" },
            ["ProjectOverviewMeasurementCanvasGroup"] = new[] { "ProjectMeasurements_Button_AddMeasurement", "ProjectMeasurements_GameObject_NoMeasurementsPanel",
                "ProjectMeasurements_ScrollerController", "ProjectMeasurements_GameObject_PreferredModelPanel" },
            ["ProjectOverviewContributorsCanvasGroup"] = new[] { "ProjectContributors_Button_AddСontributor", "ProjectContributors_ScrollerController" },
            ["ProjectOverviewPhotosCanvasGroup"] = new[] { "ProjectPhotos_FilePicker", "ProjectPhotos_NoPhotosPanel", "ProjectPhotos_ScrollerController" },
            ["ProjectOverviewSharedFilesCanvasGroup"] = new[] { "ProjectSharedFiles_FilePicker", "ProjectSharedFiles_NoFilesPanel", "ProjectSharedFiles_ScrollerController" },
            ["SalespersonProjectOverviewNew_YellowInfoPanel"] = new[] { "SalespersonProjectOverviewNew_Label_YellowInfoPanel" },
            ["CustomerProjectOverviewNew_YellowInfoPanel"] = new[] { "CustomerProjectOverviewNew_Label_YellowInfoPanel" },
            ["SalespersonProjectOverviewNew_GreenInfoPanel"] = new[] { "SalespersonProjectOverviewNew_Button_GreenInfoView", "SalespersonProjectOverviewNew_Label_GreenInfoPanel" },
            ["CustomerProjectOverviewNew_GreenInfoPanel"] = new[] { "CustomerProjectOverviewNew_Button_GreenInfoView", "CustomerProjectOverviewNew_Label_GreenInfoPanel" },
            ["SalespersonProjectOverviewNew_ActionPanel"] = new[] { "SalespersonProjectOverviewNew_Button_ActionButton", "SalespersonProjectOverviewNew_Label_ActionLabel" },
            ["CustomerProjectOverviewNew_ActionPanel"] = new[] { "CustomerProjectOverviewNew_Button_ActionButton", "CustomerProjectOverviewNew_Label_ActionLabel" },
            ["CustomerViewsHome_Canvas_CreateFirstProject"] = new[] { "CustomerViewsHome_Button_CreateFirstProject" },
            ["CustomerViewsHome_Canvas_ShowLastEditedProject"] = new[] { "CustomerViewsHome_Button_Project", "CustomerViewsHome_Text_LastEditedProject" },
            ["CustomerViewsHome_Canvas_Panel_ScheduleCall"] = new[] { "CustomerViewsHome_Button_ScheduleCall" },
            ["CustomerViewsHome_Canvas_Panel_CallExists"] = new[] { "CustomerViewsHome_Canvas_Button_CallExists_CancelCall", "CustomerViewsHome_Canvas_Button_CallExists_Reschedule",
                "CustomerViewsHome_Canvas_Panel_CallExists_JoinNowButton", "CustomerViewsHome_Canvas_Panel_CallExists_Countdown", "CustomerViewsHome_Text_Date" },
            ["SalespersonAdminAddEditProduct_Panel_ActionTypeEdit"] = new[] { "SalespersonViewsAdminAddEditProductsPanel_Button_Delete" },
            ["SalespersonViewsClients_Canvas_FilterPanel"] = new[] { "SalespersonViewsClients_Button_FilterCancel", "SalespersonViewsClients_Button_ResetAll",
                "SalespersonViewsClients_Button_Apply", "SalespersonViewsClients_Toggle_ActiveClients", "SalespersonViewsClients_Toggle_ArchivedClients" },
            ["attachmentPanel"] = new[] { "panelCameraButton", "panelGalleryButton", "panelCloseButton" },
            ["uploadFilePanel"] = new[] { "fileNameLabel", "deleteFileButton" },
            ["CustomerViewsMeasurementAR_Canvas_MainBackButton"] = new[] { "CustomerViewsMeasurementAR_Button_Back" },
            ["CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton"] = new[] { "CustomerViewsMeasurementAR_Button_PhotoButton" },
            ["CustomerViewsMeasurementAR_Canvas_MeasuringDropdown"] = new[] { "CustomerViewsMeasurementAR_MeasuringDropdown" },
        };

        // The customer's project card: its layout holds one page per project status, in the enum's order, and each of its
        // button lists one button on each page whose status its action fits (editing, requesting and deleting while in
        // progress, the quote once complete, visualizing on every page).
        static readonly Dictionary<string, App.ProjectStatus[]> projectInfoPages = new Dictionary<string, App.ProjectStatus[]>
        {
            ["CustomerViewsProjectInfo_Button_CompleteMeasurements"] = new[] { App.ProjectStatus.InProgress },
            ["CustomerViewsProjectInfo_Button_EditMeasurements"] = new[] { App.ProjectStatus.InProgress },
            ["CustomerViewsProjectInfo_Button_RequestQuote"] = new[] { App.ProjectStatus.InProgress },
            ["CustomerViewsProjectInfo_Button_DeleteProject"] = new[] { App.ProjectStatus.InProgress },
            ["CustomerViewsProjectInfo_Button_ViewQuote"] = new[] { App.ProjectStatus.Complete },
            ["CustomerViewsProjectInfo_Button_SignQuote"] = new[] { App.ProjectStatus.Complete },
            ["CustomerViewsProjectInfo_Button_Visualize"] = (App.ProjectStatus[])Enum.GetValues(typeof(App.ProjectStatus)),
        };

        // The buttons the scenes hold not interactable: a schedule panel's Schedule, until a time is picked (as its Clear leaves it).
        static readonly string[] notInteractable = { "SalespersonScheduleCall_Button_Schedule" };

        // The objects the scenes hold inactive, that the states activate: the desktop's back button, the back-to-admin buttons,
        // the project overviews' visualize buttons (shown for a product with a 3D model), the AR main panel and its
        // take-screenshot button (the quick measurement's).
        static readonly string[] hidden = { "MainBackButton", "SalespersonViewsClients_Button_BackToAdmin", "SalespersonViewsTeam_Button_BackToAdmin",
            "SalespersonProjectOverviewNew_Button_VisualButton", "CustomerProjectOverviewNew_Button_VisualButton", "CustomerViewsMeasurementAR_Canvas_MainPanel",
            "CustomerViewsMeasurementAR_Button_TakeScreenshot" };

        // The overlay canvases the phone scene holds disabled until a call enables them: the screenshare's.
        static readonly string[] overlays = { "CustomerViewsCall_Canvas_SharingScreen" };

        // The canvas groups the scenes hold transparent and not interactable: the desktop project overview's tabs but the
        // first (Measurements, whose toggle the tab group holds on), until their toggles show them.
        static readonly string[] transparent = { "ProjectOverviewContributorsCanvasGroup", "ProjectOverviewPhotosCanvasGroup", "ProjectOverviewSharedFilesCanvasGroup" };

        // The lists the scenes fill (by field, or Type.field): the row prefabs an activity scroller picks from (task,
        // scheduled call, action), the schedule editor's days of the week, the buttons and labels of the file and
        // measurement menus (one of each), the colours of the group chat's members, the labels of a confirmation popup's
        // buttons, the extra button of the popup of buttons (Delete), and a select field's Select and Clear buttons and value.
        static readonly Dictionary<string, int> lists = new Dictionary<string, int>
        {
            ["CellViewPrefabs"] = 3, ["SalespersonViewsEditSchedule_Panel_Days"] = 7, ["SalespersonViewsEditSchedule_Toggle_DayEnabled"] = 7,
            ["SalespersonViewsEditSchedule_Panel_DisabledDays"] = 7, ["SalespersonViewsEditSchedule_ListViewer_DayTimeslots"] = 7,
            ["SharedFilesCellView.panels"] = 1, ["SharedFilesCellView.renameButtons"] = 1, ["SharedFilesCellView.viewButtons"] = 1,
            ["SharedFilesCellView.downloadButtons"] = 1, ["SharedFilesCellView.deleteButtons"] = 1, ["SharedFilesCellView.infoButtons"] = 1,
            ["SharedFilesCellView.auditTrailButtons"] = 1, ["MeasurementsCellView.ShowDescriptionButtons"] = 1, ["MeasurementsCellView.ViewPhotoButtons"] = 1,
            ["MeasurementsCellView.DownloadPhotoButtons"] = 1, ["MeasurementsCellView.RetakeButtons"] = 1, ["MeasurementsCellView.RenameButtons"] = 1,
            ["MeasurementsCellView.DeleteButtons"] = 1, ["DeleteDownloadViewPopup.nameLabels"] = 1, ["DeleteDownloadViewPopup.cancelButtons"] = 1,
            ["DeleteDownloadViewPopup.viewButtons"] = 1, ["DeleteDownloadViewPopup.downloadButtons"] = 1, ["DeleteDownloadViewPopup.deleteButtons"] = 1,
            ["DeleteDownloadViewPopup.renameButtons"] = 1, ["DeleteDownloadViewPopup.infoButtons"] = 1, ["MeasurementDescriptionPopup.nameLabels"] = 1,
            ["MeasurementDescriptionPopup.descriptionLabels"] = 1, ["MeasurementDescriptionPopup.closeButtons"] = 1, ["MeasurementDescriptionPopup.watchButtons"] = 1,
            ["chatColors"] = 2, ["ChatScroller.ScrollerController.prefabs"] = 7, ["App.GroupChatScrollerController.prefabs"] = 7,
            ["ConfirmButtonLabels"] = 2, ["CancelButtonLabels"] = 2, ["ConfirmationPopup_Buttons.Buttons"] = 1, ["ConfirmationPopup_Buttons.ButtonsLabel"] = 1,
            ["ButtonSelect.Buttons_SelectValue"] = 1, ["ButtonSelect.Buttons_ClearValue"] = 1, ["ButtonSelect.InputFields_Value"] = 1,
        };

        // The labels of buttons (by label list), each under the button it labels: the fields named, or the one list named.
        static readonly Dictionary<string, string[]> buttonLabels = new Dictionary<string, string[]>
        {
            ["ConfirmButtonLabels"] = new[] { "ConfirmButtonDesign1", "ConfirmButtonDesign2" },
            ["CancelButtonLabels"] = new[] { "CancelButtonDesign1", "CancelButtonDesign2" }, ["ButtonsLabel"] = new[] { "Buttons" },
        };

        // The rows of the lists the code fills through a ListViewer (by field, or Type.field): their buttons in the order the
        // code numbers them, the first ones holding the row's labels (a product's measurement: its name; a time slot: from, to).
        static readonly Dictionary<string, (string[] buttons, int labels)> rows = new Dictionary<string, (string[], int)>
        {
            ["AppStateMachine.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements"] = (new[] { "Edit" }, 1),
            ["DesktopStateMachine.SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements"] = (new[] { "Edit", "Delete" }, 1),
            ["SalespersonViewsEditSchedule_ListViewer_DayTimeslots"] = (new[] { "From", "To", "Delete", "Add" }, 2),
        };

        // The references the scenes leave unassigned (a contributors list picks several people: its rows share no toggle group).
        static readonly string[] unassigned = { "ContributorScrollerController.toggleGroup" };

        public static StateMachine Load(string scene)
        {
            FrameLoop.Reset();
            bool mobile = scene == "mobile";
            Application.platform = mobile ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
            Application.isMobilePlatform = mobile;
            var app = typeof(StateMachine).Assembly;
            RuntimeInitialize(RuntimeInitializeLoadType.BeforeSceneLoad, !mobile);
            var types = roots[scene].Select(n => app.GetType(n) ?? typeof(FrameLoop).Assembly.GetType(n, true));
            var loaded = FrameLoop.LoadScene(types, l => Arrange(l, !mobile));
            RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad, !mobile);
            return loaded.OfType<StateMachine>().First();
        }

        // As Unity does for the game's and the plug-ins' assemblies: before the scene, in Unity's order, the methods of
        // every load type but AfterSceneLoad; after it, those. The code under UNITY_STANDALONE_WIN (App.BranchWindows)
        // is only in the Windows build, the desktop app's.
        public static void RuntimeInitialize(RuntimeInitializeLoadType when, bool windowsBuild)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = new[] { typeof(StateMachine).Assembly, typeof(FrameLoop).Assembly }.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => windowsBuild || m.method.DeclaringType.Namespace != "App.BranchWindows")
                .Where(m => m.attribute != null && (m.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == (when == RuntimeInitializeLoadType.AfterSceneLoad))
                .OrderBy(m => Array.IndexOf(order, m.attribute.loadType));
            foreach (var (m, _) in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        // As the scenes hold them: the desktop scene's AppManager has isDesktop on; popups and panels start hidden
        // (the canvases they show are disabled); each screen canvas of a state machine starts disabled (its state's
        // Enter shows it), and the controls declared with it sit under it.
        static void Arrange(List<Component> loaded, bool desktop)
        {
            if (desktop) foreach (var m in UnityEngine.Object.FindObjectsOfType<App.AppManager>(true)) m.isDesktop = true;
            // The scene's one camera, that every Camera field refers to (the AR camera on the phone), is the main camera.
            foreach (var camera in loaded.OfType<Camera>()) { camera.name = "Main Camera"; camera.tag = "MainCamera"; }
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Where(p => !(p is StateMachine)))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => f.FieldType == typeof(Canvas)))
                    if (f.GetValue(component) is Canvas c && c.gameObject != component.gameObject) c.enabled = false;
            FillLists();
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => unassigned.Contains(component.GetType().Name + "." + f.Name)))
                    f.SetValue(component, null);
            foreach (var machine in loaded.OfType<StateMachine>()) ArrangeScreens(machine);
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true)) { PlaceControls(component); GroupToggles(component); }
            // The phone number dropdowns hold the supported countries, in the order Country.GetSupportedCountryByIndex reads them.
            var countries = App.Country.GetSupportedCountries().Select(c => new TMP_Dropdown.OptionData(c.CountryCode + " " + c.DisplayName)).ToList();
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => f.FieldType == typeof(TMP_Dropdown)
                    && (f.Name.Contains("Dropdown_Phone") || f.Name.Contains("CountryCode") || f.Name == "dropdownPhone")))
                    if (f.GetValue(component) is TMP_Dropdown d && d.options.Count == 0) d.options.AddRange(countries);
            // The register screens' agreement, whose links open the Terms of use ("T & C") and the Privacy policy.
            foreach (var machine in loaded.OfType<StateMachine>())
                if (machine.GetType().GetField("SalespersonRegister_Text_Agreement")?.GetValue(machine) is TMP_Text agreement)
                    agreement.text = "I agree to the <link=\"T & C\">Terms of use</link> and the <link=\"Privacy\">Privacy policy</link>";
            // The desktop's back button, that the pages without one of their own show, sits in the root UI canvas.
            foreach (var machine in loaded.OfType<Desktop.DesktopStateMachine>())
                machine.MainBackButton.transform.parent.SetParent(machine.ScreenManager.RootUICanvasScaler.transform, false);
            // The phone's AR overlays (back button, photo button, measuring dropdown) and its take-screenshot button sit in the AR
            // main panel, that the AR states show and hide with them; the screenshot preview sits in its popup.
            foreach (var machine in loaded.OfType<App.AppStateMachine>())
            {
                foreach (var overlay in new Component[] { machine.CustomerViewsMeasurementAR_Canvas_MainBackButton, machine.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton,
                    machine.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown, machine.CustomerViewsMeasurementAR_Button_TakeScreenshot })
                    overlay.transform.parent.SetParent(machine.CustomerViewsMeasurementAR_Canvas_MainPanel.transform, false);
                machine.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview.transform.parent.SetParent(machine.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.transform, false);
                // The project card's pages and their buttons; the Visualize buttons are those shown for a product with a model.
                foreach (var status in Enum.GetNames(typeof(App.ProjectStatus)))
                    new GameObject(status).transform.SetParent(machine.CustomerViewsProjectInfo_Layout, false);
                foreach (var (field, statuses) in projectInfoPages)
                    foreach (var status in statuses)
                    {
                        var button = new GameObject(field).AddComponent<Button>();
                        button.transform.SetParent(machine.CustomerViewsProjectInfo_Layout.GetChild((int)status), false);
                        ((List<Button>)typeof(App.AppStateMachine).GetField(field).GetValue(machine)).Add(button);
                    }
                machine.CustomerViewsProjectInfo_Transforms_CanVisualize.AddRange(machine.CustomerViewsProjectInfo_Button_Visualize.Select(b => b.transform));
            }
            // A desktop chat's textComponent (textRect is its rect) is its input field's text, in the field's text area.
            foreach (dynamic chat in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Where(m => m is Desktop.DesktopChatSystem || m is App.DesktopGroupChatSystem))
            {
                chat.textComponent.transform.parent.SetParent(chat.messageInputField.transform, false);
                chat.messageInputField.textComponent = chat.textComponent;
                chat.textRect = chat.textComponent.rectTransform;
            }
        }

        static void FillLists()
        {
            var prefabs = new GameObject("Scene prefabs");
            prefabs.SetActive(false);
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()))
                {
                    var type0 = component.GetType();
                    if (!lists.TryGetValue(type0.FullName + "." + f.Name, out var count) && !lists.TryGetValue(type0.Name + "." + f.Name, out count)
                        && !lists.TryGetValue(f.Name, out count)) continue;
                    if (!(f.GetValue(component) is IList list) || list.Count > 0) continue;
                    var type = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType.GetGenericArguments()[0];
                    var holder = new GameObject(f.Name + " (parent)");
                    holder.transform.SetParent(f.Name.Contains("Prefab", StringComparison.OrdinalIgnoreCase) ? prefabs.transform : component.transform, false);
                    for (int i = 0; i < count; i++)
                    {
                        if (type == typeof(Color)) { list.Add(i == 0 ? Color.white : Color.gray); continue; }
                        var element = new GameObject(f.Name + i);
                        element.transform.SetParent(buttonLabels.TryGetValue(f.Name, out var buttons) ? Labelled(component, buttons, i) : holder.transform, false);
                        list.Add(type == typeof(GameObject) ? element : (object)element.AddComponent(RowType(type, i, f.Name)));
                    }
                }
            // A list viewer's Item is the prefab of its rows (it clears its own children when it redraws).
            foreach (var viewer in UnityEngine.Object.FindObjectsOfType<App.ListViewer>(true))
                if (viewer.Item && viewer.Item.transform.parent?.parent == viewer.transform) viewer.Item.transform.parent.SetParent(prefabs.transform, false);
            foreach (var machine in UnityEngine.Object.FindObjectsOfType<StateMachine>(true))
                foreach (var f in Wiring.SerializedFields(machine.GetType()))
                    if (rows.TryGetValue(machine.GetType().Name + "." + f.Name, out var row) || rows.TryGetValue(f.Name, out row))
                        foreach (App.ListViewer viewer in f.GetValue(machine) as IList ?? new[] { f.GetValue(machine) })
                            for (int b = 0; b < row.buttons.Length; b++)
                            {
                                var button = new GameObject(row.buttons[b]).AddComponent<Button>();
                                button.transform.SetParent(viewer.Item.transform, false);
                                viewer.Item.Buttons.Add(button);
                                if (b >= row.labels) continue;
                                var label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
                                label.transform.SetParent(button.transform, false);
                                viewer.Item.Labels.Add(label);
                            }
            // A time slot popup's wheels: their panels, hours (01, 12, 11 ... 02) and minutes (0, 59 ... 1), each with its label.
            foreach (var popup in UnityEngine.Object.FindObjectsOfType<App.ConfirmationPopup_TitleTimeslot>(true))
                foreach (var wheel in new[] { popup.ScrollSnap_HourFrom, popup.ScrollSnap_MinuteFrom, popup.ScrollSnap_HourTo, popup.ScrollSnap_MinuteTo })
                    for (int p = 0, hours = wheel.name.Contains("Hour") ? 1 : 0; p < (hours == 1 ? 12 : 60); p++)
                    {
                        var panel = new GameObject("Panel" + p);
                        panel.transform.SetParent(wheel.Content, false);
                        var label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
                        label.transform.SetParent(panel.transform, false);
                        label.text = hours == 1 ? (p == 0 ? 1 : 13 - p).ToString("00") : (p == 0 ? 0 : 60 - p).ToString();
                    }
            // A call schedule's time slots: a row of toggles (two on the phone, four on the desktop), each with its two labels
            // under Background, in a list that sits under the slots' toggle group.
            foreach (var machine in UnityEngine.Object.FindObjectsOfType<StateMachine>(true))
                foreach (var f in Wiring.SerializedFields(machine.GetType()).Where(f => f.Name.EndsWith("ScheduleCall_ListViewer_AvailableTimes")))
                {
                    var list = (App.ListViewer)f.GetValue(machine);
                    var group = (Component)Wiring.SerializedFields(machine.GetType()).First(g => g.Name == f.Name.Replace("ListViewer_AvailableTimes", "ToggleGroup_TimeSlots")).GetValue(machine);
                    for (int t = 0; t < (machine is App.AppStateMachine ? 2 : 4); t++)
                    {
                        var toggle = new GameObject("Slot" + t).AddComponent<Toggle>();
                        toggle.transform.SetParent(list.Item.transform, false);
                        list.Item.Toggles.Add(toggle);
                        var background = new GameObject("Background");
                        background.transform.SetParent(toggle.transform, false);
                        for (int l = 0; l < 2; l++)
                        {
                            var label = new GameObject("Label" + l).AddComponent<TextMeshProUGUI>();
                            label.transform.SetParent(background.transform, false);
                            list.Item.Labels.Add(label);
                        }
                    }
                    list.transform.parent.SetParent(group.transform, false);
                }
        }

        // The button a label of a button's label list sits under: the i-th of the fields named, or of the one list named.
        static Transform Labelled(Component owner, string[] buttons, int i)
        {
            var value = Wiring.SerializedFields(owner.GetType()).First(g => g.Name == buttons[Math.Min(i, buttons.Length - 1)]).GetValue(owner);
            return ((Component)(value is IList list ? list[i] : value)).transform;
        }

        // An activity row prefab is the cell view of its kind: the task, scheduled-call and action subclasses, in that order.
        static Type RowType(Type type, int index, string field) => field != "CellViewPrefabs" ? type :
            type.Assembly.GetTypes().First(t => type.IsAssignableFrom(t) && t.Name.Contains(new[] { "Task", "ScheduledCall", "Action" }[index]));

        static void ArrangeScreens(StateMachine machine)
        {
            var fields = Wiring.SerializedFields(machine.GetType()).ToList();
            foreach (var f in fields.Where(f => togglesOn.Contains(f.Name)))
                ((Toggle)f.GetValue(machine)).SetIsOnWithoutNotify(true);
            foreach (var f in fields.Where(f => notInteractable.Contains(f.Name)))
                ((Button)f.GetValue(machine)).interactable = false;
            foreach (var f in fields.Where(f => hidden.Contains(f.Name)))
                ((Component)f.GetValue(machine)).gameObject.SetActive(false);
            foreach (var group in fields.Where(f => transparent.Contains(f.Name)).Select(f => (CanvasGroup)f.GetValue(machine)))
            {
                group.alpha = 0;
                group.interactable = group.blocksRaycasts = false;
            }
            foreach (var f in fields.Where(f => f.FieldType == typeof(Canvas) && (f.Name.EndsWith("Canvas") || panels.ContainsKey(f.Name) || overlays.Contains(f.Name))))
                if (f.GetValue(machine) is Canvas canvas) canvas.enabled = false;
        }

        // The fields of one screen stand together after its canvas (a state machine's screens, a panel's one canvas): each
        // control sits under the screen canvas (...Canvas) declared last before it, or in the panel that holds it. A canvas
        // named after that screen (X_Canvas_Tab after X_Canvas) is a part of it; any other canvas (the AR overlays') ends it,
        // and so do the states ([HideInInspector]): a control declared after them sits under the screen it is named after.
        // A popup (an object with a canvas of its own) stands on its own, as it may show over any screen.
        static void PlaceControls(MonoBehaviour owner)
        {
            var fields = Wiring.SerializedFields(owner.GetType()).ToList();
            var screens = new List<Transform>();
            Transform screen = null;
            foreach (var f in fields)
            {
                var t = Held(owner, f);
                if (f.IsDefined(typeof(HideInInspector), true)) screen = null;
                if (t != null && f.FieldType == typeof(GameObject) && panels.ContainsKey(f.Name)) t.gameObject.SetActive(false);
                if (t == null || (f.FieldType == typeof(Canvas) ? panels.ContainsKey(f.Name) : t.GetComponents<Canvas>().Length > 0)) continue;
                if (f.FieldType == typeof(Canvas) && (f.Name.EndsWith("anvas") || !screen || !f.Name.StartsWith(screen.name[..^6])))
                {
                    screen = f.Name.EndsWith("anvas") ? t : null;
                    if (screen) screens.Add(screen);
                    continue;
                }
                var panel = fields.FirstOrDefault(g => panels.TryGetValue(g.Name, out var held) && held.Contains(f.Name));
                var holder = (panel != null ? Held(owner, panel) : null) ?? screen ?? screens.LastOrDefault(s => f.Name.StartsWith(s.name[..^6]));
                if (holder != null && t.parent?.parent == owner.transform) t.parent.SetParent(holder, false);
            }
        }

        // The transform of the scene object a field holds (a list's first), unless it is a root object.
        static Transform Held(Component owner, FieldInfo f)
        {
            var value = f.GetValue(owner);
            if (value is IList list && list.Count > 0) value = list[0];
            if (!(value is UnityEngine.Object o) || !o || FrameLoop.Roots.Contains(o)) return null;
            return (o as GameObject)?.transform ?? (o as Component)?.transform;
        }

        // The single-choice toggles of a screen or panel share a ToggleGroup.
        static void GroupToggles(MonoBehaviour owner)
        {
            var toggles = Wiring.SerializedFields(owner.GetType()).Where(f => f.FieldType == typeof(Toggle) && f.Name.Contains("Toggle")).ToList();
            foreach (var prefix in toggleGroups)
            {
                var members = toggles.Where(f => prefix.Split(',').Any(p => f.Name.StartsWith(p) || (owner.GetType().Name + "." + f.Name).StartsWith(p))).ToList();
                if (members.Count == 0) continue;
                var group = new GameObject(prefix + "ToggleGroup").AddComponent<ToggleGroup>();
                group.transform.SetParent(owner.transform, false);
                foreach (var f in members) ((Toggle)f.GetValue(owner)).group = group;
            }
        }
    }
}
