/*
 * Runs the app's screen flow as one scene-level state machine. It holds public references to
 * canvases, controls, popups and service managers, creates one object per app state in Awake, and
 * links many of those states into a parent tree. Each state is built with this machine, so it can
 * reach every public field here through it. GetInitialState returns the loading state made in
 * Awake, so Awake must run first. After sign-in, GoToHomeState checks email, password and personal
 * data, CheckProfiles loads the stored user and its profiles, and ChooseStartState picks the next
 * state; failures show an error and return to the home state.
 */
using Crashlytics;
using Firebase.Auth;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
	/// <summary>
	/// Subclass of StateMachine that supplies the starting state and the post-login routing.
	/// ChangeState and GetHistory, used below, come from the base class and are called here without
	/// override. Shared routing data is read from AuthManager.User and AuthManager.FirebaseUser
	/// rather than stored on this class, so every check reflects whatever the auth manager holds at
	/// the moment of the call.
	/// </summary>
	public class AppStateMachine : StateMachine
	{
		/// <summary>
		/// Backing field for Instance. Awake writes it only when it is empty or already points at
		/// this object, so the first machine to awaken keeps the slot for as long as it exists.
		/// </summary>
		private static AppStateMachine _instance;
		/// <summary>
		/// Returns whatever Awake stored. It has no lazy lookup or creation, so it is null until an
		/// AppStateMachine has run Awake, and callers that run earlier must handle null.
		/// </summary>
		public static AppStateMachine Instance
		{
			get
			{
				return _instance;
			}
		}

		/// <summary>
		/// Returns true for any non-null reference. The parameter is typed object, so the
		/// comparison is plain reference equality, not UnityEngine.Object's overloaded equality
		/// operator; a Unity object that has been destroyed but is still referenced therefore still
		/// yields true here.
		/// </summary>
		bool MustNotBeNull(object value)
		{
			return (value != null);
		}

		#region Variables

		#region ConfirmationPopOups
		/// <summary>
		/// Public switch that stays false unless it is set on the component; because it is public
		/// it is reachable through Instance by any code that holds the machine.
		/// </summary>
		public bool ClearFireStorePersistentCache = false;
		//--MainUIObject
		public Canvas MainUIObject;

		/// <summary>
		/// MainUIObject, just above, is the Canvas that ShowUI turns on and off. The offline popup
		/// here and all popups that follow are plain component references held on the machine, so
		/// any state built with this machine can show them without searching the scene.
		/// </summary>
		public ModalPopup ModalPopup_Offline;

		//--Pop Ups--//

		//Error Message Popup
		public ErrorMessagePopup Popup_ScanRequiredMessage;

		/// <summary>
		/// OnFailure calls Display on this popup with the failure text and 3f before logging and
		/// returning to homeState. It must be assigned for a failure during profile loading to
		/// reach the log line and the state change after it.
		/// </summary>
		public ErrorMessagePopup Popup_ErrorMessagePopup;
		/// <summary>
		/// Same ErrorMessagePopup type as the error popup above; only the field name tells the two
		/// apart, so which one shows success and which shows errors depends entirely on which scene
		/// object each field points at.
		/// </summary>
		public ErrorMessagePopup Popup_SuccessMessagePopup;

		//Confirmation Pop Up
		public ConfirmationPopup_Title Popup_ConfirmationPopup_Title;
		/// <summary>
		/// Several confirmation fields share one popup type, such as ConfirmationPopup_Title or
		/// ConfirmationPopup_ButtonsTitleSubtitle, yet each is a separate reference, so one can be
		/// configured or shown without touching the others. The declared type of each field limits
		/// which members are reachable through it.
		/// </summary>
		public ConfirmationPopup_Title Popup_ConfirmationPopup_PermissionRequirement;
		public ConfirmationPopup_Title Popup_ConfirmationPopup_Title_ColorsReverted;
		public ConfirmationPopup_TitleSubtitle Popup_ConfirmationPopup_TitleSubtitle;
		/// <summary>
		/// The only confirmation field in this group typed as the plain ConfirmationPopup, so only
		/// that base type's members are reachable through it even if the scene object is a more
		/// specific popup.
		/// </summary>
		public ConfirmationPopup Popup_ConfirmationPopup_AudioRecording;
		public ConfirmationPopup_TitleInput Popup_ConfirmationPopup_TitleInput;
		public ConfirmationPopup_TitleInputPassword Popup_ConfirmationPopup_TitleInputPassword;
		public ConfirmationPopup_TitleTimeslot Popup_ConfirmationPopup_TitleTimeslot;
		public ConfirmationPopup_TitleSubtitleDatetime Popup_ConfirmationPopup_TitleSubtitleDatetime;
		public ConfirmationPopup_Title Popup_ConfirmationPopup_TitleCall;
		public ConfirmationPopup_Buttons Popup_ConfirmationPopup_Buttons;
		/// <summary>
		/// RequiredMeasurement and Measurement are two distinct instances of the same
		/// ConfirmationPopup_ButtonsTitleSubtitle type; code choosing between them decides which
		/// scene object appears, not which layout.
		/// </summary>
		public ConfirmationPopup_ButtonsTitleSubtitle Popup_ConfirmationPopup_RequiredMeasurement;
		public ConfirmationPopup_ButtonsTitleSubtitle Popup_ConfirmationPopup_Measurement;
		public ConfirmationPopup_Image Popup_ConfirmationPopup_Photo;
		public ConfirmationPopup_ButtonsSharedFile Popup_ConfirmationPopup_SharedFile;

		//ViewerImagePopup

		public ViewerImagePopup Popup_ViewerImage;
		/// <summary>
		/// The image and PDF viewers are separate popup types, so showing a file means picking the
		/// field that matches its kind; neither is chosen automatically here.
		/// </summary>
		public ViewerPdfPopup Popup_ViewerPdf;
		//GotItPopup

		public GotItPopup YoutubeEmbedLink_Popup;
		/// <summary>
		/// GotItPopup backs several unrelated messages held in separate fields (embed link,
		/// general, broadcasting, check email, call recording info, permissions info); each is its
		/// own instance, so content set on one does not carry over to another.
		/// </summary>
		public GotItPopup GotIt_Popup;
		public GotItPopup Broadcasting_Popup;
		public ScreenshotPopup Popup_Screenshot;
		public DeleteDownloadViewPopup deleteDownloadViewPopup;
		public DeleteChatShareFilePopup deleteChatShareFilePopup;
		/// <summary>
		/// Measurement description popup kept apart from the other confirmation popups with its own
		/// MeasurementDescriptionPopup type.
		/// </summary>
		public MeasurementDescriptionPopup AR_Popup_MeasurementDescription;
		/// <summary>
		/// ResetHomeStates calls Reset on this popup, so it is touched on every archived-user path
		/// through InitialChecks and must be assigned before that path runs.
		/// </summary>
		public NotificationPopup NotificationPopup;
		public GotItPopup CheckEmailPopup;
		public GotItPopup CallRecordingInfoPopup;
		public GotItPopup PermissionsInfoPopup;
		// UI Utilities
		public Canvas Loading_Screen_Canvas;

		/// <summary>
		/// The loading screen is built from two alternative content objects, one for general
		/// loading information and one for file download information, plus the filename text, the
		/// percentage text and the progress Image that the download content uses.
		/// </summary>
		public GameObject LoadingScreen_GameObject_LoadingInformation;
		public GameObject LoadingScreen_GameObject_DownloadingFileInformation;

		public TMP_Text LoadingScreen_Text_Filename;
		public TMP_Text LoadingScreen_Text_ProgressPercentage;
		/// <summary>
		/// Written with its full namespace while other fields use bare Image; with only UnityEngine
		/// and UnityEngine.UI imported, both spellings name the same UnityEngine.UI.Image type.
		/// </summary>
		public UnityEngine.UI.Image LoadingScreen_Image_ProgressPercentage;

        #endregion
        //--Firebase Functionality
        public AuthManager AuthManager;
        /// <summary>
        /// Service managers shared by the whole app. This class itself calls only AuthManager,
        /// which supplies the signed-in FirebaseUser and User that every routing check reads, and
        /// FirebaseCloudMessagingManager, which receives the continuation action in InitialChecks.
        /// </summary>
        public AppManager AppManager;
        public PermissionManager PermissionManager;
        public ARManager ARManager;
        public CacheManager CacheManager;
        public StorageManager StorageManager;
        public ImageOrVideoPicker ImageOrVideoPickerManager;
        public AgoraManager AgoraManager;
        public LeanManager LeanManager;
        public PigletManager PigletManager;
        public FirebaseFunctionsManager FirebaseFunctionsManager;
        public ScreenManager ScreenManager;
        public BoldSignManager BoldSignManager;
        /// <summary>
        /// InitialChecks hands its onSuccess action to SetupFirebaseMessaging on this manager, so
        /// the move to a customer or salesperson home state after sign-in happens only if that call
        /// invokes the action.
        /// </summary>
        public FirebaseCloudMessagingManager FirebaseCloudMessagingManager;
        public BranchManager BranchManager;
        public CrashlyticsLogger CrashlyticsLogger;
        public WebViewManager WebViewManager;
        public DocumentSignManager DocumentSignManager;

		#region Canvases
		public Canvas loadingState_Canvas;
		/// <summary>
		/// Most views are laid out the same way: one Canvas field followed by the buttons, inputs
		/// and lists for that view, sharing a name prefix and wrapped in a #region; regions only
		/// group fields in the editor and do not change the compiled class.
		/// </summary>
		public Canvas homeState_Canvas; //---Home State---
        #region UserViewsHome
		public Button homeState_Button_Register;
		public Button homeState_Button_Login;
		#endregion//UserViewsHome

		#region UserViews
		/// <summary>
		/// Photo-taking view shared by both user types, with a capture button and a back button
		/// only; takePhotoState is created in Awake but given no parent there.
		/// </summary>
		public Canvas bothUserViewsTakePhoto_Canvas; //---User Views---
        #region BothUserViewsTakePhotoRegistration
		public Button bothUserViewsTakePhoto_Button;
		public Button bothUserViewsTakePhoto_BackButton;
		#endregion//BothUserViewsTakePhotoRegistration

		public Canvas userPersonalInformation_Canvas; //---User Personal Information View---
		#region UserPersonalInformationView
		public Button userPersonalInformation_Button_Continue;
		public Button userPersonalInformation_Button_Back;
		/// <summary>
		/// One phone number is split across three controls here: the input field, a TMP_Dropdown
		/// and a separate TMP_Text, so a complete number is spread over all three rather than held
		/// in one field.
		/// </summary>
		public TMP_InputField userPersonalInformation_InputField_Firstname;
		public TMP_InputField userPersonalInformation_InputField_Lastname;
		public TMP_InputField userPersonalInformation_InputField_Phone;
		public TMP_Dropdown userPersonalInformation_Dropdown_Phone;
		public TMP_Text userPersonalInformation_CountryCode_Phone;
		#endregion//UserPersonalInformationView


		public Canvas SetPassword_Canvas; //---User Set Up Password View---
		#region SetUpPasswordView
		public Button SetPassword_Button_Back;
		public Button SetPassword_Button_SaveChanges;
		public TMP_InputField SetPassword_Input_NewPassword;
		public TMP_InputField SetPassword_Input_ConfirmPassword;
		/// <summary>
		/// Each password input has an InputFieldExtra held as a separate reference next to its
		/// TMP_InputField, so the two must point at matching parts of the same password field in
		/// the scene.
		/// </summary>
		public InputFieldExtra SetPassword_InputFieldExtra_NewPassword;
		public InputFieldExtra SetPassword_InputFieldExtra_ConfirmPassword;
		/// <summary>
		/// ScrollRect for the set-password content. GoToHomeState sends a user here, through
		/// setPasswordState, when checkIfPasswordWasSet is true and AuthManager.User.HasSetPassword
		/// is false.
		/// </summary>
		public ScrollRect SetPassword_ScrollRect_Content;
		#endregion//SetUpPasswordView

		/// <summary>
		/// Login is spread over three canvases: step 1 takes only an email, step 2 adds a password,
		/// and the link variant has an email but no password field. In Awake all three step states
		/// get homeState as their parent.
		/// </summary>
		public Canvas loginStep1_Canvas; //---User Views---
		#region LoginStep1View
		public TMP_InputField loginStep1_InputField_Email;
		public Button loginStep1_Button_Proceed;
		public Button loginStep1_Button_Back;
		#endregion //LoginStep1View
		
		public Canvas loginStep2_Canvas;
		#region LoginStep2View
		public Button loginStep2_Button_Login;
		public Button loginStep2_Button_Back;
		public Button loginStep2_Button_ForgotPassword;
		/// <summary>
		/// Switches from the password step to the link step; the link view holds the matching
		/// LoginWithPassword button, so each view carries the button that leads to the other.
		/// </summary>
		public Button loginStep2_Button_LoginWithLink;

		public TMP_InputField loginStep2_InputField_Email;
		public TMP_InputField loginStep2_InputField_Password;
		public InputFieldExtra loginStep2_InputFieldExtra_Password;
		/// <summary>
		/// Both step-2 canvases have their own RememberMe Toggle; nothing here links their values,
		/// so each view keeps its own checkbox state.
		/// </summary>
		public Toggle loginStep2_Toggle_RememberMe;
		public ScrollRect loginStep2_ScrollRect_Content;
		#endregion //LoginStep2View

		public Canvas loginStep2Link_Canvas;
		#region LoginStep2LinkView
		public Button loginStep2Link_Button_Login;
		public Button loginStep2Link_Button_Back;
		public Button loginStep2Link_Button_LoginWithPassword;

		public TMP_InputField loginStep2Link_InputField_Email;
		public Toggle loginStep2Link_Toggle_RememberMe;
		public ScrollRect loginStep2Link_ScrollRect_Content;
		#endregion //LoginStep2LinkView

		/// <summary>
		/// Forgot-password view; in Awake forgotPasswordState gets loginStep2State as its parent
		/// rather than homeState.
		/// </summary>
		public Canvas forgotPassword_Canvas;
		#region ForgotPassword
		public Button forgotPassword_Button_Back;
		public Button forgotPassword_Button_ResetPassword;
		public TMP_InputField forgotPassword_InputField_Email;
		public Scrollbar forgotPassword_Scrollbar;
		#endregion //ForgotPassword

		/// <summary>
		/// Invitation acceptance form with a password, its confirmation, an agreement Toggle and
		/// the agreement text shown beside it.
		/// </summary>
		public Canvas acceptInvitation_Canvas;
		#region AcceptInvitationView
		public TMP_InputField acceptInvitation_InputField_Password;
		public TMP_InputField acceptInvitation_InputField_PasswordConfirm;
		public Toggle acceptInvitation_Toggle_Agreement;
		public TMP_Text acceptInvitation_Text_Agreement;
		public Button acceptInvitation_Button_SavePassword;
		public Button acceptInvitation_Button_Back;
		#endregion //AcceptInvitationView

		/// <summary>
		/// Email verification view. GoToHomeState sends the user here, through
		/// emailVerificationState, whenever checkIfEmailIsVerified is true and the Firebase user is
		/// not verified, before any other check runs.
		/// </summary>
		public Canvas bothUserViewsEmailVerification_Canvas;
		#region EmailVerificationViews
		public Button bothUserViewsEmailVerification_Button_Back;
		public Button bothUserViewsEmailVerification_Button_Resend;
		public Button bothUserViewsEmailVerification_Button_Proceed;
		#endregion //EmailVerificationViews

		/// <summary>
		/// NameYourProject view used by nameYourProjectState; the customer flow has its own
		/// CustomerViewsNameYourProject canvas and state further down, so the two naming screens
		/// are separate objects.
		/// </summary>
		public Canvas NameYourProject_Canvas; //---Name Your Project View---
		#region NameYourProjectView
		public Button NameYourProject_Button_Next;
		/// <summary>
		/// Label of the Next button held separately so its text can be changed without reaching
		/// into the button's children.
		/// </summary>
		public TextMeshProUGUI NameYourProject_NextButtonLabel;
		public Button NameYourProject_Button_Back;
		public TMP_InputField NameYourProject_InputField_ProjectName;
		public Scrollbar NameYourProject_Scrollbar;
		#endregion //NameYourProjectView

		/// <summary>
		/// Read-only project information: name, creation date, creator and goal labels plus a back
		/// button.
		/// </summary>
		public Canvas ProjectInfo_Canvas;	//---Project Overview Info View--
		#region ProjectOverviewInfoView
		public Button ProjectInfo_Button_Back;
		public TextMeshProUGUI ProjectInfo_Label_ProjectName;
		public TextMeshProUGUI ProjectInfo_Label_CreationDate;
		public TextMeshProUGUI ProjectInfo_Label_Creator;
		public TextMeshProUGUI ProjectInfo_Label_Goal;
		#endregion //ProjectOverviewInfoView
		/// <summary>
		/// How-to-measure view with play and start-measure buttons; howToMeasureState is created in
		/// Awake without a parent.
		/// </summary>
		public Canvas ProjectHowToMeasure_Canvas;
		#region ProjectOverviewHowToMeasurView
		public Button ProjectHowToMeasure_Button_Back;
		public Button ProjectHowToMeasure_Button_Play;
		public Button ProjectHowToMeasure_Button_StartMeasure;
		#endregion //ProjectOverviewHowToMeasurView

		/// <summary>
		/// File detail view; shares name, creation date and creator labels with the photo detail
		/// view below and adds a source label.
		/// </summary>
		public Canvas ProjectFileInfo_Canvas; //---Project Overview File View---
		#region ProjectOverviewFileInfoView
		public Button ProjectFileInfo_Button_Back;
		public TextMeshProUGUI ProjectFileInfo_Label_ProjectName;
		public TextMeshProUGUI ProjectFileInfo_Label_CreationDate;
		public TextMeshProUGUI ProjectFileInfo_Label_Creator;
		public TextMeshProUGUI ProjectFileInfo_Label_FileName;
		public TextMeshProUGUI ProjectFileInfo_Label_Source;
		#endregion //ProjectOverviewFileInfoView

		public Canvas ProjectPhotoInfo_Canvas; //---Project Overview Photo View---
		#region ProjectOverviewPhotoInfoView
		public Button ProjectPhotoInfo_Button_Back;
		public TextMeshProUGUI ProjectPhotoInfo_Label_ProjectName;
		public TextMeshProUGUI ProjectPhotoInfo_Label_CreationDate;
		public TextMeshProUGUI ProjectPhotoInfo_Label_Creator;
		public TextMeshProUGUI ProjectPhotoInfo_Label_FileName;
		#endregion //ProjectOverviewPhotoInfoView

		/// <summary>
		/// Measurements list for a project. The menu is a Toggle paired with a separate panel
		/// object, and an empty-list panel sits beside the scroller controller, so showing the list
		/// and showing the empty panel are separate switches.
		/// </summary>
		public Canvas ProjectMeasurements_Canvas;//---Project Overview Measurements View---
		#region ProjectOverviewNewMeasurementsView
		public Button ProjectMeasurements_Button_Back;

		public TextMeshProUGUI ProjectMeasurements_Label_ProjectName;

		public Button ProjectMeasurements_Button_AddMeasurement;
		public Toggle ProjectMeasurements_Toggle_DotMenu;
		public Button ProjectMeasurements_Button_ShowTutorial;

		public GameObject ProjectMeasurements_GameObject_MenuPanel;
		public GameObject ProjectMeasurements_GameObject_NoMeasurementsPanel;
		public MeasurementsScrollerController ProjectMeasurements_ScrollerController;
		#endregion //Project Overview Measurements

		/// <summary>
		/// Contributors list for a project, with an add button and its own
		/// POContributorScrollerController type distinct from the ContributorScrollerController
		/// used by the invite and selection views.
		/// </summary>
		public Canvas ProjectContributors_Canvas; //-----Project Overview / Contributors Scene----
		#region ProjectOverviewNewContributorsView
		public Button ProjectContributors_Button_Back;

		public TextMeshProUGUI ProjectContributors_Label_ProjectName;
		public Button ProjectContributors_Button_AddСontributor;

		public POContributorScrollerController ProjectContributors_ScrollerController;
		#endregion //---Project Overview Contributors Scene---

		/// <summary>
		/// Shared files view; the FilePicker here is the add-file entry, and the no-files panel is
		/// a separate object from the scroller.
		/// </summary>
		public Canvas ProjectSharedFiles_Canvas; //-----Project Overview / Shared File Scene----
		#region ProjectOverviewNewSharedFilesView
		public Button ProjectSharedFiles_Button_Back;

		public TextMeshProUGUI ProjectSharedFiles_Label_ProjectName;

		public GameObject ProjectSharedFiles_NoFilesPanel;

		public FilePicker ProjectSharedFiles_FilePicker_AddSharedFile;
		public SharedFilesScrollerController ProjectSharedFiles_ScrollerController;
		#endregion //---Project Overview Shared File Scene---

		/// <summary>
		/// Photos view. Adding a photo uses an add button, a panel with take-photo, gallery and
		/// close buttons, and a ClickableRectTransform, with a FilePicker for the upload path.
		/// </summary>
		public Canvas ProjectPhotos_Canvas; //-----Project Overview / Photos Scene----
		#region ProjectOverviewNewPhotosView
		public Button ProjectPhotos_Button_Back;

		public TextMeshProUGUI ProjectPhotos_Label_ProjectName;

		public Button ProjectPhotos_Button_AddPhoto;

		public Button ProjectPhotos_Button_TakePhoto;
		public Button ProjectPhotos_Button_UploadFromGallery;
		public Button ProjectPhotos_Button_CloseAddPhotoPanel;
		public ClickableRectTransform ProjectPhotos_ClickableRect_AddPhoto;
		public GameObject ProjectPhotos_NoPhotosPanel;

		public FilePicker ProjectPhotos_FilePicker; 

		public PhotoScrollerController ProjectPhotos_ScrollerController;
		#endregion //Project Overview Photos Scene

		/// <summary>
		/// Model choice for a project uses PreferredModelScrollerController, the same type as the
		/// customer's preferred-model list further down, but a different instance.
		/// </summary>
		public Canvas ProjectModels_Canvas; //---Project Overview Models View---
		#region ProjectOverviewModelsView
		public Button ProjectModels_Button_Back;
		public Button ProjectModels_Button_Select;
		public PreferredModelScrollerController ProjectModels_ScrollerController;
		#endregion //ProjectOverviewModelsView

		/// <summary>
		/// Group chat view. The menu opens through a Toggle and a panel object, and the chat itself
		/// is a GroupChatSystem, a different type from the ChatSystem used in one-to-one chats.
		/// </summary>
		public Canvas ProjectGroupChat_Canvas;//---Project Overview / Group Chat Scene----
		#region ProjectOverviewNewGroupChatView
		public Button ProjectGroupChat_Button_Back;
		public TMP_Text ProjectGroupChat_ProjectName;
		public Toggle ProjectGroupChat_MenuButton;
		public GameObject ProjectGroupChat_MenuPanel;
		public Button ProjectGroupChat_ProjectButton;

		public GroupChatSystem ProjectGroupChat_ChatSystem;
		#endregion //---Project Overview / Group Chat Scene---

		/// <summary>
		/// Signature request and call participant selection below both use
		/// ContributorScrollerController with a NoOneInList label, so each view decides for itself
		/// when to show the empty-list text.
		/// </summary>
		public Canvas ProjectRequestSignature_Canvas;//---Project Overview Request Signature View---
		#region ProjectOverviewRequestSignatureView
		public Button ProjectRequestSignature_Button_Back;

		public Button ProjectRequestSignature_Button_Request;

		public TextMeshProUGUI ProjectRequestSignature_Label_NoOneInList;

		public ContributorScrollerController ProjectRequestSignature_ScrollerController;
		#endregion //ProjectOverviewRequestSignatureView

		public Canvas ProjectSelectCallParticipant_Canvas;
		#region ProjectOverviewSelectCallParticipantsView
		public Button ProjectSelectCallParticipant_Button_Back;

		public Button ProjectSelectCallParticipant_Button_StartCall;

		public TextMeshProUGUI ProjectSelectCallParticipant_Label_NoOneInList;

		public ContributorScrollerController ProjectSelectCallParticipant_ScrollerController;
		#endregion //ProjectSelectCallParticipantsView

		/// <summary>
		/// Project filter with Active and Archived toggles and apply, reset and cancel buttons; the
		/// two toggles are independent fields, so both can be on or off at once unless a
		/// ToggleGroup in the scene links them.
		/// </summary>
		public Canvas ProjectsFilterPanel_Canvas; //---Projects Filter Panel----
		#region ProjectFilterPanelView
		public Button ProjectsFilterPanel_Button_FilterCancel;
		public Button ProjectsFilterPanel_Button_ResetAll;
		public Button ProjectsFilterPanel_Button_Apply;
		public Toggle ProjectsFilterPanel_Toggle_Active;
		public Toggle ProjectsFilterPanel_Toggle_Archived;
		#endregion //-----Projects Filter Panel----

		/// <summary>
		/// Permission settings with six PermissionSettingsToggle fields, one per permission, plus
		/// back and save buttons.
		/// </summary>
		public Canvas permissions_Canvas;
		#region PermissionsSettingsView
		public Button permissions_BackButton;
		public Button permissions_SaveButton;
		public PermissionSettingsToggle permissions_AllowRecordToggle;
		public PermissionSettingsToggle permissions_AllowMicrophoneToggle;
		public PermissionSettingsToggle permissions_AllowCameraToggle;
		public PermissionSettingsToggle permissions_AllowNotificationsToggle;
		public PermissionSettingsToggle permissions_AllowGalleryToggle;
		public PermissionSettingsToggle permissions_AllowFilesToggle;
		#endregion //PermissionsSettingsView

		#endregion //UserViews

		#region AppViews
		/// <summary>
		/// Call screen controls. The video surfaces list starts as null through its initializer, so
		/// it has no elements until something assigns a list to the field.
		/// </summary>
		public Canvas SalespersonCall_Canvas;
		public List<VideoSurfaceHelper> SalespersonCall_VideoSurfaces = null;
		/// <summary>
		/// Screen sharing and the minimized overlay use their own Canvas fields, and the recording
		/// indicator exists twice, once for the full call view and once for the minimized overlay,
		/// so both must be kept in step.
		/// </summary>
		public Canvas SalespersonCall_Canvas_SharingScreen;
		public Canvas SalespersonCall_Canvas_MinimizedOverlay;
		public Button SalespersonCall_Button_StopCall;
		public GameObject SalespersonCall_RecordingIndicator;
		public GameObject SalespersonCall_RecordingIndicatorMinimized;
		public Button SalespersonCall_Button_MinimizedOverlay;
		public Button SalespersonCall_Button_CustomerProfile;
		public Button SalespersonCall_Button_Message;
		public Button SalespersonCall_Button_RequestScreenshare;
		public Button SalespersonCall_Button_StartScreenshare;
		public Button SalespersonCall_Button_StopScreenshare;
		public Button SalespersonCall_Button_TakeScreenshot;
		public Button SalespersonCall_Button_SwitchCamera;
		/// <summary>
		/// Audio, video and menu are Toggles rather than Buttons, so their on or off value is kept
		/// by the control itself.
		/// </summary>
		public Toggle SalespersonCall_Toggle_AudioControl;
		public Toggle SalespersonCall_Toggle_VideoControl;
		public Toggle SalespersonCall_Toggle_Menu;
		public Button SalespersonCall_Button_GoToHomeView;
		/// <summary>
		/// Annotation area for a shared screen, held as a ClickableRectTransform; the Markit panel
		/// and its close button below are separate objects.
		/// </summary>
		public ClickableRectTransform SalespersonCall_ClickableRectTransform_ShareScreenAnnotations;
		public GameObject SalespersonCall_Panel_Markit;
		public Button SalespersonCall_Button_CloseMarkit;
		public RectTransform SalespersonCall_RectTransform_Menu;
		/// <summary>
		/// New salesperson project overview. The customer new overview further down has the same
		/// suffixes in the same order, but the two sets are independent fields, so adding a control
		/// to one view adds nothing to the other.
		/// </summary>
		public Canvas SalespersonProjectOverviewNew_Canvas; //---Project Overview View (New Version)--
		#region ProjectOverviewNewView
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_ProjectName;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_CategoryName;
		public Button SalespersonProjectOverviewNew_Button_Back;
		/// <summary>
		/// Although named Button, this field is typed Toggle, so it exposes isOn and onValueChanged
		/// rather than onClick; the menu panel it opens is the MenuPanel field below.
		/// </summary>
		public Toggle SalespersonProjectOverviewNew_Button_DotMenu;
		public Button SalespersonProjectOverviewNew_Button_RenameProject;
		public Button SalespersonProjectOverviewNew_Button_ProjectInfo;
		public Button SalespersonProjectOverviewNew_Button_ArchiveProject;
		public Button SalespersonProjectOverviewNew_Button_RestoreProject;
		public GameObject SalespersonProjectOverviewNew_CategoryPanel;
		public GameObject SalespersonProjectOverviewNew_MenuPanel;
		/// <summary>
		/// The yellow and green info panels each come with their own label, and the green one also
		/// has a button, so showing a message means setting the matching label and activating the
		/// matching panel object.
		/// </summary>
		public GameObject SalespersonProjectOverviewNew_YellowInfoPanel;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_YellowInfoPanel;
		public GameObject SalespersonProjectOverviewNew_GreenInfoPanel;
		public Button SalespersonProjectOverviewNew_Button_GreenInfoView;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_GreenInfoPanel;
		public Button SalespersonProjectOverviewNew_Button_VisualButton;
		public Button SalespersonProjectOverviewNew_Button_Models;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_ModelName;
		public Button SalespersonProjectOverviewNew_Button_Contributors;
		/// <summary>
		/// Counter labels sit next to the buttons they belong to: contributors, measurements,
		/// photos, files and unread messages each have a TextMeshProUGUI held separately from the
		/// button.
		/// </summary>
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_ContributorsCounter;
		public Button SalespersonProjectOverviewNew_Button_Measurements;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_MeasurementsCounter;
		public Button SalespersonProjectOverviewNew_Button_Photos;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_PhotosCounter;
		public Button SalespersonProjectOverviewNew_Button_FilesShared;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_FilesCounter;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_UnreadMessagesCounter;
		public Button SalespersonProjectOverviewNew_Button_GroupChat;
		public Button SalespersonProjectOverviewNew_Button_CallViaApp;
		/// <summary>
		/// Project icon loader of type DownloadImageProgressBar; ResetHomeStates calls ClearIcon on
		/// the customer home loaders of this same type.
		/// </summary>
		public DownloadImageProgressBar SalespersonProjectOverviewNew_Icon;
		public RectTransform SalespersonProjectOverviewNew_ScrollRectTransform;
		public Scrollbar SalespersonProjectOverviewNew_Scrollbar;
		public Button SalespersonProjectOverviewNew_Button_ActionButton;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_ActionLabel;
		public GameObject SalespersonProjectOverviewNew_ActionPanel;
		/// <summary>
		/// Lock panel, cancel-request button and validation panel with its own close button and
		/// label; they are independent objects, so more than one can be active at a time if code
		/// turns them on together.
		/// </summary>
		public GameObject SalespersonProjectOverviewNew_LockPanel;
		public Button SalespersonProjectOverviewNew_Button_CancelRequest;
		public GameObject SalespersonProjectOverviewNew_ValidationPanel;
		public Button SalespersonProjectOverviewNew_Button_CloseValidation;
		public TextMeshProUGUI SalespersonProjectOverviewNew_Label_Validation;
		public GameObject SalespersonProjectOverviewNew_MeasureOutline;
		public GameObject SalespersonProjectOverviewNew_ModelOutline;
		public GameObject SalespersonProjectOverviewNew_BottomScrollDivider;
		public GameObject SalespersonProjectOverviewNew_UpperScrollDivider;
		/// <summary>
		/// Array of RectTransforms grouped as movable; its length is fixed by what is assigned to
		/// the component, and an empty array gives loops over it nothing to do.
		/// </summary>
		public RectTransform[] SalespersonProjectOverviewNew_MoveableObjects;
		#endregion // ProjectOverviewNew

		/// <summary>
		/// Contributor invitation view with Team and Clients toggles and the same
		/// ContributorScrollerController type as the signature and call views.
		/// </summary>
		public Canvas SalespersonInviteContributors_Canvas; //-----SalespersonInviteContributors Panel----
		#region SalespersonInviteContributorsView
		public Button SalespersonInviteContributors_Button_Back;
		public Button SalespersonInviteContributors_Button_Invite;

		public Toggle SalespersonInviteContributors_Toggle_Team;
		public Toggle SalespersonInviteContributors_Toggle_Clients;

		public TextMeshProUGUI SalespersonInviteContributors_Label_NoOneInList;

		public ContributorScrollerController SalespersonInviteContributors_ScrollerController;
		#endregion //-----SalespersonInviteContributors Panel----

		/// <summary>
		/// Salesperson registration form; salespersonAdminRegisterState gets homeState as its
		/// parent in Awake, like the login steps.
		/// </summary>
		public Canvas SalespersonRegister_Canvas; //---Salesperson REGISTER Panel----
		#region SalespersonRegisterView
		public Button SalespersonRegister_Button_Register;
		public Button SalespersonRegister_Button_Back;

		public TMP_InputField SalespersonRegister_InputField_Email;
		public TMP_InputField SalespersonRegister_InputField_Password;
		public TMP_InputField SalespersonRegister_InputField_PasswordConfirm;

		public Toggle SalespersonRegister_Toggle_Agreement;
		public TMP_Text SalespersonRegister_Text_Agreement;

		/// <summary>
		/// Password and confirmation each have an InputFieldExtra, mirroring the set-password and
		/// change-password forms.
		/// </summary>
		public InputFieldExtra SalespersonRegister_InputFieldExtra_Password;
		public InputFieldExtra SalespersonRegister_InputFieldExtra_PasswordConfirm;

		public Scrollbar SalespersonRegister_Scrollbar;
		#endregion //-----SalespersonRegister Panel----

		/// <summary>
		/// Registration details for a salesperson, adding a company name input to the name and
		/// phone fields; here the country code uses only a dropdown, with no separate code text as
		/// in the personal information view.
		/// </summary>
		public Canvas SalespersonRegisterInformation_Canvas;
		#region SalespersonRegisterInformationView
		public Button SalespersonRegisterInformation_Button_Continue;
		public Button SalespersonRegisterInformation_Button_Back;
		public TMP_InputField SalespersonRegisterInformation_InputField_Firstname;
		public TMP_InputField SalespersonRegisterInformation_InputField_Lastname;
		public TMP_InputField SalespersonRegisterInformation_InputField_Phone;
		public TMP_Dropdown SalespersonRegisterInformation_Dropdown_CountryCode;
		public TMP_InputField SalespersonRegisterInformation_InputField_CompanyName;
		#endregion //SalespersonRegisterInformationView

		/// <summary>
		/// First of three invite-sending views: send or skip, then an email list handled by
		/// EmailScroller.EmailScrollerController, then a sent confirmation with a home button.
		/// </summary>
		public Canvas SalespersonViewsSendInvites_Canvas; //---Salesperson SendInvites Panel---
		#region SalespersonViewsSendInvitesView
		public Button SalespersonViewsSendInvites_Button_SendInvites;
		public Button SalespersonViewsSendInvites_Button_SkipForNow;
		#endregion //SalespersonViewsSendInvitesView

		public Canvas SalespersonViewsSendInvitesEmailListState_Canvas;
		#region SalespersonViewsSendInvitesEmailListStateView
		public Button SalespersonViewsSendInvitesEmailListState_Button_AddInvite;
		public Button SalespersonViewsSendInvitesEmailListState_Button_SendInvites;
		public Button SalespersonViewsSendInvitesEmailListState_Button_Back;
		/// <summary>
		/// Nested type EmailScrollerController inside EmailScroller, referenced with its outer name
		/// since only the outer namespace path is written here.
		/// </summary>
		public EmailScroller.EmailScrollerController SalespersonViewsSendInvitesEmailListState_EmailScrollerController;
		#endregion //SalespersonViewsSendInvitesEmailListStateView

		public Canvas SalespersonViewsInvitationsSentState_Canvas;
		#region SalespersonViewsInvitationsSentStateView
		public Button SalespersonViewsInvitationsSentState_Button_GoToHomepage;
		#endregion //SalespersonViewsInvitationsSentStateView

		#region SelectCompanyState

		/// <summary>
		/// Login-as choice between salesperson and customer. ChooseStartState enters loginAsState
		/// when the stored profiles hold both types; in Awake its parent is loginStep2State.
		/// </summary>
		public Canvas LoginAsState_Canvas; //---Login As Panel---
		#region LoginAsStateView
		public Button LoginAsState_BackButton;
		public Button LoginAsState_SalespersonButton;
		public Button LoginAsState_CustomerButton;
		#endregion //LoginAsStateView
		/// <summary>
		/// ChooseStartState enters selectCompanyState with a one-element object array: false when
		/// the profiles hold only salesperson entries, true otherwise. The salesperson and customer
		/// info panels here are one per user type; selectCompanyState's parent is loginAsState.
		/// </summary>
		public Canvas SelectCompany_Canvas; //---Select Company Panel---
		#region SelectCompanyView
		public Button SelectCompany_BackButton;
		public TextMeshProUGUI SelectCompany_Subtitle_Text;
		public CompaniesScrollerController SelectCompany_ScrollController;
		public GameObject SelectCompany_Salesperson_InfoPanel;
		public GameObject SelectCompany_Customer_InfoPanel;
		#endregion //SelectCompanyView
		#endregion //SelectCompanyState
		/// <summary>
		/// Salesperson bottom bar: five tab buttons, each followed by a Canvas for its selected
		/// look, so each tab has two objects to switch.
		/// </summary>
		public Canvas SalespersonViewsMain_Canvas; //---Salesperson Main View
		#region SalespersonViewsMainView
		public GameObject SalespersonViewsMain_BottomButtonsPanel;
		public Button SalespersonViewsMain_Button_Home;
		public Canvas SalespersonViewsMain_Canvas_HomeSelected;
		public Button SalespersonViewsMain_Button_Clients;
		public Canvas SalespersonViewsMain_Canvas_ClientsSelected;
		public Button SalespersonViewsMain_Button_Chat;
		public Canvas SalespersonViewsMain_Canvas_ChatSelected;
		public Button SalespersonViewsMain_Button_Projects;
		public Canvas SalespersonViewsMain_Canvas_ProjectsSelected;
		public Button SalespersonViewsMain_Button_Team;
		public Canvas SalespersonViewsMain_Canvas_TeamSelected;
		/// <summary>
		/// ResetHomeStates hides this label's transform parent rather than the label itself, so the
		/// whole badge object around the counter disappears; the parent must exist for that call to
		/// succeed.
		/// </summary>
		public TextMeshProUGUI SalespersonViewsMain_Label_MessagesCounter;
		#endregion //Salesperson Main

		/// <summary>
		/// Salesperson home with an activity list, an empty-list object, measure and settings
		/// buttons, and a dot menu built from a Toggle and a panel.
		/// </summary>
		public Canvas SalespersonViewsHome_Canvas; //---Salesperson Home
		#region SalespersonViewsHomeView
		public Button SalespersonViewsHome_Button_CreateNewActivity;
		public Button SalespersonViewsHome_Button_FilterActivities;
		public TMP_Text SalespersonViewsHome_Text_ActivityCount;
		public GameObject SalespersonViewsHome_GameObject_NoActivities;
		public SalespersonActivityListScroller.ScrollerController SalespersonActivityListScroller_Scroller_Controller;
		public Button SalespersonViewsHome_Button_Measure;
		public Button SalespersonViewsHome_Button_Settings;
		public Toggle SalespersonViewsHome_Toggle_DotMenuToggle;
		public GameObject SalespersonViewsHome_Panel_DotMenuPanel;
		#endregion //Salesperson Home
		/// <summary>
		/// Activity creation form. Date choice uses three toggles, Today, Tomorrow and SelectDate,
		/// plus a CalendarPicker and a label for the selected date.
		/// </summary>
		public Canvas SalespersonViewsCreateActivity_Canvas; //---Salesperson Create Activity
		#region SalespersonViewsCreateActivityView
		public TMP_Dropdown SalespersonViewsCreateActivity_Dropdown_TypeOfActivity;
		public TMP_InputField SalespersonViewsCreateActivity_InputField_NameOfActivity;
		public TMP_Dropdown SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer;
		public Toggle SalespersonViewsCreateActivity_Toggle_Today;
		public Toggle SalespersonViewsCreateActivity_Toggle_Tomorrow;
		public Toggle SalespersonViewsCreateActivity_Toggle_SelectDate;
		public TMP_Text SalespersonViewsCreateActivity_Text_SelectedDateLabel;
		public CalendarPicker SalespersonViewsCreateActivity_CalendarPicker_Calendar;
		public Button SalespersonViewsCreateActivity_Button_CreateActivity;
		public Button SalespersonViewsCreateActivity_Button_Back;
		public Scrollbar SalespersonViewsCreateActivity_Scrollbar;
		#endregion //Salesperson Create Activity

		/// <summary>
		/// Calendar view uses the same SalespersonActivityListScroller.ScrollerController type as
		/// the home view, but a separate instance.
		/// </summary>
		public Canvas SalespersonViewsCalendar_Canvas;// ---Salesperson Calendar
		#region SalespersonViewsCalendarView
		public Button SalespersonViewsCalendar_Button_CreateNewActivity;
		public TMP_Text SalespersonViewsCalendar_Text_ActivityCount;
		public GameObject SalespersonViewsCalendar_GameObject_NoActivities;
		public CalendarPicker SalespersonViewsCalendar_CalendarPicker_Calendar;
		public SalespersonActivityListScroller.ScrollerController SalespersonViewsCalendarListScroller_Scroller_Controller;
		#endregion //Salesperson Calendar

		/// <summary>
		/// Client list with a filter panel that is its own nested Canvas and has Active and
		/// Archived toggles, matching the project and chat filters in layout.
		/// </summary>
		public Canvas SalespersonViewsClients_Canvas; //---Salesperson Clients
		#region SalespersonViewsClientsView
		public Button SalespersonViewsClients_Button_InviteClients;
		public Button SalespersonViewsClients_Button_Invitations;
		public TMP_Text SalespersonViewsClients_Label_None;
		public CustomersListScroller.ScrollerController CustomersListScroller_Scroller_Controller;
		public Button SalespersonViewsClients_Button_Filters;
		public Canvas SalespersonViewsClients_Canvas_FilterPanel;
		public Button SalespersonViewsClients_Button_FilterCancel;
		public Button SalespersonViewsClients_Button_ResetAll;
		public Button SalespersonViewsClients_Button_Apply;
		public Toggle SalespersonViewsClients_Toggle_ActiveClients;
		public Toggle SalespersonViewsClients_Toggle_ArchivedClients;
		#endregion //Salesperson Clients

		/// <summary>
		/// Team list view; in Awake salespersonTeamListState and salespersonProjectsState both get
		/// salespersonTeamState as their parent.
		/// </summary>
		public Canvas SalespersonViewsTeamList_Canvas; //---Salesperson TeamList
		#region SalespersonViewsTeamListView
		public Button SalespersonViewsTeamList_Button_AddTeamMember;
		public Button SalespersonViewsTeamList_Button_Invitations;
		public Button SalespersonViewsTeamList_Button_Back;
		public GameObject SalespersonViewsTeamList_GameObject_NoMembersLabel;
		public MembersListScroller.ScrollerController TeamListScroller_Scroller_Controller;
		#endregion //Salesperson TeamList

		/// <summary>
		/// Team hub with a project counter and a team counter, each next to the button that opens
		/// its list.
		/// </summary>
		public Canvas SalespersonViewsTeam_Canvas; //---Salesperson Team
		#region SalespersonViewsTeamView
		public Button SalespersonViewsTeam_ProjectButton;
		public TextMeshProUGUI SalespersonViewsTeam_ProjectCounter;
		public Button SalespersonViewsTeam_TeamListButton;
		public TextMeshProUGUI SalespersonViewsTeam_TeamCounter;
		#endregion //SP Team

		/// <summary>
		/// Salesperson projects list; salespersonProductsListState and
		/// salespersonProjectOverviewNewState are both parented to salespersonProjectsState in
		/// Awake.
		/// </summary>
		public Canvas SalespersonViewsProjects_Canvas; //---Salesperson Projects
		#region SalespersonViewsProjectsView
		public Button SalespersonViewsProjects_Button_CreateNewProject;
		public Button SalespersonViewsProjects_Button_BackButton;
		public GameObject SalespersonViewsProjects_NoProjectsPanel;
		public Button SalespersonViewsProjects_Button_Filters;
		public ProjectListScroller.ScrollerController SalespersonViewsProjects_Scroller_Controller;
		#endregion //Salesperson Projects

		/// <summary>
		/// Product list shown when starting a project, with a label for when no products exist; the
		/// customer flow has its own product list further down.
		/// </summary>
		public Canvas SalespersonViewsProductsList_Canvas; //---Salesperson Add New Project
		#region SalespersonViewsProductsListView
		public Button SalespersonViewsProductsList_Button_Back;
		public TMP_Text SalespersonViewsProductsList_Label_NoProductsAvailable;
		public ProductListScroller.ScrollerController SalespersonViewsProductsList_Scroller_Controller;
		#endregion //Salesperson Add New Project

		/// <summary>
		/// Project contributor step with skip and next buttons and a subtitle label; the list uses
		/// ContributorScrollerController like the other contributor views.
		/// </summary>
		public Canvas SalespersonProjectContributors_Canvas; //---Salesperson Project Contributors
		#region SalespersonViewsProjectContributorsView
		public Button SalespersonProjectContributors_Button_Back;
		public Button SalespersonProjectContributors_Button_Skip;
		public Button SalespersonProjectContributors_Button_Next;
		public TMP_Text SalespersonProjectContributors_Label_None;
		public TMP_Text SalespersonProjectContributors_Label_Subtitle;
		public ContributorScrollerController SalespersonProjectContributors_Scroller_Controller;
		#endregion //Salesperson Project Contributors

		/// <summary>
		/// Default CTA step for a new project uses ProjectDefaultCTAScrollerController, the same
		/// type as the admin default CTA view, as a separate instance.
		/// </summary>
		public Canvas SalespersonProjectSetCta_Canvas;
		#region SalespersonViewsProjectSetCtaView
		public Button SalespersonProjectSetCta_BackButton;
		public Button SalespersonProjectSetCta_NextButton;
		public ProjectDefaultCTAScrollerController SalespersonProjectSetCta_Scroller;
		#endregion

		/// <summary>
		/// Client invitation form. As in the personal information view, the phone number is split
		/// across an input, a dropdown and a separate country code text.
		/// </summary>
		public Canvas salespersonViewsInviteNewClients_Canvas; //---Salesperson InviteNewClients Panel---
		#region SalespersonViewsInviteNewClientsView
		public Button salespersonViewsInviteNewClients_Button_SendInvites;
		public Button salespersonViewsInviteNewClients_Button_Back;
		public TMP_InputField salespersonViewsInviteNewClients_InputField_Email;
		public TMP_InputField salespersonViewsInviteNewClients_InputField_Firstname;
		public TMP_InputField salespersonViewsInviteNewClients_InputField_Lastname;
		public TMP_InputField salespersonViewsInviteNewClients_InputField_Phone;
		public TMP_Dropdown salespersonViewsInviteNewClients_Dropdown_Phone;
		public TMP_Text salespersonViewsInviteNewClients_CountryCode_Phone;
		#endregion //Salesperson InviteNewClients

		/// <summary>
		/// Existing-call view for a salesperson with customer name, date and time texts and buttons
		/// to cancel, reschedule or join now.
		/// </summary>
		public Canvas SalespersonCancelRescheduleJoinCall_Canvas;
		#region SalespersonCancelRescheduleJoinCallView
		public TMP_Text SalespersonCancelRescheduleJoinCall_CustomerName;
		public TMP_Text SalespersonCancelRescheduleJoinCall_MonthDayYear;
		public TMP_Text SalespersonCancelRescheduleJoinCall_HourMinute;
		public Button SalespersonCancelRescheduleJoinCall_Button_Back;
		public Button SalespersonCancelRescheduleJoinCall_Button_CancelCall;
		public Button SalespersonCancelRescheduleJoinCall_Button_Reschedule;
		public Button SalespersonCancelRescheduleJoinCall_Button_JoinCallNow;
		#endregion //SalespersonCancelRescheduleCallView

		/// <summary>
		/// Salesperson call scheduling. Time slots are offered through a ToggleGroupExtension with
		/// a ListViewer of available times, and a NoAvailabilities label; the customer schedule
		/// view below has the same set of fields.
		/// </summary>
		public Canvas SalespersonScheduleCall_Canvas;
		#region SalespersonScheduleCallView
		public RectTransform SalespersonScheduleCall_RectTransform_Content;
		public ScrollRect SalespersonScheduleCall_ScrollRect_Content;
		public Button SalespersonScheduleCall_Button_Back;
		public Button SalespersonScheduleCall_Button_Schedule;
		public CalendarPicker SalespersonScheduleCall_CalendarPicker_Calendar;
		public ToggleGroupExtension SalespersonScheduleCall_ToggleGroup_TimeSlots;
		public ListViewer SalespersonScheduleCall_ListViewer_AvailableTimes;
		public TMP_Text SalespersonScheduleCall_Label_NoAvailabilities;
		#endregion //SalespersonScheduleCallView

		/// <summary>
		/// Confirmation after scheduling, with one button and one text back to home.
		/// </summary>
		public Canvas SalespersonScheduleToHome_Canvas;
		#region SalespersonScheduleToHomeView
		public Button SalespersonScheduleToHome_Button;
		public TMP_Text SalespersonScheduleToHome_Text;
		#endregion //SalespersonScheduleToHomeView

		/// <summary>
		/// Chat list with a filter panel Canvas and Customers, Team and Projects toggles, laid out
		/// like the client and project filters.
		/// </summary>
		public Canvas SalespersonViewsChatList_Canvas;
		#region SalespersonViewsChatListView
		public GameObject SalespersonViewsChatList_GameObject_NoMessages;
		public ConversationScrollerController salespersonViewsChatListConversationScrollerController;
		public Canvas SalespersonViewsChatList_Canvas_FilterPanel;
		public Button SalespersonViewsChatList_Button_FilterCancel;
		public Button SalespersonViewsChatList_Button_Apply;
		public Button SalespersonViewsChatList_Button_ResetAll;
		public Button SalespersonViewsChatList_Button_Filters;
		public Toggle SalespersonViewsChatList_Toggle_Customers;
		public Toggle SalespersonViewsChatList_Toggle_Team;
		public Toggle SalespersonViewsChatList_Toggle_Projects;
		#endregion

		/// <summary>
		/// One-to-one chat view using ChatSystem, with a menu Toggle and panel and a customer
		/// profile button.
		/// </summary>
		public Canvas SalespersonViewsChat_Canvas;
		#region SalespersonViewsChatView
		public Button SalespersonViewsChat_Button_Back;
		public TMP_Text SalespersonViewsChat_CustomerName;
		public ChatSystem SalespersonViewsChat_ChatSystem;
		public GameObject SalespersonViewsChat_MenuPanel;
		public Button SalespersonViewsChat_CustomerProfile;
		public Toggle SalespersonViewsChat_MenuToggle;
		#endregion //SalespersonViewsChat

		/// <summary>
		/// Regular salesperson settings; the admin variant below has the same buttons plus
		/// AdminsPanel. In Awake both settings states get salespersonHomeState as their parent.
		/// </summary>
		public Canvas SalespersonViewsSettings_Canvas; //User Settings
		#region SalespersonViewsSettingsView
		public Button SalespersonViewsSettings_Button_ProfileInformation;
		public Button SalespersonViewsSettings_Button_CallRecording;
		public Button SalespersonViewsSettings_Button_Notification;
		public Button SalespersonViewsSettings_Button_Integrations;
		public Button SalespersonViewsSettings_Button_TermsOfUse;
		public Button SalespersonViewsSettings_Button_PrivacyPolicy;
		public Button SalespersonViewsSettings_Button_Logout;
		public Button SalespersonViewsSettings_Button_Back;
		public Scrollbar SalespersonViewsSettings_Scrollbar;
		#endregion //SalespersonViewsSettings

		/// <summary>
		/// Admin settings; adminsPanelState gets salespersonAdminSettingsState as its parent in
		/// Awake, so the admin panel sits below this view in the parent tree.
		/// </summary>
		public Canvas SalespersonViewsAdminSettings_Canvas; //---SalespersonViewsAdminSettings
		#region SalespersonViewsAdminSettingsView
		public Button SalespersonViewsAdminSettings_Button_ProfileInformation;
		public Button SalespersonViewsAdminSettings_Button_CallRecording;
		public Button SalespersonViewsAdminSettings_Button_Notification;
		public Button SalespersonViewsAdminSettings_Button_AdminsPanel;
		public Button SalespersonViewsAdminSettings_Button_Integrations;
		public Button SalespersonViewsAdminSettings_Button_TermsOfUse;
		public Button SalespersonViewsAdminSettings_Button_PrivacyPolicy;
		public Button SalespersonViewsAdminSettings_Button_Logout;
		public Button SalespersonViewsAdminSettings_Button_Back;
		public Scrollbar SalespersonViewsAdminSettings_Scrollbar;
		#endregion //SalespersonViewsAdminSettings

		/// <summary>
		/// Admin panel with company name, client, team and product counts as separate texts, and a
		/// company logo loader.
		/// </summary>
		public Canvas SalespersonViewsAdminPanel_Canvas; //---SalespersonViewsAdminPanel
		#region SalespersonViewsAdminPanelView
		public Button SalespersonViewsAdminPanel_Button_Back;
		public Button SalespersonViewsAdminPanel_Button_Customers;
		public Button SalespersonViewsAdminPanel_Button_TeamMembers;
		public Button SalespersonViewsAdminPanel_Button_CompanyProducts;
		public Button SalespersonViewsAdminPanel_Button_CompanySettings;
		public Button SalespersonViewsAdminPanel_Button_CompanyName;
		public TMP_Text SalespersonViewsAdminPanel_Text_CompanyName;
		public TMP_Text SalespersonViewsAdminPanel_Text_ClientsCount;
		public TMP_Text SalespersonViewsAdminPanel_Text_TeamMembersCount;
		public TMP_Text SalespersonViewsAdminPanel_Text_CompanyProductsCount;
		public DownloadImageProgressBar SalespersonViewsAdminPanel_LogoIcon;
		#endregion //SalespersonViewsAdminPanel

		/// <summary>
		/// Company settings menu. In Awake the home CTA, project CTA and call summary states get
		/// adminCompanySettingsState as their parent; the auto logout, late activity and default
		/// CTA states are not given a parent there.
		/// </summary>
		public Canvas AdminCompanySettings_Canvas;
		#region AdminCompanySettingsView
		public Button AdminCompanySettings_BackButton;
		public Button AdminCompanySettings_HomeCTAButton;
		public Button AdminCompanySettings_ProjectCTAButton;
		public Button AdminCompanySettings_AutoLogoutButton;
		public Button AdminCompanySettings_LateActivityButton;
		public Button AdminCompanySettings_AITranscriptButton;
		#endregion //AdminCompanySettingsView

		public Canvas AdminCompanyHomeCTASettings_Canvas;
		#region AdminCompanyHomeCTASettingsView
		public Button AdminCompanyHomeCTASettings_BackButton;
		public Button AdminCompanyHomeCTASettings_SaveButton;
		public Toggle AdminCompanyHomeCTASettings_CallToggle;
		public Toggle AdminCompanyHomeCTASettings_ProjectToggle;
		#endregion //AdminCompanyHomeCTASettings

		/// <summary>
		/// Auto logout choice held as four separate Toggles: never, 15 minutes, 30 minutes and 1
		/// hour; only a ToggleGroup in the scene, not code here, would make them exclusive.
		/// </summary>
		public Canvas AdminAutoLogoutSettings_Canvas;
		#region AdminAutoLogoutSettingsView
		public Button AdminAutoLogoutSettings_BackButton;
		public Button AdminAutoLogoutSettings_SaveButton;
		public Toggle AdminAutoLogoutSettings_NeverToggle;
		public Toggle AdminAutoLogoutSettings_15MinToggle;
		public Toggle AdminAutoLogoutSettings_30MinToggle;
		public Toggle AdminAutoLogoutSettings_1HToggle;
		#endregion //AdminAutoLogoutSettingsView

		/// <summary>
		/// Late activity choice held as four Toggles for 12, 24, 48 and 72 hours, following the
		/// same pattern as the auto logout view.
		/// </summary>
		public Canvas AdminLateActivitySettings_Canvas;
		#region AdminLateActivitySettingsView
		public Button AdminLateActivitySettings_BackButton;
		public Button AdminLateActivitySettings_SaveButton;
		public Toggle AdminLateActivitySettings_12HToggle;
		public Toggle AdminLateActivitySettings_24HToggle;
		public Toggle AdminLateActivitySettings_48HToggle;
		public Toggle AdminLateActivitySettings_72HToggle;
		#endregion //AdminLateActivitySettingsView

		public Canvas AdminCompanyProjectCTASettings_Canvas;
		#region AdminCompanyProjectCTASettingsView
		public Button AdminCompanyProjectCTASettings_BackButton;
		public Button AdminCompanyProjectCTASettings_NextButton;
		/// <summary>
		/// Next button label kept separately so its text can change; the list uses
		/// ProjectCTAScrollerController, a different type from the default CTA scroller below.
		/// </summary>
		public TextMeshProUGUI AdminCompanyProjectCTASettings_NextButtonLabel;
		public ProjectCTAScrollerController AdminCompanyProjectCTASettings_Scroller;
		#endregion

		public Canvas AdminCompanyProjectDefaultCTA_Canvas;
		#region AdminCompanyProjectCTAView
		public Button AdminCompanyProjectDefaultCTA_BackButton;
		public Button AdminCompanyProjectDefaultCTA_NextButton;
		public ProjectDefaultCTAScrollerController AdminCompanyProjectDefaultCTA_Scroller;
		#endregion

		/// <summary>
		/// Call summary setting with one enable Toggle and two label objects, one for enabled and
		/// one for disabled, so the shown label has to be switched along with the toggle.
		/// </summary>
		public Canvas AdminCallSummaryCompanySettings_Canvas;
		#region AdminCallSummaryCompanySettingsView
		public Button AdminCallSummaryCompanySettings_BackButton;
		public Button AdminCallSummaryCompanySettings_SaveButton;
		public Toggle AdminCallSummaryCompanySettings_EndbleToggle;
		public GameObject AdminCallSummaryCompanySettings_EnabledLabel;
		public GameObject AdminCallSummaryCompanySettings_DisabledLabel;
		#endregion

		/// <summary>
		/// Admin client list with its own CustomersListScroller.ScrollerController instance,
		/// separate from the one in the salesperson client view.
		/// </summary>
		public Canvas SalespersonViewsAdminClients_Canvas; //---SalespersonViewsAdminClients
		#region SalespersonViewsAdminClientsView
		public Button SalespersonViewsAdminClients_Button_Back;
		public Button SalespersonViewsAdminClients_Button_InviteClients;
		public TMP_Text SalespersonViewsAdminClients_Label_NoClients;
		public CustomersListScroller.ScrollerController AdminCustomersListScroller_Scroller_Controller;
		#endregion //SalespersonViewsAdminClients

		/// <summary>
		/// Role change form with a role dropdown and the name of the person being changed;
		/// salespersonAdminChangeRoleState is parented to salespersonAdminTeamMembersProfileState.
		/// </summary>
		public Canvas SalespersonViewsAdminChangeRole_Canvas;// ---SalespersonViewsAdminAddMember
		#region SalespersonViewsAdminChangeRoleView
		public Button SalespersonViewsAdminChangeRole_Button_Back;
		public Button SalespersonViewsAdminChangeRole_Button_ChangeUserType;
		public TMP_Dropdown SalespersonViewsAdminChangeRole_Dropdown_Role;
		public TMP_Text SalespersonViewsAdminChangeRole_Text_SalespersonName;
		#endregion // SalespersonViewsAdminAddMember

		/// <summary>
		/// Clients of one team member; its state's parent is
		/// salespersonAdminTeamMembersProfileState, which is itself parented to
		/// salespersonAdminMembersState.
		/// </summary>
		public Canvas SalespersonViewsAdminTeamMemberClients_Canvas; //---SalespersonViewsAdminTeamMembersClients
		#region SalespersonViewsAdminTeamMemberClientsView
		public Button SalespersonViewsAdminTeamMemberClients_Button_Back;
		public Button SalespersonViewsAdminTeamMemberClients_Button_InviteClients;
		public CustomersListScroller.ScrollerController SalespersonViewsAdminTeamMemberClients_Scroller_Controller;
		public TMP_Text SalespersonViewsAdminTeamMemberClients_Text_Title;
		#endregion // SalespersonViewsAdminTeamMembersClients

		/// <summary>
		/// Admin team member list with invitations and add buttons, using
		/// MembersListScroller.ScrollerController like the team list view.
		/// </summary>
		public Canvas SalespersonTeamMembersPanel_Canvas; //---SalespersonViewsAdminTeamMembers
		#region SalespersonViewsAdminTeamMembersView
		public Button SalespersonTeamMembersPanel_Button_Back;
		public Button SalespersonTeamMembersPanel_Button_Invitations;
		public Button SalespersonTeamMembersPanel_Button_AddTeamMember;
		public TMP_Text SalespersonTeamMembersPanel_Label_None;
		public MembersListScroller.ScrollerController MembersListScroller_Scroller_Controller;
		#endregion // SalespersonViewsAdminTeamMembers

		/// <summary>
		/// Admin product list; salespersonAdminAddEditProductsState gets
		/// salespersonAdminProductsState as its parent, and this state in turn gets
		/// adminsPanelState.
		/// </summary>
		public Canvas SalespersonViewsAdminProductsPanel_Canvas; //---SalespersonViewsAdminProducts
		#region SalespersonViewsAdminProductsPanelView
		public Button SalespersonViewsAdminProductsPanel_Button_Back;
		public Button SalespersonViewsAdminProductsPanel_Button_AddProduct;
		public TMP_Text SalespersonViewsAdminProductsPanel_Label_None;
		public AdminProductListScroller.ScrollerController AdminProductListScroller_Scroller_Controller;
		#endregion //SalespersonViewsAdminProductsPanel

		/// <summary>
		/// Add and edit share one view. Separate edit and add panels, two main action buttons and a
		/// delete button let the same canvas show either mode, so both panels have to be set for
		/// each mode.
		/// </summary>
		public Canvas SalespersonViewsAdminAddEditProductsPanel_Canvas; //---SalespersonViewsAdminAddProducts
		#region SalespersonViewsAdminAddEditProductsPanelView
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_Back;
		public ScrollRect SalespersonViewsAdminAddEditProductsPanel_ScrollRect_Content;
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_MainAction;
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_MainAction2;
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_Delete;
		public GameObject SalespersonAdminAddEditProduct_Panel_ActionTypeEdit;
		public GameObject SalespersonAdminAddEditProduct_Panel_ActionTypeAdd;
		public TMP_Text SalespersonViewsAdminAddEditProductsPanel_Text_Title;
		/// <summary>
		/// Static and customizable type each come as a Toggle, a checkmark object and a content
		/// panel, three fields per type that have to agree with one another.
		/// </summary>
		public Toggle SalespersonAdminAddEditProduct_Toggle_TypeStatic;
		public Toggle SalespersonAdminAddEditProduct_Toggle_TypeCustomizable;
		public GameObject SalespersonAdminAddEditProduct_ToggleCheckmark_TypeStatic;
		public GameObject SalespersonAdminAddEditProduct_ToggleCheckmark_TypeCustomizable;
		public GameObject SalespersonAdminAddEditProduct_Panel_TypeStatic;
		public GameObject SalespersonAdminAddEditProduct_Panel_TypeCustomizable;
		public Toggle SalespersonAdminAddEditProduct_Toggle_ExtraMeasurement;
		public Toggle SalespersonAdminAddEditProduct_Toggle_PhotosAllowed;
		public TMP_InputField SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName;
		public FilePicker SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon;
		public FilePicker SalespersonViewsAdminAddEditProductsPanel_FilePicker_Model;
		public ListViewer SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements;
		/// <summary>
		/// Bottom, top and content panels are held as RectTransforms so the layout can be measured
		/// or moved, apart from the ScrollRect above.
		/// </summary>
		public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel;
		public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_TopPanel;
		public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel;
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement;
		public Button SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels;
		public Toggle SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired;
		public TMP_Text SalespersonAdminAddEditProduct_Label_ManageModelsButton;
		public Scrollbar SalespersonAdminAddEditProduct_Scrollbar;
		/// <summary>
		/// Measurement popup for products held inside the add and edit view rather than with the
		/// shared popups near the top.
		/// </summary>
		public ProductsMeasurementPopup SalespersonViewsAdminProductMeasurement_Popup;
		#endregion //SalespersonViewsAdminAddProductsPanel

		/// <summary>
		/// Product measurement form. Options and defaults for free style, vertical and horizontal
		/// exist both as dropdowns and as toggles in panels, so the same choice has two sets of
		/// controls.
		/// </summary>
		public Canvas SalespersonViewsAdminProductMeasurementPanel_Canvas; //---SalespersonViewsAdminMeasurementProjectPanel
		#region SalespersonViewsAdminProductMeasurementPanelView

		public Button SalespersonViewsAdminProductMeasurementPanel_Button_Back;
		public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName;
		public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_Description;
		public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link;
		public FilePicker SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon;
		public Button SalespersonViewsAdminProductMeasurementPanel_Button_Save;
		/// <summary>
		/// TMPro.TextMeshProUGUI and TMPro.TMP_Dropdown are written in full here; with the TMPro
		/// import they are the same types used unqualified elsewhere.
		/// </summary>
		public TMPro.TextMeshProUGUI SalespersonViewsAdminProductMeasurementPanel_Text_Limits;
		public TMPro.TMP_Dropdown SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions;
		public TMPro.TMP_Dropdown SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault;
		public GameObject SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultDropdownContainer;
		public RectTransform SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel;
		public Scrollbar SalespersonViewsAdminProductMeasurementPanel_Scrollbar;
		public GameObject SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultVertical;
		public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultHorizontal;
		#endregion //SalespersonViewsAdminMeasurementProjectPanel

		/// <summary>
		/// The product model management panel component is declared before its canvas and is a
		/// separate reference from the canvas and the buttons that follow.
		/// </summary>
		public ProductModelManagementPanel SalespersonViewsAdminProductModels_Panel;
		public Canvas SalespersonViewsAdminProductModels_Canvas; //---SalespersonViewsAdminProductsModelsPanel
		#region SalespersonViewsAdminProductModelsPanelView
		public Button SalespersonViewsAdminProductModels_Button_Back;
		public Button SalespersonViewsAdminProductModels_Button_Save;
		public Button SalespersonViewsAdminProductModels_Button_AddModel;
		/// <summary>
		/// Admin model list with a no-model panel beside it, so an empty list and the empty panel
		/// are switched separately.
		/// </summary>
		public AdminModelScrollerController SalespersonViewsAdminProductModels_ScrollerController;
		public GameObject SalespersonViewsAdminProductModels_NoModelPanel;
		#endregion //SalespersonViewsAdminProductsModelsPanel

		/// <summary>
		/// Company name and logo form with a save button; salespersonAdminAddEditCompanyNameState
		/// is parented to adminsPanelState.
		/// </summary>
		public Canvas SalespersonViewsAdminAddCompanyNamePanel_Canvas; //---SalespersonViewsAdminEditCompanyNameProject
		#region SalespersonViewsAdminAddCompanyNamePanelView
		public Button SalespersonViewsAdminAddCompanyNamePanel_Button_Back;
		public Button SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges;
		public TMP_InputField SalespersonViewsAdminAddCompanyNamePanel_Input_Name;
		public FilePicker SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon;
		#endregion //SalespersonViewsAdminEditCompanyNameProject

		/// <summary>
		/// Salesperson profile. Most change buttons have a matching label text, and avatar and
		/// company logo each use a FilePicker; the login panel holds the switch-to-customer and
		/// change-company buttons.
		/// </summary>
		public Canvas SalespersonViewsProfileInformation_Canvas; //---Salesperson Profile Information
		#region SalespersonViewsProfileInformationView
		public Button SalespersonViewsProfileInformation_Button_Back;
		public Button SalespersonViewsProfileInformation_Button_ChangeInformation;
		public TMP_Text SalespersonViewsProfileInformation_Text_ChangeInformationLabel;
		public Button SalespersonViewsProfileInformation_Button_TitleInfo;
		public TMP_Text SalespersonViewsProfileInformation_Text_TitleInfoLabel;
		public Button SalespersonViewsProfileInformation_Button_ChangeEmail;
		public TMP_Text SalespersonViewsProfileInformation_Text_ChangeEmailLabel;
		public TMP_Text SalespersonViewsProfileInformation_Text_ChangeTimeZoneValue;
		public Button SalespersonViewsProfileInformation_Button_ChangePhoneNumber;
		public TMP_Text SalespersonViewsProfileInformation_Text_ChangePhoneLabel;
		public Button SalespersonViewsProfileInformation_Button_ChangeAvailability;
		public Button SalespersonViewsProfileInformation_Button_ChangeTimezone;
		public TMP_Text SalespersonViewsProfileInformation_Text_ChangeAvailabilityLabel;
		public Button SalespersonViewsProfileInformation_Button_ChangePassword;
		public Button SalespersonViewsProfileInformation_Button_ChangeDeleteAccount;
		public FilePicker SalespersonViewsProfileInformation_FilePicker_Avatar;
		public TMP_Text SalespersonViewsProfileInformation_Text_CompanyName;
		public FilePicker SalespersonViewsProfileInformation_FilePicker_CompanyLogo;
		public GameObject SalespersonViewsProfileInformation_LoginPanel;
		public Button SalespersonViewsProfileInformation_DeleteProfile_Button;
		public Button SalespersonViewsProfileInformation_CustomerSwitch_Button;
		public Button SalespersonViewsProfileInformation_ChangeCompany_Button;
		/// <summary>
		/// Delete account button, scroll content and button panel are held as RectTransforms so the
		/// layout can be resized or moved around the delete button.
		/// </summary>
		public RectTransform SalespersonViewsProfileInformation_DeleteAccount_Rect;
		public RectTransform SalespersonViewsProfileInformation_ScrollContent_Rect;
		public Scrollbar SalespersonViewsProfileInformation_Scrollbar;
		public RectTransform SalespersonViewsProfileInformation_ButtonPanel_Rect;
		#endregion //SalespersonViewsProfileInformation

		/// <summary>
		/// Client profile for a salesperson. A call request confirmation popup lives in this view
		/// rather than with the shared popups, and Archive and Restore are both present as separate
		/// buttons.
		/// </summary>
		public Canvas SalespersonViewsClientsProfileInformation_Canvas; //---Salesperson ClientsProfileInformation
		#region SalespersonViewsClientsProfileInformationView
		public TMP_Text SalespersonViewsClients_Text_CustomerEmail;
		public TMP_Text SalespersonViewsClients_Text_CustomerPhoneNumber;
		public TMP_Text SalespersonViewsClients_Text_ProjectCount;
		public TMP_Text SalespersonViewsClients_Text_FilesCount;
		public TMP_Text SalespersonViewsClients_Text_ClientName;
		public Button SalespersonViewsClients_Button_Projects;
		public Button SalespersonViewsClients_Button_FilesShared;
		public Button SalespersonViewsClients_Button_SendEmail;
		public Button SalespersonViewsClients_Button_GoToChat;
		public Button SalespersonViewsClients_Button_CallViaApp;
		public ConfirmationPopup SalespersonViewsClients_ConfirmationPopup_CallRequest;
		public Button SalespersonViewsClients_Button_Back;
		public Button SalespersonViewsClients_Button_SendTextMessage;
		public Button SalespersonViewsClients_Button_Archive;
		public Button SalespersonViewsClients_Button_Restore;
		public Scrollbar SalespersonViewsClients_Scrollbar;
		#endregion //SalespersonViewsClientsProfileInformation

		/// <summary>
		/// Admin view of a client's profile with an assigned team member button and label;
		/// salespersonAdminChangeAssignedTeamMemberState is parented to
		/// salespersonAdminClientsProfileState.
		/// </summary>
		public Canvas SalespersonViewsAdminClientsProfileInformation_Canvas; //---Salesperson AdminClientsProfileInformation
		#region SalespersonViewsAdminClientsProfileInformationView
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Text_ProjectCount;
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Text_FilesCount;
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Text_ClientName;
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Text_ClientEmail;
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Text_PhoneNumber;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_Projects;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_FilesShared;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_AssignedTeamMember;
		public TMP_Text SalespersonViewsAdminClientsProfileInformation_Label_AssignedTeamMember;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_Back;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_SendEmail;
		public Button SalespersonViewsAdminClientsProfileInformation_Button_SendTextMessage;
		public Scrollbar SalespersonViewsAdminClientsProfileInformation_Scrollbar;
		#endregion //SalespersonViewsAdminClientsProfileInformation

		/// <summary>
		/// Admin view of a team member with chat, call, email and phone buttons in a communication
		/// panel, plus separate Archive and Restore buttons.
		/// </summary>
		public Canvas SalespersonViewsAdminTeamMembersProfileInformation_Canvas; //---SalespersonViewsAdminTeamMembersProfileInformation
		#region SalespersonViewsAdminTeamMembersProfileInformationView
		public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonName;
		public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_JobTitle;
		public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail;
		public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonPhoneNumber;
		public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_UserType;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_SeeClients;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_UserType;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Back;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp;
		public GameObject SalespersonViewsAdminTeamMembersProfileInformation_GameObject_CommunicationPanel;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Email;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Phone;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive;
		public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore;
		public Scrollbar SalespersonViewsAdminTeamMembersProfileInformation_Scrollbar;
		#endregion //SalespersonViewsAdminTeamMembersProfileInformation

		/// <summary>
		/// Reassignment form with a customer name text and a team member dropdown.
		/// </summary>
		public Canvas SalespersonViewsAdminChangeAssignedTeamMember_Canvas; //---SalespersonViewsAdminChangeAssignedTeamMember
		#region SalespersonViewsAdminChangeAssignedTeamMemberView
		public Button SalespersonViewsAdminChangeAssignedTeamMember_Button_Back;
		public Button SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges;
		public TMP_Text SalespersonViewsAdminChangeAssignedTeamMember_Text_CustomerName;
		public TMP_Dropdown SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers;
		#endregion //SalespersonViewsAdminChangeAssignedTeamMember

		/// <summary>
		/// Client projects list; salespersonProjectOverviewState has salespersonClientProjectsState
		/// as its parent.
		/// </summary>
		public Canvas SalespersonViewsClientProjects_Canvas; //---Salesperson Client Projects Panel---
		#region SalespersonViewsClientProjectsView
		public Button SalespersonViewsClientProjects_Button_Back;
		public SalespersonClientProjectsScroller.ScrollerController SalespersonClientProjectsScroller_Scroller_Controller;
		#endregion //SalespersonViewsTeamCallsView //SP Client Projects

		/// <summary>
		/// Customer files seen by a salesperson use SharedFilesScrollerController, the same type as
		/// the project and customer file lists.
		/// </summary>
		public Canvas SalespersonViewsCustomerFiles_Canvas; //---SalespersonViewsCustomerFiles---
		#region SalespersonViewsCustomerFilesView
		public Button SalespersonViewsCustomerFiles_Button_Back;
		public SharedFilesScrollerController SalespersonViewsCustomerFiles_Scroller_Controller;
		public GameObject SalespersonViewsCustomerFiles_Label_None;
		#endregion //SalespersonViewsCustomerFilesView

		/// <summary>
		/// Older salesperson project overview, kept next to the new overview; the two states exist
		/// side by side with different parents, salespersonClientProjectsState here and
		/// salespersonProjectsState for the new one.
		/// </summary>
		public Canvas SalespersonProjectOverview_Canvas; //---Salesperson Project Overview
		#region SalespersonProjectOverviewView
		public Button SalespersonProjectOverview_Button_Back;
		public ARMeasurementListScroller.ScrollerController SalespersonProjectOverview_Scroller_Controller;
		public PhotoListScroller.ScrollerController SalespersonProjectOverviewPhotos_Scroller_Controller;
		public TMP_Text SalespersonProjectOverview_Text_ProductName;
		public TMP_Text SalespersonProjectOverview_Text_ProjectName;
		public Button SalespersonProjectOverview_Button_Action;
		public TMP_Text SalespersonProjectOverview_Label_Action;
		public TMP_Text SalespersonProjectOverview_Text_PreferredModelName;
		public DownloadImageProgressBar SalespersonProjectOverview_PreferredModel_Icon;
		#endregion //SalespersonViewsProjectOverview

		/// <summary>
		/// Quote sending view; salespersonSendQuoteState is parented to
		/// salespersonProcessQuotingState.
		/// </summary>
		public Canvas SalespersonViewsSendQuote_Canvas; //---SalespersonViewsSendQuote
		#region SalespersonViewsSendQuoteView
		public Button SalespersonViewsSendQuote_Button_Back;

		public TMP_Text SalespersonViewsSendQuote_Text_ProductName;
		public TMP_Text SalespersonViewsSendQuote_Text_ProjectName;

		public Button SalespersonViewsSendQuote_Button_SendToClient;

		public FilePicker SalespersonViewsSendQuote_FilePicker;
		#endregion //SalespersonViewsSendQuoteView

		/// <summary>
		/// Quoting process view. Upload, signature and message each have a Button and a Toggle,
		/// held as separate fields, so a step's button and its checkmark are switched
		/// independently.
		/// </summary>
		public Canvas SalespersonProcessQuoting_Canvas; //---SalespersonProcessQuoting

		#region SalespersonProcessQuoting
		public TextMeshProUGUI SalespersonProcessQuoting_Label_ProjectName;

		public Button SalespersonProcessQuoting_Button_Back;

		public Button SalespersonProcessQuoting_Button_UploadDocument;
		public Button SalespersonProcessQuoting_Button_RequestSignature;

		public Button SalespersonProcessQuoting_Button_SendMessage;
		public Toggle SalespersonProcessQuoting_Toggle_UploadDocument;
		public Toggle SalespersonProcessQuoting_Toggle_RequestSignature;
		public Toggle SalespersonProcessQuoting_Toggle_SendMessage;

		public Button SalespersonProcessQuoting_Button_RequestMoreInformation;
		public Button SalespersonProcessQuoting_Button_CompleteRequest;
		#endregion //SalespersonViewsProcessQuoting

		/// <summary>
		/// More-information request with an error message object and an outline object as separate
		/// GameObjects; its state is parented to salespersonProcessQuotingState.
		/// </summary>
		public Canvas SalespersonRequestMoreInformation_Canvas; // ---RequestMoreInformation

		#region SalespersonRequestMoreInformation
		public Button SalespersonRequestMoreInformation_Button_Back;
		public Button SalespersonRequestMoreInformation_Button_RequestMoreInformation;
		public TMP_InputField SalespersonRequestMoreInformation_InputField;
		public TextMeshProUGUI SalespersonRequestMoreInformation_Label_ProjectName;
		public GameObject SalespersonRequestMoreInformation_GameObject_ErrorMessage;
		public GameObject SalespersonRequestMoreInformation_GameObject_Outline;
		public Scrollbar SalespersonRequestMoreInformation_Scrollbar;
		#endregion //SalespersonRequestMoreInformation

		/// <summary>
		/// Email form with subject and body inputs and a character count text.
		/// </summary>
		public Canvas SalespersonViewsSendEmail_Canvas; //---SalespersonViewsSendEmail---
		#region SalespersonViewsSendEmailView
		public TMP_InputField SalespersonViewsSendEmail_Input_Subject;
		public TMP_InputField SalespersonViewsSendEmail_Input_Body;
		public TMP_Text SalespersonViewsSendEmail_Text_CharacterCount;
		public Button SalespersonViewsSendEmail_Button_Back;
		public Button SalespersonViewsSendEmail_Button_SendEmail;

		#endregion //SalespersonViewsSendEmailView

		/// <summary>
		/// Privacy policy, terms of use, integrations and notifications views each hold only a back
		/// button, plus a scrollbar for the first two.
		/// </summary>
		public Canvas SalespersonViewsPrivacyPolicy_Canvas;
		#region SalespersonPrivacyPolicyView
		public Button SalespersonViewsPrivacyPolicy_Button_Back;
		public Scrollbar SalespersonViewsPrivacyPolicy_Scrollbar;
		#endregion //SalespersonViewsPrivacyPolicyView
		
		public Canvas SalespersonViewsTermsOfUse_Canvas;
		#region SalespersonViewsTermsOfUseView
		public Button SalespersonViewsTermsOfUse_Button_Back;
		public Scrollbar SalespersonViewsTermsOfUse_Scrollbar;
		#endregion //SalespersonViewsTermsOfUseView
		
		public Canvas SalespersonViewsIntegrations_Canvas;
		#region SalespersonViewsIntegrationsView
		public Button SalespersonViewsIntegrations_Button_Back;
		#endregion //SalespersonViewsIntegrationsView

		public Canvas SalespersonViewsNotifications_Canvas;
		#region SalespersonViewsNotificationsView
		public Button SalespersonViewsNotifications_Button_Back;
		#endregion //SalespersonViewsNotificationsView

		/// <summary>
		/// Change email form; like the other change forms, its state has
		/// salespersonProfileInformation as parent in Awake.
		/// </summary>
		public Canvas SalespersonViewsChangeEmail_Canvas;//---Salesperson Change Email---
		#region SalespersonViewsChangeEmailView

		public Button SalespersonViewsChangeEmail_Button_Back;
		public Button SalespersonViewsChangeEmail_Button_SaveChanges;
		public TMP_InputField SalespersonViewsChangeEmail_Input_Email;
		public Scrollbar SalespersonViewsChangeEmail_Scrollbar;
		#endregion //SalespersonViewsChangeEmailView

		public Canvas SalespersonViewsChangeInformation_Canvas;//---Salesperson Change Info---
		#region SalespersonViewsChangeInformationView

		public Button SalespersonViewsChangeInformation_Button_Back;
		public Button SalespersonViewsChangeInformation_Button_SaveChanges;
		public TMP_InputField SalespersonViewsChangeInformation_Input_FirstName;
		public TMP_InputField SalespersonViewsChangeInformation_Input_LastName;
		#endregion //SalespersonViewsChangeInfoView

		public Canvas SalespersonViewsChangeTitle_Canvas;//---Salesperson Change Title---
		#region SalespersonViewsChangeTitle

		public Button SalespersonViewsChangeTitle_Button_Back;
		public Button SalespersonViewsChangeTitle_Button_SaveChanges;
		public TMP_InputField SalespersonViewsChangeTitle_Input_Title;
		#endregion //SalespersonViewsChangeTitle

		/// <summary>
		/// Phone change form split across an input, a dropdown and a country code text, as in the
		/// other phone forms.
		/// </summary>
		public Canvas SalespersonViewsChangePhoneNumber_Canvas; //---Salesperson Change Phone Number Panel---
		#region SalespersonViewsChangePhoneNumberView

		public Button SalespersonViewsChangePhoneNumber_Button_Back;
		public TMP_InputField SalespersonViewsChangePhoneNumber_InputField_Phone;
		public TMP_Dropdown SalespersonViewsChangePhoneNumber_Dropdown_Phone;
		public TMP_Text SalespersonViewsChangePhoneNumber_CountryCode_Phone;
		public Button SalespersonViewsChangePhoneNumber_Button_SaveChanges;

		#endregion //SalespersonViewsChangePhoneNumberView

		public Canvas SalespersonViewsChangeTimezone_Canvas;//---Salesperson Change Timezone---
		#region SalespersonViewsChangeTimezoneView
		public Button SalespersonViewsChangeTimezone_Button_Back;
		public TMP_Dropdown SalespersonViewsChangeTimezone_Dropdown;
		public Button SalespersonViewsChangeTimezone_Button_SaveChanges;
		#endregion //SalespersonViewsChangeTimezoneView

		/// <summary>
		/// Password change form with current, new and confirm inputs, each paired with an
		/// InputFieldExtra.
		/// </summary>
		public Canvas SalespersonViewsChangePassword_Canvas; //---Salesperson Change Password Panel---
		#region SalespersonViewsChangePasswordView
		public Button SalespersonViewsChangePassword_Button_Back;
		public Button SalespersonViewsChangePassword_Button_SaveChanges;
		public TMP_InputField SalespersonViewsChangePassword_Input_CurrentPassword;
		public TMP_InputField SalespersonViewsChangePassword_Input_NewPassword;
		public TMP_InputField SalespersonViewsChangePassword_Input_ConfirmPassword;
		public InputFieldExtra SalespersonViewsChangePassword_InputFieldExtra_CurrentPassword;
		public InputFieldExtra SalespersonViewsChangePassword_InputFieldExtra_NewPassword;
		public InputFieldExtra SalespersonViewsChangePassword_InputFieldExtra_ConfirmPassword;
		public Scrollbar SalespersonViewsChangePassword_Scrollbar;
		#endregion //SalespersonViewsChangePassword

		/// <summary>
		/// Per-day schedule lists start as empty lists rather than null, so Count and foreach work
		/// even when nothing is assigned; code reading them together relies on their entries lining
		/// up by index.
		/// </summary>
		public Canvas SalespersonViewsEditSchedule_Canvas; //---Sales Func Availability Edit--
		public List<GameObject> SalespersonViewsEditSchedule_Panel_Days = new List<GameObject>();
		public List<Toggle> SalespersonViewsEditSchedule_Toggle_DayEnabled = new List<Toggle>();
		public List<GameObject> SalespersonViewsEditSchedule_Panel_DisabledDays = new List<GameObject>();
		public List<ListViewer> SalespersonViewsEditSchedule_ListViewer_DayTimeslots = new List<ListViewer>();
		#region SalespersonViewsEditScheduleView
		public Button SalespersonViewsEditSchedule_Button_Back;
		public TMP_InputField SalespersonViewsEditSchedule_InputField_Description;
		public Button SalespersonViewsEditSchedule_Button_MainAction;
		public TMP_Text SalespersonViewsEditSchedule_Label_MainAction;
		public TMP_Text SalespersonViewsEditSchedule_Label_Title;
		public RectTransform SalespersonViewsEditSchedule_RectTransform_Content;
		public Scrollbar SalespersonViewsEditSchedule_Scrollbar;
		#endregion //Sales Func Availability Edit

		/// <summary>
		/// Availability view; in Awake salespersonEditAvailabilityScheduleState is parented to
		/// salespersonAvailabilityState, which is parented to salespersonProfileInformation.
		/// </summary>
		public Canvas SalespersonViewsAvailability_Canvas; //---Salesperson Availability Panel---
		#region SalespersonViewsAvailabilityView
		public Button SalespersonViewsAvailability_Button_Back;
		public Button SalespersonViewsAvailability_Button_AddSchedule;
		public TMP_Dropdown SalespersonViewsAvailability_Dropdown_Availabilities;
		public SalespersonAvailabilityListScroller.ScrollerController SalespersonViewsAvailability_Scroller_Controller;
		#endregion // SalespersonViewsAvailabilityView

		/// <summary>
		/// Invitations list with a subtitle and an empty-list label.
		/// </summary>
		public Canvas SalespersonViewsInvitations_Canvas;
		#region SalespersonViewsInvitationsView
		public Button SalespersonViewsInvitations_Button_Back;
		public TMP_Text SalespersonViewsInvitations_Label_Subtitle;
		public TMP_Text SalespersonViewsInvitations_Label_NoInvitations;
		public InvitationsListScroller.ScrollerController InvitationsListScroller_Scroller_Controller;
		#endregion // SalespersonViewsInvitationsListView

		/// <summary>
		/// Delete confirmation for a salesperson; salespersonDeleteAccountConfirmationState is
		/// parented to salespersonProfileInformation.
		/// </summary>
		public Canvas SalespersonViewsDeleteConfirmation_Canvas;
		#region SalespersonViewsDeleteConfirmationView
		public Button SalespersonViewsDeleteConfirmation_Button_Back;
		public Button SalespersonViewsDeleteConfirmation_Button_Delete;
		public Button SalespersonViewsDeleteConfirmation_Button_Cancel;
		#endregion // SalespersonViewsDeleteConfirmation

		/// <summary>
		/// Customer bottom bar. Each of the four tabs has a Button, an unselected Image and a
		/// selected Canvas, so switching tabs means changing both look objects of the old and the
		/// new tab.
		/// </summary>
		public Canvas CustomerViewsMain_Canvas; //---Customer Main View
		#region CustomerViewsMainView
		public Button CustomerViewsMain_Button_Home;
		public Image CustomerViewsMain_Image_HomeUnselected;
		public Canvas CustomerViewsMain_Canvas_HomeSelected;

		public Button CustomerViewsMain_Button_Projects;
		public Image CustomerViewsMain_Image_ProjectsUnselected;
		public Canvas CustomerViewsMain_Canvas_ProjectsSelected;

		public Button CustomerViewsMain_Button_Chat;
		public Image CustomerViewsMain_Image_ChatUnselected;
		public Canvas CustomerViewsMain_Canvas_ChatSelected;

		public Button CustomerViewsMain_Button_Files;
		public Image CustomerViewsMain_Image_FilesUnselected;
		public Canvas CustomerViewsMain_Canvas_FilesSelected;

		/// <summary>
		/// ResetHomeStates hides this label's transform parent, removing the whole unread badge,
		/// the same way as for the salesperson counter.
		/// </summary>
		public TextMeshProUGUI CustomerViewsMain_Label_MessagesCounter;
		#endregion //Customer Main View

		/// <summary>
		/// Archived notice. InitialChecks sends archived users to
		/// customerArchivedNotificationState, whose parent is homeState, before any home view is
		/// entered.
		/// </summary>
		public Canvas customerArchivedNotification_Canvas;
		#region CustomerViewsArchivedNotification
		public TextMeshProUGUI customerArchivedNotification_Email_Text;
		public Button customerArchivedNotification_Button_Back;
		#endregion //CustomerViewsArchivedNotification

		#region CustomerViews
		/// <summary>
		/// Customer home. The panels for first project, last edited project, schedule call and
		/// existing call are separate objects; the existing-call panel carries a join button object
		/// and a countdown object that can be shown independently.
		/// </summary>
		public Canvas CustomerViewsHome_Canvas; //---Home View---
		public Button CustomerViewsHome_Button_Settings;
		public Button CustomerViewsHome_Button_Project;
		public Button CustomerViewsHome_Button_AllProjects;
		public GameObject CustomerViewsHome_Canvas_Projects_Panel;
		public GameObject CustomerViewsHome_Canvas_Calls_Panel;
		public Button CustomerViewsHome_Button_CreateFirstProject;
		public GameObject CustomerViewsHome_Canvas_CreateFirstProject;
		public GameObject CustomerViewsHome_Canvas_ShowLastEditedProject;
		public GameObject CustomerViewsHome_Canvas_Panel_ScheduleCall;
		public Button CustomerViewsHome_Button_ScheduleCall;
		public GameObject CustomerViewsHome_Canvas_Panel_CallExists;
		public Button CustomerViewsHome_Canvas_Button_CallExists_CancelCall;
		public Button CustomerViewsHome_Canvas_Button_CallExists_Reschedule;
		public GameObject CustomerViewsHome_Canvas_Panel_CallExists_JoinNowButton;
		public GameObject CustomerViewsHome_Canvas_Panel_CallExists_Countdown;
		public TMP_Text CustomerViewsHome_Text_LastEditedProject;
		public TMP_Text CustomerViewsHome_Text_CustomerName;
		public TMP_Text CustomerViewsHome_Text_Date;
		public TMP_Text CustomerViewsHome_Text_SalespersonName;
		public Countdown CustomerViewsHome_Countdown;
		public TextMeshProUGUI CustomerViewsHome_SalesName;
		public TextMeshProUGUI CustomerViewsHome_SalesNameJoin;
		public TextMeshProUGUI CustomerViewsHome_SalesNameProject;
		public GameObject CustomerViewsHome_Canvas_Panel_SalesPerson_Small;
		/// <summary>
		/// Five avatar and logo loaders of type DownloadImageProgressBar; ResetHomeStates calls
		/// ClearIcon on all five, so each must be assigned for that reset to finish.
		/// </summary>
		public DownloadImageProgressBar CustomerViewsHome_SalesPersonAvatar;
		public DownloadImageProgressBar CustomerViewsHome_CompanyLogo;
		public DownloadImageProgressBar CustomerViewsHome_SalesPersonCallAvatar;
		public DownloadImageProgressBar CustomerViewsHome_SalesPersonCallAvatarJoin;
		public DownloadImageProgressBar CustomerViewsHome_SalesPersonProjectAvatar;
		public Button CustomerViewsHome_Canvas_Button_Measure;
		public Scrollbar CustomerViewsHome_Scrollbar;
		public RectTransform CustomerViewsHome_Scroll_RectTransform;
		/// <summary>
		/// Pending signature panel with its own view document button.
		/// </summary>
		public GameObject CustomerViewsHome_GameObject_PendingSignaturePanel;
		public Button CustomerViewsHome_Button_ViewDocumentButton;

		/// <summary>
		/// Customer call scheduling, the same set of fields as the salesperson schedule view;
		/// customerScheduleState has customerHomeState as its parent.
		/// </summary>
		public Canvas CustomerViewsScheduleCall_Canvas;
		public RectTransform CustomerViewsScheduleCall_RectTransform_Content;
		public ScrollRect CustomerViewsScheduleCall_ScrollRect_Content;
		public Button CustomerViewsScheduleCall_Button_Back;
		public Button CustomerViewsScheduleCall_Button_Schedule;
		public CalendarPicker CustomerViewsScheduleCall_CalendarPicker_Calendar;
		public ToggleGroupExtension CustomerViewsScheduleCall_ToggleGroup_TimeSlots;
		public ListViewer CustomerViewsScheduleCall_ListViewer_AvailableTimes;
		public TMP_Text CustomerViewsScheduleCall_Label_NoAvailabilities;

		public Canvas CustomerViewsScheduleToHome_Canvas;
		public Button CustomerViewsScheduleToHome_Button;
		public TMP_Text CustomerViewsScheduleToHome_Text;

		/// <summary>
		/// Customer side of screen sharing: a sharing Canvas, an annotation prefab and the parent
		/// object new annotations go under, plus a canvas of broadcast picker instructions.
		/// </summary>
		public Canvas CustomerViewsCall_Canvas_SharingScreen;
		public GameObject CustomerViewsCall_GameObject_AnnotationPrefab;
		public GameObject CustomerViewsCall_GameObject_AnnotationParent;
		public Canvas CustomerViewsBroadcastPickerInstructions_Canvas;

		/// <summary>
		/// Customer projects list with create and filter buttons and a no-projects object. Several
		/// AR states, the project overview states, the preferred-model state and the project info
		/// state are all parented to customerProjectsState.
		/// </summary>
		public Canvas CustomerViewsProjects_Canvas; //---Customer Projects
		public Button CustomerViewsProjects_Button_CreateNewProject;
		public Button CustomerViewsProjects_Button_Filters;
		public GameObject CustomerViewsProjects_NoProjectObject;
		public ProjectListScroller.ScrollerController CustomerViewsProjects_Scroller_Controller;

		/// <summary>
		/// Project naming for customers shows the product icon through a RawImage with an
		/// AspectRatioFitter, plus a loading bar object and its fill Image.
		/// </summary>
		public Canvas CustomerViewsNameYourProject_Canvas; //---Customer Add New Project
		public Button CustomerViewsNameYourProject_Button_Next;
		public Button CustomerViewsNameYourProject_Button_Back;
		public TMP_InputField CustomerViewsNameYourProject_InputField_ProjectName;
		public RawImage CustomerViewsNameYourProject_RawImage_ProductIcon;
		public AspectRatioFitter CustomerViewsNameYourProject_AspectRatioFitter_ProductIcon;
		public TMP_Text CustomerViewsNameYourProject_Text_ProductName;
		public Image CustomerViewsNameYourProject_Image_LoadingBarFill;
		public GameObject CustomerViewsNameYourProject_GameObject_LoadingBar;

		/// <summary>
		/// Product list for customers; customerNameYourProjectState is parented to
		/// customerProductsListState.
		/// </summary>
		public Canvas CustomerViewsProductsList_Canvas; //---Customer Product List
		public Button CustomerViewsProductsList_Button_Back;
		public TMP_Text CustomerViewsProductsList_Label_NoProductsAvailable;
		public ProductListScroller.ScrollerController CustomerViewsProductsList_Scroller_Controller;

		public Canvas CustomerChatList_Canvas; //---Customer Chat List---
		public ConversationScrollerController CustomerChatListConversationScrollerController;

		/// <summary>
		/// Customer chat view using ChatSystem, with a title text, a profile button and a menu
		/// Toggle and panel.
		/// </summary>
		public Canvas CustomerViewsChat_Canvas; //---Customer Chat Panel---
		public Button CustomerViewsChat_Button_Back;
		public ChatSystem CustomerViewsChat_ChatSystem;
		public TMP_Text CustomerViewsChat_Text_Title;
		public Button CustomerViewsChat_ProfileButton;
		public Toggle CustomerViewsChat_MenuToggle;
		public GameObject CustomerViewsChat_MenuPanel;

		/// <summary>
		/// Customer files list with a FilePicker for adding a shared file and a none label.
		/// </summary>
		public Canvas CustomerViewsFiles_Canvas; //---Customer Project Overview---
		public SharedFilesScrollerController CustomerViewsFiles_Scroller_Controller;
		public GameObject CustomerViewsFiles_Label_None;
		public FilePicker CustomerViewsFiles_FilePicker_AddSharedFile;

		/// <summary>
		/// Customer settings; unlike the salesperson settings it has no integrations button.
		/// customerSettingsState is parented to customerHomeState.
		/// </summary>
		public Canvas CustomerViewsSettings_Canvas; // User Settings--
		public Button CustomerViewsSettings_Button_ProfileInformation;
		public Button CustomerViewsSettings_Button_CallRecording;
		public Button CustomerViewsSettings_Button_Notification;
		public Button CustomerViewsSettings_Button_TermsOfUse;
		public Button CustomerViewsSettings_Button_PrivacyPolicy;
		public Button CustomerViewsSettings_Button_Logout;
		public Button CustomerViewsSettings_Button_Back;
		public Scrollbar CustomerViewsSettings_Scrollbar;

		public Canvas CustomerViewsPrivacyPolicy_Canvas;
		public Button CustomerViewsPrivacyPolicy_Button_Back;
		public Scrollbar CustomerViewsPrivacyPolicy_Scrollbar;

		public Canvas CustomerViewsTermsOfUse_Canvas;
		public Button CustomerViewsTermsOfUse_Button_Back;
		public Scrollbar CustomerViewsTermsOfUse_Scrollbar;

		public Canvas CustomerViewsNotifications_Canvas;
		public Button CustomerViewsNotifications_Button_Back;
		#endregion //Customer Settings

		/// <summary>
		/// AR measurement canvases for the main panel, back button, photo button and screenshot
		/// preview, plus popups for measurement, instant measure and screenshot preview.
		/// </summary>
		public Canvas CustomerViewsMeasurementAR_Canvas_MainPanel; //---Measurement AR Main Panel
		public Canvas CustomerViewsMeasurementAR_Canvas_MainBackButton; //---Measurement AR BackButton Panel
		public Canvas CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton;
		public Canvas CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview;
		public ConfirmationPopup_TitleSubtitle CustomerViewsMeasurementAR_Popup_Measurement;
		public ConfirmationPopup_TitleSubtitle CustomerViewsMeasurementAR_Popup_InstantMeasure;
		public ConfirmationPopup CustomerViewsMeasurementAR_Popup_ScreenshotPreview;
		#region CustomerViewsMeasurementARView
		public TakeMeasurementPopup CustomerViewsMeasurementAR_TakeMeasurementPopup;
		public GameObject CustomerViewsMeasurementAR_GameObject_ARMeasureRoot;
		/// <summary>
		/// Measurement markers come in a yellow and a blue set: point prefab, distance background,
		/// distance group, distance label, LineRenderer and distance panel, one full set per color.
		/// </summary>
		public GameObject CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow;
		public GameObject CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Blue;
		
		public SpriteRenderer CustomerViewsMeasurementAR_SpriteRenderer_DistanceBg_Yellow;
		public Transform CustomerViewsMeasurementAR_DistanceGrp_Yellow;
		public TextMeshPro CustomerViewsMeasurementAR_DistanceLabel_Yellow;
		public LineRenderer CustomerViewsMeasurementAR_LineRenderer_Yellow;

		public SpriteRenderer CustomerViewsMeasurementAR_SpriteRenderer_DistanceBg_Blue;
		public Transform CustomerViewsMeasurementAR_DistanceGrp_Blue;
		public TextMeshPro CustomerViewsMeasurementAR_DistanceLabel_Blue;
		public LineRenderer CustomerViewsMeasurementAR_LineRenderer_Blue;

		public MeasurementDistancePanel CustomerViewsMeasurementAR_DistancePanel_Yellow;
		public MeasurementDistancePanel CustomerViewsMeasurementAR_DistancePanel_Blue;
		
		public Button CustomerViewsMeasurementAR_Button_Back;
		public Button CustomerViewsMeasurementAR_Button_TakeScreenshot;	//---Take Measurement Button
		public Button CustomerViewsMeasurementAR_Button_PhotoButton;

		/// <summary>
		/// Measuring dropdown in its own Canvas, beside the arrow tool used for taking pictures.
		/// </summary>
		public Canvas CustomerViewsMeasurementAR_Canvas_MeasuringDropdown; //---Measurement Dropdown
		public TMP_Dropdown CustomerViewsMeasurementAR_MeasuringDropdown;
		public MeasurementArrowTool CustomerViewsMeasurementAR_TakePictureTool;
		#endregion //CustomerViewsMeasurementAR

		/// <summary>
		/// Older customer project overview with measurement and photo scrollers of the Plus
		/// scroller types, a product icon with loading bar, and empty-list texts for measurements
		/// and photos.
		/// </summary>
		public Canvas CustomerProjectOverview_Canvas; //---Customer Project Overview
		public Button CustomerProjectOverview_Button_Back;
		public ARMeasurementListScrollerPlus.ScrollerController CustomerProjectOverview_Scroller_Controller;
		public PhotoListScrollerPlus.ScrollerController CustomerProjectOverviewPhotos_Scroller_Controller;
		public TMP_Text CustomerProjectOverview_Text_ProductName;
		public TMP_Text CustomerProjectOverview_Text_ProjectName;
		public Button CustomerProjectOverview_Button_MainAction;
		public TMP_Text CustomerProjectOverview_Label_MainAction;
		public RectTransform CustomerProjectOverview_Panel_Measurements;
		public RectTransform CustomerProjectOverview_RectTransform_Photos;
		public RawImage CustomerProjectOverview_RawImage_ProductIcon;
		public GameObject CustomerProjectOverview_GameObject_LoadingBar;	
		public DownloadImageProgressBar CustomerProjectOverview_ProductIcon;
		public Image CustomerProjectOverview_Image_LoadingBarFill;	

		public TMP_Text CustomerProjectOverview_Text_NoMeasurements; 
		public TMP_Text CustomerProjectOverview_Text_NoPhotos;

		/// <summary>
		/// New customer project overview, the mirror of the salesperson new overview above with the
		/// same suffixes and the same Toggle-typed DotMenu.
		/// </summary>
		public Canvas CustomerProjectOverviewNew_Canvas; //---Project Overview View (New Version)--
		#region ProjectOverviewNewView
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_ProjectName;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_CategoryName;
		public Button CustomerProjectOverviewNew_Button_Back;
		public Toggle CustomerProjectOverviewNew_Button_DotMenu;
		public Button CustomerProjectOverviewNew_Button_RenameProject;
		public Button CustomerProjectOverviewNew_Button_ProjectInfo;
		public Button CustomerProjectOverviewNew_Button_ArchiveProject;
		public Button CustomerProjectOverviewNew_Button_RestoreProject;
		public GameObject CustomerProjectOverviewNew_CategoryPanel;
		public GameObject CustomerProjectOverviewNew_MenuPanel;
		public GameObject CustomerProjectOverviewNew_YellowInfoPanel;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_YellowInfoPanel;
		public GameObject CustomerProjectOverviewNew_GreenInfoPanel;
		public Button CustomerProjectOverviewNew_Button_GreenInfoView;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_GreenInfoPanel;
		public Button CustomerProjectOverviewNew_Button_VisualButton;
		public Button CustomerProjectOverviewNew_Button_Models;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_ModelName;
		public Button CustomerProjectOverviewNew_Button_Contributors;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_ContributorsCounter;
		public Button CustomerProjectOverviewNew_Button_Measurements;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_MeasurementsCounter;
		public Button CustomerProjectOverviewNew_Button_Photos;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_PhotosCounter;
		public Button CustomerProjectOverviewNew_Button_FilesShared;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_FilesCounter;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_UnreadMessagesCounter;
		public Button CustomerProjectOverviewNew_Button_GroupChat;
		public Button CustomerProjectOverviewNew_Button_CallViaApp;
		public DownloadImageProgressBar CustomerProjectOverviewNew_Icon;
		public RectTransform CustomerProjectOverviewNew_ScrollRectTransform;
		public Scrollbar CustomerProjectOverviewNew_Scrollbar;
		public Button CustomerProjectOverviewNew_Button_ActionButton;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_ActionLabel;
		public GameObject CustomerProjectOverviewNew_ActionPanel;
		public GameObject CustomerProjectOverviewNew_LockPanel;
		public Button CustomerProjectOverviewNew_Button_CancelRequest;
		public GameObject CustomerProjectOverviewNew_ValidationPanel;
		public Button CustomerProjectOverviewNew_Button_CloseValidation;
		public TextMeshProUGUI CustomerProjectOverviewNew_Label_Validation;
		public GameObject CustomerProjectOverviewNew_MeasureOutline;
		public GameObject CustomerProjectOverviewNew_ModelOutline;
		public GameObject CustomerProjectOverviewNew_BottomScrollDivider;
		public GameObject CustomerProjectOverviewNew_UpperScrollDivider;
		public RectTransform[] CustomerProjectOverviewNew_MoveableObjects;
		#endregion // ProjectOverviewNew

		/// <summary>
		/// Sales contact profile seen by a customer, with name, title, email and phone labels and
		/// buttons for phone and email.
		/// </summary>
		public Canvas CustomerProjectOverviewSalesProfile_Canvas;
		#region CustomerProjectOverviewSalesProfileView
		public Button CustomerProjectOverviewSalesProfile_Button_Back;
		public TextMeshProUGUI CustomerProjectOverviewSalesProfile_Label_Name;
		public TextMeshProUGUI CustomerProjectOverviewSalesProfile_Label_Title;
		public TextMeshProUGUI CustomerProjectOverviewSalesProfile_Label_Email;
		public TextMeshProUGUI CustomerProjectOverviewSalesProfile_Label_Phone;
		public Button CustomerProjectOverviewSalesProfile_Button_Phone;
		public Button CustomerProjectOverviewSalesProfile_Button_Email;
		#endregion //CustomerProjectOverviewSalesProfile

		/// <summary>
		/// Preferred model choice for customers with back and proceed buttons.
		/// </summary>
		public Canvas CustomerProjectSelectPreferredModel_Canvas;
		#region CustomerViewsSelectPreferredModel
		public Button CustomerProjectSelectPreferredModel_Button_Back;
		public Button CustomerProjectSelectPreferredModel_Button_Proceed;
		public PreferredModelScrollerController CustomerProjectSelectPreferredModel_ScrollerController;
		#endregion //CustomerViewsSelectPreferredModel

		/// <summary>
		/// AR visualization with tap-to-place and unlocked objects, a tap-to-continue Canvas, a
		/// parent object for the product, and a model scroller; its state is parented to
		/// customerProjectsState.
		/// </summary>
		public Canvas CustomerViewsARProjectVisualization_Canvas; //---AR Project Visualization---
		public Button CustomerViewsARProjectVisualization_Button_Back;		
		public Button CustomerViewsARProjectVisualization_Button_Unplace;
		public TMP_Text CustomerViewsARProjectVisualization_Text_ProjectName;
		public TMP_Text CustomerViewsARProjectVisualization_Text_ProductName;
		public GameObject CustomerViewsARProjectVisualization_GameObject_ProductParent;
		public GameObject CustomerViewsARProjectVisualization_GameObject_TapToPlace;
		public Canvas CustomerViewsARProjectVisualization_Canvas_TapToContinue;
		public GameObject CustomerViewsARProjectVisualization_GameObject_Unlocked;
		public VisualizeModelScrollerController CustomerViewsARProjectVisualization_ModelScrollController;

		/// <summary>
		/// Customer profile. The change forms below all have customerProfileInformation as parent,
		/// and customerProfileInformation has customerSettingsState as its parent.
		/// </summary>
		public Canvas CustomerViewsProfileInformation_Canvas; //--Customer Profile Information
		public Button CustomerViewsProfileInformation_Button_Back;	
		public Button CustomerViewsProfileInformation_Button_ChangeInformation;
		public TMP_Text CustomerViewsProfileInformation_Text_ChangeInformationLabel;
		public Button CustomerViewsProfileInformation_Button_ChangeEmail;
		public TMP_Text CustomerViewsProfileInformation_Text_ChangeEmailLabel;		
		public Button CustomerViewsProfileInformation_Button_ChangePhoneNumber;
		public TMP_Text CustomerViewsProfileInformation_Text_ChangePhoneLabel;
		public Button CustomerViewsProfileInformation_Button_ChangePassword;
		public Button CustomerViewsProfileInformation_Button_ChangeDeleteAccount;
		public TMP_Text CustomerViewsProfileInformation_Text_ChangeTimeZoneValue;
		public Button CustomerViewsProfileInformation_Button_ChangeTimezone;
		public Button CustomerViewsProfileInformation_Button_ChangeCompany;
		public Button CustomerViewsProfileInformation_Button_SalespersonSwitch;
		public Button CustomerViewsProfileInformation_Button_DeleteProfile;
		public TMP_Text CustomerViewsProfileInformation_Text_ChangeCompanyLabel;
		public GameObject CustomerViewsProfileInformation_GameObject_LoginAsPanel;
		public RectTransform CustomerViewsProfileInformation_Rect_DeleteAccountButton;
		public RectTransform CustomerViewsProfileInformation_Rect_ScrollContent;
		public Scrollbar CustomerViewsProfileInformation_Scrollbar;

		/// <summary>
		/// RectTransforms for the delete account button, scroll content and button panel are kept
		/// so the layout around them can be resized or moved.
		/// </summary>
		public RectTransform CustomerViewsProfileInformation_Rect_ButtonPanel;
		public Canvas CustomerViewsChangeInformation_Canvas; //---Customer Change Info---Panel
		public Button CustomerViewsChangeInformation_Button_Back;	
		public Button CustomerViewsChangeInformation_Button_SaveChanges;
		public TMP_InputField CustomerViewsChangeInformation_Input_FirstName;
		public TMP_InputField CustomerViewsChangeInformation_Input_LastName;		

		public Canvas CustomerViewsChangeEmail_Canvas; //---Customer Change Email Panel---
		public Button CustomerViewsChangeEmail_Button_Back;
		public Button CustomerViewsChangeEmail_Button_SaveChanges;
		public TMP_InputField CustomerViewsChangeEmail_Input_Email;
		public Scrollbar CustomerViewsChangeEmail_Scrollbar;		

		public Canvas CustomerViewsChangePhoneNumber_Canvas; //---Customer Change Phone Number Panel---Panel
		public Button CustomerViewsChangePhoneNumber_Button_Back;
		public TMP_InputField CustomerViewsChangePhoneNumber_InputField_Phone;
		public TMP_Dropdown CustomerViewsChangePhoneNumber_Dropdown_Phone;
		public TMP_Text CustomerViewsChangePhoneNumber_CountryCode_Phone;
		public Button CustomerViewsChangePhoneNumber_Button_SaveChanges;

		public Canvas CustomerViewsChangePassword_Canvas; //---Customer Change Password Panel---
		public Button CustomerViewsChangePassword_Button_Back;
		public Button CustomerViewsChangePassword_Button_SaveChanges;
		public TMP_InputField CustomerViewsChangePassword_Input_CurrentPassword;
		public TMP_InputField CustomerViewsChangePassword_Input_NewPassword;
		public TMP_InputField CustomerViewsChangePassword_Input_ConfirmPassword;
		public InputFieldExtra CustomerViewsChangePassword_InputFieldExtra_CurrentPassword;
		public InputFieldExtra CustomerViewsChangePassword_InputFieldExtra_NewPassword;
		public InputFieldExtra CustomerViewsChangePassword_InputFieldExtra_ConfirmPassword;
		public Scrollbar CustomerViewsChangePassword_Scrollbar;		

		/// <summary>
		/// Customer delete confirmation; customerDeleteAccountConfirmationState is parented to
		/// customerProfileInformation.
		/// </summary>
		public Canvas CustomerViewsDeleteConfirmation_Canvas;
		public Button CustomerViewsDeleteConfirmation_Button_Back;
		public Button CustomerViewsDeleteConfirmation_Button_Delete;
		public Button CustomerViewsDeleteConfirmation_Button_Cancel;

		public Canvas CustomerViewsChangeTimezone_Canvas; //---Salesperson Change Timezone---
		public Button CustomerViewsChangeTimezone_Button_Back;
		public TMP_Dropdown CustomerViewsChangeTimezone_Dropdown;
		public Button CustomerViewsChangeTimezone_Button_SaveChanges;

		/// <summary>
		/// Project info for customers with a progress label and Slider. Each action is a List of
		/// Buttons rather than one Button, so the same action can appear at several places, and the
		/// visualize state has two lists of Transforms, one for can and one for cannot.
		/// </summary>
		public Canvas CustomerViewsProjectInfo_Canvas;
		public Button CustomerViewsProjectInfo_Button_Back;
		public Button CustomerViewsProjectInfo_Button_SeeResults;
		public TMP_Text CustomerViewsProjectInfo_Label_Progress;
		public TMP_Text CustomerViewsProjectInfo_Label_ProjectName;
		public TMP_Text CustomerViewsProjectInfo_Label_ProductName;
		public Slider CustomerViewsProjectInfo_Slider;
		public Transform CustomerViewsProjectInfo_Layout;
		public List<Button> CustomerViewsProjectInfo_Button_CompleteMeasurements;
		public List<Button> CustomerViewsProjectInfo_Button_RequestQuote;
		public List<Button> CustomerViewsProjectInfo_Button_Visualize;
		public List<Button> CustomerViewsProjectInfo_Button_ViewQuote;
		public List<Button> CustomerViewsProjectInfo_Button_SignQuote;
		public List<Button> CustomerViewsProjectInfo_Button_DeleteProject;
		public List<Button> CustomerViewsProjectInfo_Button_EditMeasurements;
		public List<Transform> CustomerViewsProjectInfo_Transforms_CanVisualize;
		public List<Transform> CustomerViewsProjectInfo_Transforms_CannotVisualize;
		public Button CustomerViewsProjectInfo_Button_EditProjectName;
		#endregion
		#endregion //AppViews

		#endregion //Variables

		#region UserStates

		/// <summary>
		/// State objects, not scene references. HideInInspector keeps these public fields out of
		/// the inspector; each is assigned once in Awake and is null before Awake runs.
		/// </summary>
		[HideInInspector] public LoadingState loadingState; //--User States--
		[HideInInspector] public SalespersonAdminRegisterState salespersonAdminRegisterState;
		[HideInInspector] public HomeState homeState;
		[HideInInspector] public CustomerArchivedNotificationState customerArchivedNotificationState;
		[HideInInspector] public SalespersonAdminPersonalInformationState salespersonAdminPersonalInformationState;
		[HideInInspector] public UserPersonalInformationState userPersonalInformationState;
		[HideInInspector] public LoginStep1State loginStep1State;
		[HideInInspector] public LoginStep2State loginStep2State;
		[HideInInspector] public LoginStep2LinkState loginStep2LinkState;
		[HideInInspector] public ForgotPasswordState forgotPasswordState;
		[HideInInspector] public SendInvitesState sendInvitesState;
		/// <summary>
		/// The field name and its type differ: Awake assigns a SalespersonInviteMembersState here.
		/// </summary>
		[HideInInspector] public SalespersonInviteMembersState sendInvitesEmailListState;
		[HideInInspector] public SendInvitesGoToHomepage sendInvitesGoToHomepage;
		[HideInInspector] public EmailVerificationState emailVerificationState;
		[HideInInspector] public TakePhotoState takePhotoState;
		[HideInInspector] public SetPassword setPasswordState;
		[HideInInspector] public LoginAsState loginAsState;
		[HideInInspector] public SelectCompanyState selectCompanyState;
		[HideInInspector] public ARInstantMeasurementState ARInstantMeasurementState;
		[HideInInspector] public NameYourProjectState nameYourProjectState;
		[HideInInspector] public ProjectOverviewNewMeasurementsState projectMeasurementsState;
		[HideInInspector] public ProjectOverviewNewContributorsState projectContributorsState;
		[HideInInspector] public ProjectOverviewInfoState projectInfoState;
		[HideInInspector] public ProjectOverviewNewModels projectModelsState;
		[HideInInspector] public ProjectOverviewNewPhotosState projectPhotosState;
		[HideInInspector] public ProjectOverviewNewSharedFilesState projectFilesState;
		[HideInInspector] public ProjectOverviewRequestSignatureState requestSignatureState;
		[HideInInspector] public ProjectOverviewGroupChatState projectGroupChatState;
		[HideInInspector] public ProjectOverviewSelectCallParticipants selectCallParticipantsState;
		[HideInInspector] public ProjectOverviewFileInfoState fileInfoState;
		[HideInInspector] public ProjectOverviewPhotoInfoState photoInfoState;
		[HideInInspector] public ProjectOverviewHowToMeasureState howToMeasureState;
		[HideInInspector] public PermissionsSettingsState permissionsSettingsState;
		[HideInInspector] public SalespersonHomeState salespersonHomeState;
		[HideInInspector] public SalespersonCreateActivityState salespersonCreateActivityState;
		[HideInInspector] public SalespersonProfileInformation salespersonProfileInformation;
		[HideInInspector] public SalespersonClientProfileState salespersonClientProfileState;
		[HideInInspector] public SalespersonAdminClientsProfileState salespersonAdminClientsProfileState;
		[HideInInspector] public SalespersonAdminTeamMembersProfileState salespersonAdminTeamMembersProfileState;
		[HideInInspector] public SalespersonAdminChangeRoleState salespersonAdminChangeRoleState;
		[HideInInspector] public SalespersonTeamMemberAdminClientsState salespersonTeamMemberAdminClientsState;
		[HideInInspector] public SalespersonAdminChangeAssignedTeamMemberState salespersonAdminChangeAssignedTeamMemberState;
		[HideInInspector] public SalespersonCustomerFilesState salespersonCustomerFilesState;
		[HideInInspector] public SalespersonProjectOverviewState salespersonProjectOverviewState;
		[HideInInspector] public SalespersonProcessQuotingState salespersonProcessQuotingState;
		[HideInInspector] public SalespersonSendQuoteState salespersonSendQuoteState;
		[HideInInspector] public SalespersonRequestMoreInformationState salespersonRequestMoreInformationState;
		[HideInInspector] public SalespersonClientProjectsState salespersonClientProjectsState; //new salesperson states
		[HideInInspector] public SalespersonProjectOverviewNewState salespersonProjectOverviewNewState;
		[HideInInspector] public SalespersonPrivacyPolicyState salespersonPrivacyPolicyState;
		[HideInInspector] public SalespersonTermsOfUseState salespersonTermsOfUseState;
		[HideInInspector] public SalespersonIntegrationsState salespersonIntegrationsState;
		[HideInInspector] public SalespersonNotificationsState salespersonNotificationsState;
		[HideInInspector] public SalespersonChangeEmail salespersonChangeEmail;
		[HideInInspector] public SalespersonChangeInformation salespersonChangeInformation;
		[HideInInspector] public SalespersonChangeTitleState salespersonChangeTitle;
		[HideInInspector] public SalespersonChangePassword salespersonChangePassword;
		[HideInInspector] public SalespersonChangePhoneNumber salespersonChangePhoneNumber;
		[HideInInspector] public SalespersonChangeTimezone salespersonChangeTimezone;
		[HideInInspector] public SalespersonClientsState salespersonClientsState;
		[HideInInspector] public SalespersonTeamListState salespersonTeamListState;
		[HideInInspector] public SalespersonTeamState salespersonTeamState;
		[HideInInspector] public SalespersonProjectsState salespersonProjectsState;
		[HideInInspector] public SalespersonProductsListState salespersonProductsListState;
		[HideInInspector] public SalespersonProjectContributorsState salespersonProjectContributorsState;
		/// <summary>
		/// Used with its spelling as it stands, salespersonProjectIviteContributorsState, both here
		/// and in Awake.
		/// </summary>
		[HideInInspector] public SalespersonProjectInviteContributorsState salespersonProjectIviteContributorsState;									  
		[HideInInspector] public SalespersonProjectSetCtaState salespersonProjectSetCtaState;
		[HideInInspector] public SalespersonInviteClientState salespersonInviteClientState;
		[HideInInspector] public SalespersonAdminMembersState salespersonAdminMembersState;
		[HideInInspector] public SalespersonChatListState salespersonChatListState;
		[HideInInspector] public SalespersonChatState salespersonChatState;
		[HideInInspector] public CallState callState;
		[HideInInspector] public SalespersonScheduleState salespersonScheduleState;
		[HideInInspector] public SalespersonEditAvailabilityScheduleState salespersonEditAvailabilityScheduleState;
		[HideInInspector] public SalespersonAvailabilityState salespersonAvailabilityState;
		[HideInInspector] public SalespersonScheduleToHomeState salespersonScheduleToHomeState;
		[HideInInspector] public SalespersonAdminSettingsState salespersonAdminSettingsState;
		[HideInInspector] public SalespersonAdminClientsState salespersonAdminClientsState;
		[HideInInspector] public SalespersonAdminProductsState salespersonAdminProductsState;
		[HideInInspector] public SalespersonAdminAddEditProductsState salespersonAdminAddEditProductsState;
		[HideInInspector] public SalespersonAdminAddEditCompanyNameState salespersonAdminAddEditCompanyNameState;
		[HideInInspector] public AdminsPanelState adminsPanelState;
		[HideInInspector] public AdminCompanySettingsState adminCompanySettingsState;
		[HideInInspector] public AdminCompanyHomeCTASettingsState adminCompanyHomeCTASettings;
		[HideInInspector] public AdminProjectOverviewCTASettingsState adminProjectOverviewCTASettings;
		[HideInInspector] public AdminAutoLogoutSettingsState adminAutoLogoutSettingsState;
		[HideInInspector] public AdminLateActivitySettingsState adminLateActivitySettingsState;
		[HideInInspector] public AdminProjectOverviewDefaultCTAState adminProjectOverviewDefaultCTA;
		[HideInInspector] public AdminCallSummaryCompanySettingsState AdminCallSummaryCompanySettingsState;
		[HideInInspector] public SalespersonUserSettingsState salespersonUserSettingsState;
		[HideInInspector] public SalespersonDeleteAccountConfirmationState salespersonDeleteAccountConfirmationState;
		[HideInInspector] public SalespersonInvitationsState salespersonInvitationsState;
		[HideInInspector] public CustomerHomeState customerHomeState;
		[HideInInspector] public CustomerProjectsState customerProjectsState;
		[HideInInspector] public CustomerProductsListState customerProductsListState;
		[HideInInspector] public CustomerNameYourProjectState customerNameYourProjectState;
		[HideInInspector] public CustomerProjectOverviewState customerProjectOverviewState;
		[HideInInspector] public CustomerProjectOverviewNewState customerProjectOverviewNewState;
		[HideInInspector] public CustomerProjectOverviewSalesProfileState customerProjectOverviewSalesProfileState;
		[HideInInspector] public CustomerProjectSelectPreferredModelState customerProjectSelectPreferredModelState;
		[HideInInspector] public CustomerChatListState customerChatListState;
		[HideInInspector] public CustomerChatState customerChatState;
		[HideInInspector] public CustomerFilesState customerFilesState;
		[HideInInspector] public CustomerScheduleState customerScheduleState;
		[HideInInspector] public CustomerScheduleToHomeState customerScheduleToHomeState;
		[HideInInspector] public ARMeasuringTapeState ARMeasurementState;
		[HideInInspector] public ARSingleMeasurementState ARSingleMeasurementState;
		[HideInInspector] public ARTakePhotoState ARTakePhotoState;
		[HideInInspector] public ARProjectVisualizationState aRProjectVisualizationState;
		[HideInInspector] public CustomerProfileInformation customerProfileInformation;
		[HideInInspector] public CustomerDeleteAccountConfirmationState customerDeleteAccountConfirmationState;
		[HideInInspector] public CustomerChangeInformation customerChangeInformation;
		[HideInInspector] public CustomerChangeEmail customerChangeEmail;
		[HideInInspector] public CustomerChangePhoneNumber customerChangePhoneNumber;
		[HideInInspector] public CustomerChangePassword customerChangePassword;
		[HideInInspector] public CustomerPrivacyPolicy customerPrivacyPolicy;
		[HideInInspector] public CustomerSettingsState customerSettingsState;
		[HideInInspector] public CustomerTermsOfUse customerTermsOfUse;
		[HideInInspector] public CustomerNotifications customerNotifications;
		[HideInInspector] public CustomerChangeTimezone customerChangeTimezone;
		[HideInInspector] public CustomerProjectInfo customerProjectInfo;
		#endregion //UserStates

		#region UnityFunctions
		/// <summary>
		/// Sets up the singleton, then builds every state and wires parents. All work is done in
		/// Awake, so anything reading the state fields or calling GetInitialState has to run after
		/// it.
		/// </summary>
		void Awake()
		{
			// _instance is replaced only when it is empty or already this object, so with two
			// machines in a scene the one that awakened first stays the one Instance returns.
			if (_instance != null && _instance != this)
			{
				// Destroy targets the whole GameObject this component sits on, not just the
				// component.
				Destroy(gameObject);
			}
			else
				_instance = this;

			#region InitialiseStates
			//---Initialise User States---
			loadingState = new LoadingState(this);
			// Each state is built with this machine as its argument, giving it access to the
			// public fields and managers above; construction order here does not matter, since no
			// state is linked to another until the parent block below.
			salespersonAdminRegisterState = new SalespersonAdminRegisterState(this);
			homeState = new HomeState(this);
			customerArchivedNotificationState = new CustomerArchivedNotificationState(this);
			salespersonAdminPersonalInformationState = new SalespersonAdminPersonalInformationState(this);
			userPersonalInformationState = new UserPersonalInformationState(this);
			loginStep1State = new LoginStep1State(this);
			loginStep2State = new LoginStep2State(this);
			loginStep2LinkState = new LoginStep2LinkState(this);
			forgotPasswordState = new ForgotPasswordState(this);
			emailVerificationState = new EmailVerificationState(this);
			takePhotoState = new TakePhotoState(this);
			setPasswordState = new SetPassword(this);
			sendInvitesState = new SendInvitesState(this);
			sendInvitesEmailListState = new SalespersonInviteMembersState(this);
			sendInvitesGoToHomepage = new SendInvitesGoToHomepage(this);
			loginAsState = new LoginAsState(this);
			selectCompanyState = new SelectCompanyState(this);
			// A few states also take a string equal to their class name; ShowHistoryInLogs prints
			// each state's name, so this string is what appears in its output for these states.
			ARInstantMeasurementState = new ARInstantMeasurementState(this, "ARInstantMeasurementState");
			nameYourProjectState = new NameYourProjectState(this);
			projectMeasurementsState = new ProjectOverviewNewMeasurementsState (this);
			projectContributorsState = new ProjectOverviewNewContributorsState(this);
			projectInfoState = new ProjectOverviewInfoState(this);
			projectModelsState = new ProjectOverviewNewModels(this);
			projectPhotosState = new ProjectOverviewNewPhotosState(this);
			projectFilesState = new ProjectOverviewNewSharedFilesState(this);
			requestSignatureState = new ProjectOverviewRequestSignatureState(this);
			projectGroupChatState = new ProjectOverviewGroupChatState(this);
			selectCallParticipantsState = new ProjectOverviewSelectCallParticipants(this);
			fileInfoState = new ProjectOverviewFileInfoState(this);
			photoInfoState = new ProjectOverviewPhotoInfoState(this);
			howToMeasureState = new ProjectOverviewHowToMeasureState(this);
			permissionsSettingsState = new PermissionsSettingsState(this);
			callState = new CallState(this);
			adminsPanelState = new AdminsPanelState(this);
			adminCompanySettingsState = new AdminCompanySettingsState(this);
			adminCompanyHomeCTASettings = new AdminCompanyHomeCTASettingsState(this);
			adminProjectOverviewCTASettings = new AdminProjectOverviewCTASettingsState(this);
			adminAutoLogoutSettingsState = new AdminAutoLogoutSettingsState(this);
			adminLateActivitySettingsState = new AdminLateActivitySettingsState(this);
			adminProjectOverviewDefaultCTA = new AdminProjectOverviewDefaultCTAState(this);
			AdminCallSummaryCompanySettingsState = new AdminCallSummaryCompanySettingsState(this);
			salespersonHomeState = new SalespersonHomeState(this);
			salespersonCreateActivityState = new SalespersonCreateActivityState(this);
			salespersonClientsState = new SalespersonClientsState(this);
			salespersonTeamState = new SalespersonTeamState(this);
			salespersonProjectsState = new SalespersonProjectsState(this);
			salespersonProjectOverviewNewState = new SalespersonProjectOverviewNewState(this);
			salespersonProductsListState = new SalespersonProductsListState(this);
			salespersonProjectContributorsState = new SalespersonProjectContributorsState(this);
			salespersonProjectIviteContributorsState = new SalespersonProjectInviteContributorsState(this);
			salespersonProjectSetCtaState = new SalespersonProjectSetCtaState(this);
			salespersonTeamListState = new SalespersonTeamListState(this);
			salespersonClientProfileState = new SalespersonClientProfileState(this);
			salespersonAdminTeamMembersProfileState = new SalespersonAdminTeamMembersProfileState(this);
			salespersonAdminClientsProfileState = new SalespersonAdminClientsProfileState(this);
			salespersonTeamMemberAdminClientsState = new SalespersonTeamMemberAdminClientsState(this);
			salespersonAdminChangeAssignedTeamMemberState = new SalespersonAdminChangeAssignedTeamMemberState(this);
			salespersonAdminChangeRoleState = new SalespersonAdminChangeRoleState(this);
			salespersonClientProjectsState = new SalespersonClientProjectsState(this);
			salespersonCustomerFilesState = new SalespersonCustomerFilesState(this);
			salespersonProjectOverviewState = new SalespersonProjectOverviewState(this);
			salespersonSendQuoteState = new SalespersonSendQuoteState(this);
			salespersonProcessQuotingState = new SalespersonProcessQuotingState(this);
			salespersonRequestMoreInformationState = new SalespersonRequestMoreInformationState(this);
			salespersonInviteClientState = new SalespersonInviteClientState(this);
			salespersonAdminMembersState = new SalespersonAdminMembersState(this);
			salespersonChatListState = new SalespersonChatListState(this);
			salespersonChatState = new SalespersonChatState(this);
			salespersonAdminClientsState = new SalespersonAdminClientsState(this);
			salespersonAdminProductsState = new SalespersonAdminProductsState(this);
			salespersonAdminAddEditProductsState = new SalespersonAdminAddEditProductsState(this);
			salespersonAdminSettingsState = new SalespersonAdminSettingsState(this, "SalespersonAdminSettingsState");
			salespersonUserSettingsState = new SalespersonUserSettingsState(this, "SalespersonUserSettingsState");
			salespersonProfileInformation = new SalespersonProfileInformation(this);
			salespersonPrivacyPolicyState = new SalespersonPrivacyPolicyState(this);
			salespersonTermsOfUseState = new SalespersonTermsOfUseState(this);
			salespersonIntegrationsState = new SalespersonIntegrationsState(this);
			salespersonNotificationsState = new SalespersonNotificationsState(this);
			salespersonScheduleState = new SalespersonScheduleState(this);
			salespersonEditAvailabilityScheduleState = new SalespersonEditAvailabilityScheduleState(this);
			salespersonAvailabilityState = new SalespersonAvailabilityState(this);
			salespersonScheduleToHomeState = new SalespersonScheduleToHomeState(this);
			salespersonAdminAddEditCompanyNameState = new SalespersonAdminAddEditCompanyNameState(this);
			salespersonChangeInformation = new SalespersonChangeInformation(this);
			salespersonChangeTitle = new SalespersonChangeTitleState(this);
			salespersonChangeEmail = new SalespersonChangeEmail(this);
			salespersonChangePassword = new SalespersonChangePassword(this);
			salespersonChangePhoneNumber = new SalespersonChangePhoneNumber(this);
			salespersonChangeTimezone = new SalespersonChangeTimezone(this);
			salespersonDeleteAccountConfirmationState = new SalespersonDeleteAccountConfirmationState(this);
			salespersonInvitationsState = new SalespersonInvitationsState(this);
			customerProjectOverviewState = new CustomerProjectOverviewState(this);
			customerProjectOverviewNewState = new CustomerProjectOverviewNewState(this);
			customerProjectSelectPreferredModelState = new CustomerProjectSelectPreferredModelState(this);
			customerSettingsState = new CustomerSettingsState(this, "CustomerSettingsState");
			customerPrivacyPolicy = new CustomerPrivacyPolicy(this);
			customerTermsOfUse = new CustomerTermsOfUse(this);
			customerNotifications = new CustomerNotifications(this);
			customerHomeState = new CustomerHomeState(this);
			customerProjectsState = new CustomerProjectsState(this);
			customerChatListState = new CustomerChatListState(this);
			customerChatState = new CustomerChatState(this);
			customerFilesState = new CustomerFilesState(this);
			customerScheduleState = new CustomerScheduleState(this);
			ARMeasurementState = new ARMeasuringTapeState(this, "ARMeasuringTapeState");
			ARSingleMeasurementState = new ARSingleMeasurementState(this, "ARSingleMeasurementState");
			ARTakePhotoState = new ARTakePhotoState(this, "ARTakePhotoState");
			aRProjectVisualizationState = new ARProjectVisualizationState(this, "ARProjectVisualizationState");
			customerProductsListState = new CustomerProductsListState(this);
			customerNameYourProjectState = new CustomerNameYourProjectState(this);
			customerProfileInformation = new CustomerProfileInformation(this);
			customerDeleteAccountConfirmationState = new CustomerDeleteAccountConfirmationState(this);
			customerChangeInformation = new CustomerChangeInformation(this);
			customerChangeEmail = new CustomerChangeEmail(this);
			customerChangePhoneNumber = new CustomerChangePhoneNumber(this);
			customerChangePassword = new CustomerChangePassword(this);
			customerScheduleToHomeState = new CustomerScheduleToHomeState(this);
			customerChangeTimezone = new CustomerChangeTimezone(this);
			customerProjectInfo = new CustomerProjectInfo(this);
			customerProjectOverviewSalesProfileState = new CustomerProjectOverviewSalesProfileState(this);
			#endregion	//Initialise States

			#region AssignParents
			// Parent links are set only after every state object exists; doing them inside the
			// construction block could read a field that is still null. Within this block the
			// order is free, because each line only copies a reference that already exists.
			salespersonAdminRegisterState.parent = homeState;
			salespersonAdminPersonalInformationState.parent = homeState;
			loginStep1State.parent = homeState;
			loginStep2State.parent = homeState;
			loginStep2LinkState.parent = homeState;
			// Chains can run several levels deep: selectCompanyState has loginAsState as parent,
			// which has loginStep2State, which has homeState.
			forgotPasswordState.parent = loginStep2State;
			loginAsState.parent = loginStep2State;
			selectCompanyState.parent = loginAsState;
			// All four AR states share customerProjectsState as their parent, so none of them sits
			// under the customer home or project overview states.
			ARMeasurementState.parent = customerProjectsState;
			ARSingleMeasurementState.parent = customerProjectsState;
			ARTakePhotoState.parent = customerProjectsState;
			aRProjectVisualizationState.parent = customerProjectsState;
			// adminsPanelState is linked to salespersonAdminSettingsState here, and that state is
			// linked to salespersonHomeState further down; the chain still ends at
			// salespersonHomeState regardless of line order.
			adminsPanelState.parent = salespersonAdminSettingsState;
			salespersonTeamListState.parent = salespersonTeamState;
			salespersonProjectsState.parent = salespersonTeamState;
			salespersonProductsListState.parent = salespersonProjectsState;
			salespersonProjectOverviewNewState.parent = salespersonProjectsState;     
			// This child is linked to salespersonAdminTeamMembersProfileState before that state
			// gets its own parent on the next line; since both objects already exist, the
			// resulting chain is the same.
			salespersonTeamMemberAdminClientsState.parent = salespersonAdminTeamMembersProfileState;
			salespersonAdminTeamMembersProfileState.parent = salespersonAdminMembersState;
			salespersonAdminChangeAssignedTeamMemberState.parent = salespersonAdminClientsProfileState;
			salespersonAdminChangeRoleState.parent = salespersonAdminTeamMembersProfileState;
			salespersonProjectOverviewState.parent = salespersonClientProjectsState;
			salespersonProcessQuotingState.parent = salespersonProjectOverviewState;
			// Quote chain: salespersonSendQuoteState to salespersonProcessQuotingState to
			// salespersonProjectOverviewState to salespersonClientProjectsState, which gets no
			// parent here.
			salespersonSendQuoteState.parent = salespersonProcessQuotingState;
			salespersonRequestMoreInformationState.parent = salespersonProcessQuotingState;
			salespersonAdminMembersState.parent = adminsPanelState;
			salespersonAdminClientsState.parent = adminsPanelState;
			salespersonAdminProductsState.parent = adminsPanelState;
			salespersonAdminAddEditProductsState.parent = salespersonAdminProductsState;
			adminCompanySettingsState.parent = adminsPanelState;
			adminCompanyHomeCTASettings.parent = adminCompanySettingsState;
			adminProjectOverviewCTASettings.parent = adminCompanySettingsState;
			AdminCallSummaryCompanySettingsState.parent = adminCompanySettingsState;
			salespersonAdminSettingsState.parent = salespersonHomeState;
			salespersonUserSettingsState.parent = salespersonHomeState;
			salespersonScheduleState.parent = salespersonHomeState;
			// salespersonEditAvailabilityScheduleState points at salespersonAvailabilityState,
			// which points at salespersonProfileInformation; salespersonProfileInformation itself
			// is not given a parent in this block.
			salespersonEditAvailabilityScheduleState.parent = salespersonAvailabilityState;
			salespersonAvailabilityState.parent = salespersonProfileInformation;
			salespersonAdminAddEditCompanyNameState.parent = adminsPanelState;
			salespersonChangeInformation.parent = salespersonProfileInformation;
			salespersonChangeEmail.parent = salespersonProfileInformation;
			salespersonChangePassword.parent = salespersonProfileInformation;
			salespersonChangePhoneNumber.parent = salespersonProfileInformation;
			salespersonChangeTimezone.parent = salespersonProfileInformation;
			salespersonDeleteAccountConfirmationState.parent = salespersonProfileInformation;
			// The archived notice hangs under homeState, the same parent the login and
			// registration states use.
			customerArchivedNotificationState.parent = homeState;
			customerProjectOverviewState.parent = customerProjectsState;
			customerProjectOverviewNewState.parent = customerProjectsState;
			customerProjectSelectPreferredModelState.parent = customerProjectsState;
			customerSettingsState.parent = customerHomeState;
			customerPrivacyPolicy.parent = customerSettingsState;
			customerTermsOfUse.parent = customerSettingsState;
			customerNotifications.parent = customerSettingsState;
			customerScheduleState.parent = customerHomeState;
			customerNameYourProjectState.parent = customerProductsListState;
			customerProfileInformation.parent = customerSettingsState;
			// Customer profile chain: each change form to customerProfileInformation, then
			// customerSettingsState, then customerHomeState.
			customerDeleteAccountConfirmationState.parent = customerProfileInformation;
			customerChangeInformation.parent = customerProfileInformation;
			customerChangeEmail.parent = customerProfileInformation;
			customerChangePhoneNumber.parent = customerProfileInformation;
			customerChangePassword.parent = customerProfileInformation;
			customerChangeTimezone.parent = customerProfileInformation;
			customerScheduleToHomeState.parent = customerHomeState;
			customerProjectInfo.parent = customerProjectsState;
			#endregion //Assign Parents
		}
		#endregion //UnityFunctions

		#region FiniteStateMachine
		/// <summary>
		/// Returns the loading state created in Awake; if requested before Awake it would be null,
		/// since Awake is the only place the field is assigned.
		/// </summary>
		protected override State GetInitialState()
		{
			return loadingState;
		}

		/// <summary>
		/// Logs the base class's history from GetHistory. Enumerating a Stack yields items from the
		/// most recently pushed down to the oldest, so index 0 is the latest entry: pushing A, B, C
		/// logs 0-C, 1-B, 2-A.
		/// </summary>
		public void ShowHistoryInLogs()
		{
			Stack<State> myStack = GetHistory();
			Debug.Log("===>History<===");
			var index = 0;
			foreach (var item in myStack)
			{
				Debug.Log(index + "-" + item.name);
				index += 1;
			}
		}
		#endregion //FiniteStateMachine


		#region Flow
		/// <summary>
		/// Routes a signed-in user to the first unmet requirement, checked in a fixed order: email
		/// verification, password set, required personal information, then profile loading in
		/// CheckProfiles. Each branch changes state and stops, so only one screen is chosen per
		/// call. Both flags default to true; passing false skips that check only.
		/// </summary>
		public void GoToHomeState(bool checkIfEmailIsVerified = true, bool checkIfPasswordWasSet = true)
		{
			// Example: GoToHomeState(false) for a user whose email is not verified, whose password
			// is set and whose data is complete skips this branch and the next two, and ends in
			// CheckProfiles.
			if (checkIfEmailIsVerified && !AuthManager.FirebaseUser.IsEmailVerified)
			{
				ChangeState(emailVerificationState);
				return;
			}
			else if (checkIfPasswordWasSet && !AuthManager.User.HasSetPassword)
			{
				ChangeState(setPasswordState);
				return;
			}
			else if (!AuthManager.User.HasRequiredPersonalInformation)
			{
				// Missing personal information sends any customer to userPersonalInformationState;
				// for other user types the role decides between that state and the admin form.
				if (AuthManager.User.UserType == User.UserTypes.Customer)
				{
					ChangeState(userPersonalInformationState);
					return;
				}
				else
				{
					// Only Regular and Admin are matched; for any other role the switch matches
					// nothing and the method returns without changing state.
					switch (AuthManager.User.UserRole)
					{
						case User.UserRoles.Regular:
							ChangeState(userPersonalInformationState);
							return;
						case User.UserRoles.Admin:
							ChangeState(salespersonAdminPersonalInformationState);
							return;
					}
				}
			}
			else
			{
				CheckProfiles();
			}
		}

		/// <summary>
		/// Makes sure a Firebase user id is present, loads the stored user through a placeholder
		/// User built from that id, fills its profiles if it has none, saves when anything changed,
		/// and then hands off to ChooseStartState. Every failure callback is OnFailure, which
		/// returns to homeState.
		/// </summary>
		private void CheckProfiles()
		{
			bool lostFirebaseId = false;

			// If the user has no FirebaseUserId, the record's own Id is used in its place and
			// lostFirebaseId records that, so the loaded user can be given the same value and
			// saved. Example: FirebaseUserId empty and Id "u1" gives a lookup with "u1", and the
			// loaded user gets FirebaseUserId "u1".
			if (string.IsNullOrEmpty(AuthManager.User.FirebaseUserId))
			{
				AuthManager.User.FirebaseUserId = AuthManager.User.Id;
				lostFirebaseId = true;
			}

			// dummyUser only carries the id for the lookup and serves as the object the fetch
			// calls run on; the callbacks work on mainUser, the object returned by the fetch.
			var dummyUser = new User(AuthManager.User.FirebaseUserId);
			StartCoroutine(dummyUser.GetWithTask<User>(
				(mainUser) =>
				{

					// With zero profiles, every user record found with the signed-in email, passed
					// together with the field name "Email", is added to mainUser as a profile
					// before saving; the other fetch arguments are passed as they stand.
					if (mainUser.UserProfiles.Count < 1)
					{
						//GetUsers and assing it to the dictionary
						StartCoroutine(dummyUser.GetAllWithTask<User>(
							(users) =>
							{
								foreach (User user in users)
								{
									mainUser.AddNewProfile(user);
								}

								// Sets the id on the loaded user as well, so the saved record
								// carries it and the next sign-in does not take the lost-id path
								// again.
								if(lostFirebaseId)
								{
									mainUser.FirebaseUserId = mainUser.Id;
								}

								//Save the user to the db
								mainUser.AddOrUpdateDb(() => {
									// ChooseStartState runs only after the save succeeds; a failed
									// save goes to OnFailure instead, so a user is never routed on
									// a record that was not stored.
									ChooseStartState(mainUser);
								}, OnFailure);
							},
							null,
							AuthManager.User.Email,
							"Email",
							false,
							3,
							0));
					}
					else
					{
						// Profiles already exist, so nothing is fetched; the record is saved only
						// when the id had to be filled in, otherwise routing starts at once with
						// no write.
						if (lostFirebaseId)
						{
							mainUser.FirebaseUserId = mainUser.Id;
							mainUser.AddOrUpdateDb(() => {
								ChooseStartState(mainUser);
							}, OnFailure);
						}
						else
						{
							ChooseStartState(mainUser);
						}
					}

				},
				OnFailure,
				false,
				false,
				true,
				3));
		}
		/// <summary>
		/// Picks the first state from the profile count. With fewer than two profiles, including
		/// none, it runs InitialChecks and then goes to the customer or salesperson home by
		/// AuthManager.User.UserType. With two or more it looks at the profile types to choose
		/// login-as or company selection.
		/// </summary>
		private void ChooseStartState(User mainUser)
		{
			if (mainUser.UserProfiles.Count < 2)
			{
				// The home state change lives inside the callback, so it happens only if
				// InitialChecks passes and the messaging setup invokes the action; the return
				// value of InitialChecks is not used here.
				InitialChecks(() =>
				{
					if (AuthManager.User.UserType == User.UserTypes.Customer)
					{
						ChangeState(customerHomeState);
						return;
					}
					else
					{
						ChangeState(salespersonHomeState);
						return;
					}
				});
			}
			else
			{
				// Example: two profiles, one Salesperson and one Customer, go to loginAsState; two
				// Salesperson profiles go to selectCompanyState with false; Customer-only profiles
				// go there with true, and so does a set holding neither type.
				bool hasSalespersonType = CheckTypeInProfiles(mainUser.UserProfiles, User.UserTypes.Salesperson);
				bool hasCustomerType = CheckTypeInProfiles(mainUser.UserProfiles, User.UserTypes.Customer);

				if (hasSalespersonType && hasCustomerType)
				{
					ChangeState(loginAsState);
				}
				else if (hasSalespersonType)
				{
					ChangeState(selectCompanyState, new object[] { false });
				}
				else
				{
					ChangeState(selectCompanyState, new object[] { true });
				}
			}
		}

		/// <summary>
		/// Linear scan over the profile dictionary that stops at the first value whose UserType
		/// matches; an empty dictionary returns false.
		/// </summary>
		private bool CheckTypeInProfiles(Dictionary<string, UserProfile> profiles, User.UserTypes userType)
		{
			foreach (var item in profiles)
			{
				if (item.Value.UserType == userType)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Stops archived users and otherwise starts messaging setup. It returns false after moving
		/// to the archived notice, and in that case onSuccess is never called; true only means the
		/// archived check passed, while whether and when onSuccess runs is up to
		/// SetupFirebaseMessaging.
		/// </summary>
		public bool InitialChecks(Action onSuccess)
		{
			//Check if archived
			if (AuthManager.User.IsArchived)
			{
				// Home-related listeners, flags and icons are cleared before showing the archived
				// notice, so nothing left from the home views remains active behind it.
				ResetHomeStates();
				ChangeState(customerArchivedNotificationState);
				return false;
			}

			FirebaseCloudMessagingManager.SetupFirebaseMessaging(onSuccess);

			return true;
		}

		/// <summary>
		/// Clears home-screen data kept in static members of CustomerHomeState and
		/// SalespersonHomeState, which are shared by every instance of those types, then clears the
		/// customer home icons, hides both unread badges and resets the notification popup. Every
		/// referenced field must be assigned for the reset to run to the end.
		/// </summary>
		public void ResetHomeStates()
		{
			// The listener is stopped before HasRegisteredForCallRequest is set to false, so the
			// flag matches a listener that is no longer listening.
			CustomerHomeState.CallRequestListener.StopListening();
			CustomerHomeState.HasRegisteredForCallRequest = false;
			CustomerHomeState.IconsSet = false;
			// LoadedAvatarKey and IconsSet are cleared together with the five icon loaders below,
			// so the stored key and the shown images are reset at the same time.
			CustomerHomeState.LoadedAvatarKey = string.Empty;
			CustomerViewsHome_SalesPersonAvatar.ClearIcon();
			CustomerViewsHome_SalesPersonCallAvatar.ClearIcon();
			CustomerViewsHome_SalesPersonCallAvatarJoin.ClearIcon();
			CustomerViewsHome_SalesPersonProjectAvatar.ClearIcon();
			CustomerViewsHome_CompanyLogo.ClearIcon();
			SalespersonHomeState.CallRequestListener.StopListening();
			SalespersonHomeState.HasRegisteredForCallRequest = false;
			SalespersonViewsMain_Label_MessagesCounter.transform.parent.gameObject.SetActive(false);
			CustomerViewsMain_Label_MessagesCounter.transform.parent.gameObject.SetActive(false);
			NotificationPopup.Reset();
		}

		/// <summary>
		/// Enables or disables the Canvas component of MainUIObject. Turning a Canvas off stops it
		/// drawing while its GameObject and children stay active, so scripts on them keep running.
		/// </summary>
		public void ShowUI(bool show)
		{
			MainUIObject.enabled = show;
		}

		/// <summary>
		/// Shared failure callback for the profile loading calls: shows the message in the error
		/// popup with 3f as its second argument, logs it as an error and sends the machine to
		/// homeState, so any failure during start-up ends on the home view.
		/// </summary>
		private void OnFailure(string message)
		{

			Popup_ErrorMessagePopup.Display(message, 3f);
			Debug.LogError(message);
			ChangeState(homeState);
		}

		#endregion //Flow
	}
}
