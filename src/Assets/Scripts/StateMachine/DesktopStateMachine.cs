/*
 * Runs the desktop client's screens as one state machine. Awake settles a single static Instance,
 * creates one state object per screen, passes this machine to each one, and links a few states to
 * parent states. The public fields hold the scene objects for those screens and the shared
 * managers; every state holds a reference to this machine, so it can reach them. After sign-in,
 * GoToHomeState checks email verification, then the password, then personal information, in that
 * order. CheckProfiles then loads and, when needed, repairs and saves the main user record.
 * ChooseStartState picks salesperson home, company selection or a restriction notice, and every
 * failure goes through OnFailure back to homeState.
 */
using Piglet;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aldalix.FiniteStateMachine;
using App;
using Firebase.Firestore;
using Firebase.Extensions;
using System;
using Firebase.Auth;
using UserProfile = App.UserProfile;
using Vuplex.WebView;
using Firebase.Storage;
using Firebase.Messaging;
using Desktop.SideMenu;

namespace Desktop
{
    /// <summary>
    /// Derives from the StateMachine base and uses StartCoroutine, Destroy and gameObject, so it
    /// lives as a component in the scene. Its public fields are serialized, which means renaming
    /// one loses the value already assigned in the scene or prefab. When renaming, update the
    /// inspector wiring and every state that uses the field together.
    /// </summary>
    public class DesktopStateMachine : StateMachine
    {
        public string version;

        /// <summary>
        /// Defaults to false, but a value saved in the scene or prefab replaces this initializer
        /// when the component loads.
        /// </summary>
        [SerializeField] public bool ClearFireStorePersistentCache = false;

        public Button MainBackButton;

        /// <summary>
        /// ResetHomeStates calls ResetCompanyInfo here with no null check. It must be assigned
        /// before an archived account reaches InitialChecks, or that path throws.
        /// </summary>
        public SideMenuController SideMenu;

        //Main Panel
        public GameObject MainPanel;

        #region Popups
        /// <summary>
        /// Each popup field points at its own scene instance. Several fields share one component
        /// type, such as ErrorMessagePopup, ConfirmationPopup_Title or
        /// ConfirmationPopup_TitleSubtitle. The field you choose decides which configured object
        /// appears, not the type.
        /// </summary>
        public ModalPopup ModalPopup_Offline;
        /// <summary>
        /// The only popup this class opens itself. OnFailure shows every load or save failure from
        /// CheckProfiles and ChooseStartState here, then changes to homeState.
        /// </summary>
        public ErrorMessagePopup Popup_ErrorMessagePopup;
        /// <summary>
        /// Same ErrorMessagePopup component type as the error popup above; only the scene object it
        /// points to differs.
        /// </summary>
        public ErrorMessagePopup Popup_SuccessMessagePopup;
        /// <summary>
        /// ConfirmationPopup_Title is used for three fields here and once more under the TitleCall
        /// name below. They differ only in which configured scene object each field holds.
        /// </summary>
        public ConfirmationPopup_Title Popup_ConfirmationPopup_Title;
        public ConfirmationPopup_Title Popup_FullSize_ConfirmationPopup_Title;
        public ConfirmationPopup_Title Popup_ConfirmationPopup_PermissionRequirement;
        public ConfirmationPopup_TitleSubtitle Popup_ConfirmationPopup_Title_ColorsReverted;
        public ConfirmationPopup_TitleSubtitle Popup_ConfirmationPopup_TitleSubtitle;
        public ConfirmationPopup Popup_ConfirmationPopup_AudioRecording;
        public ConfirmationPopup_TitleInput Popup_ConfirmationPopup_TitleInput;
        public ConfirmationPopup_TitleInputPassword Popup_ConfirmationPopup_TitleInputPassword;
        public ConfirmationPopup_TitleTimeslot Popup_ConfirmationPopup_TitleTimeslot;
        public ConfirmationPopup_TitleSubtitleDatetime Popup_ConfirmationPopup_TitleSubtitleDatetime;
        public ConfirmationPopup_Title Popup_ConfirmationPopup_TitleCall;
        public ConfirmationPopup_Buttons Popup_ConfirmationPopup_Buttons;
        public ConfirmationPopup_ButtonsSharedFile Popup_ConfirmationPopup_SharedFile;
        public ViewerImagePopup Popup_ViewerImage;
        public ViewerPdfPopup Popup_ViewerPdf;
        public GotItPopup YoutubeEmbedLink_Popup;
        public GotItPopup GotIt_Popup;
        public ScreenshotPopup Popup_Screenshot;
        #endregion

        #region Panels
        /// <summary>
        /// Scene-assigned sub-panels. Unlike the state objects further down, nothing in this class
        /// creates, resets or configures them.
        /// </summary>
        public DesktopChangeInformationPanel ChangeUserInformationPanel;
        public DesktopChangeTitlePanel ChangeUserTitlePanel;
        public DesktopChangePasswordPanel ChangeUserPasswordPanel;
        public DesktopChangeEmailPanel ChangeEmailPanel;
        public DesktopChangeUserPhoneNumberPanel ChangePhoneNumberPanel;
        public DesktopProjectSelectModelPanel SelectPrefferedProjectModelPanel;
        public DesktopProjectGroupCallParticipantsPanel SelectProjectGroupCallParticipantsPanel;
        public MeasurementDescriptionPopup AR_Popup_MeasurementDescription;
        public DesktopProjectInfoPanel ProjectInfoPanel;
        public DesktopPhotoInfoPanel PhotoInfoPanel;
        public DesktopFileInfoPanel FileInfoPanel;
        public DesktopProjectInviteContributorPanel ProjectInviteContributorPanel;
        public DeleteDownloadViewPopup deleteDownloadViewPopup;
        public DesktopProjectRequestToSignPanel ProjectRequestToSignPanel;

        public DeleteChatShareFilePopup deleteChatShareFilePopup;

        public DesktopAutoLogOutInfoPanel autoLogOutPanel;

        /// <summary>
        /// Written with its App namespace. The unqualified GotItPopup fields above resolve by
        /// normal C# lookup, which prefers a type declared in the Desktop namespace over one
        /// brought in by using App. The two declarations may therefore name different types.
        /// </summary>
        public App.GotItPopup CheckEmailPopup;
        #endregion

        #region External Manager Components

        /// <summary>
        /// First of two parallel loading overlays. Each has a Canvas with a CanvasGroup, a general
        /// loading block, and a file-download block with a filename text, a percentage text and a
        /// progress Image. The set below repeats every member with a _MainPanel suffix, so each set
        /// must be wired in the inspector separately.
        /// </summary>
        public Canvas Loading_Screen_Canvas;
        public CanvasGroup Loading_Screen_CanvasGroup;
        public GameObject LoadingScreen_GameObject_LoadingInformation;
        public GameObject LoadingScreen_GameObject_DownloadingFileInformation;
        public TMP_Text LoadingScreen_Text_Filename;
        public TMP_Text LoadingScreen_Text_ProgressPercentage;
        public Image LoadingScreen_Image_ProgressPercentage;

        
        
        /// <summary>
        /// Second loading overlay, member for member the same as the one above. Its suffix ties it
        /// by name to MainPanel, the object ShowMainPanel switches on and off.
        /// </summary>
        public Canvas Loading_Screen_Canvas_MainPanel;
        public CanvasGroup Loading_Screen_CanvasGroup_MainPanel;
        public GameObject LoadingScreen_GameObject_LoadingInformation_MainPanel;
        public GameObject LoadingScreen_GameObject_DownloadingFileInformation_MainPanel;
        public TMP_Text LoadingScreen_Text_Filename_MainPanel;
        public TMP_Text LoadingScreen_Text_ProgressPercentage_MainPanel;
        public Image LoadingScreen_Image_ProgressPercentage_MainPanel;

        /// <summary>
        /// Holds the signed-in account. GoToHomeState reads FirebaseUser.IsEmailVerified and the
        /// User flags, and CheckProfiles may fill in User.FirebaseUserId. ChooseStartState replaces
        /// the user through SetUser once a salesperson profile has been loaded. None of these reads
        /// check for null, so both FirebaseUser and User must be set before GoToHomeState is
        /// called.
        /// </summary>
        public DesktopAuthManager AuthManager;

        /// <summary>
        /// Manager references assigned in the scene. Besides AuthManager above, this class itself
        /// calls only FirebaseCloudMessagingManager and AutoLogoutManager.
        /// </summary>
        public AppManager AppManager;
        public PermissionManager PermissionManager;
        public CacheManager CacheManager;
        public StorageManager StorageManager;
        public AgoraManager AgoraManager;
        public LeanManager LeanManager;
        public PigletManager PigletManager;
        public FirebaseFunctionsManager FirebaseFunctionsManager;        
        public ScreenManager ScreenManager;
        public BoldSignManager BoldSignManager;
        public WebViewManager WebViewManager;
        /// <summary>
        /// InitialChecks hands its onSuccess callback to this manager. It is the one manager
        /// reached through a null-conditional call, so when it is unassigned, no setup call happens
        /// and this class never runs the callback.
        /// </summary>
        public FirebaseCloudMessagingManager FirebaseCloudMessagingManager;
        public DocumentSignManager DocumentSignManager;        
        /// <summary>
        /// ResetHomeStates calls ResetSettings on this manager directly. Leaving it unassigned
        /// makes the archived-account branch of InitialChecks throw before the notice is shown.
        /// </summary>
        public AutoLogoutManager AutoLogoutManager;
        #endregion

