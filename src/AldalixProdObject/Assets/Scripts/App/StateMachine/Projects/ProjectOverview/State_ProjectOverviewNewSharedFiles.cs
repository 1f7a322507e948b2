/*
 * Lists a project's non-archived shared files and uploads new ones through a file picker. Enter
 * reads the project id and an optional flag, then loads the project; after that, the project's
 * shared files are queried and handed to the scroller. When the flag is set, the picker opens as
 * soon as the list is shown, limited to PDFs. Once the uploaded file's record is saved, the state
 * moves to the signature request screen for that file. Without the flag, each save or document
 * update simply refetches the list.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class ProjectOverviewNewSharedFilesState : State
    {
        private AppStateMachine _sm;
        private Project _project;
        private string _projectId;
        /// <summary>
        /// Set from the optional second parameter. While it is true, the next displayed list opens
        /// the picker at once and the next upload goes on to the signature request.
        /// </summary>
        private bool _startUploadProcess;
        private List<SharedFile> _sharedFiles = new List<SharedFile>();

        public ProjectOverviewNewSharedFilesState(AppStateMachine stateMachine) : base("ProjectOverviewNewSharedFilesState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _projectId = parameters[0] as string;
            // A second parameter, if present, must be a bool or this cast throws; Validate checks
            // only the first.
            _startUploadProcess = parameters.Length > 1 ? (bool)parameters[1] : false;

            _sm.ProjectSharedFiles_NoFilesPanel.SetActive(false);
            _sm.ProjectSharedFiles_Label_ProjectName.text = "";
            _sm.ProjectSharedFiles_Canvas.enabled = true;
            _sm.ProjectSharedFiles_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.ProjectSharedFiles_FilePicker_AddSharedFile.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);

            _sm.ProjectSharedFiles_ScrollerController.SetList(null, null, null);

            GetProject();
        }

        public override void Exit()
        {
            base.Exit();
            // Closes any open item menu before the canvas is hidden.
            CloseDotMenuIfAny();

            _sm.ProjectSharedFiles_Canvas.enabled = false;
            _sm.ProjectSharedFiles_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.ProjectSharedFiles_FilePicker_AddSharedFile.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);
        }

        public override bool Validate()
        {
            return parameters.Length != 0 && parameters[0] is string;
        }
        
        public override void Clear()
        {
            _project = null;
            _sharedFiles.Clear();
        }

        private void GetProject()
        {
            AppManager.SetLoadingScreen(true, null, 0f);
            
            Project proj = new Project(_projectId);
            _sm.StartCoroutine(proj.GetWithTask<Project>(OnProjectGot, OnFailed));
        }

        private void OnProjectGot(Project project)
        {
            if (project == null)
            {
                _sm.Back();
                return;
            }

            _project = project;
            _sm.ProjectSharedFiles_Label_ProjectName.text = _project.Name;
            GetSharedFiles();
        }

        private void GetSharedFiles()
        {
            // The loading screen is shown again on every refetch, not just the first load;
            // DisplaySharedFiles hides it.
            AppManager.SetLoadingScreen(true, null, 0f);

            SharedFile sharedFiles = new SharedFile();
            _sharedFiles.Clear();
            // Queries shared files by the "ProjectId" field against this project's id.
            _sm.StartCoroutine(sharedFiles.GetAllWithTask<SharedFile>(OnFilesGot, OnFailed, _projectId, "ProjectId"));
        }
        
        private void OnFilesGot(List<SharedFile> files)
        {
            // Archived files are filtered out here, so they never reach the scroller or count
            // toward the empty panel.
            _sharedFiles  = files.Where(file => !file.IsArchived).ToList();
            DisplaySharedFiles();
        }

        private void DisplaySharedFiles()
        {
            AppManager.SetLoadingScreen(false, null, 0f);

            _sm.ProjectSharedFiles_Label_ProjectName.text = _project.Name;
            _sm.ProjectSharedFiles_ScrollerController.SetList(_sharedFiles, _project, OnDocumentUpdate);
            _sm.ProjectSharedFiles_NoFilesPanel.SetActive(_sharedFiles == null || _sharedFiles.Count < 1);

            // The code below runs only in the upload flow started by the second Enter parameter.
            if (!_startUploadProcess) return;
            
            // Desktop filters by the ".pdf" extension and other platforms by the "com.adobe.pdf"
            // type identifier, so both limit the picker to PDFs.
            if (AppManager.instance.isDesktop)
            {
                _sm.ProjectSharedFiles_FilePicker_AddSharedFile.FilePickerType = FilePickerTypes.Extension;
                _sm.ProjectSharedFiles_FilePicker_AddSharedFile.fileExtensionFilters = new[] { ".pdf" };
            }
            else
            {
                _sm.ProjectSharedFiles_FilePicker_AddSharedFile.FilePickerType = FilePickerTypes.FileType;
                _sm.ProjectSharedFiles_FilePicker_AddSharedFile.fileTypesIOS_UTIS = new[] { "com.adobe.pdf" };
            }            
            
            _sm.ProjectSharedFiles_FilePicker_AddSharedFile.UploadFile();
        }

        private void ContinueUploadProcess(SharedFile sharedFile)
        {
            // Cleared first so any later display in this state does not reopen the picker.
            _startUploadProcess = false;
            // Pops one entry off the state machine's history before the change of state below. The
            // signature state then receives the file's project id and id as its two string
            // parameters.
            _sm.GetHistory().Pop();
            
            _sm.ChangeState(_sm.requestSignatureState, new object[] { sharedFile.ProjectId, sharedFile.Id });
        }

        private void OnDocumentUpdate()
        {
            CloseDotMenuIfAny();
            GetSharedFiles();
        }

        private void OnFailed(string error)
        {
            AppManager.SetLoadingScreen(true, null, 0f);
            _sm.Back();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
        
        private void OnAttachmentPickerFileChanged(string fileName, byte[] file)
        {
            CloseDotMenuIfAny();
            
            User user = _sm.AuthManager.User;
            // The document is created under the user's company. The SharedFile ties it to the
            // uploader, that company and this project, with an empty string as its third argument.
            GenericFile document = new GenericFile(user.CompanyId, fileName, file);
            SharedFile sharedFile = new SharedFile(document, user.Id, string.Empty, user.CompanyId, _projectId);
            
            // The bytes go to storage first, under the document's storage path, and the database
            // record is written only when the upload succeeds.
            _sm.StartCoroutine(_sm.StorageManager.Upload(file, document.GetFirebaseStoragePath(), sharedFile.GenericFile.FileDisplayName,
                onSuccess: () =>
                {
                    AddSharedFileToDb(sharedFile);
                }));
        }

        private void AddSharedFileToDb(SharedFile sharedFile)
        {
            // The file is added to the local list at once, but in the normal path OnDocumentUpdate
            // then refetches and replaces the list.
            _sharedFiles.Add(sharedFile);
                    
            // In the upload flow, once the record is saved the state moves to the signature
            // request instead of refreshing.
            if (_startUploadProcess)
            {
                sharedFile.AddOrUpdateDb(onSuccess: () =>
                {
                    ContinueUploadProcess(sharedFile);
                });
                
                return;
            }
                    
            
            sharedFile.AddOrUpdateDb(onSuccess: OnDocumentUpdate);
        }

        private void CloseDotMenuIfAny()
        {
            _sm.ProjectSharedFiles_ScrollerController.CloseDotMenuIfAny();
        }
    }
}
