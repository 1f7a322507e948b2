/*
 * Models a customer project that is stored as a Firestore document, and drives its workflow
 * through the app's state machines. Properties marked FirestoreProperty are persisted, and enums
 * are stored by name through FirestoreEnumNameConverter. Most actions change fields, save through
 * the inherited AddOrUpdateDb, and start the next step inside that save's callback. The quote flow
 * runs in order: RequestQuote marks the project and logs an activity, AddQuote uploads the quote
 * file and records its document ID, and SignQuote with HandleInAppBrowserSignedQuoteCallback
 * drives the embedded signing page. AddPhoto keeps its pending photo and callbacks in private
 * fields until the storage upload reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BoldSign.Model;
using Cysharp.Threading.Tasks;
using Firebase.Firestore;
using Newtonsoft.Json;
using UnityEngine;
using Aldalix;

namespace App
{
    [FirestoreData]
    public class Project : FirestoreCollection
    {
        /// <summary>
        /// Callbacks of the most recent AddPhoto call, kept here because the upload reports back
        /// through the member methods UploadPhotoTextureSuccess and UploadPhotoTextureFailure
        /// rather than through lambdas.
        /// </summary>
        private Action<ProjectPhoto> onProjectPhotoAddedSuccess;
        private Action<string> onProjectPhotoAddedFailure;
        
        /// <summary>
        /// Photo created by the most recent AddPhoto call. It is appended to Photos only once its
        /// texture upload succeeds, so a failed upload never leaves an entry without a stored file.
        /// </summary>
        private ProjectPhoto projectPhotoBeingAdded;

        [FirestoreProperty]
        public string CustomerId { get; set; } = string.Empty;

        [FirestoreProperty]
        public string CreatorId { get; set; } = string.Empty;

        [FirestoreProperty]
        public string CurrentRequesterId { get; set; } = string.Empty;

        [FirestoreProperty]
        public List<string> Contributors { get; set; } = new List<string>();

        [FirestoreProperty]
        public List<ProjectMeasurement> Measurements { get; set; } = new List<ProjectMeasurement>();

        [FirestoreProperty]
        public List<ProjectPhoto> Photos { get; set; } = new List<ProjectPhoto>();

        /// <summary>
        /// Stored as the enum member's name, not its number, so reordering ProjectCTA members does
        /// not change what saved documents mean. New projects start at RequestQuote.
        /// </summary>
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ProjectCTA>))]
        public ProjectCTA ProjectCta { get; set; } = ProjectCTA.RequestQuote;

        [FirestoreProperty]
        public string ArchivedById { get; set; } = string.Empty;

        /// <summary>
        /// Parameterless constructor that Firestore deserialization needs for FirestoreData types.
        /// </summary>
        public Project() { }

        public Project(string id) : base(id)
        {
            Id = id;
        }

        /// <summary>
        /// Builds a new project with a fresh ID. The GUID is stripped of dashes, leaving 32 hex
        /// characters. Status and SubStatus keep their enum defaults.
        /// </summary>
        public Project(string productID, string companyID, string customerID, string name, Product product)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            ProductId = productID;
            CompanyId = companyID;
            CustomerId = customerID;
            Name = name;
            Product = product;
        }

        [FirestoreProperty]
        public string Name { get; set; }
        
        /// <summary>
        /// Drives IsEditable and the quote flow, and is stored by name like ProjectCta.
        /// </summary>
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ProjectStatus>))]
        public ProjectStatus Status { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ProjectSubStatus>))]
        public ProjectSubStatus SubStatus { get; set; }

        /// <summary>
        /// These three flags make up the per-request state. ResetProjectRequest clears all of them
        /// each time a quote is requested.
        /// </summary>
        [FirestoreProperty]
        public bool ProjectRequest_IsDocumentUploaded { get; set; }
        
        [FirestoreProperty]
        public bool ProjectRequest_IsSignatureRequested { get; set; }
        
        [FirestoreProperty]
        public bool ProjectRequest_IsMessageSent { get; set; }

        [FirestoreProperty]
        public string ProductId { get; set; }

        [FirestoreProperty]
        public string CompanyId { get; set; }

        [FirestoreProperty]
        public string QuoteSharedFileId { get; set; }

        [FirestoreProperty]
        public string QuoteSignedSharedFileId { get; set; }

        [FirestoreProperty]
        public string QuoteDocumentId { get; set; }

        [FirestoreProperty]
        public string QuoteOnBehalfOfEmail { get; set; }

        [FirestoreProperty]
        public Product Product { get; set; }

        /// <summary>
        /// Stored alongside PreferredModel. Visualize falls back to no model when PreferredModel is
        /// null or no longer matches a model with a file name.
        /// </summary>
        [FirestoreProperty]
        public bool IsPreferredModelUndecided { get; set; } = false;
        
        [FirestoreProperty]
        public ProductModel PreferredModel { get; set; }

        /// <summary>
        /// Every status except QuoteRequested allows editing, so requesting a quote locks the
        /// project.
        /// </summary>
        public bool IsEditable => Status != ProjectStatus.QuoteRequested;

        /// <summary>
        /// Returns false as soon as any measurement value is zero or negative. An empty list counts
        /// as done and returns true.
        /// </summary>
        public bool AreMeasurementsDone()
        {
            foreach (var measurement in Measurements)
            {
                if (measurement.Value <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts the measurements flagged IsRequired, whatever their values. For example, three
        /// measurements with two required give 2. A null list gives 0.
        /// </summary>
        public int GetRequiredMeasurementsCount()
        {
            int count = 0;
            
            if (Measurements == null)
            {
                return count;
            }

            foreach (var measurement in Measurements)
            {
                if (measurement.IsRequired)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Picks which model the AR visualization state opens. An explicit productIdSelected wins;
        /// otherwise the preferred model's ID is used, but only if that model still exists in
        /// Product.Models with a non-blank FileName. For example, with no selection and a preferred
        /// model "m1" whose FileName is empty, the state receives an empty ID.
        /// </summary>
        public void Visualize(AppStateMachine sm, string productIdSelected = null)
        {
            var preferredModelId = PreferredModel != null ? PreferredModel.Id : string.Empty;
            if (!string.IsNullOrWhiteSpace(preferredModelId))
            {
                var preferredModel = Product.Models.FirstOrDefault(x => x.Id.Equals(preferredModelId));
                if (string.IsNullOrWhiteSpace(preferredModel?.FileName))
                {
                    // If the file name is wrong, that glb model was probably remove from our DB.
                    preferredModelId = string.Empty;
                }
            }
            
            // Normalizes whitespace-only input to empty, so the ternary below treats it the same
            // as null.
            if (string.IsNullOrWhiteSpace(productIdSelected))
            {
                productIdSelected = string.Empty;
            }

            var productIDToView = string.IsNullOrWhiteSpace(productIdSelected) ? preferredModelId : productIdSelected;
            sm.ChangeState(sm.aRProjectVisualizationState, Id, productIDToView);
        }
        
        /// <summary>
        /// Deletion only happens after the user accepts the confirmation popup. Once the database
        /// delete completes, the loading screen is hidden and the app returns to the customer
        /// projects list.
        /// </summary>
        public void Delete(AppStateMachine _sm)
        {
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(false, false, "Delete", "Cancel", "Are you sure that you want to delete the project?", Name, () =>
            {
                DeleteFromDb(() =>
                {
                    AppManager.SetLoadingScreen(false);
                    _sm.ChangeState(_sm.customerProjectsState);
                });
            } , null);
        }
        
        /// <summary>
        /// Editing means reopening the AR measurement state for this project's ID.
        /// </summary>
        public void Edit(AppStateMachine _sm)
        {
            _sm.ChangeState(_sm.ARMeasurementState, Id);
        }

        /// <summary>
        /// Looks up the signing document's status before opening anything. Only InProgress and
        /// Scheduled documents get an embedded signing link; the other listed statuses show a
        /// message and hide the loading screen.
        /// </summary>
        public void SignQuote(AppStateMachine _sm)
        {
            if (this == null || string.IsNullOrEmpty(QuoteDocumentId))
            {
                _sm.Popup_ErrorMessagePopup.Display("Could not find the Quote", 3f);
                return;
            }

            _sm.StartCoroutine(_sm.BoldSignManager.GetDocumentProperties(QuoteDocumentId, documentProperties =>
            {
                switch (documentProperties.Status)
                {
                    case DocumentStatus.InProgress:
                    case DocumentStatus.Scheduled:
                        // Requests an embedded signing link, then loads a local HTML page that
                        // receives the link through JavaScript once the page has loaded.
                        _sm.StartCoroutine(_sm.BoldSignManager.CreateEmbeddedSignatureLink(QuoteDocumentId, signatureLink =>
                        {
                            AppManager.SetLoadingScreen(false);
                            // Declaring the delegate as null first lets the lambda refer to
                            // itself, so it can unsubscribe on its first run and inject the URL
                            // only once.
                            Action onPageLoaded = null;
                            onPageLoaded = () =>
                            {
                                _sm.WebViewManager.OnPageLoaded -= onPageLoaded;
                                _sm.WebViewManager.ExecuteJS($"setTargetUrl('{signatureLink.SignLink}');");
                            };
                            // Subscribing before loading the page ensures the OnPageLoaded event
                            // for this load is not missed.
                            _sm.WebViewManager.OnPageLoaded += onPageLoaded;
                            const string htmlPath = "Html/EmbeddedSignatureHtmlNative.html";
                            _sm.WebViewManager.LoadFromStreamingAssets(htmlPath);
                        }));
                        break;
                    case DocumentStatus.Completed:
                        _sm.Popup_ErrorMessagePopup.Display("The quote is already signed", 3f);
                        AppManager.SetLoadingScreen(false);
                        break;
                    case DocumentStatus.Declined:
                        _sm.Popup_ErrorMessagePopup.Display("The quote signature was declined", 3f);
                        AppManager.SetLoadingScreen(false);
                        break;
                    case DocumentStatus.Expired:
                        _sm.Popup_ErrorMessagePopup.Display("The quote signature has expired", 3f);
                        AppManager.SetLoadingScreen(false);
                        break;
                    case DocumentStatus.Revoked:
                        _sm.Popup_ErrorMessagePopup.Display("The quote signature was revoked", 3f);
                        AppManager.SetLoadingScreen(false);
                        break;
                }
            }));
        }

        /// <summary>
        /// Handles messages posted by the signing page. Strings that TryParseAction cannot parse,
        /// and unrecognized action names, are ignored. Every handled case hides the browser, though
        /// for a successful signing this waits until the project is saved.
        /// </summary>
        public void HandleInAppBrowserSignedQuoteCallback(AppStateMachine _sm, string callback, Action onDocumentSign = null)
        {
            if (!_sm.BoldSignManager.TryParseAction(callback, out var action, out WebActionMessage webActionMageResult))
            {
                return;
            }

            switch (action)
            {
                case "back":
                {
                    _sm.WebViewManager.HideBrowser();
                    break;
                }
                case "onDocumentSigned":
                {
                    // A signed quote completes the project. The browser is hidden and
                    // onDocumentSign runs only after the save finishes.
                    Status = ProjectStatus.Complete;
                    AddOrUpdateDb(() =>
                    {
                        AppManager.SetLoadingScreen(false);
                        _sm.WebViewManager.HideBrowser();
                        _sm.Popup_SuccessMessagePopup.Display("Successfully signed quote!", 3f);
                        onDocumentSign?.Invoke();
                    });
                
                    break;
                }
                case "onDocumentSigningFailed":
                {
                    _sm.WebViewManager.HideBrowser();
                    AppManager.instance.LogErrorPopup("An error occured while signing your quote");
                    break;
                }
                // Hides the browser first, then saves Status Complete and logs a quote-request
                // activity. The success popup and the loading-screen reset wait for both steps.
                case "onDocumentDeclined":
                {
                    _sm.WebViewManager.HideBrowser();
                    Status = ProjectStatus.Complete;
                    AddOrUpdateDb(() =>
                    {
                        CreateQuoteRequestActivity(_sm, _sm.AuthManager.User, () =>
                        {
                            _sm.Popup_SuccessMessagePopup.Display("You've succesfully declined the quote signature", 3f);
                            AppManager.SetLoadingScreen(false);
                        });
                    });
                    break;
                }
                case "onDocumentDecliningFailed":
                {
                    _sm.WebViewManager.HideBrowser();
                    AppManager.instance.LogErrorPopup("An error occured while declining your quote's signature");
                    break;
                }
                case "onDocumentReassigned":
                {
                    _sm.WebViewManager.HideBrowser();
                    _sm.Popup_SuccessMessagePopup.Display("You've succesfully reassigned the quote signature", 3f);
                    break;
                }
                case "onDocumentReassigningFailed":
                {
                    _sm.WebViewManager.HideBrowser();
                    AppManager.instance.LogErrorPopup("An error occured while reassigning your quote's signature");
                    break;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before requesting. The subtitle warns that the project becomes
        /// read-only, which is what Status QuoteRequested does through IsEditable.
        /// </summary>
        public void RequestQuote(AppStateMachine _sm, Action onQuoteRequested = null)
        {
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Cancel", "Confirm",
                "Are you sure that you want to request it?",
                "You won't be able to edit this project once you've requested it.", null,
                () => { RequestQuote(_sm.AuthManager.User, _sm, onQuoteRequested); });
        }

        /// <summary>
        /// The order matters: status, requester and cleared request flags are all set before the
        /// single save. The activity is created only after that save, and navigation or the
        /// caller's callback runs last. With no callback, the app returns to the customer projects
        /// list.
        /// </summary>
        private void RequestQuote(User customer, AppStateMachine _sm, Action onQuoteRequested = null)
        {
            Status = ProjectStatus.QuoteRequested;
            CurrentRequesterId = customer.Id;
            ResetProjectRequest();

            AddOrUpdateDb(() =>
            {
                CreateQuoteRequestActivity(_sm, customer, () =>
                {
                    if (onQuoteRequested == null)
                    {
                        _sm.ChangeState(_sm.customerProjectsState);
                    }
                    else
                    {
                        onQuoteRequested.Invoke();
                    }
                });
            });
        }

        /// <summary>
        /// Reads the customer's company to get its ActivityLateTime. If loading it fails, Hours24
        /// is used instead, so the activity is still created.
        /// </summary>
        private void CreateQuoteRequestActivity(AppStateMachine _sm, User customer, Action onCreated)
        {
            var company = new Company(customer.Get<string>("CompanyId"));
            _sm.StartCoroutine(company.GetWithTask<Company>(company =>
                {
                    AddQuoteRequestActivity(_sm, customer, company.ActivityLateTime, onCreated);
                },
                error => { AddQuoteRequestActivity(_sm, customer, LateActivitySettings.Hours24, onCreated); }));
        }

        /// <summary>
        /// Builds the QUOTE_REQUEST activity with a bolded customer name, this project's ID and a
        /// due time of UtcNow plus the late-time span. onCreated runs after the activity is saved.
        /// </summary>
        private void AddQuoteRequestActivity(AppStateMachine _sm, User customer, LateActivitySettings lateTime, Action onCreated)
        {
            Activity _activityRequestQuote = new Activity(
                "<b>" + customer.FullNameOrEmail + "</b>" + Environment.NewLine + "made a request",
                ActivityTypes.QUOTE_REQUEST,
                customer.Get<string>("CompanyId"),
                customer.Id,
                customer.AssociatedUserId,
                Id,
                null,
                DateTime.UtcNow.Add(lateTime.ToTimeSpan())
            );
            _sm.StartCoroutine(_activityRequestQuote.AddOrUpdateDbWithTask(() => onCreated?.Invoke()));
        }

        /// <summary>
        /// Downloads the signing document, optionally on behalf of another email, and shows it in
        /// the PDF viewer. A null file logs an error and shows a popup instead.
        /// </summary>
        public void ViewQuote(AppStateMachine stateMachine, string onBehalfOf = null)
        {
            stateMachine.StartCoroutine(stateMachine.BoldSignManager.DownloadDocument(QuoteDocumentId, file =>
            {
                if (file == null)
                {
                    var message = "Could not view quote. File is missing.";
                    Debug.LogError(message);
                    stateMachine.Popup_ErrorMessagePopup.Display(message, 3f);
                    return;
                }
                stateMachine.Popup_ViewerPdf.Display(file, null, $"Project {Name} Quote");
                AppManager.SetLoadingScreen(false);
            }, null, onBehalfOf));
        }
        
        /// <summary>
        /// Same flow as the AppStateMachine overload, for the desktop state machine.
        /// </summary>
        public void ViewQuote(Desktop.DesktopStateMachine stateMachine, string onBehalfOf = null)
        {
            stateMachine.StartCoroutine(stateMachine.BoldSignManager.DownloadDocument(QuoteDocumentId, file =>
                {
                    if (file == null)
                    {
                        var message = "Could not view quote. File is missing.";
                        Debug.LogError(message);
                        stateMachine.Popup_ErrorMessagePopup.Display(message, 3f);
                        return;
                    }
                    stateMachine.Popup_ViewerPdf.Display(file, null, $"Project {Name} Quote");
                    AppManager.SetLoadingScreen(false);
                }, null, onBehalfOf));
        }

        /// <summary>
        /// Runs in order: upload the file bytes to storage, save the SharedFile record, then set
        /// Status Complete and the quote IDs and save the project. Both a null file and a null
        /// documentId fail before anything is uploaded, so callers must pass documentId even though
        /// it is optional.
        /// </summary>
        public void AddQuote(byte[] file, string fileName, string onBehalfOfEmail, string fileCollaboratorId, AppStateMachine stateMachine, Action onSuccess, Action<string> onFailure, string documentId = null)
        {
            if (file == null)
            {
                onFailure("Could not upload quote. File is missing.");
                return;
            }

            if (documentId == null)
            {
                onFailure("Could not upload quote. BoldSign document ID is missing.");
                return;
            }
            
            GenericFile fileModel = new GenericFile(CompanyId, fileName, file);
            var sharedFile = new SharedFile(fileModel, stateMachine.AuthManager.User.Id, fileCollaboratorId, CompanyId, Id);
            stateMachine.StartCoroutine(stateMachine.StorageManager.Upload(sharedFile.GenericFile.File, fileModel.GetFirebaseStoragePath(), sharedFile.GenericFile.FileDisplayName, () =>
            {
                sharedFile.AddOrUpdateDb(() =>
                {
                    // The quote fields are set only after the SharedFile record is saved, so
                    // QuoteSharedFileId points to a stored record.
                    Status = ProjectStatus.Complete;
                    QuoteDocumentId = documentId;
                    QuoteSharedFileId = sharedFile.Id;
                    QuoteOnBehalfOfEmail = onBehalfOfEmail;

                    AddOrUpdateDb(() =>
                    {
                        AppManager.SetLoadingScreen(false);
                        onSuccess();
                    });
                });
            }, error =>
            {
                AppManager.SetLoadingScreen(false);
                onFailure(error);
            }));
        }
        
        /// <summary>
        /// Same steps and checks as the AppStateMachine overload, using the desktop state machine's
        /// managers.
        /// </summary>
        public void AddQuote(byte[] file, string fileName, string onBehalfOfEmail, string fileCollaboratorId, Desktop.DesktopStateMachine stateMachine, Action onSuccess, Action<string> onFailure, string documentId = null)
        {
            if (file == null)
            {
                onFailure("Could not upload quote. File is missing.");
                return;
            }

            if (documentId == null)
            {
                onFailure("Could not upload quote. BoldSign document ID is missing.");
                return;
            }
            
            GenericFile fileModel = new GenericFile(CompanyId, fileName, file);
            var sharedFile = new SharedFile(fileModel, stateMachine.AuthManager.User.Id, fileCollaboratorId, CompanyId, Id);
            stateMachine.StartCoroutine(stateMachine.StorageManager.Upload(sharedFile.GenericFile.File, fileModel.GetFirebaseStoragePath(), sharedFile.GenericFile.FileDisplayName, () =>
            {
                sharedFile.AddOrUpdateDb(() =>
                {
                    Status = ProjectStatus.Complete;
                    QuoteDocumentId = documentId;
                    QuoteSharedFileId = sharedFile.Id;
                    QuoteOnBehalfOfEmail = onBehalfOfEmail;

                    AddOrUpdateDb(() =>
                    {
                        AppManager.SetLoadingScreen(false);
                        onSuccess();
                    });
                });
            }, error =>
            {
                AppManager.SetLoadingScreen(false);
                onFailure(error);
            }));
        }
        
        /// <summary>
        /// Uploads the texture as PNG under the new photo's storage path. The uploader is the
        /// current user of whichever state machine matches isDesktop. Calling again before the
        /// upload finishes replaces the pending photo and callbacks held in fields.
        /// </summary>
        public void AddPhoto(string fileNameWithoutExtension, Texture2D texture, StorageManager storageManager, Action<ProjectPhoto> onSuccess, Action<string> onFailure = null)
        {
            onProjectPhotoAddedSuccess = onSuccess;
            onProjectPhotoAddedFailure = onFailure;

            string id = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.AuthManager.User.Id : AppStateMachine.Instance.AuthManager.User.Id;
            projectPhotoBeingAdded = new ProjectPhoto(Id, id, CompanyId, fileNameWithoutExtension);
            storageManager.StartCoroutine(storageManager.Upload(texture.EncodeToPNG(), $"{projectPhotoBeingAdded.GetFirebaseStoragePath()}", projectPhotoBeingAdded.FileDisplayName, UploadPhotoTextureSuccess, UploadPhotoTextureFailure ));
        }

        private void UploadPhotoTextureSuccess()
        {
            // Adds the photo to the in-memory Photos list only. Nothing here saves the project, so
            // a caller must save it to persist the new entry.
            Photos.Add(projectPhotoBeingAdded);
            onProjectPhotoAddedSuccess(projectPhotoBeingAdded);
        }

        private void UploadPhotoTextureFailure(string error)
        {
            // Invoked directly, so it relies on AddPhoto having been given an onFailure callback.
            onProjectPhotoAddedFailure(error);
        }
        
        /// <summary>
        /// Callback wrapper around GetAllPhotosTextureAsync that passes its result to onCompleted
        /// through Notify.
        /// </summary>
        public void GetAllPhotosTexture(StorageManager storageManager, Action<List<Texture2D>> onCompleted)
        {
            GetAllPhotosTextureAsync(storageManager).Notify(onCompleted);
        }
        
        /// <summary>
        /// Downloads every photo in parallel, then loads them as textures in Photos order. A failed
        /// download gives DefaultIcon at that index. onProgress fires on each download progress,
        /// result and texture load. On cancellation or error, the textures loaded so far are
        /// destroyed and the exception is rethrown.
        /// </summary>
        public async UniTask<List<Texture2D>> GetAllPhotosTextureAsync(StorageManager storageManager, Action onProgress = null, CancellationToken token = default)
        {
            // Cancels when either the caller's token or the token returned by
            // storageManager.BeginExclusive fires. The using statement disposes the linked source
            // when the method ends.
            using var cancellationTokenController = CancellationTokenSource.CreateLinkedTokenSource(token, storageManager.BeginExclusive("GetAllPhotosTexture"));
            string[] paths = new string[Photos.Count];
            List<UniTask> tasks = new(Photos.Count);
            for (int i = 0; i < Photos.Count; i++)
            {
                // Copies the index so each callback writes to its own slot. This keeps paths
                // aligned with Photos even when downloads finish out of order.
                int order = i;
                tasks.Add(storageManager.Download(Photos[order].GetFirebaseStoragePath(),
                    Photos[order].GetLocalStoragePath(), Photos[order].FileDisplayName, filePath =>
                    {
                        paths[order] = filePath;
                        onProgress?.Invoke();
                    }, error =>
                    {
                        // An empty path marks a failed download. The loop below replaces it with
                        // DefaultIcon.
                        paths[order] = string.Empty;
                        onProgress?.Invoke();
                    }, (fileName, progress) => { onProgress?.Invoke(); }).ToUniTask(storageManager));
            }

            await UniTask.WhenAll(tasks).AttachExternalCancellation(cancellationTokenController.Token);
            // Waits one more frame after all downloads finish, and this wait also honors
            // cancellation, before textures start loading.
            await UniTask.NextFrame(cancellationTokenController.Token);
        
            Texture2D[] output = new Texture2D[paths.Length];
            try
            {
                // Loads textures one at a time, awaiting each before starting the next, so a
                // cancellation stops the loop between files.
                for (int i = 0; i < paths.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(paths[i]))
                    {
                        output[i] = storageManager.DefaultIcon;
                    }
                    else
                    {
                        int order = i;
                        await Aldalix.SystemUtility.LoadTextureFromFileNonReadable(paths[order], texture2D =>
                        {
                            // A texture that arrives after cancellation would have no owner, so it
                            // is destroyed instead of stored.
                            if (cancellationTokenController.IsCancellationRequested)
                            {
                                if (texture2D) UnityEngine.Object.Destroy(texture2D);
                            }
                            else
                            {
                                output[order] = texture2D;
                            }
                        }).ToUniTask(storageManager).AttachExternalCancellation(cancellationTokenController.Token);
                        onProgress?.Invoke();
                    }
                }
            }
            catch
            {
                // DefaultIcon is shared and is skipped, so only textures created by this call are
                // destroyed before the exception propagates.
                foreach (Texture2D t in output)
                {
                    if (t && t != storageManager.DefaultIcon) UnityEngine.Object.Destroy(t);
                }

                throw;
            }

            return output.ToList();
        }

        /// <summary>
        /// Clears the three per-request flags. The private RequestQuote calls it before saving, so
        /// each new request starts unflagged.
        /// </summary>
        public void ResetProjectRequest()
        {
            ProjectRequest_IsSignatureRequested = false;
            ProjectRequest_IsMessageSent = false;
            ProjectRequest_IsDocumentUploaded = false;
        }
    }
}
