/*
 * Salesperson variant of the new project overview screen. Its Enter fills each UI member inherited
 * from ProjectOverviewNewState with the matching SalespersonProjectOverviewNew_ object held by the
 * AppStateMachine, then hands control to the base Enter. It adds no behaviour of its own. Panels,
 * buttons, labels, scroll parts and the category icon all come from the state machine, so the base
 * logic runs against this screen's scene objects.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;

namespace App
{
	/// <summary>
	/// Only Enter is overridden, so validation, display, exit and listener handling are inherited
	/// unchanged from ProjectOverviewNewState.
	/// </summary>
	public class SalespersonProjectOverviewNewState : ProjectOverviewNewState
	{
		/// <summary>
		/// Stores the state machine in _sm so that Enter can read the salesperson-specific scene
		/// references from it.
		/// </summary>
		public SalespersonProjectOverviewNewState(AppStateMachine stateMachine) : base(stateMachine)
		{
			_sm = stateMachine;
		}

		/// <summary>
		/// The members are reassigned on every entry rather than once in the constructor, so they
		/// reflect whatever the state machine holds at the moment of entry.
		/// </summary>
		public override void Enter()
		{
			ProjectOverviewCanvas = _sm.SalespersonProjectOverviewNew_Canvas;
			ProductCategoryPanel = _sm.SalespersonProjectOverviewNew_CategoryPanel;
			MenuPanel = _sm.SalespersonProjectOverviewNew_MenuPanel;
			YellowInfoPanel = _sm.SalespersonProjectOverviewNew_YellowInfoPanel;
			GreenInfoPanel = _sm.SalespersonProjectOverviewNew_GreenInfoPanel;
			ActionPanel = _sm.SalespersonProjectOverviewNew_ActionPanel;
			LockPanel = _sm.SalespersonProjectOverviewNew_LockPanel;
			ValidationPanel = _sm.SalespersonProjectOverviewNew_ValidationPanel;
			ModelOutline = _sm.SalespersonProjectOverviewNew_ModelOutline;
			MeasureOutline = _sm.SalespersonProjectOverviewNew_MeasureOutline;
			BottomScrollDivider = _sm.SalespersonProjectOverviewNew_BottomScrollDivider;
			UpperScrollDivider = _sm.SalespersonProjectOverviewNew_UpperScrollDivider;
			// Buttons are only assigned here; this override attaches no click listeners itself.
			ProjectOverviewButtonBack = _sm.SalespersonProjectOverviewNew_Button_Back;
			ProjectOverviewButtonDotMenu = _sm.SalespersonProjectOverviewNew_Button_DotMenu;
			ProjectOverviewContributorsButton = _sm.SalespersonProjectOverviewNew_Button_Contributors;
			ProjectOverviewMeasurementButtons = _sm.SalespersonProjectOverviewNew_Button_Measurements;
			ProjectOverviewPhotosButton = _sm.SalespersonProjectOverviewNew_Button_Photos;
			ProjectOverviewCallViaAppButton = _sm.SalespersonProjectOverviewNew_Button_CallViaApp;
			ProjectOverviewFilesSharedButton = _sm.SalespersonProjectOverviewNew_Button_FilesShared;
			ProjectOverviewGroupChatButton = _sm.SalespersonProjectOverviewNew_Button_GroupChat;
			ProjectOverviewModelsButton = _sm.SalespersonProjectOverviewNew_Button_Models;
			ProjectOverviewVisualButton = _sm.SalespersonProjectOverviewNew_Button_VisualButton;
			ProjectRenameButton = _sm.SalespersonProjectOverviewNew_Button_RenameProject;
			ProjectInfoButton = _sm.SalespersonProjectOverviewNew_Button_ProjectInfo;
			ProjectArchiveButton = _sm.SalespersonProjectOverviewNew_Button_ArchiveProject;
			ProjectRestoreButton = _sm.SalespersonProjectOverviewNew_Button_RestoreProject;
			ProjectActionButton = _sm.SalespersonProjectOverviewNew_Button_ActionButton;
			ProjectRequestCancelButton = _sm.SalespersonProjectOverviewNew_Button_CancelRequest;
			ProjectValidationPanelCloseButton = _sm.SalespersonProjectOverviewNew_Button_CloseValidation;
			ProjectViewDocumentButton = _sm.SalespersonProjectOverviewNew_Button_GreenInfoView;
			// Text labels, including the measurements, contributors, photos, files and
			// unread-message counters, come from the same salesperson set.
			ProjectOverviewProjectNameLabel = _sm.SalespersonProjectOverviewNew_Label_ProjectName;
			ProjectOverviewProjectProductCategoryNameLabel = _sm.SalespersonProjectOverviewNew_Label_CategoryName;
			ProjectOverviewMeasurementsCounter = _sm.SalespersonProjectOverviewNew_Label_MeasurementsCounter;
			ProjectOverviewContributorsCounter = _sm.SalespersonProjectOverviewNew_Label_ContributorsCounter;
			ProjectOverviewPhotosCounter = _sm.SalespersonProjectOverviewNew_Label_PhotosCounter;
			ProjectOverviewFilesCounter = _sm.SalespersonProjectOverviewNew_Label_FilesCounter;
			ProjectOverviewUnreadMessagesCounter = _sm.SalespersonProjectOverviewNew_Label_UnreadMessagesCounter;
			ProjectOverviewModelName = _sm.SalespersonProjectOverviewNew_Label_ModelName;
			ProjectOverviewActionLabel = _sm.SalespersonProjectOverviewNew_Label_ActionLabel;
			YellowInfoLabel = _sm.SalespersonProjectOverviewNew_Label_YellowInfoPanel;
			GreenInfoLabel = _sm.SalespersonProjectOverviewNew_Label_GreenInfoPanel;
			ValidationInfoLabel = _sm.SalespersonProjectOverviewNew_Label_Validation;
			// The scroll rect transform, scrollbar and moveable objects are taken from the same
			// set as the rest, so all scroll-related members refer to one screen.
			ScrollPanelRect = _sm.SalespersonProjectOverviewNew_ScrollRectTransform;
			Scrollbar = _sm.SalespersonProjectOverviewNew_Scrollbar;
			MoveableObjects = _sm.SalespersonProjectOverviewNew_MoveableObjects;
			ProductCategoryIcon = _sm.SalespersonProjectOverviewNew_Icon;

			// base.Enter() runs last, after every assignment, so it starts with these members
			// already pointing at the salesperson objects. Calling it first would let it run with
			// values left from an earlier entry, or with unset ones.
			base.Enter();
		}
	}
}
