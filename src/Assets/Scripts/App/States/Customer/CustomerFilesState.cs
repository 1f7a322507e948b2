/*
 * Runs the customer's files screen. On entry it queries shared files the user owns or collaborates
 * on, plus projects linked to the user as customer or contributor, then runs a second round of
 * file queries for each project found. All callbacks append to the shared _sharedFiles and
 * _projects lists, and any failure sets one flag that sends the state back instead of showing
 * results. When both rounds finish, the files are filtered, deduplicated and listed with their
 * projects. Picking a file uploads it, writes its record and reloads everything.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix;

public class CustomerFilesState : CustomerMainState
{
    private AppStateMachine _sm;

    /// <summary>
    /// Set by any fetch failure callback and reset only at the start of GetSharedFiles, so one
    /// failed query in either round is enough to leave the screen.
    /// </summary>
    private bool _failedToGetProjectsAndFiles = false;
    private List<SharedFile> _sharedFiles = new List<SharedFile>();
    private List<Project> _projects = new List<Project>();

    public CustomerFilesState(AppStateMachine stateMachine) : base(nameof(CustomerFilesState), stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        AppManager.SetLoadingScreen(true);

        _sm.CustomerViewsFiles_Canvas.enabled = true;
        _sm.CustomerViewsMain_Canvas_FilesSelected.enabled = true;
        _sm.CustomerViewsMain_Image_FilesUnselected.enabled = false;

        _sm.CustomerViewsFiles_Label_None.SetActive(false);

        // Paired with the RemoveListener in Exit, so each visit holds exactly one subscription.
        _sm.CustomerViewsFiles_FilePicker_AddSharedFile.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);

        // Empties the scroller so entries from an earlier visit do not show while loading.
        _sm.CustomerViewsFiles_Scroller_Controller.SetList(null);

        GetSharedFiles();
    }

    public override void Exit()
    {
        _sm.StopRun();

        base.Exit();

        CloseDotMenuIfAny();

        _sm.CustomerViewsFiles_Scroller_Controller.SetList(null);

        _sm.CustomerViewsFiles_Canvas.enabled = false;
        _sm.CustomerViewsMain_Canvas_FilesSelected.enabled = false;
        _sm.CustomerViewsMain_Image_FilesUnselected.enabled = true;

        _sharedFiles.Clear();
        _projects.Clear();

        _sm.CustomerViewsFiles_FilePicker_AddSharedFile.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);
    }

    public override void Clear()
    {
        base.Clear();

        _sharedFiles.Clear();
        _projects.Clear();
    }

    private void GetSharedFiles()
    {
        CloseDotMenuIfAny();

        // Each reload must start from empty lists, because every callback only appends.
        _sharedFiles.Clear();
        _projects.Clear();

        _failedToGetProjectsAndFiles = false;

        SharedFile sharedFile = new SharedFile()
            ;

        Project project = new Project();

        // The two file queries match the user id against the owner field and the collaborator
        // field, so a file matching both lands in _sharedFiles twice until the grouping in
        // OnGotAllFilesSuccess.
        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, _sm.AuthManager.User.Id, nameof(SharedFile.OwnerId)));

        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, _sm.AuthManager.User.Id, nameof(SharedFile.CollaboratorId)));

        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string>()
            {
                { nameof(App.Project.CustomerId), _sm.AuthManager.User.Id },
                { nameof(App.Project.CompanyId), _sm.AuthManager.User.CompanyId },
            }));

        // Get all the projects where they are a project contributors 
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string>()
            {
                { nameof(App.Project.CompanyId), _sm.AuthManager.User.CompanyId },
            }, new Dictionary<string, string>()
            {
                { nameof(App.Project.Contributors), _sm.AuthManager.User.Id }
            }, true, true));

        // Project-scoped file queries need the project ids, so they are issued in
        // GetSharedFilesFromProjects, which is handed over here as the follow-up to the queued
        // queries.
        _sm.WaitAllInParallel(GetSharedFilesFromProjects).Forget();
    }

    private void OnGotFilesSuccess(List<SharedFile> sharedFiles)
    {
        foreach(var file in sharedFiles)
        {
            _sharedFiles.Add(file); 
        }
    }

    private void OnGotFilesFailure(string error)
    {
        _failedToGetProjectsAndFiles = true; 
    }

    private void OnGetProjectsFailure(string error)
    {
        _failedToGetProjectsAndFiles = true ; 
    }

    /// <summary>
    /// Null or empty results are ignored. Both project queries feed this list, so a project matched
    /// by both appears twice.
    /// </summary>
    private void OnGetProjects(List<Project> foundProjects)
    {
        if (foundProjects == null || foundProjects.Count < 1)
        {
            return;
        }

        _projects.AddRange(foundProjects);
    }

    private void GetSharedFilesFromProjects()
    {
        _sm.StartCoroutine(GetSharedFilesFromProjectsCor());
    }

    private IEnumerator GetSharedFilesFromProjectsCor()
    {
        // Waits one frame before reading _projects.
        yield return null;

        // Get all the files where the project matches the ID 
        foreach (var p in _projects)
        {
            SharedFile sharedFile = new SharedFile();

            // Queues one query per project, keyed on ProjectId; a project listed twice is queried
            // twice.
            UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, p.Id, nameof(SharedFile.ProjectId)));
        }

        _sm.WaitAllInParallel(OnGotAllFilesSuccess).Forget();
    }

    private void OnGotAllFilesSuccess()
    {
        // Any failure in either round skips display. Otherwise, if file 7 came back from both the
        // owner query and a project query, dropping archived files, sorting newest first and
        // keeping each Id's first entry leaves one copy of file 7, the one with the later
        // timestamp.
        if (_failedToGetProjectsAndFiles)
        {
            _sm.Back(); 
            return;
        }

        // Remove duplicates that may occur from having the same user creating 2 different projects and tags associated with them. 

        _sharedFiles = _sharedFiles
            .Where(x => ! x.IsArchived)
            .OrderByDescending(x => x.GetTimestampDateTime(_sm.AuthManager.User))
            .GroupBy(x => x.Id) // Group by their ids 
            .Select(g => g.First()) // Select the first one, which sould now be the newest 
            .ToList();

        AppManager.SetLoadingScreen(false);

        ShowSharedFiles();
    } 

    private void ShowSharedFiles()
    {
        var files = new Dictionary<SharedFile, Project>();

        foreach (var file in _sharedFiles)
        {
            // FirstOrDefault gives null when the file's project is not in _projects, for example a
            // file reached only through the owner query, so the scroller receives a null project
            // for it.
            var project = _projects.FirstOrDefault((p) => p.Id.Equals(file.ProjectId));
            files.Add(file, project); 
        }

        _sm.CustomerViewsFiles_Scroller_Controller.SetList(files, OnDocumentUpdate);

        // The label shows only when no file survived the filtering.
        _sm.CustomerViewsFiles_Label_None.SetActive(_sharedFiles == null || _sharedFiles.Count == 0);
    }

    /// <summary>
    /// Reloads everything from scratch. It does not raise the loading screen, but
    /// OnGotAllFilesSuccess still lowers it.
    /// </summary>
    private void OnDocumentUpdate()
    {
        CloseDotMenuIfAny();
        GetSharedFiles();
    }

    private void CloseDotMenuIfAny()
    {
        _sm.CustomerViewsFiles_Scroller_Controller.CloseDotMenuIfAny();
    }

    private void OnAttachmentPickerFileChanged(string fileName, byte[] file)
    {
        CloseDotMenuIfAny();

        User user = _sm.AuthManager.User; 

        // The record is owned by the current user and filed under their company, and it is built
        // before the upload so the callback below can reuse it.
        GenericFile genericFile = new GenericFile(user.CompanyId, fileName, file); 

        // Now let's create a sharedFile object
        SharedFile sharedFile = new SharedFile(genericFile, user.Id, string.Empty, user.CompanyId, string.Empty);
 
        // Upload image to storage 
        _sm.StartCoroutine(_sm.StorageManager.Upload(file, genericFile.GetFirebaseStoragePath(), sharedFile.GenericFile.FileDisplayName, () =>
        {
            // The database record is written only after the storage upload's completion callback
            // runs.
            AddSharedFileToDb(sharedFile);
        }));
    }

    private void AddSharedFileToDb(SharedFile sharedFile)
    {
        Debug.Log("Updated and uploaded shared files: Current User " + _sm.AuthManager.User.Id + " and Owner " + sharedFile.OwnerId);

        // This local add lasts only briefly, because the callback from AddOrUpdateDb reloads
        // through GetSharedFiles, which clears the list and fetches it again.
        _sharedFiles.Add(sharedFile); 

        sharedFile.AddOrUpdateDb(OnDocumentUpdate);
    }
}
