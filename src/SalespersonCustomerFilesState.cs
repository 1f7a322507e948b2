/*
 * Shows a salesperson the shared files that belong to one customer. Enter reads the customer Id
 * from the first state parameter and loads that User. On success, GetSharedFiles queues file
 * queries by owner and by collaborator, plus two project queries. When those finish,
 * GetSharedFilesFromProjects queues one file query for each collected project, and the final
 * continuation deduplicates the files and hands them, paired with their projects, to the scroller.
 * Any failed request sets a shared flag that sends the state back instead of showing results, and
 * a document update from the scroller repeats the whole reload.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using static Aldalix.UniTaskUtility;

public class SalespersonCustomerFilesState : CustomerMainState
{
    AppStateMachine _sm;
    /// <summary>
    /// Set by any file or project failure callback and reset at the start of each reload; it is
    /// checked only once every request has finished, so a single failure discards the whole result.
    /// </summary>
    bool _failedToGetProjectsAndFiles;
    string _customerId;
    User _customer;
    /// <summary>
    /// Every successful file query appends here, whether it came from the owner, collaborator or
    /// per-project lookups, so the same file can arrive more than once before deduplication.
    /// </summary>
    List<SharedFile> _sharedFiles = new();
    List<Project> _projects = new();

    public SalespersonCustomerFilesState(AppStateMachine stateMachine) : base("SalespersonCustomerFilesState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();

        // Validate has already required a non-null string in the first slot, so ToString returns
        // the customer Id itself.
        _customerId = parameters[0].ToString();

        _sm.SalespersonViewsCustomerFiles_Canvas.enabled = true;
        _sm.SalespersonViewsCustomerFiles_Label_None.SetActive(false);
        _sm.SalespersonViewsCustomerFiles_Button_Back.onClick.AddListener(OnButtonBackClicked);

        _sm.SalespersonViewsCustomerFiles_Scroller_Controller.SetList(null, null, null);

        User customer = new(_customerId);
        // Everything else waits on this load: only its success starts the file and project
        // queries, and a failure leaves the state.
        _sm.StartCoroutine(customer.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
    }
    void OnButtonBackClicked()
    {
        _sm.Back();
    }
    public override void Exit()
    {
        // Pending queued tasks are stopped before the canvas is hidden and the listener removed.
        StopRun(_sm);

        base.Exit();

        _sm.SalespersonViewsCustomerFiles_Canvas.enabled = false;
        _sm.SalespersonViewsCustomerFiles_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }
    /// <summary>
    /// Rejects entry unless a customer Id string comes first; any further parameters are ignored.
    /// </summary>
    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
        {
            return false;
        }

        return true;
    }
    public override void Clear()
    {
        base.Clear();

        _sharedFiles.Clear();
    }
    void OnGetCustomerSuccess(User customer)
    {
        _customer = customer;
        GetSharedFiles(_customer);
    }
    void GetSharedFiles(User customer)
    {
        // This runs on the first load and on every document update, so the open dot menu is closed
        // and the collected lists are emptied before a new round of requests starts.
        CloseDotMenuIfAny();

        _failedToGetProjectsAndFiles = false;
        _sharedFiles.Clear();
        _projects.Clear();

        SharedFile sharedFile = new();
        AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, customer.Id /* Ignoring security warning intentionally. */, "OwnerId"));
        AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, customer.Id /* Ignoring security warning intentionally. */, "CollaboratorId"));

        Project project = new();
        // Two project queries run side by side: one matches both the customer and company Ids, the
        // other matches the company Id and passes the customer Id under Contributors in the second
        // dictionary. Both append to _projects, so a project matched by both appears twice.
        AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure,
            new Dictionary<string, string>
            {
                {"CustomerId", customer.Id},
                {"CompanyId", customer.CompanyId}
            }, null, returnSuccessIfEmpty: true));
        AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure,
            new Dictionary<string, string>
            {
                {"CompanyId", customer.CompanyId}
            },
            new Dictionary<string, string>
            {
                {"Contributors", customer.Id}
            }, true, true));
        // The project-based file queries need the project ids gathered above, so they are queued
        // only in this continuation.
        WaitAllInParallel(_sm, GetSharedFilesFromProjects).Forget();

    }
    void OnGetCustomerFailure(string error)
    {
        _sm.Back();
    }
    void OnGotFilesSuccess(List<SharedFile> sharedFiles)
    {
        foreach (SharedFile file in sharedFiles)
        {
            _sharedFiles.Add(file);
        }
    }
    void OnGotFilesFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }
    void OnGetProjectsFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }
    void OnGetProjects(List<Project> foundProjects)
    {
        // A null or empty result adds nothing and does not count as a failure.
        if(foundProjects == null || foundProjects.Count < 1)
        {
            return;
        }

        _projects.AddRange(foundProjects);
    }
    void GetSharedFilesFromProjects()
    {
        _sm.StartCoroutine(GetSharedFilesFromProjectsCor());
    }
    IEnumerator GetSharedFilesFromProjectsCor()
    {
        // Yields one frame before reading _projects; each project collected by then gets its own
        // ProjectId file query.
        yield return null;

        foreach (Project p in _projects)
        {
            SharedFile sharedFile = new();
            AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, p.Id /* Ignoring security warning intentionally. */, "ProjectId"));
        }

        WaitAllInParallel(_sm, OnGotAllFilesSuccess).Forget();
    }
    /// <summary>
    /// Archived files are dropped and the rest are ordered newest first by their timestamp for the
    /// signed-in user. For each file Id only the first, newest copy is kept, and GroupBy keeps that
    /// order. Example: copies of file A stamped 10 and 20 leave only the copy stamped 20.
    /// </summary>
    void OnGotAllFilesSuccess()
    {
        // A failure anywhere in the round abandons the view: the loading screen is hidden and the
        // state machine goes back.
        if (_failedToGetProjectsAndFiles)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Back();
            return;
        }

        // Remove multiple instances of the same file.
        _sharedFiles = _sharedFiles.Where(x => x.IsArchived == false).OrderByDescending(x => x.GetTimestampDateTime(_sm.AuthManager.User)).GroupBy(x => x.Id).Select(g => g.First()).ToList();

        AppManager.SetLoadingScreen(false);
        ShowSharedFiles();
    }
    void ShowSharedFiles()
    {
        Dictionary<SharedFile, Project> dict = new();
        foreach (SharedFile file in _sharedFiles)
        {
            // A file whose ProjectId matches no collected project is paired with null.
            Project project = _projects.FirstOrDefault(p => p.Id.Equals(file.ProjectId));
            dict.Add(file, project);
        }
        _sm.SalespersonViewsCustomerFiles_Scroller_Controller.SetList(dict, OnDocumentUpdate);

        // The empty label shows only when deduplication left no files.
        _sm.SalespersonViewsCustomerFiles_Label_None.SetActive(_sharedFiles == null || _sharedFiles.Count == 0);
    }
    /// <summary>
    /// Passed to the scroller as its update callback, so a document change reloads everything for
    /// the same customer.
    /// </summary>
    void OnDocumentUpdate()
    {
        GetSharedFiles(_customer);
    }
    void CloseDotMenuIfAny()
    {
        _sm.SalespersonViewsCustomerFiles_Scroller_Controller.CloseDotMenuIfAny();
    }
}