        #region Views
        /// <summary>
        /// Named for loadingState, which GetInitialState returns as the starting state.
        /// </summary>
        public Canvas loadingState_Canvas;

        /// <summary>
        /// Home view. homeState is where OnFailure sends the user after any profile load or save
        /// error. It is also the parent given to loginStep2State and salespersonAdminRegisterState
        /// in Awake.
        /// </summary>
        public Canvas homeState_Canvas;
        public Button homeState_Button_Register;
        public Button homeState_Button_Login;
        public GameObject homeState_Logout_InfoPanel;

        /// <summary>
        /// Personal-information view for userPersonalInformationState. GoToHomeState chooses that
        /// state for customers and Regular-role users whose required personal information is
        /// missing. A dropdown sits beside the phone input.
        /// </summary>
        public Canvas userPersonalInformation_Canvas;
        public Button userPersonalInformation_Button_Continue;
        public TMP_InputField userPersonalInformation_InputField_Firstname;
        public TMP_InputField userPersonalInformation_InputField_Lastname;
        public TMP_InputField userPersonalInformation_InputField_Phone;
        public TMP_Dropdown userPersonalInformation_Dropdown_Phone;

        /// <summary>
        /// View for setPasswordState, which GoToHomeState opens when User.HasSetPassword is false
        /// and the caller left checkIfPasswordWasSet true. Each password input has a paired
        /// InputFieldExtra component.
        /// </summary>
        public Canvas SetPassword_Canvas;
        public Button SetPassword_Button_SaveChanges;
        public TMP_InputField SetPassword_Input_NewPassword;
        public TMP_InputField SetPassword_Input_ConfirmPassword;
        public InputFieldExtra SetPassword_InputFieldExtra_NewPassword;
        public InputFieldExtra SetPassword_InputFieldExtra_ConfirmPassword;

        /// <summary>
        /// Password login view for loginStep2State. Awake gives that state homeState as its parent
        /// and makes it the parent of selectCompanyState and forgotPasswordState.
        /// </summary>
        public Canvas loginStep2_Canvas;
        public Button loginStep2_Button_Login;
        public Button loginStep2_Button_ForgotPassword;
        public Button loginStep2_Button_LoginWithLink;
        public TMP_InputField loginStep2_InputField_Email;
        public TMP_InputField loginStep2_InputField_Password;
        public InputFieldExtra loginStep2_InputFieldExtra_Password;
        public Toggle loginStep2_Toggle_RememberMe;

        /// <summary>
        /// Email-link login view. It has an email input but no password input, and its Remember me
        /// toggle is separate from the one on the password login view.
        /// </summary>
        public Canvas loginStep2Link_Canvas;
        public Button loginStep2Link_Button_Login;
        public Button loginStep2Link_Button_LoginWithPassword;
        public TMP_InputField loginStep2Link_InputField_Email;
        public Toggle loginStep2Link_Toggle_RememberMe;

        /// <summary>
        /// Reset view for forgotPasswordState, whose parent is set to loginStep2State in Awake.
        /// </summary>
        public Canvas forgotPassword_Canvas;
        public Button forgotPassword_Button_ResetPassword;
        public TMP_InputField forgotPassword_InputField_Email;

        /// <summary>
        /// Verification view for emailVerificationState. This is the first branch GoToHomeState can
        /// take, checked before the password and personal-information checks.
        /// </summary>
        public Canvas bothUserViewsEmailVerification_Canvas;
        public Button bothUserViewsEmailVerification_Button_Resend;
        public Button bothUserViewsEmailVerification_Button_Proceed;

        /// <summary>
        /// Registration view with a password input and a confirmation input, each paired with an
        /// InputFieldExtra, and an agreement toggle with its own text.
        /// </summary>
        public Canvas SalespersonRegister_Canvas;
        public Button SalespersonRegister_Button_Register;
        public TMP_InputField SalespersonRegister_InputField_Email;
        public TMP_InputField SalespersonRegister_InputField_Password;
        public TMP_InputField SalespersonRegister_InputField_PasswordConfirm;
        public Toggle SalespersonRegister_Toggle_Agreement;
        public TMP_Text SalespersonRegister_Text_Agreement;
        public InputFieldExtra SalespersonRegister_InputFieldExtra_Password;
        public InputFieldExtra SalespersonRegister_InputFieldExtra_PasswordConfirm;

        /// <summary>
        /// Registration details. Unlike the personal-information view, it adds a company name input
        /// and labels its dropdown as a country code.
        /// </summary>
        public Canvas SalespersonRegisterInformation_Canvas;
        public Button SalespersonRegisterInformation_Button_Continue;
        public TMP_InputField SalespersonRegisterInformation_InputField_Firstname;
        public TMP_InputField SalespersonRegisterInformation_InputField_Lastname;
        public TMP_InputField SalespersonRegisterInformation_InputField_Phone;
        public TMP_Dropdown SalespersonRegisterInformation_Dropdown_CountryCode;
        public TMP_InputField SalespersonRegisterInformation_InputField_CompanyName;

        /// <summary>
        /// Three invite views follow: the prompt with send and skip buttons, the email list driven
        /// by an EmailScroller controller, and the sent confirmation with a homepage button.
        /// </summary>
        public Canvas SalespersonViewsSendInvites_Canvas;
        public Button SalespersonViewsSendInvites_Button_SendInvites;
        public Button SalespersonViewsSendInvites_Button_SkipForNow;

        public Canvas SalespersonViewsSendInvitesEmailListState_Canvas;
        public Button SalespersonViewsSendInvitesEmailListState_Button_AddInvite;
        public Button SalespersonViewsSendInvitesEmailListState_Button_SendInvites;
        public Button SalespersonViewsSendInvitesEmailListState_Button_Back;
        public EmailScroller.EmailScrollerController SalespersonViewsSendInvitesEmailListState_EmailScrollerController;

        public Canvas SalespersonViewsInvitationsSentState_Canvas;
        public Button SalespersonViewsInvitationsSentState_Button_GoToHomepage;

        /// <summary>
        /// Company picker for selectCompanyState. ChooseStartState opens it with a single false
        /// argument when the account has two or more Salesperson profiles. Its parent is
        /// loginStep2State.
        /// </summary>
        public Canvas SelectCompany_Canvas;
        public DesktopCompaniesScrollerController SelectCompany_ScrollController;
        public GameObject SelectCompany_Salesperson_InfoPanel;

        /// <summary>
        /// Notice for archivedNotificationState. InitialChecks changes to that state for an
        /// archived user, right after ResetHomeStates.
        /// </summary>
        public Canvas ArchivedNotificationState_Canvas;
        public TMP_Text ArchivedNotification_Email_Text;

        /// <summary>
        /// View for customerRestrictionNotificationState. ChooseStartState chooses it when no
        /// profile of the account has the Salesperson type.
        /// </summary>
        public Canvas CustomerRestrictionNotificationState_Canvas;
        public Button CustomerRestrictionNotificationState_Button_BackToLogin;

        /// <summary>
        /// Home view for salespersonHomeState. A single salesperson profile lands here once
        /// InitialChecks succeeds, and ResetHomeStates resets this state. The filters are three
        /// status toggles plus start and end date toggles. Each date has selected and unselected
        /// objects, a reset button and a label, and both dates share one CalendarPicker.
        /// </summary>
        public Canvas SalespersonViewsHome_Canvas;
        public Button SalespersonViewsHome_Button_CreateNewActivity;
        public TMP_Text SalespersonViewsHome_Text_ActivityCount;
        public GameObject SalespersonViewsHome_GameObject_NoActivities;
        public GameObject SalespersonViewsHome_GameObject_NoFilteredActivities;
        public ActivityScrollerControllerDesktop SalespersonActivityListScroller_Scroller_Controller;
        public Toggle SalespersonViewsHome_Toggle_Completed;
        public Toggle SalespersonViewsHome_Toggle_Uncompleted;
        public Toggle SalespersonViewsHome_Toggle_Late;
        public Toggle SalespersonViewsHome_Toggle_SelectStartDate;
        public GameObject SalespersonViewsHome_GameObject_StartDateSelected;
        public GameObject SalespersonViewsHome_GameObject_StartDateUnselected;
        public Button SalespersonViewsHome_Button_ResetStartDate;
        public TextMeshProUGUI SalespersonViewsHome_Label_SelectedStartDate;
        public Toggle SalespersonViewsHome_Toggle_SelectEndDate;
        public GameObject SalespersonViewsHome_GameObject_EndDateSelected;
        public GameObject SalespersonViewsHome_GameObject_EndDateUnselected;
        public Button SalespersonViewsHome_Button_ResetEndDate;
        public TextMeshProUGUI SalespersonViewsHome_Label_SelectedEndDate;
        public CalendarPicker SalespersonViewsHome_CalendarPicker;
        public RectTransform SalespersonViewsHome_CalendarPicker_RectTransform;

