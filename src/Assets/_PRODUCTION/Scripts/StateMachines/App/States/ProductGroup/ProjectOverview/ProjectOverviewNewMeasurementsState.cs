/*
 * Shows a project's measurements list and lets permitted users add one. Enter resets the UI,
 * closes the dot menu and fetches the project. If the project has a Product, its measurement icons
 * download before ShowMeasurements runs; otherwise ShowMeasurements runs at once. ShowMeasurements
 * hides the loading screen, decides whether the add button appears, fills the list and sets the
 * name. Adding asks for a name, rejects empty or duplicate names, appends the measurement, saves
 * the project and redraws whatever the save result. Back uses the navigation history when there is
 * one, else opens the user type's project overview.
 */
using System.Collections.Generic;
using System.Linq;
using App;
using Aldalix;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewNewMeasurementsState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private Project _project;
    private string _projectId;

    public ProjectOverviewNewMeasurementsState(AppStateMachine stateMachine) : base(
        "ProjectOverviewNewMeasurementsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _projectId = parameters[0] as string;

        _sm.ProjectMeasurements_Label_ProjectName.text = "";
        _sm.ProjectMeasurements_Canvas.enabled = true;
        _sm.ProjectMeasurements_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.ProjectMeasurements_Button_AddMeasurement.onClick.AddListener(AddExtraMeasurement);
        _sm.ProjectMeasurements_ScrollerController.SetList(null, null, null);
        _sm.ProjectMeasurements_Button_AddMeasurement.gameObject.SetActive(false);
        // The empty-state panel stays hidden until DisplayMeasurements knows the count.
        _sm.ProjectMeasurements_GameObject_NoMeasurementsPanel.SetActive(false);
        _sm.ProjectMeasurements_Button_ShowTutorial.onClick.AddListener(ShowVideoTutorial);
        _sm.ProjectMeasurements_Toggle_DotMenu.onValueChanged.AddListener(OnToggleValueChanged);

        // Runs after the toggle listener is attached, so a menu left open fires
        // OnToggleValueChanged and hides its panel.
        CloseMenuPanel();
        GetProject();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.AR_Popup_MeasurementDescription.Close();
        _sm.ProjectMeasurements_Canvas.enabled = false;
        _sm.ProjectMeasurements_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.ProjectMeasurements_Button_AddMeasurement.onClick.RemoveListener(AddExtraMeasurement);
        _sm.ProjectMeasurements_Button_ShowTutorial.onClick.RemoveListener(ShowVideoTutorial);
        _sm.ProjectMeasurements_Toggle_DotMenu.onValueChanged.RemoveListener(OnToggleValueChanged);
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is string;
    }

    public override void Clear()
    {
        _project = null;
    }

    private void GetProject()
    {
        AppManager.SetLoadingScreen(true);
        Project project = new Project(_projectId);
        _sm.StartCoroutine(project.GetWithTask<Project>(OnProjectGot, OnFailed));
    }

    private void OnProjectGot(Project project)
    {
        // Project no longer exists
        if(project == null)
        {
            _sm.Back();
            return;
        }

        _project = project;

        // If the project Id is not valid Or isn't available in this particular app environment
        if (_project.Product == null)
        {
            ShowMeasurements();
        }
        else
        {
            _project.Product.DownloadMeasurementIcons(_sm.StorageManager, ShowMeasurements);
        }
    }

    private void ShowMeasurements()
    {
        AppManager.SetLoadingScreen(false);
        CheckToShowAddMeasurements();
        DisplayMeasurements();
        _sm.ProjectMeasurements_Label_ProjectName.text = _project.Name;
    }

    private void CheckToShowAddMeasurements()
    {
        // All three must hold. Example: an editable, unarchived project whose Contributors lacks
        // the current user's id hides the button.
        bool isAvailableToAddMeasurement = _project.IsEditable && _project.IsArchived == false && _project.Contributors.Contains(_sm.AuthManager.User.Id);
        _sm.ProjectMeasurements_Button_AddMeasurement.gameObject.SetActive(isAvailableToAddMeasurement);
    }

    private void DisplayMeasurements()
    {
        // Passes CloseMenuPanel and this method itself, so the scroller can close the menu and
        // redraw the list.
        _sm.ProjectMeasurements_ScrollerController.SetList(_project, CloseMenuPanel, DisplayMeasurements);
        // The empty-state panel shows only when there are zero measurements.
        _sm.ProjectMeasurements_GameObject_NoMeasurementsPanel.SetActive(_project.Measurements.Count < 1);
    }

    private void OnFailed(string error)
    {
        AppManager.SetLoadingScreen(true);
        _sm.Back();
    }

    private void OnButtonBackClicked()
    {
        // An empty history means this state was entered directly, so Back() has nowhere to go.
        if (_sm.GetHistory().Count > 0)
        {
            _sm.Back();
        }
        else
        {
            // Only Customer users get the customer overview; every other type gets the salesperson
            // overview.
            State projectState = _sm.AuthManager.User.UserType != User.UserTypes.Customer ? _sm.salespersonProjectOverviewNewState : _sm.customerProjectOverviewNewState;
            _sm.ChangeState(projectState, true, false, _project.Id);
        }
    }

    private void AddExtraMeasurement()
    {
        CloseMenuPanel();
        // OK passes the typed text to ShowNameYourMeasurementPanelConfirm.
        _sm.Popup_ConfirmationPopup_TitleInput.Display(true, false, "Back", "OK",
            "Name your measurement", "", null, null, ShowNameYourMeasurementPanelConfirm);
    }

    private void ShowNameYourMeasurementPanelConfirm(string value)
    {
        // IsNullOrEmpty lets a whitespace-only name such as " " through. An empty name reopens the
        // popup after the error.
        if (string.IsNullOrEmpty(value))
        {
            _sm.Popup_ErrorMessagePopup.Display("You must enter a name for your measurement");
            AddExtraMeasurement();
            return;
        }

        // Exact, case-sensitive comparison: "Wall" is rejected if "Wall" exists, but "wall" is
        // accepted.
        List<ProjectMeasurement> measurementsWithSameName = _project.Measurements.Where(p => p.Name == value).ToList();
        if (measurementsWithSameName.Count > 0)
        {
            _sm.Popup_ErrorMessagePopup.Display("That measurement's name is already taken");
            AddExtraMeasurement();
            return;
        }

        // The new measurement starts at 0f with its flag false. It is added to the local project
        // before the save.
        _project.Measurements.Add(new ProjectMeasurement(value, 0f, false));
        // Both outcomes redraw, so after a failed save the locally added measurement still appears
        // in the list.
        _project.AddOrUpdateDb(() => { ShowMeasurements(); }, error => { ShowMeasurements(); });
    }

    private void ShowVideoTutorial()
    {
        CloseMenuPanel();
        _sm.AR_Popup_MeasurementDescription.Close();
        // Calls the tutorial state's method directly. The video opens in the web view without a
        // state change, and the user is marked as having watched it.
        _sm.howToMeasureState.PlayTutorialVideo();
    }

    private void OnToggleValueChanged(bool isOn)
    {
        _sm.ProjectMeasurements_GameObject_MenuPanel.SetActive(isOn);
    }

    private void CloseMenuPanel()
    {
        // Setting isOn to false fires OnToggleValueChanged when the toggle was on, which hides the
        // menu panel.
        _sm.ProjectMeasurements_Toggle_DotMenu.isOn = false;
    }
}
