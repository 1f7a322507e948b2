/*
 * Runs two embedded e-signature flows from one singleton MonoBehaviour: signing a document that
 * already has a signing-service id, and sending a new signature request for a shared file. Each
 * public entry point stores the requester, the shared file and a success callback in fields. It
 * then picks the desktop or mobile web view manager and subscribes a back-button listener and a
 * script-message handler. Each network step runs as a coroutine whose success callback starts the
 * next step, while failures show an error popup and call Clean. Once a sign or send URL arrives, a
 * bundled HTML page is loaded and given that URL; messages posted back from the page update the
 * shared file in the database and finish the flow. Clean resets all per-flow state and
 * unsubscribes the handlers, so only one flow can be in progress at a time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using Vuplex.WebView;
using BoldSign.Model;
using PopupManager = App.ErrorMessagePopup;

namespace App
{
    public class DocumentSignManager : MonoBehaviour
    {
        #region Variables

        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject
        /// instead.
        /// </summary>
        public static DocumentSignManager Instance;
        private WebViewManager _webViewManager;
        /// <summary>
        /// Relative path under StreamingAssets of the host page; once loaded, the page receives the
        /// real target URL through its setTargetUrl script function.
        /// </summary>
        private const string CustomHtmlFileName = "Html/EmbeddedSignatureHtmlNative.html";

        /// <summary>
        /// The fields below hold per-flow state, set by SignDocument or RequestDocumentSign and
        /// reset to null by Clean.
        /// </summary>
        private User _requester;
        private SharedFile _sharedFile;
        private List<User> _signers;

        /// <summary>
        /// Id returned when the send request is created; it is written onto the shared file only
        /// after the page reports onCreateSuccess.
        /// </summary>
        private string _documentId;
        private SenderIdentityViewModel _senderModel;
        /// <summary>
        /// Invoked by FinishRequest; Clean does not reset it, so it keeps its value until the next
        /// flow overwrites it.
        /// </summary>
        private Action _onSuccess;

        #endregion

        #region Unity Callback
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                return;
            }

            Destroy(gameObject);
        }
        #endregion

        #region Core

        /// <summary>
        /// Called when we want to openly sign a document that we already have its BoldSignDocumentId possessed, for example, when we make a request, 
        /// on the people signed list, by pressing one of the whom already signed the document, we can sign it ourselves without asking any new embedded 
        /// signature request from the api since we already have one made.
        /// Hence, we just get the sign link of it and show it to the user to sign it.
        /// </summary>
        /// <param name="requester"></param>
        /// <param name="sharedFile"></param>
        /// <param name="onSuccess"></param>
        public void SignDocument(User requester, SharedFile sharedFile, Action onSuccess)
        {
            // Without a document id there is nothing to fetch, so the method returns before any
            // state is stored or listeners attached, and onSuccess is never called.
            if (sharedFile == null || string.IsNullOrWhiteSpace(sharedFile.BoldSignDocumentId))
                return;

            _onSuccess = onSuccess;
            _sharedFile = sharedFile;
            _requester = requester;

            _webViewManager = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.WebViewManager : AppStateMachine.Instance.WebViewManager;
            // These subscriptions are removed only in Clean, so each flow must end in Clean before
            // another starts, or the handlers stack up.
            _webViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);
            _webViewManager.OnMessageFromJS += OnWebViewSignedMessage;

            // The document's current status is fetched first, and OnDocumentGet decides from it
            // whether a sign link is requested at all.
            StartCoroutine(BoldSignManager.instance.GetDocumentProperties(_sharedFile.BoldSignDocumentId,
                                                OnDocumentGet, error => { HandleError(error); Clean(); }));
        }

        private void OnDocumentGet(DocumentProperties documentProperties)
        {
            // Only NotStarted and InProgress lead to signing; the four ended states show a message
            // and clean up, and any other status cleans up without a message.
            switch (documentProperties.Status)
            {
                case DocumentStatus.NotStarted:
                case DocumentStatus.InProgress:
                    CreateEmbedSignatureLink();
                    break;
                case DocumentStatus.Completed:
                    HandleError("The document is already signed");
                    AppManager.SetLoadingScreen(false);
                    Clean();
                    break;
                case DocumentStatus.Declined:
                    HandleError("The signature request was declined");
                    AppManager.SetLoadingScreen(false);
                    Clean();
                    break;
                case DocumentStatus.Expired:
                    HandleError("The signature request has expired");
                    AppManager.SetLoadingScreen(false);
                    Clean();
                    break;
                case DocumentStatus.Revoked:
                    HandleError("The signature request was revoked");
                    AppManager.SetLoadingScreen(false);
                    Clean();
                    break;
                default:
                    Clean();
                    break;
            }
        }

        private void CreateEmbedSignatureLink()
        {
            StartCoroutine(BoldSignManager.instance.CreateEmbeddedSignatureLink(_sharedFile.BoldSignDocumentId,
                                                    (embeddedSigningLink) =>
                                                    {
                                                        AppManager.SetLoadingScreen(false);

                                                        // A named local function is used so it can
                                                        // unsubscribe itself on its first call; a later page
                                                        // load on the same manager then does not inject the
                                                        // link again.
                                                        void LoadPage() // this is kept to make sure that it is definitely removed
                                                        {
                                                            _webViewManager.OnPageLoaded -= LoadPage;
                                                            // The sign link is placed inside single quotes in
                                                            // the script call the host page runs.
                                                            _webViewManager.ExecuteJS($"setTargetUrl('{embeddedSigningLink.SignLink}');");
                                                        }

                                                        _webViewManager.OnPageLoaded += LoadPage;
                                                        _webViewManager.LoadFromStreamingAssets(CustomHtmlFileName);
                                                    }, error => { HandleError(error); Clean(); }));
        }

        /// <summary>
        /// Called when sending a document to be signed by other users, by calling the BoldSign api and getting a signature request, 
        /// then showing the generated html form the api to the user from the received html string,
        /// and then handling the signature process.
        /// </summary>
        /// <param name="requester"></param>
        /// <param name="sharedFile"></param>
        /// <param name="signers"></param>
        /// <param name="onSuccess"></param>
        public void RequestDocumentSign(User requester, SharedFile sharedFile, List<User> signers, Action onSuccess)
        {
            // The requester must be non-null, because its Email is read as soon as the sender
            // identity check starts.
            _requester = requester;
            _sharedFile = sharedFile;
            _signers = signers;
            _onSuccess = onSuccess;

            _webViewManager = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.WebViewManager : AppStateMachine.Instance.WebViewManager;
            _webViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);
            // The send flow uses a different message handler, which compares the raw message text
            // instead of parsing an action.
            _webViewManager.OnMessageFromJS += OnWebViewSignatureCreateMessage;

            // No request is created until the requester's sender identity is found to be Verified.
            HandleSenderIdentity(_requester.Email);
        }

        private void HandleSenderIdentity(string email)
        {
            StartCoroutine(BoldSignManager.instance.GetSenderIdentity(email, OnGetSenderIdentity, error => { HandleError(error); Clean(); }));
        }

        /// <summary>
        /// A null model means no identity exists yet, so one is created. Verified with no file
        /// bytes loaded downloads the file first and returns, and DownloadFileSuccess then creates
        /// the request. Verified with bytes present breaks out of the switch to
        /// CreateSignatureRequest below. Revoked, Denied and Pending each end at the approval
        /// popup.
        /// </summary>
        private void OnGetSenderIdentity(SenderIdentityViewModel model)
        {
            if (model == null)
            {
                CreateSenderIdentity();
                return;
            }

            _senderModel = model;

            switch (model.Status)
            {
                case "Verified":
                    if (_sharedFile.GenericFile.File == null)
                    {
                        DownloadFile();
                        return;
                    }
                    break;
                case "Revoked":
                case "Denied":
                    ReRequestSenderIdentity();
                    return;
                case "Pending":
                    ResendSenderIdentity();
                    return;
                default:
                    // Any other status stops the flow with an error message naming that status.
                    HandleError("Could not find a proper action for your sender's identity status " + model.Status);
                    return;
            }

            CreateSignatureRequest();
        }

        /// <summary>
        /// This hides the loading screen and shows the popup but does not reset state, so callers
        /// that end the flow call Clean afterwards.
        /// </summary>
        private void HandleError(string errorMessage)
        {
            AppManager.SetLoadingScreen(false);

            PopupManager popup = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup 
                                                               : AppStateMachine.Instance.Popup_ErrorMessagePopup;

            popup.Display(errorMessage);
        }

        private void ShowSuccessPopup(string message)
        {      
            PopupManager popup = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_SuccessMessagePopup
                                                               : AppStateMachine.Instance.Popup_SuccessMessagePopup;

            popup.Display(message);
        }

        /// <summary>
        /// The popup appears after an identity is created, re-requested or resent. One callback
        /// ends the flow with Clean. The other re-runs HandleSenderIdentity so the status is
        /// fetched again, and the cycle repeats until the identity reads Verified.
        /// </summary>
        private void DisplayApproveRequestPopup()
        {
            var popup = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleSubtitle
                                                      : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleSubtitle;

            popup.Display(true, false, "Cancel", "Request Signature", "We need your permission before sending documents signature requests on your behalf.", 
                          "Please approve the request " + Environment.NewLine + "we've sent over to your email" + Environment.NewLine + " then press request signature.",
                    () =>
                    {
                        Clean();
                    }, () =>
                    {
                        HandleSenderIdentity(_requester.Email);
                    });
        }

        private void CreateSenderIdentity()
        {
            // The display name comes from FullNameOrEmail, and the email is the same one that was
            // just looked up.
            StartCoroutine(BoldSignManager.instance.CreateSenderIdentity(_requester.Email, _requester.FullNameOrEmail, (SenderIdentityCreated senderIdentityCreate) =>
                 {
                     AppManager.SetLoadingScreen(false);

                     DisplayApproveRequestPopup();
                 }, error =>
                 {
                     HandleError(error);
                     Clean();
                 }));
        }

        private void ReRequestSenderIdentity()
        {
            StartCoroutine(BoldSignManager.instance.RerequestSenderIdentity(_requester.Email, () =>
            {
                AppManager.SetLoadingScreen(false);
                DisplayApproveRequestPopup();
            }, error =>
            {
                HandleError(error);
                Clean();
            }));
        }

        private void ResendSenderIdentity()
        {
            StartCoroutine(BoldSignManager.instance.ResendSenderIdentityInvitation(_requester.Email, () =>
            {
                AppManager.SetLoadingScreen(false);

                DisplayApproveRequestPopup();
            }, error =>
            {
                HandleError(error);
                Clean();
            }));
        }

        /// <summary>
        /// The request is built from the file's display name and bytes, the chosen signers, the
        /// stored sender identity and the project id. A null result stops here after hiding the
        /// loading screen.
        /// </summary>
        private void CreateSignatureRequest()
        {
            StartCoroutine(BoldSignManager.instance.CreateEmbeddedSignatureRequests(_sharedFile.GenericFile.FileDisplayName, _sharedFile.GenericFile.File, _signers, _senderModel, _sharedFile.ProjectId,
            (EmbeddedSendCreated result) =>
            {
                AppManager.SetLoadingScreen(false);

                if (result == null)
                    return;

                LoadPage(result);
            }, error => { HandleError(error); Clean(); }
            ));
        }

        /// <summary>
        /// The file is downloaded from its remote storage path to a local path, using the storage
        /// manager for the current platform.
        /// </summary>
        private void DownloadFile()
        {
            StorageManager storageManager = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager 
                                                                          : AppStateMachine.Instance.StorageManager;

            StartCoroutine(storageManager.Download(_sharedFile.GenericFile.GetFirebaseStoragePath(),
                                 _sharedFile.GenericFile.GetLocalStoragePath(),
                                 _sharedFile.GenericFile.FileDisplayName,
                                 DownloadFileSuccess,
                                 DownloadFileFailure));
        }

        /// <summary>
        /// The read bytes are stored on GenericFile.File, so a later request for the same file
        /// skips the download. The finally block calls CreateSignatureRequest whether or not the
        /// read succeeded.
        /// </summary>
        private void DownloadFileSuccess(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    _sharedFile.GenericFile.File = System.IO.File.ReadAllBytes(filePath);
                }
            }
            catch (Exception ex)
            {
                HandleError("Can't decode file: " + ex.Message);
            }
            finally
            {
                AppManager.SetLoadingScreen(false);
                CreateSignatureRequest();
            }
        }

        private void DownloadFileFailure(string error)
        {
            HandleError(error);
            Clean();
        }

        private void LoadPage(EmbeddedSendCreated result)
        {
            // The document id is kept for UpdateSharedFileAfterRequest, which runs only after the
            // page reports success.
            _documentId = result.DocumentId;

            void LoadPage() // this is kept to make sure that it is definitely removed
            {
                _webViewManager.OnPageLoaded -= LoadPage;
                // The send URL is passed in absolute form, inside single quotes, to the page's
                // setTargetUrl.
                _webViewManager.ExecuteJS($"setTargetUrl('{result.SendUrl.AbsoluteUri}');");
            }

            _webViewManager.OnPageLoaded -= LoadPage;
            _webViewManager.OnPageLoaded += LoadPage;
            _webViewManager.LoadFromStreamingAssets(CustomHtmlFileName);
        }

        /// <summary>
        /// Closing the browser ends the flow without calling onSuccess or changing the database.
        /// </summary>
        private void OnBrowserBackButtonClicked()
        {
            _webViewManager.HideBrowser();
            Clean();
        }

        private void OnWebViewSignedMessage(string callback)
        {
            // TryParseAction gives the action name that selects the case below; unmatched names
            // are ignored, and the flow stays open.
            BoldSignManager.instance.TryParseAction(callback, out var callbackAction, out WebActionMessage message);

            switch (callbackAction)
            {
                case "back":
                    _webViewManager.HideBrowser();
                    Clean();
                    break;
                case "onDocumentSigned":
                    _webViewManager.HideBrowser();
                    ShowSuccessPopup("The document has been successfully signed");
                    // Signing and declining both write signer statuses to the database, while
                    // reassigning finishes without changing the shared file.
                    UpdateSharedFileAfterSign(true);
                    break;
                case "onDocumentSigningFailed":
                    _webViewManager.HideBrowser();
                    // Signing failures use AppManager's LogErrorPopup, while the other failures
                    // use HandleError.
                    AppManager.instance.LogErrorPopup("An error occured while signing your document");
                    Clean();
                    break;
                case "onDocumentDeclined":
                    _webViewManager.HideBrowser();
                    ShowSuccessPopup("You've successfully declined the signature request");
                    UpdateSharedFileAfterSign(false);
                    break;
                case "onDocumentDecliningFailed":
                    _webViewManager.HideBrowser();
                    HandleError("An error occured while declining your signature request");

                    Clean();
                    break;
                case "onDocumentReassigned":
                    _webViewManager.HideBrowser();
                    ShowSuccessPopup("You've successfully reassigned the signature request");

                    FinishRequest();
                    break;
                case "onDocumentReassigningFailed":
                    _webViewManager.HideBrowser();
                    HandleError("An error occured while reassigning your signature request");

                    Clean();
                    break;
            }
        }

        private void OnWebViewSignatureCreateMessage(string msg)
        {
            Debug.Log("HTML message: " + msg);

            // The message is compared as raw text; "back" is handled the same way as the back
            // button.
            switch (msg)
            {
                case "back":                   
                    _webViewManager.HideBrowser();
                    Clean();
                    break;
                case "onCreateSuccess":
                    _webViewManager.HideBrowser();
                    // A successful send saves the new signer list and document id before
                    // finishing; no success popup is shown for this case.
                    UpdateSharedFileAfterRequest();
                    break;
                case "onCreateFailed":
                    _webViewManager.HideBrowser();
                    HandleError("An error occurred while sending your document.");
                    Clean();
                    break;
                case "onDraftSuccess":
                    _webViewManager.HideBrowser();
                    ShowSuccessPopup("You've saved your draft successfully.");
                    FinishRequest();
                    break;
                case "onDraftFailed":
                    _webViewManager.HideBrowser();
                    HandleError("An error occurred while saving the draft.");
                    Clean();
                    break;
            }
        }

        /// <summary>
        /// The requester's entry is set to Completed or Declined. The break right after the
        /// assignment ends the loop once the collection is changed, so enumeration does not go on.
        /// </summary>
        private void UpdateSharedFileAfterSign(bool signed)
        {           
            foreach (var pair in _sharedFile.Signers)
            {
                if (pair.Key.Equals(_requester.Email))
                {
                    _sharedFile.Signers[pair.Key] = signed ? "Completed" : "Declined";
                    break;
                }
            }

            // A decline marks the whole file Declined. After a signature, the file becomes
            // Completed only if every entry reads Completed. For example, with a Completed and b
            // Pending, b's Pending keeps the status unchanged.
            if (!signed)
            {
                _sharedFile.Status = SharedFile.BoldSignStatus.Declined;
            }
            else
            {
                bool anySignerNotCompleted = false;

                foreach (var pair in _sharedFile.Signers)
                {
                    if (!_sharedFile.Signers[pair.Key].Equals("Completed"))
                    {
                        anySignerNotCompleted = true;
                        break;
                    }
                }

                if (!anySignerNotCompleted)
                {
                    _sharedFile.Status = SharedFile.BoldSignStatus.Completed;
                }
            }

            // Only a successful save goes on to the activity update; a save error shows a popup.
            _sharedFile.AddOrUpdateDb(() => // Success
            {
                CompleteRelatedActivity();
            }, HandleError);
        }

        /// <summary>
        /// Customers finish at once. For other users, the activities matching the file's project
        /// and this requester as salesperson are fetched, and a fetch error still finishes the
        /// flow.
        /// </summary>
        private void CompleteRelatedActivity()
        {
            if (_requester.UserType == User.UserTypes.Customer)
            {
                FinishRequest();
                return;
            }

            StartCoroutine(new Activity().GetAllWithTask<Activity>(OnGetActivities, error =>
                {
                    FinishRequest();
                }, new Dictionary<string, string>()
                {
                    { "ProjectId", _sharedFile.ProjectId },
                    { "SalespersonId", _requester.Id }
                }));
        }

        /// <summary>
        /// Only the first DOCUMENT_SIGN activity is marked completed. Both a successful and a
        /// failed save call FinishRequest, so onSuccess runs either way.
        /// </summary>
        private void OnGetActivities(List<Activity> activities)
        {
            var signActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.DOCUMENT_SIGN);
            if (signActivity != null)
            {
                signActivity.IsCompleted = true;
                signActivity.AddOrUpdateDb(() =>
                {
                    FinishRequest();
                }, (error) =>
                {
                    FinishRequest();
                });
            }
            else
            {
                FinishRequest();
            }
        }

        private void UpdateSharedFileAfterRequest()
        {
            // The old signer map is replaced by one Pending entry for each chosen signer's email.
            _sharedFile.Signers.Clear();

            foreach (User user in _signers)
            {
                _sharedFile.Signers.Add(user.Email, "Pending");
            }

            // _documentId was stored by LoadPage when the send request was created.
            _sharedFile.BoldSignDocumentId = _documentId;
            _sharedFile.Status = SharedFile.BoldSignStatus.InProgress;
            _sharedFile.SignatureRequesterEmail = _requester.Email;

            _sharedFile.AddOrUpdateDb(FinishRequest, HandleError);
        }

        private void FinishRequest()
        {
            // onSuccess runs before Clean, while the flow's fields are still set.
            _onSuccess?.Invoke();
            Clean();
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// This reads _webViewManager, so it must run while a flow is active. Both message handlers
        /// are removed because either one may be subscribed, and removing a handler that is not
        /// subscribed has no effect in C#.
        /// </summary>
        private void Clean()
        {
            _requester = null;
            _sharedFile = null;
            _signers = null;
            _documentId = null;
            _senderModel = null;
            _webViewManager.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);
            _webViewManager.OnMessageFromJS -= OnWebViewSignatureCreateMessage;
            _webViewManager.OnMessageFromJS -= OnWebViewSignedMessage;
            _webViewManager = null;
        }

        #endregion
    }
}