        /// <summary>
        /// Activity form with Today, Tomorrow and Select date toggles over one CalendarPicker.
        /// CheckOnOutsideClick appears here and on the invite-client, schedule-call,
        /// schedule-success and product-measurement views below.
        /// </summary>
        public Canvas SalespersonViewsCreateActivity_Canvas;
        public TMP_InputField SalespersonViewsCreateActivity_InputField_NameOfActivity;
        public TMP_Dropdown SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer;
        public Toggle SalespersonViewsCreateActivity_Toggle_Today;
        public Toggle SalespersonViewsCreateActivity_Toggle_Tomorrow;
        public Toggle SalespersonViewsCreateActivity_Toggle_SelectDate;
        public TMP_Text SalespersonViewsCreateActivity_Text_SelectedDateLabel;
        public CalendarPicker SalespersonViewsCreateActivity_CalendarPicker_Calendar;
        public Button SalespersonViewsCreateActivity_Button_CreateActivity;
        public Button SalespersonViewsCreateActivity_Button_Back;
        public RectTransform SalespersonViewsCreateActivity_Rect_ContentPanel;
        public CheckOnOutsideClick SalespersonViewsCreateActivity_OutSideClickChecker;

        /// <summary>
        /// Client list. Active and archived toggles share one customers scroller. Separate objects
        /// cover "no clients at all" and "no matching results". MovableElements is an
        /// inspector-filled array of RectTransforms, and the team view uses the same pattern.
        /// </summary>
        public Canvas SalespersonViewsClients_Canvas;
        public Button SalespersonViewsClients_Button_InviteClients;
        public Button SalespersonViewsClients_Button_Invitations;
        public CustomersListScroller.ScrollerController CustomersListScroller_Scroller_Controller;
        public Toggle SalespersonViewsClients_Toggle_ActiveClients;
        public Toggle SalespersonViewsClients_Toggle_ArchivedClients;
        public Button SalespersonViewsClients_Button_BackToAdmin;
        public RectTransform[] SalespersonViewsClients_Rect_MovableElements;
        public RectTransform SalespersonViewsClients_Rect_ContentRect;
        public GameObject SalespersonViewsClients_GameObject_NoClientsPanel;
        public GameObject SalespersonViewsClients_GameObject_NoClientsSubtitle;
        public GameObject SalespersonViewsClients_GameObject_NoResultsPanel;
        public Button SalespersonViewsClients_Button_NoClientsInviteButton;

        /// <summary>
        /// Project list for salespersonProjectsState, which Awake makes the parent of
        /// projectOverviewState. Active and archived toggles share one scroller, with separate
        /// empty and no-result panels.
        /// </summary>
        public Canvas SalespersonViewsProjects_Canvas;
        public Button SalespersonViewsProjects_Button_CreateNewProject;
        public GameObject SalespersonViewsProjects_NoProjectsPanel;
        public GameObject SalespersonViewsProjects_NoResultsPanel;
        public Toggle SalespersonViewsProjects_Toggle_ActiveProjects;
        public Toggle SalespersonViewsProjects_Toggle_ArchivedProjects;
        public ProjectListScroller.ScrollerController SalespersonViewsProjects_Scroller_Controller;

        /// <summary>
        /// Largest view group, for projectOverviewState. It has four tab toggles (measurements,
        /// contributors, photos and shared files), each with a counter label and a CanvasGroup for
        /// its content. It also has a dot-menu toggle that opens a panel with info, rename, archive
        /// and restore buttons.
        /// </summary>
        public Canvas ProjectOverviewCanvas;
        public Button ProjectOverviewButtonBack;
        public Button ProjectActionButton;
        public TextMeshProUGUI ProjectOverviewActionLabel;
        public Button ProjectOverviewCallViaAppButton;
        public RectTransform ProjectOverviewCallViaAppButtonRect;
        public Button ProjectOverviewGroupChatButton;
        public RectTransform ProjectOverviewGroupChatButtonRect;
        public Button ProjectOverviewModelsButton;
        public Button ProjectViewDocumentButton;
        public Toggle ProjectOverviewButtonDotMenu;
        public GameObject MenuPanel;
        public Button ProjectInfoButton;
        public Button ProjectRenameButton;
        public Button ProjectArchiveButton;
        public Button ProjectRestoreButton;
        public TextMeshProUGUI ProjectOverviewProjectNameLabel;
        public TextMeshProUGUI ProjectOverviewProjectProductCategoryNameLabel;
        public RectTransform YellowInfoPanel;
        public TextMeshProUGUI YellowInfoTitleLabel;
        public TextMeshProUGUI YellowInfoSubTitleLabel;
        public RectTransform GreenInfoPanel;
        public GameObject ProductCategoryPanel;
        public GameObject ProjectMeasurements_GameObject_PreferredModelPanel;
        public DownloadImageProgressBar ProductCategoryIcon;
        public DownloadImageProgressBar ProductModelIcon;
        public TextMeshProUGUI ProjectOverviewModelName;
        public TextMeshProUGUI ProjectOverviewSelectButtonLabel;
        public RectTransform ScrollPanelRect;
        public Toggle ProjectOverviewMeasurementToggle;
        public TextMeshProUGUI ProjectOverviewMeasurementsCounter;
        public CanvasGroup ProjectOverviewMainCanvasGroup;
        public Toggle ProjectOverviewContributorsToggle;
        public TextMeshProUGUI ProjectOverviewContributorsCounter;
        public Toggle ProjectOverviewPhotosToggle;
        public TextMeshProUGUI ProjectOverviewPhotosCounter;
        public Toggle ProjectOverviewFilesSharedToggle;
        public TextMeshProUGUI ProjectOverviewFilesCounter;
        public TextMeshProUGUI ProjectOverviewUnreadMessagesCounter;
        public CanvasGroup ProjectOverviewMeasurementCanvasGroup;
        public Button ProjectMeasurements_Button_AddMeasurement;
        public GameObject ProjectMeasurements_GameObject_NoMeasurementsPanel;
        public MeasurementsScrollerController ProjectMeasurements_ScrollerController;
        public CanvasGroup ProjectOverviewContributorsCanvasGroup;
        public Button ProjectContributors_Button_AddСontributor;
        public POContributorScrollerController ProjectContributors_ScrollerController;
        public CanvasGroup ProjectOverviewPhotosCanvasGroup;
        /// <summary>
        /// Photos and shared files each take their own FilePicker, scroller and empty panel, so the
        /// two tabs are configured independently.
        /// </summary>
        public FilePicker ProjectPhotos_FilePicker;
        public GameObject ProjectPhotos_NoPhotosPanel;
        public PhotoScrollerController ProjectPhotos_ScrollerController;
        public CanvasGroup ProjectOverviewSharedFilesCanvasGroup;
        public FilePicker ProjectSharedFiles_FilePicker;
        public GameObject ProjectSharedFiles_NoFilesPanel;
        public SharedFilesScrollerController ProjectSharedFiles_ScrollerController;

        /// <summary>
        /// Product list reached during project creation; it has its own back button and scroller.
        /// </summary>
        public Canvas SalespersonViewsProductsList_Canvas;
        public Button SalespersonViewsProductsList_Button_Back;
        public ProductListScroller.ScrollerController SalespersonViewsProductsList_Scroller_Controller;

        /// <summary>
        /// The name, CTA and contributor views that follow each carry Back, Next and Previous
        /// buttons. The contributor view adds Skip and a progress bar Image.
        /// </summary>
        public Canvas NameYourProject_Canvas;
        public Button NameYourProject_Button_Next;
        public Button NameYourProject_Button_Previous;
        public GameObject NameYourProject_ErrorMessage;
        public GameObject NameYourProject_ErrorOutline;
        public Button NameYourProject_Button_Back;
        public TMP_InputField NameYourProject_InputField_ProjectName;

        public Canvas SalespersonProjectSetCta_Canvas;
        public Button SalespersonProjectSetCta_BackButton;
        public Button SalespersonProjectSetCta_NextButton;
        public Button SalespersonProjectSetCta_PreviousButton;
        public ProjectDefaultCTAScrollerController SalespersonProjectSetCta_Scroller;

        public Canvas SalespersonProjectContributors_Canvas;
        public Button SalespersonProjectContributors_Button_Back;
        public Button SalespersonProjectContributors_Button_Skip;
        public Button SalespersonProjectContributors_Button_Next;
        public Button SalespersonProjectContributors_Button_Previous;
        public TMP_Text SalespersonProjectContributors_Label_None;
        public TMP_Text SalespersonProjectContributors_Label_Subtitle;
        public Image SalespersonProjectContributors_Image_Divider;
        public Image SalespersonProjectContributors_Image_ProgressBar;
        public ContributorScrollerController SalespersonProjectContributors_Scroller_Controller;

        /// <summary>
        /// Quoting view with three toggles, one each for uploading a document, requesting a
        /// signature and sending a message, plus a button for each action and for requesting more
        /// information or completing the request.
        /// </summary>
        public Canvas SalespersonProcessQuoting_Canvas;
        public TextMeshProUGUI SalespersonProcessQuoting_Label_ProjectName;
        public Button SalespersonProcessQuoting_Button_Back;
        public Toggle SalespersonProcessQuoting_Toggle_UploadDocument;
        public Toggle SalespersonProcessQuoting_Toggle_RequestSignature;
        public Toggle SalespersonProcessQuoting_Toggle_SendMessage;
        public Button SalespersonProcessQuoting_Button_RequestMoreInformation;
        public Button SalespersonProcessQuoting_Button_CompleteRequest;
        public Button SalespersonProcessQuoting_Button_UploadDocument;
        public Button SalespersonProcessQuoting_Button_RequestSignature;
        public Button SalespersonProcessQuoting_Button_SendMessage;

