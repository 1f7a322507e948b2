/*
 * Shows the salesperson's version of the project overview screen. Enter points the base class's UI
 * fields at this screen's widgets on the state machine, then calls the base Enter. The
 * OnDataFetched override loads every photo texture through the storage manager, fills the photo
 * scroller, hides the loading screen and calls Display. Display leaves the action button blank and
 * disabled, and fills the main scroller with the project. Exit clears the photo scroller before
 * calling the base Exit.
 */
using App;
using System;
using static App.FirestoreCollection;
using Firebase.Firestore;
using UnityEngine;
using UnityEngine.UI;

public class SalespersonProjectOverviewState : ProjectOverviewState
{
    private AppStateMachine _sm;


    public SalespersonProjectOverviewState(AppStateMachine stateMachine) : base("SalespersonProjectOverviewState",
        stateMachine)
    {
        _sm = stateMachine;
    }

    #region Base Class

    public override void Enter()
    {
        // All eight fields are set before base.Enter runs, so any use of them inside the base
        // Enter sees this screen's widgets.
        canvas = _sm.SalespersonProjectOverview_Canvas;
        backButton = _sm.SalespersonProjectOverview_Button_Back;
        actionButton = _sm.SalespersonProjectOverview_Button_Action;
        productNameLabel = _sm.SalespersonProjectOverview_Text_ProductName;
        projectNameLabel = _sm.SalespersonProjectOverview_Text_ProjectName;
        actionButtonLabel = _sm.SalespersonProjectOverview_Label_Action;
        preferredModelIcon = _sm.SalespersonProjectOverview_PreferredModel_Icon;
        preferredModelNameLabel = _sm.SalespersonProjectOverview_Text_PreferredModelName;
        base.Enter();
    }

    public override void Exit()
    {
        // The photo scroller is refilled only when textures arrive in GetAllPhotosTexture, so it
        // is emptied here to avoid stale photos on the next visit.
        _sm.SalespersonProjectOverviewPhotos_Scroller_Controller.Clear();
        base.Exit();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override bool Validate()
    {
        return base.Validate();
    }

    public override void Display()
    {
        // The base Display runs first, and its label text and interactable flag are then
        // overwritten. The action button always ends up empty and disabled.
        base.Display();
        var actionButtonTxt = "";
        const bool value = false;

        actionButtonLabel.text = actionButtonTxt;
        actionButton.interactable = value;
        _sm.SalespersonProjectOverview_Scroller_Controller.SetList(project);
    }

    public override void Clear()
    {
        base.Clear();
    }

    #endregion

    protected override void OnDataFetched()
    {
        // The loading screen is hidden only inside the texture callback, after the photo scroller
        // has its textures.
        GetAllPhotosTexture(project, () =>
        {
            AppManager.SetLoadingScreen(false);
            Display();
        });
    }


    private void GetAllPhotosTexture(Project project, Action onSuccess)
    {
        project.GetAllPhotosTexture(_sm.StorageManager,
            (textures) =>
            {
                _sm.SalespersonProjectOverviewPhotos_Scroller_Controller.SetList(project, textures);
                onSuccess.Invoke();
            });
    }

    protected override void OnButtonBackClicked()
    {
        // If the history holds a state, this goes back to it. If the history is empty, it falls
        // through to the salesperson home screen instead.
        if (_sm.GetHistory().Count > 0)
        {
            _sm.Back();
        }
        else
        {
            _sm.ChangeState(_sm.salespersonHomeState);
        }
    }

    /// <summary>
    /// Clicking the main action does nothing here; Display also disables the button.
    /// </summary>
    protected override void OnMainActionButtonClicked()
    {
    }
}
