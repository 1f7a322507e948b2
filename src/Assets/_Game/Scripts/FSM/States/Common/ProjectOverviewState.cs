/*
 * Points the shared project overview state at the customer versions of its screen objects. On each
 * Enter, the customer-specific panels, outlines, buttons, labels, scroll parts and icon are copied
 * from the state machine into the inherited fields. Only after that does it call the base Enter,
 * so the inherited logic runs on the customer scene objects. The order matters: the references
 * have to be in place before base.Enter uses them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using App;

/// <summary>
/// Differs from its base only in which scene objects it binds.
/// </summary>
public class CustomerProjectOverviewNewState : ProjectOverviewNewState
{
    public CustomerProjectOverviewNewState(AppStateMachine stateMachine) : base(stateMachine)
    {
        // Sets the inherited machine field that Enter reads the customer references from.
        _sm = stateMachine;
    }

    public override void Enter()
    {
        // The references are reassigned on every entry rather than once, so they always match the
        // customer screen whenever this state becomes active.
        ProjectOverviewCanvas = _sm.CustomerProjectOverviewNew_Canvas;

        ProductCategoryPanel = _sm.CustomerProjectOverviewNew_CategoryPanel;
        MenuPanel = _sm.CustomerProjectOverviewNew_MenuPanel;
        YellowInfoPanel = _sm.CustomerProjectOverviewNew_YellowInfoPanel;
        GreenInfoPanel = _sm.CustomerProjectOverviewNew_GreenInfoPanel;
        ActionPanel = _sm.CustomerProjectOverviewNew_ActionPanel;
        LockPanel = _sm.CustomerProjectOverviewNew_LockPanel;
        ValidationPanel = _sm.CustomerProjectOverviewNew_ValidationPanel;

        // These outlines and dividers belong with the panels above, since all of them come from
        // the same customer screen.
        ModelOutline = _sm.CustomerProjectOverviewNew_ModelOutline;
        MeasureOutline = _sm.CustomerProjectOverviewNew_MeasureOutline;
        BottomScrollDivider = _sm.CustomerProjectOverviewNew_BottomScrollDivider;
        UpperScrollDivider = _sm.CustomerProjectOverviewNew_UpperScrollDivider;

        ProjectOverviewButtonBack = _sm.CustomerProjectOverviewNew_Button_Back;
        ProjectOverviewButtonDotMenu = _sm.CustomerProjectOverviewNew_Button_DotMenu;
        ProjectOverviewContributorsButton = _sm.CustomerProjectOverviewNew_Button_Contributors;
        ProjectOverviewMeasurementButtons = _sm.CustomerProjectOverviewNew_Button_Measurements;
        ProjectOverviewPhotosButton = _sm.CustomerProjectOverviewNew_Button_Photos;
        ProjectOverviewCallViaAppButton = _sm.CustomerProjectOverviewNew_Button_CallViaApp;
        ProjectOverviewFilesSharedButton = _sm.CustomerProjectOverviewNew_Button_FilesShared;
        ProjectOverviewGroupChatButton = _sm.CustomerProjectOverviewNew_Button_GroupChat;
        ProjectOverviewModelsButton = _sm.CustomerProjectOverviewNew_Button_Models;
        ProjectOverviewVisualButton = _sm.CustomerProjectOverviewNew_Button_VisualButton;
        ProjectRenameButton = _sm.CustomerProjectOverviewNew_Button_RenameProject;
        ProjectInfoButton = _sm.CustomerProjectOverviewNew_Button_ProjectInfo;
        ProjectArchiveButton = _sm.CustomerProjectOverviewNew_Button_ArchiveProject;
        ProjectRestoreButton = _sm.CustomerProjectOverviewNew_Button_RestoreProject;
        ProjectActionButton = _sm.CustomerProjectOverviewNew_Button_ActionButton;
        ProjectRequestCancelButton = _sm.CustomerProjectOverviewNew_Button_CancelRequest;
        ProjectValidationPanelCloseButton = _sm.CustomerProjectOverviewNew_Button_CloseValidation;
        ProjectViewDocumentButton = _sm.CustomerProjectOverviewNew_Button_GreenInfoView;
        ProjectOverviewProjectNameLabel = _sm.CustomerProjectOverviewNew_Label_ProjectName;
        ProjectOverviewProjectProductCategoryNameLabel = _sm.CustomerProjectOverviewNew_Label_CategoryName;
        ProjectOverviewMeasurementsCounter = _sm.CustomerProjectOverviewNew_Label_MeasurementsCounter;
        ProjectOverviewContributorsCounter = _sm.CustomerProjectOverviewNew_Label_ContributorsCounter;
        ProjectOverviewPhotosCounter = _sm.CustomerProjectOverviewNew_Label_PhotosCounter;
        ProjectOverviewFilesCounter = _sm.CustomerProjectOverviewNew_Label_FilesCounter;
        ProjectOverviewUnreadMessagesCounter = _sm.CustomerProjectOverviewNew_Label_UnreadMessagesCounter;
        ProjectOverviewModelName = _sm.CustomerProjectOverviewNew_Label_ModelName;
        ProjectOverviewActionLabel = _sm.CustomerProjectOverviewNew_Label_ActionLabel;
        YellowInfoLabel = _sm.CustomerProjectOverviewNew_Label_YellowInfoPanel;
        GreenInfoLabel = _sm.CustomerProjectOverviewNew_Label_GreenInfoPanel;
        ValidationInfoLabel = _sm.CustomerProjectOverviewNew_Label_Validation;
        // The scroll rect, scrollbar and movable objects are bound together because the base logic
        // works with them as one scroll setup.
        ScrollPanelRect = _sm.CustomerProjectOverviewNew_ScrollRectTransform;
        Scrollbar = _sm.CustomerProjectOverviewNew_Scrollbar;
        MoveableObjects = _sm.CustomerProjectOverviewNew_MoveableObjects;
        ProductCategoryIcon = _sm.CustomerProjectOverviewNew_Icon;

        // Called last so the base logic sees the customer references. Calling it first would run
        // it against whatever the fields held before, which on the first entry may be nothing at
        // all.
        base.Enter();
    }   
}