        /// <summary>
        /// Team list with add and invitations buttons, an empty label, a members scroller and a
        /// movable-elements array like the client list.
        /// </summary>
        public Canvas SalespersonViewsTeam_Canvas;
        public Button SalespersonViewsTeam_Button_AddTeamMember;
        public Button SalespersonViewsTeam_Button_Invitations;
        public GameObject SalespersonViewsTeam_GameObject_NoMembersLabel;
        public MembersListScroller.ScrollerController TeamListScroller_Scroller_Controller;
        public Button SalespersonViewsTeam_Button_BackToAdmin;
        public RectTransform[] SalespersonViewsTeam_Rect_MovableElements;
        public RectTransform SalespersonViewsTeam_Rect_Content;

        /// <summary>
        /// Client invite form. Besides the inputs, it has an Outline on the email input and a
        /// warning text, and closes through CheckOnOutsideClick.
        /// </summary>
        public Canvas salespersonViewsInviteNewClients_Canvas;
        public Button salespersonViewsInviteNewClients_Button_SendInvites;
        public Button salespersonViewsInviteNewClients_Button_Back;
        public TMP_InputField salespersonViewsInviteNewClients_InputField_Email;
        public TMP_InputField salespersonViewsInviteNewClients_InputField_Firstname;
        public TMP_InputField salespersonViewsInviteNewClients_InputField_Lastname;
        public TMP_InputField salespersonViewsInviteNewClients_InputField_Phone;
        public TMP_Dropdown salespersonViewsInviteNewClients_Dropdown_Phone;
        public Outline salespersonViewsInviteNewClients_Outline_Email;
        public TMP_Text salespersonViewsInviteNewClients_Text_Warning;
        public CheckOnOutsideClick salespersonViewsInviteNewClients_OutSideClickChecker;

        /// <summary>
        /// Call scheduling with a CalendarPicker and a time-slot toggle group whose type is written
        /// with its Aldalix namespace. A ListViewer holds the available times, and a label shows
        /// when none exist.
        /// </summary>
        public Canvas SalespersonScheduleCall_Canvas;
        public RectTransform SalespersonScheduleCall_RectTransform_Content;
        public Button SalespersonScheduleCall_Button_Back;
        public Button SalespersonScheduleCall_Button_Schedule;
        public CalendarPicker SalespersonScheduleCall_CalendarPicker_Calendar;
        public Aldalix.ToggleGroupExtension SalespersonScheduleCall_ToggleGroup_TimeSlots;
        public ListViewer SalespersonScheduleCall_ListViewer_AvailableTimes;
        public TMP_Text SalespersonScheduleCall_Label_NoAvailabilities;
        public CheckOnOutsideClick SalespersonScheduleCall_OutSideClickChecker;

        /// <summary>
        /// View for callState. Besides the main canvas, it has a minimized overlay canvas and a
        /// sharing-screen canvas. VideoSurfaces is a list, so the number of video tiles comes from
        /// the inspector. Annotation objects are created under the assigned parent from the
        /// assigned prefab.
        /// </summary>
        public Canvas SalespersonCall_Canvas;
        public List<VideoSurfaceHelper> SalespersonCall_VideoSurfaces;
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
        public Toggle SalespersonCall_Toggle_AudioControl;
        public Toggle SalespersonCall_Toggle_VideoControl;
        public Toggle SalespersonCall_Toggle_Menu;
        public Button SalespersonCall_Button_GoToHomeView;
        public ClickableRectTransform SalespersonCall_ClickableRectTransform_ShareScreenAnnotations;
        public ClickableRectTransform SalespersonCall_ClickableRectTransform_MenuClose;
        public GameObject SalespersonCall_Panel_Markit;
        public Button SalespersonCall_Button_CloseMarkit;
        public RectTransform SalespersonCall_RectTransform_Menu;
        public GameObject SalespersonCall_GameObject_AnnotationPrefab;
        public GameObject SalespersonCall_GameObject_AnnotationParent;
        public Canvas SalespersonCall_Canvas_SharingScreen;

        /// <summary>
        /// Confirmation shown after scheduling, with one button, one text and a
        /// CheckOnOutsideClick.
        /// </summary>
        public Canvas SalespersonScheduleToHome_Canvas;
        public Button SalespersonScheduleToHome_Button;
        public TMP_Text SalespersonScheduleToHome_Text;
        public CheckOnOutsideClick SalespersonScheduleToHome_OutSideClickChecker;

        /// <summary>
        /// Conversation list filtered by customer, team and project toggles, with separate empty
        /// and no-result objects.
        /// </summary>
        public Canvas SalespersonViewsChatList_Canvas;
        public GameObject SalespersonViewsChatList_GameObject_NoMessages;
        public GameObject SalespersonViewsChatList_GameObject_NoResults;
        public ConversationScrollerController salespersonViewsChatListConversationScrollerController;
        public Toggle SalespersonViewsChatList_Toggle_Customers;
        public Toggle SalespersonViewsChatList_Toggle_Team;
        public Toggle SalespersonViewsChatList_Toggle_Projects;

        /// <summary>
        /// One-to-one chat view. Client and team panels are separate objects within the same
        /// canvas.
        /// </summary>
        public Canvas SalespersonViewsChat_Canvas;
        public Button SalespersonViewsChat_Button_Back;
        public TMP_Text SalespersonViewsChat_CustomerName;
        public DesktopChatSystem SalespersonViewsChat_ChatSystem;
        public Button SalespersonViewsChat_CustomerProfile;
        public GameObject SalespersonViewsChat_ClientPanel;
        public GameObject SalespersonViewsChat_TeamPanel;

        /// <summary>
        /// Group chat view for projectGroupChatState, the last state constructed in Awake.
        /// </summary>
        public Canvas ProjectGroupChat_Canvas;
        public Button ProjectGroupChat_Button_Back;
        public TMP_Text ProjectGroupChat_ProjectName;
        public Button ProjectGroupChat_ProjectButton;
        public DesktopGroupChatSystem ProjectGroupChat_ChatSystem;

        /// <summary>
        /// Settings view for salespersonUserSettingsState. That state is the root of the admin
        /// chain set in Awake: adminsPanelState, then adminCompanySettingsState, then
        /// adminProjectOverviewCTASettings, each taking the one before as its parent.
        /// MovableButtons is an inspector-filled RectTransform array.
        /// </summary>
        public Canvas SalespersonViewsSettings_Canvas;
        public Button SalespersonViewsSettings_Button_ProfileInformation;
        public Button SalespersonViewsAdminSettings_Button_AdminsPanel;
        public Button SalespersonViewsAdminSettings_Button_Permissions;
        public Button SalespersonViewsSettings_Button_TermsOfUse;
        public Button SalespersonViewsSettings_Button_PrivacyPolicy;
        public Button SalespersonViewsSettings_Button_Logout;
        public RectTransform[] SalespersonViewsSettings_Rect_MovableButtons;

        /// <summary>
        /// Permission settings with a call-recording entry. Its detail view follows, with a toggle
        /// and separate allowed and not-allowed labels.
        /// </summary>
        public Canvas SalespersonPermissionSettings_Canvas;
        public Button SalespersonPermissionSettings_Button_Back;
        public Button SalespersonPermissionSettings_Button_CallRecording;

        public Canvas CallRecording_Canvas;
        public Button CallRecording_BackButton;
        public Button CallRecording_SaveButton;
        public Toggle CallRecording_AllowRecordToggle;
        public GameObject CallRecording_AllowedLabel;
        public GameObject CallRecording_NotAllowedLabel;

        /// <summary>
        /// Admin hub with buttons for customers, team members, products, settings and company name.
        /// It has count texts for each list and a logo DownloadImageProgressBar.
        /// </summary>
        public Canvas SalespersonViewsAdminPanel_Canvas;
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

        /// <summary>
        /// Company settings list. Each of its five settings pairs a button with a label that shows
        /// the current value.
        /// </summary>
        public Canvas AdminCompanySettings_Canvas;
        public Button AdminCompanySettings_BackButton;
        public Button AdminCompanySettings_HomeCTA_Button;
        public TextMeshProUGUI AdminCompanySettings_HomeCTA_Label;
        public Button AdminCompanySettings_ProjectCTA_Button;
        public TextMeshProUGUI AdminCompanySettings_ProjectCTA_Label;
        public Button AdminCompanySettings_AutoLogout_Button;
        public TextMeshProUGUI AdminCompanySettings_AutoLogout_Label;
        public Button AdminCompanySettings_OverdueActivities_Button;
        public TextMeshProUGUI AdminCompanySettings_OverdueActivities_Label;
        public Button AdminCompanySettings_CallSummary_Button;
        public TextMeshProUGUI AdminCompanySettings_CallSummary_Label;

        public Canvas AdminHomeScreenCTAState_Canvas;
        public Button AdminHomeScreenCTAState_BackButton;
        public Button AdminHomeScreenCTAState_SaveButton;
        public Toggle AdminHomeScreenCTAState_CallToggle;
        public Toggle AdminHomeScreenCTAState_ProjectToggle;

