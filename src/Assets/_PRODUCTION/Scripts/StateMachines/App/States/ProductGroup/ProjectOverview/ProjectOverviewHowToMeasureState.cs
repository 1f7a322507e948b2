/*
 * Shows the tutorial screen before one AR measurement. Enter takes a project id and a measurement
 * index. Start carries both to the AR single measurement state, and Back returns to the project
 * measurements state with the id. Play opens the tutorial video in the shared web view and marks
 * the current user as having watched it. PlayTutorialVideo is public, so other states can open the
 * video without entering this one.
 */
using App;
using Aldalix;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewHowToMeasureState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private string _projectId;
    private int _projectMeasurementIndex;
    private string _tutorialUrl = "https://vimeo.com/1184913990";

    public ProjectOverviewHowToMeasureState(AppStateMachine stateMachine) : base("ProjectOverviewHowToMeasureState",
        stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Define parameters
        _projectId = parameters[0] as string;
        // An unboxing cast: the second parameter must be a boxed int, or this throws.
        _projectMeasurementIndex = (int)parameters[1];

        _sm.ProjectHowToMeasure_Canvas.enabled = true;

        _sm.ProjectHowToMeasure_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.ProjectHowToMeasure_Button_StartMeasure.onClick.AddListener(StartMeasure);
        _sm.ProjectHowToMeasure_Button_Play.onClick.AddListener(PlayVideoClicked);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.ProjectHowToMeasure_Canvas.enabled = false;

        _sm.ProjectHowToMeasure_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.ProjectHowToMeasure_Button_StartMeasure.onClick.RemoveListener(StartMeasure);
        _sm.ProjectHowToMeasure_Button_Play.onClick.RemoveListener(PlayVideoClicked);
    }

    public void PlayTutorialVideo()
    {
        // The watched flag is saved before the video loads, on the first play only.
        UpdateUserIfNeeded();

        // Each play adds one listener, which OnBrowserBackButtonClicked removes again, so handlers
        // do not pile up across plays.
        _sm.WebViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);

        string link = VimeoLinkUtility.ConvertToEmbedUrl(_tutorialUrl);
        _sm.WebViewManager.LoadUrl(link);
    }

    private void OnButtonBackClicked()
    {
        // Changes state to the measurements list explicitly instead of calling Back(), passing the
        // project id.
        _sm.ChangeState(_sm.projectMeasurementsState, false, false, _projectId);
    }

    private void StartMeasure()
    {
        _sm.ChangeState(_sm.ARSingleMeasurementState, false, false, _projectId, _projectMeasurementIndex);
    }

    private void PlayVideoClicked()
    {
        PlayTutorialVideo();
    }

    private void OnBrowserBackButtonClicked()
    {
        _sm.WebViewManager.HideBrowser();
        _sm.WebViewManager.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);
    }

    private void UpdateUserIfNeeded()
    {
        // The early return keeps the database write to the first play per user.
        if (_sm.AuthManager.User.WatchMeasurementTutorial)
        {
            return;
        }

        _sm.AuthManager.User.WatchMeasurementTutorial = true;

        _sm.AuthManager.User.AddOrUpdateDb();
    }
}
