/*
 * Shows an admin a customer's profile: name, email, phone, the number of projects and of shared
 * files, and the assigned salesperson. Loading is a chain of callbacks. The customer is fetched
 * first, then four queries for files and projects run together, then one file query runs per found
 * project, and only after those finish is the assigned salesperson fetched and the screen drawn.
 * Several callbacks fill the projects and sharedFiles lists in turn, and
 * _failedToGetProjectsAndFiles records whether any of those queries failed. Buttons open related
 * screens with the customer's id or hand the email or phone number to the system.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;
using Aldalix;
using B83.Unity.Attributes;
using static UnityEngine.InputSystem.Controls.AxisControl;
using static UnityEngine.Rendering.DebugUI;

public class SalespersonAdminClientsProfileState : State
{
    private AppStateMachine _sm;

    private User salesperson;
    private User customer;
    private string customerId;

    private List<Project> projects = new();
    private List<SharedFile> sharedFiles = new();

    /// <summary>
    /// Any failing project or file query sets this flag. It is read once every query has finished,
    /// so a single failure sends the user back.
    /// </summary>
    private bool _failedToGetProjectsAndFiles = false;


    public SalespersonAdminClientsProfileState(AppStateMachine stateMachine) : base("SalespersonAdminClientsProfileState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        customerId = parameters[0].ToString();
        // Reset on each entry so that a failure from an earlier visit does not send this visit
        // back.
        _failedToGetProjectsAndFiles = false;

        _sm.SalespersonViewsAdminClientsProfileInformation_Canvas.enabled = true;
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_Projects.onClick.AddListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_FilesShared.onClick.AddListener(OnButtonFilesSharedClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_AssignedTeamMember.onClick.AddListener(OnButtonAssignedTeamMemberClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_SendEmail.onClick.AddListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_SendTextMessage.onClick.AddListener(OnButtonSendMessageTextClicked);



        // The scrollbar is reset to value 1 each time the screen opens.
        _sm.SalespersonViewsAdminClientsProfileInformation_Scrollbar.value = 1;

        GetCustomer();
    }

    public override void Exit()
    {
        // Called before the listeners and canvas are torn down, with the same state machine the
        // queued tasks were started with.
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        _sm.SalespersonViewsAdminClientsProfileInformation_Canvas.enabled = false;
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_Projects.onClick.RemoveListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_FilesShared.onClick.RemoveListener(OnButtonFilesSharedClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_AssignedTeamMember.onClick.RemoveListener(OnButtonAssignedTeamMemberClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_SendEmail.onClick.RemoveListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsAdminClientsProfileInformation_Button_SendTextMessage.onClick.RemoveListener(OnButtonSendMessageTextClicked);
    }

    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            return false;

        return true;
    }

    public override void Display()
    {
        base.Display();
        // The counts reflect whatever the lists hold at call time; after
        // OnGetAllProjectsAndFilesSuccess, the file list holds only unarchived files with distinct
        // ids.
        _sm.SalespersonViewsAdminClientsProfileInformation_Text_ProjectCount.text = projects.Count.ToString();
        _sm.SalespersonViewsAdminClientsProfileInformation_Text_FilesCount.text = sharedFiles.Count.ToString();

        _sm.SalespersonViewsAdminClientsProfileInformation_Text_ClientName.text = customer != null ?  customer.FirstName + " " + customer.LastName : "";
        _sm.SalespersonViewsAdminClientsProfileInformation_Text_ClientEmail.text = customer != null ? customer.Email : "";
        // PhoneNumber is checked separately because a loaded customer may have none.
        _sm.SalespersonViewsAdminClientsProfileInformation_Text_PhoneNumber.text = customer != null && customer.PhoneNumber != null ? customer.PhoneNumber.ToString() : "";

        _sm.SalespersonViewsAdminClientsProfileInformation_Label_AssignedTeamMember.text = salesperson != null ? salesperson.FullNameOrEmail : "";
    }

    public override void Clear()
    {
        base.Clear();

        customer = null;
        salesperson = null;
        projects.Clear();
        sharedFiles.Clear();
    }

    //On__ Functions
    private void OnGetFailure(string error)
    {
        _sm.Back();
    }

    private void GetCustomer()
    {
        // The loading screen stays up across the whole chain and is hidden once OnGetSalesperson
        // has drawn the screen.
        AppManager.SetLoadingScreen(true);


        User user = new User(customerId);
        _sm.StartCoroutine(user.GetWithTask<User>(OnGetUser, OnGetFailure));
    }

    private void OnGetUser(User user)
    {
        if(user == null)
        {
            AppManager.SetLoadingScreen(false);
            string error = "Could not find customer";
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            _sm.Back();
            return;
        }
        customer = user;

        // The project and file queries filter on the customer's Id and CompanyId, so they can
        // start only after the customer has loaded.
        GetProjectsAndFiles();
    }


    private void GetProjectsAndFiles()
    {
        Project project = new();
        SharedFile sharedFile = new();


        // Get the shared files for the user
        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, customer.Id, "OwnerId"));
        // This query and the OwnerId query above feed the same callbacks, so a file matched by
        // both arrives twice until OnGetAllProjectsAndFilesSuccess removes duplicates.
        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, customer.Id, "CollaboratorId"));


        //For my files
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, tags: new()
        {
            { "CustomerId", customer.Id },
            { "CompanyId", customer.CompanyId }
        }));

        //For ShareFilesWithMe
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, tags: new()
        {
            { "CompanyId", customer.CompanyId }
        },
            arrayTags: new() {
            { "Contributors", customer.Id }
            }, limitToLast: true));

        // Both project queries feed OnGetProjects: one matches CustomerId, the other matches
        // projects whose Contributors hold the customer's id. The projects list is complete only
        // after this wait, and the per-project file queries need it.
        UniTaskUtility.WaitAllInParallel(_sm, GetSharedFilesFromProjects).Forget();

    }



    private void GetSharedFilesFromProjects()
    {

        _sm.StartCoroutine(GetSharedFilesFromProjectsCor());

    }

    private IEnumerator<object> GetSharedFilesFromProjectsCor()
    {
        yield return null;
        //Once firestore playground gives us basically list joins with firestore queries, we dont have to make an amount of requests equal to the amount of projects.
        foreach (var project in projects)
        {
            var sharedFile = new SharedFile();
            // One file query is queued per project, and each feeds the shared list; three projects
            // add three requests before the next wait.
            UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, project.Id, "ProjectId"));
        }

        // When this wait completes, the files are deduplicated and the salesperson is fetched.
        UniTaskUtility.WaitAllInParallel(_sm, OnGetAllProjectsAndFilesSuccess).Forget();

    }

    void OnGetProjects(List<Project> foundProjects)
    {
        // Null or empty results are ignored, so a project query that finds nothing still counts as
        // a success.
        if (foundProjects == null || foundProjects.Count < 1)
        {
            return;
        }
        projects.AddRange(foundProjects);
    }

    void OnGotFilesSuccess(List<SharedFile> sharedFiles)
    {
        foreach (SharedFile sharedFileData in sharedFiles)
        {
            this.sharedFiles.Add(sharedFileData);
        }
    }

    void OnGotFilesFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }

    /// <summary>
    /// Runs after all file queries have finished. Archived files are dropped, and files sharing an
    /// Id collapse to the first one, so a file found both as owned and through its project is
    /// counted once; results A, A, B, C (archived), B leave A and B.
    /// </summary>
    void OnGetAllProjectsAndFilesSuccess()
    {
        // Any failed project or file query abandons the screen instead of showing partial counts.
        if (_failedToGetProjectsAndFiles)
        {
            App.AppManager.SetLoadingScreen(false);
            _sm.Back();
            return;
        }

        // Only shows unique shared files
        sharedFiles = sharedFiles
            .Where(x => x.IsArchived == false)
            .GroupBy(x => x.Id)
            .Select(g => g.First())
            .ToList();

        GetSalesperson();
    }



    private void OnGetProjectsFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }

    private void GetSalesperson()
    {

        // The assigned salesperson is the customer's AssociatedUserId, the same field the
        // assigned-team-member screen preselects and changes.
        User user = new User(customer.AssociatedUserId);
        _sm.StartCoroutine(user.GetWithTask<User>(OnGetSalesperson, OnGetFailure));
    }

    private void OnGetSalesperson(User user)
    {
        if (user == null)
        {
            string error = "Could not find associated salesperson";
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            AppManager.SetLoadingScreen(false);
            _sm.Back();
            return;
        }

        salesperson = user;
        Display();
        AppManager.SetLoadingScreen(false);
    }
    private void OnButtonAssignedTeamMemberClicked()
    {
        // customer.Id is passed as the single parameter, and the assigned-team-member state's
        // Validate requires a string there.
        _sm.ChangeState(_sm.salespersonAdminChangeAssignedTeamMemberState, new object[] { customer.Id});
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }
    private void OnButtonProjectsClicked()
    {
        _sm.ChangeState(_sm.salespersonClientProjectsState, new object[] { customer.Id });
    }
    private void OnButtonFilesSharedClicked()
    {
        _sm.ChangeState(_sm.salespersonCustomerFilesState, new object[] { customer.Id });
    }

    private void OnButtonSendEmailClicked()
    {
        if (customer == null || customer.Email == null || customer.Email == "")
        {
            string error = "Could not send email. Could not find email.";
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            Debug.LogError(error);
            return;
        }

        // A mailto URL lets the operating system open its default mail client, addressed to the
        // customer.
        Application.OpenURL($"mailto:{customer.Email}");

    }

    private void OnButtonSendMessageTextClicked()
    {
        if (customer == null || customer.PhoneNumber == null)
        {
            string error = "Could not send text message. Could not find phone number.";
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            Debug.LogError(error);
            return;
        }

        // The sms URL uses GetNumericalString of the phone number, not the ToString form that
        // Display shows.
        Application.OpenURL($"sms:{customer.PhoneNumber.GetNumericalString()}");

    }


}