        public Canvas AdminCompanyProjectCTASettings_Canvas;
        public Button AdminCompanyProjectCTASettings_BackButton;
        public Button AdminCompanyProjectCTASettings_NextButton;
        public TextMeshProUGUI AdminCompanyProjectCTASettings_NextButtonLabel;
        public ProjectCTAScrollerController AdminCompanyProjectCTASettings_Scroller;

        public Canvas AdminCompanyProjectDefaultCTA_Canvas;
        public Button AdminCompanyProjectDefaultCTA_BackButton;
        public Button AdminCompanyProjectDefaultCTA_NextButton;
        public ProjectDefaultCTAScrollerController AdminCompanyProjectDefaultCTA_Scroller;

        /// <summary>
        /// Auto-logout options as four toggles: never, 15 minutes, 30 minutes and one hour. The
        /// overdue-activities view below uses four toggles for 12, 24, 48 and 72 hours.
        /// </summary>
        public Canvas AdminAutoLogoutSettings_Canvas;
        public Button AdminAutoLogoutSettings_BackButton;
        public Button AdminAutoLogoutSettings_SaveButton;
        public Toggle AdminAutoLogoutSettings_NeverToggle;
        public Toggle AdminAutoLogoutSettings_15MinToggle;
        public Toggle AdminAutoLogoutSettings_30MinToggle;
        public Toggle AdminAutoLogoutSettings_1HToggle;

        public Canvas AdminOverdueActivitiesSettings_Canvas;
        public Button AdminOverdueActivitiesSettings_BackButton;
        public Button AdminOverdueActivitiesSettings_SaveButton;
        public Toggle AdminOverdueActivitiesSettings_12HToggle;
        public Toggle AdminOverdueActivitiesSettings_24HToggle;
        public Toggle AdminOverdueActivitiesSettings_48HToggle;
        public Toggle AdminOverdueActivitiesSettings_72HToggle;

        /// <summary>
        /// Call-summary setting with one toggle and separate enabled and disabled label objects.
        /// </summary>
        public Canvas AdminCallSummaryCompanySettings_Canvas;
        public Button AdminCallSummaryCompanySettings_BackButton;
        public Button AdminCallSummaryCompanySettings_SaveButton;
        public Toggle AdminCallSummaryCompanySettings_EndbleToggle;
        public GameObject AdminCallSummaryCompanySettings_EnabledLabel;
        public GameObject AdminCallSummaryCompanySettings_DisabledLabel;

        public Canvas SalespersonViewsAdminProductsPanel_Canvas;
        public Button SalespersonViewsAdminProductsPanel_Button_Back;
        public Button SalespersonViewsAdminProductsPanel_Button_AddProduct;
        public TMP_Text SalespersonViewsAdminProductsPanel_Label_None;
        public AdminProductListScroller.ScrollerController AdminProductListScroller_Scroller_Controller;

        /// <summary>
        /// Product editor. A ListViewer holds measurements, and top, content and bottom
        /// RectTransforms are kept for layout. A toggle marks configuration as required, and
        /// separate error objects cover the name and the measurements.
        /// </summary>
        public Canvas SalespersonViewsAdminAddEditProductsPanel_Canvas;
        public Button SalespersonViewsAdminAddEditProductsPanel_Button_Back;
        public ScrollRect SalespersonViewsAdminAddEditProductsPanel_ScrollRect_Content;
        public Button SalespersonViewsAdminAddEditProductsPanel_Button_SaveButton;
        public Button SalespersonViewsAdminAddEditProductsPanel_Button_Delete;
        public TMP_Text SalespersonViewsAdminAddEditProductsPanel_Text_Title;
        public TMP_InputField SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName;
        public FilePicker SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon;
        public ListViewer SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements;
        public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_BottomPanel;
        public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_TopPanel;
        public RectTransform SalespersonViewsAdminAddEditProductsPanel_RectTransform_ContentPanel;
        public Button SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement;
        public Button SalespersonViewsAdminAddEditProductsPanel_Button_ManageModels;
        public Toggle SalespersonAdminAddEditProduct_Toggle_ConfigurationRequired;
        public TMP_Text SalespersonAdminAddEditProduct_Label_ManageModelsButton;
        public GameObject SalespersonAdminAddEditProduct_NameErrorPanel;
        public GameObject SalespersonAdminAddEditProduct_MeasurementErrorLabel;
        public TextMeshProUGUI SalespersonAdminAddEditProduct_MeasurementsTitle;

        /// <summary>
        /// Measurement editor. It has three option toggles and three default toggles (free style,
        /// vertical, horizontal), plus an error message and an error outline, and closes through
        /// CheckOnOutsideClick.
        /// </summary>
        public DesktopProductsMeasurementPanel SalespersonViewsAdminProductMeasurement_Popup;
        public Canvas SalespersonViewsAdminProductMeasurementPanel_Canvas;
        public Button SalespersonViewsAdminProductMeasurementPanel_Button_Back;
        public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName;
        public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_Description;
        public TMP_InputField SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link;
        public FilePicker SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon;
        public Button SalespersonViewsAdminProductMeasurementPanel_Button_Save;
        public TextMeshProUGUI SalespersonViewsAdminProductMeasurementPanel_Text_Limits;
        public RectTransform SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel;
        public GameObject SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultVertical;
        public Toggle SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultHorizontal;
        public TextMeshProUGUI SalespersonViewsAdminProductMeasurementPanel_Title;
        public TextMeshProUGUI SalespersonViewsAdminProductMeasurementPanel_ErrorMessage;
        public GameObject SalespersonViewsAdminProductMeasurementPanel_ErrorOutline;
        public CheckOnOutsideClick SalespersonViewsAdminProductMeasurementPanel_CheckOnOutsideClick;

        /// <summary>
        /// Model management panel with back, save and add buttons and an
        /// AdminModelScrollerController.
        /// </summary>
        public DesktopProductModelManagementPanel SalespersonViewsAdminProductModels_Panel;
        public Canvas SalespersonViewsAdminProductModels_Canvas;
        public Button SalespersonViewsAdminProductModels_Button_Back;
        public Button SalespersonViewsAdminProductModels_Button_Save;
        public Button SalespersonViewsAdminProductModels_Button_AddModel;
        public AdminModelScrollerController SalespersonViewsAdminProductModels_ScrollerController;

        public Canvas SalespersonViewsAdminAddCompanyNamePanel_Canvas;
        public Button SalespersonViewsAdminAddCompanyNamePanel_Button_Back;
        public Button SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges;
        public TMP_InputField SalespersonViewsAdminAddCompanyNamePanel_Input_Name;
        public FilePicker SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon;

        /// <summary>
        /// Own profile view. Each editable item has a button and a label showing its current value,
        /// and the delete-account area is a RectTransform.
        /// </summary>
        public Canvas SalespersonViewsProfileInformation_Canvas;
        public Button SalespersonViewsProfileInformation_Button_Back;
        public Button SalespersonViewsProfileInformation_Button_ChangeInformation;
        public TMP_Text SalespersonViewsProfileInformation_Text_ChangeInformationLabel;
        public Button SalespersonViewsProfileInformation_ChangeCompany_Button;
        public TMP_Text SalespersonViewsProfileInformation_Text_CompanyName;
        public Button SalespersonViewsProfileInformation_Button_TitleInfo;
        public TMP_Text SalespersonViewsProfileInformation_Text_TitleInfoLabel;
        public Button SalespersonViewsProfileInformation_Button_ChangeEmail;
        public TMP_Text SalespersonViewsProfileInformation_Text_ChangeEmailLabel;
        public Button SalespersonViewsProfileInformation_Button_ChangeTimezone;
        public TMP_Text SalespersonViewsProfileInformation_Text_ChangeTimeZoneValue;
        public Button SalespersonViewsProfileInformation_Button_ChangePhoneNumber;
        public TMP_Text SalespersonViewsProfileInformation_Text_ChangePhoneLabel;
        public Button SalespersonViewsProfileInformation_Button_ChangeAvailability;
        public TMP_Text SalespersonViewsProfileInformation_Text_ChangeAvailabilityLabel;
        public Button SalespersonViewsProfileInformation_Button_ChangePassword;
        public Button SalespersonViewsProfileInformation_Button_ArchiveAccount;
        public Button SalespersonViewsProfileInformation_ArchiveProfile_Button;
        public RectTransform SalespersonViewsProfileInformation_DeleteAccount_Rect;
        public FilePicker SalespersonViewsProfileInformation_FilePicker_Avatar;

