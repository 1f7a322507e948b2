/*
 * Shows a single customer project. Enter takes the project id from the state parameters, which
 * Validate requires to be one non-null string. It then wires every button group and the in-app
 * browser hooks, and loads the project before calling Display. Display fills progress, names, the
 * status panel and the visualize toggles from the loaded project, and renders an empty screen
 * while the project is null. Button handlers forward to the project's own actions or to other
 * states, and Exit undoes each subscription Enter made.
 */
using System;
using App;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CustomerProjectInfo : Aldalix.FiniteStateMachine.State
{
    private App.AppStateMachine _sm;
    /// <summary>
    /// Read from parameters[0] in Enter, so it is available before the project itself has loaded.
    /// </summary>
    private string projectId;
    /// <summary>
    /// Null until the fetch in Enter returns, and null again after Clear; handlers that call into
    /// it need the load to have finished.
    /// </summary>
    private App.Project project;

    public CustomerProjectInfo(App.AppStateMachine stateMachine) : base("CustomerProjectInfo", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // The cast relies on Validate having confirmed that the only parameter is a string.
        projectId = (string)parameters[0];
        App.AppManager.SetLoadingScreen(true);

        _sm.CustomerViewsProjectInfo_Canvas.enabled = true;

        _sm.CustomerViewsProjectInfo_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.CustomerViewsProjectInfo_Button_SeeResults.onClick.AddListener(OnSeeResultsClicked);
        _sm.CustomerViewsProjectInfo_Button_EditProjectName.onClick.AddListener(EditProjectName);
        // Each action can sit on several buttons, one list per action, and every button in a list
        // gets the same handler.
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_CompleteMeasurements)
        {
            b.onClick.AddListener(OnButtonCompleteMeasurementsClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_RequestQuote)
        {
            b.onClick.AddListener(OnButtonRequestQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_Visualize)
        {
            b.onClick.AddListener(OnButtonVisualizeClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_SignQuote)
        {
            b.onClick.AddListener(OnButtonSignQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_ViewQuote)
        {
            b.onClick.AddListener(OnButtonViewQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_DeleteProject)
        {
            b.onClick.AddListener(OnButtonDeleteProjectClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_EditMeasurements)
        {
            b.onClick.AddListener(OnButtonEditMeasurementsClicked);
        }

        App.Project p = new App.Project(projectId);
        // The loading screen clears only after the project has arrived and been displayed.
        _sm.StartCoroutine(p.GetWithTask<App.Project>(
            (App.Project project) =>
            {
                this.project = project;
                Display();
                App.AppManager.SetLoadingScreen(false);
            }
        ));

        // Browser messages reach OnInAppBrowserCallback only while this state is active; Exit
        // unsubscribes, so later states don't receive them.
        _sm.WebViewManager.OnMessageFromJS += OnInAppBrowserCallback;
        _sm.WebViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.CustomerViewsProjectInfo_Canvas.enabled = false;

        _sm.CustomerViewsProjectInfo_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsProjectInfo_Button_SeeResults.onClick.RemoveListener(OnSeeResultsClicked);
        _sm.CustomerViewsProjectInfo_Button_EditProjectName.onClick.RemoveListener(EditProjectName);
        _sm.WebViewManager.OnMessageFromJS -= OnInAppBrowserCallback;
        _sm.WebViewManager.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_CompleteMeasurements)
        {
            b.onClick.RemoveListener(OnButtonCompleteMeasurementsClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_RequestQuote)
        {
            b.onClick.RemoveListener(OnButtonRequestQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_Visualize)
        {
            b.onClick.RemoveListener(OnButtonVisualizeClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_SignQuote)
        {
            b.onClick.RemoveListener(OnButtonSignQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_ViewQuote)
        {
            b.onClick.RemoveListener(OnButtonViewQuoteClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_DeleteProject)
        {
            b.onClick.RemoveListener(OnButtonDeleteProjectClicked);
        }
        foreach (Button b in _sm.CustomerViewsProjectInfo_Button_EditMeasurements)
        {
            b.onClick.RemoveListener(OnButtonEditMeasurementsClicked);
        }
    }

    /// <summary>
    /// Rejects entry unless there is exactly one parameter and it is a non-null string. For
    /// example, a null first parameter fails, and so do two parameters.
    /// </summary>
    public override bool Validate()
    {
        if (parameters.Length != 1) { return false; }
        if (parameters[0] == null || parameters[0].GetType() != typeof(string)) { return false; }

        return true;
    }

    public override void Display()
    {
        base.Display();

        // Progress is shown as completed over required: 3 of 5 required measurements gives the
        // label 3/5 and the slider 0.6. With no project or no product, the label is empty and the
        // slider is 0.
        _sm.CustomerViewsProjectInfo_Label_Progress.text = project == null || project.Product == null ? "" : project.GetRequiredMeasurementsCount().ToString() + "/" + project.Product.RequiredMeasurements.Count().ToString();
        _sm.CustomerViewsProjectInfo_Slider.value = project == null || project.Product == null ? 0 : (float)project.GetRequiredMeasurementsCount() / (float)project.Product.RequiredMeasurements.Count();
        _sm.CustomerViewsProjectInfo_Label_ProjectName.text = project == null ? "" : project.Name;
        _sm.CustomerViewsProjectInfo_Label_ProductName.text = project == null || project.Product == null ? "" : project.Product.Name;

        if (project == null)
        {
            // Layout children map to project statuses in enum order. With no project all of them
            // are hidden; otherwise only the child whose index equals (int)project.Status stays
            // active, so status 2 shows the third child.
            for (int i = 0; i < _sm.CustomerViewsProjectInfo_Layout.childCount; i++) { _sm.CustomerViewsProjectInfo_Layout.GetChild(i).gameObject.SetActive(false); }
        }
        else
        {
            for (int i = 0; i < _sm.CustomerViewsProjectInfo_Layout.childCount; i++) { _sm.CustomerViewsProjectInfo_Layout.GetChild(i).gameObject.SetActive(i == (int)project.Status); }
        }

        // The can-visualize and cannot-visualize groups are set to opposite values, so only one of
        // the two groups is shown.
        bool hasModels = CheckVisualize();

        foreach (Transform t in _sm.CustomerViewsProjectInfo_Transforms_CanVisualize){
            t.gameObject.SetActive(hasModels);
        }
        foreach (Transform t in _sm.CustomerViewsProjectInfo_Transforms_CannotVisualize){
            t.gameObject.SetActive(!hasModels);
        }
    }

    /// <summary>
    /// Returns true when the product has a Model, or when any entry in Models has a non-null
    /// FileName. For example, Model null with Models holding one entry without a file name and one
    /// with a file name gives true. No project or no product gives false.
    /// </summary>
    private bool CheckVisualize(){
        if(project?.Product == null) return false;

        bool canVisualize = project.Product.Model != null;

        foreach (App.ProductModel model in project.Product.Models){
            if(model.FileName != null){
                canVisualize = true;
                break;
            }
        }

        return canVisualize;
    }

    /// <summary>
    /// Dropping the project makes the next Display render the empty layout.
    /// </summary>
    public override void Clear()
    {
        project = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void EditProjectName()
    {
        // Prefills the popup with the current name. On Save the name is changed locally and
        // written with AddOrUpdateDbWithTask, and the screen redraws once the write returns.
        _sm.Popup_ConfirmationPopup_TitleInput.Display(
            _isCancelable: false, _textAsTitle: false,
            _leftLabel: "Cancel",
            _rightLabel: "Save",
            _title: "Edit project's name",
            _defaultText: project.Name,
            _placeholder: null,
            _onCancelButtonPress: null,
            _onProceedButtonPress: (value) =>
            {
                project.Name = value;
                _sm.StartCoroutine(project.AddOrUpdateDbWithTask(
                    () =>
                    {
                        App.AppManager.SetLoadingScreen(false);
                        Display();
                    }
                ));
            },
            _closePopupWhenClickButtons: true,
            _charCountLimit: 0
        );
    }

    private void OnSeeResultsClicked()
    {
        SeeResults();
    }

    private void OnButtonEditMeasurementsClicked()
    {
        project.Edit(_sm);
    }

    private void OnButtonDeleteProjectClicked()
    {
        project.Delete(_sm);
    }

    private void OnButtonSignQuoteClicked()
    {
        project.SignQuote(_sm);
    }

    private void OnButtonViewQuoteClicked()
    {
        // Viewing the quote needs the email of the user linked through AssociatedUserId, so that
        // user is fetched first and the project call waits for it.
        App.User associatedCustomer = new App.User(_sm.AuthManager.User.AssociatedUserId);
        _sm.StartCoroutine(associatedCustomer.GetWithTask<App.User>((App.User user) =>
        {
            project.ViewQuote(_sm, user.Email);
        }));
    }

    private void OnButtonVisualizeClicked()
    {
        project.Visualize(_sm);
    }

    private void OnButtonRequestQuoteClicked()
    {
        // Passes the stored id rather than project.Id, so it works even before the project has
        // finished loading.
        _sm.ChangeState(_sm.customerProjectSelectPreferredModelState, projectId);
    }

    private void OnButtonCompleteMeasurementsClicked()
    {
        project.Edit(_sm);
    }

    private void SeeResults()
    {
        // Reads project.Id, so the project must already be loaded.
        _sm.ChangeState(_sm.customerProjectOverviewNewState, project.Id);
    }

    public void OnInAppBrowserCallback(string callback)
    {
        // The project interprets the browser message, and Display then redraws the screen to
        // reflect whatever the project changed.
        project.HandleInAppBrowserSignedQuoteCallback(_sm, callback);
        Display();
    }

    private void OnBrowserBackButtonClicked()
    {
        // The browser's own back button only hides the web view; this state stays active
        // underneath.
        _sm.WebViewManager.HideBrowser();
    }
}