        /// <summary>
        /// Client profile with three tabs, general information, projects and shared files, each
        /// with its own content object. Projects and files also have empty labels, and archive and
        /// restore are separate buttons.
        /// </summary>
        public Canvas SalespersonViewsClientsProfileInformation_Canvas;
        public TMP_Text SalespersonViewsClients_Text_CustomerEmail;
        public TMP_Text SalespersonViewsClients_Text_CustomerPhoneNumber;
        public TMP_Text SalespersonViewsClients_Text_ProjectCount;
        public TMP_Text SalespersonViewsClients_Text_FilesCount;
        public TMP_Text SalespersonViewsClients_Text_ClientName;
        public Toggle SalespersonViewsClients_Toggle_GeneralInformation;
        public Toggle SalespersonViewsClients_Toggle_Projects;
        public Toggle SalespersonViewsClients_Toggle_FilesShared;
        public Button SalespersonViewsClients_Button_SendEmail;
        public Button SalespersonViewsClients_Button_GoToChat;
        public Button SalespersonViewsClients_Button_CallViaApp;
        public ConfirmationPopup SalespersonViewsClients_ConfirmationPopup_CallRequest;
        public Button SalespersonViewsClients_Button_Back;
        public Button SalespersonViewsClients_Button_Archive;
        public Button SalespersonViewsClients_Button_Restore;
        public SharedFilesScrollerController SalespersonViewsCustomerFiles_Scroller_Controller;
        public SalespersonClientProjectsScroller.ScrollerController SalespersonClientProjectsScroller_Scroller_Controller;
        public GameObject SalespersonViewsClients_GameObject_GeneralInfo;
        public GameObject SalespersonViewsClients_GameObject_Projects;
        public GameObject SalespersonViewsClients_GameObject_Files;
        public Button SalespersonViewsClients_Button_AssignedPerson;
        public TMP_Text SalespersonViewsClients_Text_AssignedPerson;
        public GameObject SalespersonViewsClients_GameObject_NoFilesLabel;
        public GameObject SalespersonViewsClients_GameObject_NoProjectsLabel;

        public Canvas SalespersonViewsAdminTeamMembersProfileInformation_Canvas;
        public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonName;
        public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail;
        public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonPhoneNumber;
        public TMP_Text SalespersonViewsAdminTeamMembersProfileInformation_Text_UserType;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Back;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Email;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive;
        public Button SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore;

        /// <summary>
        /// Reassignment view showing the customer name above an AssignedScrollerController list.
        /// </summary>
        public Canvas SalespersonViewsAdminChangeAssignedTeamMember_Canvas;
        public Button SalespersonViewsAdminChangeAssignedTeamMember_Button_Back;
        public Button SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges;
        public TMP_Text SalespersonViewsAdminChangeAssignedTeamMember_Text_CustomerName;
        public AssignedScrollerController SalespersonViewsAdminChangeAssignedTeamMember_ScrollerController;

        public Canvas SalespersonViewsSendQuote_Canvas;
        public Button SalespersonViewsSendQuote_Button_Back;
        public TMP_Text SalespersonViewsSendQuote_Text_ProductName;
        public TMP_Text SalespersonViewsSendQuote_Text_ProjectName;
        public Button SalespersonViewsSendQuote_Button_SendToClient;
        public FilePicker SalespersonViewsSendQuote_FilePicker;

        /// <summary>
        /// Request-more-information view. A counter label sits next to the input, and separate
        /// error message and outline objects show validation.
        /// </summary>
        public Canvas SalespersonRequestMoreInformation_Canvas;
        public Button SalespersonRequestMoreInformation_Button_Back;
        public Button SalespersonRequestMoreInformation_Button_RequestMoreInformation;
        public TMP_InputField SalespersonRequestMoreInformation_InputField;
        public TextMeshProUGUI SalespersonRequestMoreInformation_Label_ProjectName;
        public TextMeshProUGUI SalespersonRequestMoreInformation_Label_Counter;
        public GameObject SalespersonRequestMoreInformation_GameObject_ErrorMessage;
        public GameObject SalespersonRequestMoreInformation_GameObject_Outline;

        /// <summary>
        /// Privacy policy and terms of use each have two canvases. This matches Awake, which builds
        /// a state and a separate panel state for each of them.
        /// </summary>
        public Canvas SalespersonViewsPrivacyPolicy_Canvas;
        public Canvas SalespersonViewsPrivacyPolicyPanel_Canvas;
        public Button SalespersonViewsPrivacyPolicyPanel_BackButton;

        public Canvas SalespersonViewsTermsOfUse_Canvas;
        public Canvas SalespersonViewsTermsOfUsePanel_Canvas;
        public Button SalespersonViewsTermsOfUsePanel_BackButton;

        public Canvas SalespersonViewsChangeTimezone_Canvas;
        public Button SalespersonViewsChangeTimezone_Button_Back;
        public TimeZoneController SalespersonViewsChangeTimezone_ScrollController;
        public Button SalespersonViewsChangeTimezone_Button_SaveChanges;

        /// <summary>
        /// Schedule editor. Its per-day controls are the four inspector-filled lists declared after
        /// Awake.
        /// </summary>
        public Canvas SalespersonViewsEditSchedule_Canvas;
        public Button SalespersonViewsEditSchedule_Button_Back;
        public TMP_InputField SalespersonViewsEditSchedule_InputField_Description;
        public Button SalespersonViewsEditSchedule_Button_MainAction;
        public TMP_Text SalespersonViewsEditSchedule_Label_MainAction;
        public TMP_Text SalespersonViewsEditSchedule_Label_Title;
        public Button SalespersonViewsEditSchedule_Button_SetDefault;
        public RectTransform SalespersonViewsEditSchedule_RectTransform_Content;

        public Canvas SalespersonViewsAvailability_Canvas;
        public Button SalespersonViewsAvailability_Button_Back;
        public Button SalespersonViewsAvailability_Button_AddSchedule;
        public Button SalespersonViewsAvailability_Button_Save;
        public AvailabilityScrollerController SalespersonViewsAvailability_Scroller_Controller;

        public Canvas SalespersonViewsInvitations_Canvas;
        public Button SalespersonViewsInvitations_Button_Back;
        public TMP_Text SalespersonViewsInvitations_Label_Subtitle;
        public TMP_Text SalespersonViewsInvitations_Label_NoInvitations;
        public InvitationsListScroller.ScrollerController InvitationsListScroller_Scroller_Controller;

        public Canvas SalespersonViewsDeleteConfirmation_Canvas;
        public Button SalespersonViewsDeleteConfirmation_Button_Back;
        public Button SalespersonViewsDeleteConfirmation_Button_Delete;
        public Button SalespersonViewsDeleteConfirmation_Button_Cancel;
        #endregion

        /// <summary>
        /// State objects created in Awake, so they are null until it runs. HideInInspector only
        /// keeps them out of the inspector and does not stop them being public.
        /// </summary>
        [HideInInspector] public DesktopLoadingState loadingState;

        [HideInInspector] public DesktopHomeState homeState;
        [HideInInspector] public DesktopSelectCompanyState selectCompanyState;
        [HideInInspector] public DesktopLoginStep2State loginStep2State;
        [HideInInspector] public DesktopLoginStep2LinkState loginStep2LinkState;
        [HideInInspector] public DesktopForgotPasswordState forgotPasswordState;
        [HideInInspector] public DesktopSetPassword setPasswordState;
        [HideInInspector] public DesktopAdminRegisterState salespersonAdminRegisterState;
        [HideInInspector] public DesktopTermsOfUseState salespersonTermsOfUseState;
        [HideInInspector] public DesktopTermsOfUsePanelState salespersonTermsOfUsePanelState;
        [HideInInspector] public DesktopPrivacyPolicyState salespersonPrivacyPolicyState;
        [HideInInspector] public DesktopPrivacyPolicyPanelState salespersonPrivacyPolicyPanelState;
        [HideInInspector] public DesktopEmailVerificationState emailVerificationState;
        [HideInInspector] public DesktopAdminPersonalInformationState salespersonAdminPersonalInformationState;
        [HideInInspector] public DesktopUserPersonalInformationState userPersonalInformationState;
        [HideInInspector] public DesktopSendInvitesState sendInvitesState;
        [HideInInspector] public DesktopSalespersonHomeState salespersonHomeState;
        [HideInInspector] public DesktopSalespersonCreateActivityPanel salespersonCreateActivityPanel;
        [HideInInspector] public DesktopSalespersonScheduleCallPanel salespersonSchedulePanel;
        [HideInInspector] public DesktopScheduleSuccessPanel scheduleSuccessPanel;
        [HideInInspector] public DesktopProjectOverviewState projectOverviewState;
        [HideInInspector] public DesktopRequestMoreInformationState salespersonRequestMoreInformationState;
        [HideInInspector] public DesktopSendQuotePanel salespersonSendQuoteState;
        [HideInInspector] public DesktopSalespersonClientsState salespersonClientsState;
        [HideInInspector] public DesktopInviteClientPanel salespersonInviteClientState;
        [HideInInspector] public DesktopInvitationsState salespersonInvitationsState;
        [HideInInspector] public DesktopClientProfileState salespersonClientProfileState;
        [HideInInspector] public DesktopTeamState salespersonTeamState;
        [HideInInspector] public DesktopSalespersonProjectsState salespersonProjectsState;
        [HideInInspector] public DesktopSalespersonProductsListState salespersonProductsListState;
        [HideInInspector] public DesktopNameYourProjectState nameYourProjectState;
        [HideInInspector] public DesktopProjectSetCtaState salespersonProjectSetCtaState;
        [HideInInspector] public DesktopProjectContributorsState salespersonProjectContributorsState;
        [HideInInspector] public DesktopProcessQuotingState salespersonProcessQuotingState;
        [HideInInspector] public DesktopAdminTeamProfileState salespersonAdminTeamMembersProfileState;
        [HideInInspector] public DesktopAdminInviteMembersState sendInvitesEmailListState;
        [HideInInspector] public DesktopChatListState salespersonChatListState;
        [HideInInspector] public DesktopChatState salespersonChatState;        
        [HideInInspector] public DesktopProjectGroupChatState projectGroupChatState;
        [HideInInspector] public DesktopSettingsState salespersonUserSettingsState;
        [HideInInspector] public DesktopCallState callState;
        [HideInInspector] public SendInvitesGoToHomepageDesktop sendInvitesGoToHomepage;

        //Salesperson - Personal Profile
        [HideInInspector] public DesktopSalespersonProfileInformation salespersonProfileInformation;
        [HideInInspector] public DesktopDeleteAccountConfirmationState salespersonDeleteAccountConfirmationState;
        [HideInInspector] public DesktopArchivedNotificationState archivedNotificationState;
        [HideInInspector] public DesktopCustomerRestrictionNotificationState customerRestrictionNotificationState;
        [HideInInspector] public DesktopChangeTimezone salespersonChangeTimezone;
        [HideInInspector] public DesktopSalespersonAvailabilityState salespersonAvailabilityState;
        [HideInInspector] public DesktopEditAvailabilityScheduleState salespersonEditAvailabilityScheduleState;        

        //Salesperson - Admin Settings
        [HideInInspector] public DesktopAdminsPanelState adminsPanelState;
        [HideInInspector] public DesktopPermissionsState permissionsState;
        [HideInInspector] public DesktopCallRecordingSettingsState callRecordingSettingsState;
        [HideInInspector] public DesktopCompanySettingsState adminCompanySettingsState;
        [HideInInspector] public DesktopAdminHomeScreenCTAState adminCompanyHomeCtaState;
        [HideInInspector] public DesktopAdminProjectOverviewCTASettingsState adminProjectOverviewCTASettings;
        [HideInInspector] public DesktopAdminProjectOverviewDefaultCTAState adminProjectOverviewDefaultCTA;
        [HideInInspector] public DesktopAdminAutoLogoutSettingsState adminAutoLogoutSettingsState;
        [HideInInspector] public DesktopAdminOverdueActivitiesSettingsState adminOverdueActivitiesSettingsState;
        [HideInInspector] public DesktopAdminCallSummaryCompanySettingsState adminCallSummarySettingsState;
        [HideInInspector] public DesktopAdminAddEditCompanyNameState salespersonAdminAddEditCompanyNameState;
        
        [HideInInspector] public DesktopAdminChangeAssignedTeamMemberState salespersonAdminChangeAssignedTeamMemberState;

        [HideInInspector] public DesktopAdminProductsState salespersonAdminProductsState;
        [HideInInspector] public DesktopAdminAddEditProductsState salespersonAdminAddEditProductsState;

        [HideInInspector] public SalespersonAdminMembersState salespersonAdminMembersState;
        
        /// <summary>
        /// Singleton handle set in Awake to the first instance. The setter is private, so only this
        /// class can change it.
        /// </summary>
        public static DesktopStateMachine Instance { get; private set; }
        
        /// <summary>
        /// Settles the singleton, constructs each state with this machine as its argument, then
        /// links parents. GetInitialState returns loadingState, which is only assigned here.
        /// </summary>
        private void Awake()
        {
            // A second instance in the scene has its GameObject destroyed, while the first keeps
            // the Instance reference.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }          

            // Construction order does not matter here, because no constructor call below takes
            // another state as an argument.
            loadingState = new DesktopLoadingState(this);
            homeState = new DesktopHomeState(this);
            loginStep2State = new DesktopLoginStep2State(this);
            loginStep2LinkState = new DesktopLoginStep2LinkState(this);
            selectCompanyState = new DesktopSelectCompanyState(this);
            forgotPasswordState = new DesktopForgotPasswordState(this);
            setPasswordState = new DesktopSetPassword(this);
            salespersonAdminRegisterState = new DesktopAdminRegisterState(this);
            salespersonTermsOfUseState = new DesktopTermsOfUseState(this);
            salespersonTermsOfUsePanelState = new DesktopTermsOfUsePanelState(this);
            salespersonPrivacyPolicyState = new DesktopPrivacyPolicyState(this);
            salespersonPrivacyPolicyPanelState = new DesktopPrivacyPolicyPanelState(this);
            emailVerificationState = new DesktopEmailVerificationState(this);
            salespersonAdminPersonalInformationState = new DesktopAdminPersonalInformationState(this);
            userPersonalInformationState = new DesktopUserPersonalInformationState(this);
            sendInvitesState = new DesktopSendInvitesState(this);
            salespersonHomeState = new DesktopSalespersonHomeState(this);
            salespersonCreateActivityPanel = new DesktopSalespersonCreateActivityPanel(this);
            salespersonSchedulePanel = new DesktopSalespersonScheduleCallPanel(this);
            scheduleSuccessPanel = new DesktopScheduleSuccessPanel(this);
            projectOverviewState = new DesktopProjectOverviewState(this);
            salespersonRequestMoreInformationState = new DesktopRequestMoreInformationState(this);
            salespersonSendQuoteState = new DesktopSendQuotePanel(this);
            salespersonClientsState = new DesktopSalespersonClientsState(this);
            salespersonInviteClientState = new DesktopInviteClientPanel(this);
            salespersonInvitationsState = new DesktopInvitationsState(this);
            salespersonClientProfileState = new DesktopClientProfileState(this);
            salespersonTeamState = new DesktopTeamState(this);
            salespersonProjectsState = new DesktopSalespersonProjectsState(this);
            salespersonProcessQuotingState = new DesktopProcessQuotingState(this);
            salespersonProductsListState = new DesktopSalespersonProductsListState(this);
            nameYourProjectState = new DesktopNameYourProjectState(this);
            salespersonProjectSetCtaState = new DesktopProjectSetCtaState(this);
            salespersonProjectContributorsState = new DesktopProjectContributorsState(this);
            salespersonAdminTeamMembersProfileState = new DesktopAdminTeamProfileState(this);
            sendInvitesEmailListState = new DesktopAdminInviteMembersState(this);
            salespersonChatListState = new DesktopChatListState(this);
            salespersonChatState = new DesktopChatState(this);
            salespersonUserSettingsState = new DesktopSettingsState(this);
            callState = new DesktopCallState(this);
            sendInvitesGoToHomepage = new SendInvitesGoToHomepageDesktop(this);
            salespersonProfileInformation = new DesktopSalespersonProfileInformation(this);
            salespersonDeleteAccountConfirmationState = new DesktopDeleteAccountConfirmationState(this);
            archivedNotificationState = new DesktopArchivedNotificationState(this);
            customerRestrictionNotificationState = new DesktopCustomerRestrictionNotificationState(this);
            salespersonChangeTimezone = new DesktopChangeTimezone(this);
            salespersonAvailabilityState = new DesktopSalespersonAvailabilityState(this);
            salespersonEditAvailabilityScheduleState = new DesktopEditAvailabilityScheduleState(this);
            permissionsState = new DesktopPermissionsState(this);
            callRecordingSettingsState = new DesktopCallRecordingSettingsState(this);
            adminsPanelState = new DesktopAdminsPanelState(this);
            adminCompanySettingsState = new DesktopCompanySettingsState(this);
            adminCompanyHomeCtaState = new DesktopAdminHomeScreenCTAState(this);
            adminProjectOverviewCTASettings = new DesktopAdminProjectOverviewCTASettingsState(this);
            adminProjectOverviewDefaultCTA = new DesktopAdminProjectOverviewDefaultCTAState(this);
            adminAutoLogoutSettingsState = new DesktopAdminAutoLogoutSettingsState(this);
            adminOverdueActivitiesSettingsState = new DesktopAdminOverdueActivitiesSettingsState(this);
            adminCallSummarySettingsState = new DesktopAdminCallSummaryCompanySettingsState(this);
            salespersonAdminAddEditCompanyNameState = new DesktopAdminAddEditCompanyNameState(this);            
            salespersonAdminChangeAssignedTeamMemberState = new DesktopAdminChangeAssignedTeamMemberState(this);
            salespersonAdminProductsState = new DesktopAdminProductsState(this);
            salespersonAdminAddEditProductsState = new DesktopAdminAddEditProductsState(this);
            projectGroupChatState = new DesktopProjectGroupChatState(this);

            // Parents are linked only after the constructors above have run. For example,
            // adminProjectOverviewCTASettings has parent adminCompanySettingsState, whose parent
            // is adminsPanelState, whose parent is salespersonUserSettingsState: three levels
            // above the CTA settings state.
            loginStep2State.parent = homeState;
            selectCompanyState.parent = loginStep2State;
            forgotPasswordState.parent = loginStep2State;
            salespersonAdminRegisterState.parent = homeState;
            projectOverviewState.parent = salespersonProjectsState;
            salespersonAdminTeamMembersProfileState.parent = salespersonAdminMembersState;
            adminProjectOverviewCTASettings.parent = adminCompanySettingsState;
            adminCompanySettingsState.parent = adminsPanelState;
            adminsPanelState.parent = salespersonUserSettingsState;
        }

        /// <summary>
        /// Four per-day lists for the schedule editor, all filled in the inspector. The
        /// initializers give empty lists rather than null when nothing is assigned.
        /// </summary>
        public List<GameObject> SalespersonViewsEditSchedule_Panel_Days = new List<GameObject>();

        public List<Toggle> SalespersonViewsEditSchedule_Toggle_DayEnabled = new List<Toggle>();

        public List<GameObject> SalespersonViewsEditSchedule_Panel_DisabledDays = new List<GameObject>();

        public List<ListViewer> SalespersonViewsEditSchedule_ListViewer_DayTimeslots = new List<ListViewer>();

        /// <summary>
        /// Called by the StateMachine base to pick the starting state. It returns whatever Awake
        /// stored in loadingState, so it returns null if called before Awake.
        /// </summary>
        protected override State GetInitialState()
        {
            return loadingState;
        }

        /// <summary>
        /// Writes the state history to the Unity console, one line per state as an index, a dash
        /// and the state's name.
        /// </summary>
        public void ShowHistoryInLogs()
        {
            Stack<State> stackHistory = GetHistory();
            Debug.Log("===>History<===");
            int index = 0;
            // Enumerating a Stack yields the most recently pushed item first. If A then B were
            // pushed, the log reads 0-B and then 1-A.
            foreach (State state in stackHistory)
            {
                Debug.Log(index.ToString() + "-" + state.name);
                index++;
            }
        }

        /// <summary>
        /// Decides where a signed-in user lands. Email verification comes first, then the password,
        /// then personal information; each failed check changes state and returns. Example:
        /// verified email, HasSetPassword false, check left on: the user goes to setPasswordState
        /// and nothing after it runs. Passing false for either flag skips that check, but the
        /// personal-information check always runs.
        /// </summary>
        public void GoToHomeState(bool checkIfEmailIsVerified = true, bool checkIfPasswordWasSet = true)
        {
            // FirebaseUser is the Firebase Auth user, so IsEmailVerified reflects the auth account
            // rather than the app's User record.
            if (checkIfEmailIsVerified && !AuthManager.FirebaseUser.IsEmailVerified)
            {
                ChangeState(emailVerificationState);
                return;
            }

            if (checkIfPasswordWasSet && !AuthManager.User.HasSetPassword)
            {
                ChangeState(setPasswordState);
                return;
            }

            // Customers, and non-customers with the Regular role, go to
            // userPersonalInformationState; Admin goes to the admin information state. A role
            // matching neither case changes no state, and the method still returns without
            // checking profiles.
            if (!AuthManager.User.HasRequiredPersonalInformation)
            {
                if(AuthManager.User.UserType == User.UserTypes.Customer)
                {
                    ChangeState(userPersonalInformationState);
                    return;
                }
                else
                {
                    switch (AuthManager.User.UserRole)
                    {
                        case User.UserRoles.Regular:
                            {
                                ChangeState(userPersonalInformationState);
                                break;
                            }
                        case User.UserRoles.Admin:
                            {
                                ChangeState(salespersonAdminPersonalInformationState);
                                break;
                            }
                    }                    
                }                
                return;
            }            

            // Reached only when all three checks pass or were skipped by the caller.
            CheckProfiles();

        }

        /// <summary>
        /// Loads the main user record and makes sure it has profiles and a FirebaseUserId before
        /// choosing a start state. Each path either saves and then calls ChooseStartState, or calls
        /// it directly. Every load or save failure goes to OnFailure.
        /// </summary>
        private void CheckProfiles()
        {
            bool lostFirebaseId = false;
            // lostFirebaseId remembers that the signed-in record had no FirebaseUserId. In that
            // case its own Id stands in for the lookup, and the repair is saved later.
            if (string.IsNullOrEmpty(AuthManager.User.FirebaseUserId))
            {
                // Only changes the in-memory AuthManager.User; nothing is written to the database
                // here.
                AuthManager.User.FirebaseUserId = AuthManager.User.Id;
                lostFirebaseId = true;
            }

            // This User is built only to carry the id for the lookup. The loaded record arrives as
            // mainUser in the callback, and dummyUser is reused below for the profile query.
            User dummyUser = new User(AuthManager.User.FirebaseUserId);
            StartCoroutine(dummyUser.GetWithTask(mainUser => {                

                // An empty UserProfiles dictionary means the record has no profiles yet, so they
                // are collected before choosing a start state.
                if(mainUser.UserProfiles.Count < 1)
                {
                    //Get user profiles and build from there
                    StartCoroutine(dummyUser.GetAllWithTask(users => {
                        foreach (User user in users)
                        {
                            mainUser.AddNewProfile(user);
                        }

                        // The id repair goes into the same save as the new profiles, so a single
                        // write covers both.
                        if (lostFirebaseId)
                        {
                            mainUser.FirebaseUserId = mainUser.Id;
                        }
                        // ChooseStartState runs only after the save succeeds. A failed save leaves
                        // the user on homeState with the error popup.
                        mainUser.AddOrUpdateDb(
                            onSuccess: () => {
                                ChooseStartState(mainUser);

                            },
                            onFailure: OnFailure
                            );
                    }
                    , email: AuthManager.User.Email)); 
                }
                else
                {
                    // Profiles already exist, so a save is needed only when the FirebaseUserId had
                    // to be filled in.
                    if (lostFirebaseId)
                    {
                        mainUser.FirebaseUserId = mainUser.Id;
                        mainUser.AddOrUpdateDb(
                            onSuccess: () => {
                                ChooseStartState(mainUser);

                            },
                            onFailure: OnFailure
                            );
                    }
                    else
                    {
                        // Nothing changed, so no write is made and the start state is chosen
                        // straight away.
                        ChooseStartState(mainUser);
                    }                    
                }                
            }, onFailure: OnFailure));            
        }

        /// <summary>
        /// Chooses the start state from the account's profiles. With no Salesperson profile, the
        /// user sees the restriction notice. With exactly one, that profile's user is loaded, made
        /// the current user, and sent through InitialChecks to salesperson home. With two or more,
        /// company selection opens. Example: one Customer and one Salesperson profile gives a
        /// single match, so that salesperson is loaded.
        /// </summary>
        private void ChooseStartState(User mainUser)
        {
            if (!CheckTypeInProfiles(mainUser.UserProfiles, User.UserTypes.Salesperson))
            {
                ChangeState(customerRestrictionNotificationState);
                return;
            }

            // Keeps only the Salesperson entries; their dictionary keys are not used afterwards.
            List<KeyValuePair<string, UserProfile>> SalespersonTypeProfiles = mainUser.UserProfiles.Where(kvp => kvp.Value.UserType == User.UserTypes.Salesperson).ToList();

            // The check above guarantees at least one entry, so fewer than two means exactly one
            // and index 0 exists.
            if (SalespersonTypeProfiles.Count < 2)
            {
                User salesperson = new User(SalespersonTypeProfiles[0].Value.ProfileId);
                StartCoroutine(salesperson.GetWithTask(salesperson => {
                    // SetUser replaces the current user with the loaded salesperson profile before
                    // InitialChecks reads AuthManager.User.IsArchived.
                    AuthManager.SetUser(salesperson);

                    // Salesperson home is entered only through InitialChecks' success callback, so
                    // an archived profile never reaches it.
                    InitialChecks(onSuccess: () => ChangeState(salespersonHomeState));

                }, onFailure: OnFailure));
            }
            else
            {
                // Passes one false value through ChangeState's argument array; selectCompanyState
                // decides what it means.
                ChangeState(selectCompanyState, new object[] { false });
            }            
        }

        /// <summary>
        /// Returns true at the first profile whose UserType matches, and false for an empty
        /// dictionary or no match. Same result as calling Any with that condition.
        /// </summary>
        private bool CheckTypeInProfiles(Dictionary<string, UserProfile> profiles, User.UserTypes userType)
        {
            foreach (KeyValuePair<string, UserProfile> profile in profiles)
            {
                if(profile.Value.UserType == userType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Public gate before entering salesperson home. An archived user is sent to the archived
        /// notice, and onSuccess is dropped. Otherwise onSuccess is handed to the messaging
        /// manager's setup.
        /// </summary>
        public void InitialChecks(System.Action onSuccess)
        {
            if (AuthManager.User.IsArchived)
            {
                // Resets run before the notice, so home state, side menu company info and
                // auto-logout settings are reset before the archived screen appears.
                ResetHomeStates();
                ChangeState(archivedNotificationState);
                return;
            }

            FirebaseCloudMessagingManager?.SetupFirebaseMessaging(onSuccess);
        }

        /// <summary>
        /// Resets three separate objects in a fixed order: the home state, the side menu's company
        /// info, then the auto-logout settings. None is checked for null, so all three references
        /// must be set.
        /// </summary>
        public void ResetHomeStates()
        {
            salespersonHomeState.ResetState();
            SideMenu.ResetCompanyInfo();
            AutoLogoutManager.ResetSettings();
        }

        /// <summary>
        /// Switches the MainPanel GameObject on or off; it does not change the current state.
        /// </summary>
        public void ShowMainPanel(bool show)
        {
            MainPanel.SetActive(show);
        }        

        /// <summary>
        /// Shared failure callback for every load and save in CheckProfiles and ChooseStartState.
        /// It shows the message in the error popup, logs it as an error, and returns the user to
        /// homeState, so any failed step restarts from the home view.
        /// </summary>
        private void OnFailure(string message)
        {
            Popup_ErrorMessagePopup.Display(message, 3);
            Debug.LogError(message);
            ChangeState(homeState);
        }
    }
}
