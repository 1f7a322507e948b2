/*
 * Runs the salesperson's send-quote screen: Open hooks up the file picker, buttons and web-view
 * messages, then fetches the customer so Display can fill in the UI. Pressing Send asks for
 * confirmation, then SendQuote checks the salesperson's BoldSign sender identity. If the identity
 * is missing or not yet approved, it is created, re-requested or resent, and the approval popup
 * offers a retry. Once the identity is Verified, an embedded signature request is created and its
 * send page is opened inside a local HTML template. The page reports back through JS messages:
 * success triggers UploadQuote, which saves the quote on the project and completes the
 * quote-request activity. Close removes every subscription Open added, so each Open needs a
 * matching Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoldSign.Model;
using App;
using UnityEngine;

namespace Desktop
{
    public class DesktopSendQuotePanel
    {
        private DesktopStateMachine _sm;
        private Project _project;
        private Product _product;
        private User _customer;
        private byte[] _file;
        private string _fileName;
        /// <summary>
        /// Path under StreamingAssets that LoadPage opens in the web view.
        /// </summary>
        private string _customHtmlFileName = "Html/EmbeddedSignatureHtmlDesktopTemplate.html";
        /// <summary>
        /// Set by LoadPage and passed to AddQuote, so the stored quote refers to the document the
        /// embedded page created.
        /// </summary>
        private string _documentId;
        private byte[] _customHtmlFile;
        /// <summary>
        /// Lets Close run only once per Open, so a late JS message after Back cannot unsubscribe
        /// twice or re-invoke the callback.
        /// </summary>
        private bool _isOpen;
        private Action _onClose;

        public DesktopSendQuotePanel(DesktopStateMachine stateMachine)
        {
            _sm = stateMachine;
        }

        public void Open(Project project, Action onClose)
        {
            _isOpen = true;
            _project = project;
            _onClose = onClose;
            
            _sm.SalespersonViewsSendQuote_Canvas.enabled = true;

            _sm.SalespersonViewsSendQuote_FilePicker.OnFileChanged.AddListener(OnFileChanged);
            _sm.SalespersonViewsSendQuote_FilePicker.OnFileDeleted.AddListener(OnFileDeleted);
            _sm.SalespersonViewsSendQuote_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsSendQuote_Button_SendToClient.onClick.AddListener(OnButtonSendToClient);

            // Stays disabled until Display sees a chosen file.
            _sm.SalespersonViewsSendQuote_Button_SendToClient.interactable = false;
            
            // Get data.
            _product = project.Product;

            // Only the id is known here; the fetch replaces this placeholder, and Display first
            // runs on success.
            _customer = new User(_project.CustomerId);
            _sm.StartCoroutine(_customer.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
            
            // Subscribed for the whole session because the template's messages can arrive at any
            // point after LoadPage.
            _sm.WebViewManager.OnMessageFromJS += OnWebViewMessage;
        }

        public void ForceClose()
        {
            Close(false);
        }

        private void Close(bool openProject = true)
        {
            if (!_isOpen)
                return;
            
            _sm.SalespersonViewsSendQuote_Canvas.enabled = false;

            _sm.SalespersonViewsSendQuote_FilePicker.OnFileChanged.RemoveListener(OnFileChanged);
            _sm.SalespersonViewsSendQuote_FilePicker.OnFileDeleted.RemoveListener(OnFileDeleted);
            _sm.SalespersonViewsSendQuote_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsSendQuote_Button_SendToClient.onClick.RemoveListener(OnButtonSendToClient);
            
            _sm.WebViewManager.OnMessageFromJS -= OnWebViewMessage;

            _sm.WebViewManager.HideBrowser();
            
            // Invoked before Clear because Clear nulls _onClose; swapping these lines would drop
            // the callback.
            _onClose?.Invoke();
            Clear();
            
            _isOpen = false;
        }

        public void Display()
        {
            // Falls back to empty text when the fields were cleared or never set.
            _sm.SalespersonViewsSendQuote_Text_ProductName.text = _product != null ? _product.Name : "";
            _sm.SalespersonViewsSendQuote_Text_ProjectName.text = _project != null ? _project.Name : "";
            _sm.SalespersonViewsSendQuote_FilePicker.SetData(_fileName, _file);
            // For example, after OnFileChanged supplies bytes, Send becomes clickable; with no
            // file it stays off.
            _sm.SalespersonViewsSendQuote_Button_SendToClient.interactable = _file != null;
        }

        public void Clear()
        {
            _file = null;
            _fileName = "";
            _product = null;
            _project = null;
            _customer = null;
            _onClose = null;
        }

        void OnGetCustomerSuccess(User customer)
        {
            _customer = customer;
            Display();

            AppManager.SetLoadingScreen(false);
        }

        void OnGetCustomerFailure(string error)
        {
            // A failed customer fetch closes the panel, since the later confirmation text and
            // AddQuote both read _customer.
            Close();
        }
        
        private void OnFileChanged(string fileName, byte[] file)
        {
            _file = file;
            _fileName = fileName;
            Display();
        }

        private void OnFileDeleted()
        {
        }
        
        private void OnButtonBackClicked()
        {
            Close(true);
        }

        /// <summary>
        /// Hide and Show only toggle the canvas and leave all listeners attached, so the panel
        /// stays logically open behind popups.
        /// </summary>
        private void Hide()
        {
            _sm.SalespersonViewsSendQuote_Canvas.enabled = false;
        }

        private void Show()
        {
            _sm.SalespersonViewsSendQuote_Canvas.enabled = true;
        }

        private void OnButtonSendToClient()
        {
            // "Go back" restores the panel through Show, and "Send" starts SendQuote; the panel is
            // hidden while the popup is up.
            _sm.Popup_ConfirmationPopup_Title.Display(true, false,
                "Go back", "Send",
                $"Are you sure you want to send a quote to {_customer.FirstName} {_customer.LastName}?",
                Show, SendQuote, true);
            Hide();
        }

        private void OnWebViewMessage(string msg)
        {
            Debug.Log("HTML message: " + msg);

            // These strings are sent by the HTML template; any other message is only logged.
            if (msg == "back")
            {
                Close();
            }
            else if (msg == "onCreateSuccess")
            {
                // Creation success does not close yet; UploadQuote closes once the quote and
                // activity are saved.
                UploadQuote();
            }
            else if (msg == "onCreateFailed")
            {
                Close();
                AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
            }
            else if (msg == "onDraftSuccess")
            {
                Close();
                _sm.Popup_SuccessMessagePopup.Display("You've saved your draft successfully.");
            }
            else if (msg == "onDraftFailed")
            {
                Close();
                AppManager.instance.LogErrorPopup("An error occurred while saving the draft.");
            }
        }

        /// <summary>
        /// Looks up the sender identity by the signed-in user's email; a null view model means no
        /// identity exists yet.
        /// </summary>
        private void SendQuote()
        {
            // Check if the sender identity is created.
            _sm.StartCoroutine(_sm.BoldSignManager.GetSenderIdentity(_sm.AuthManager.User.Email, (senderIdentityViewModel) =>
            {
                // Check if it's pending; if yes, then we already sent the sender identity request once, resend it and wait till it's approved.
                if (senderIdentityViewModel != null)
                {
                    var status = senderIdentityViewModel.Status;
                    switch (status)
                    {
                        case "Verified":
                            // A non-null result opens the send page; null brings the panel back
                            // with an error.
                            _sm.StartCoroutine(_sm.BoldSignManager.CreateEmbeddedSignatureRequest(_fileName, _file, _customer, senderIdentityViewModel, _project.Id, (result) =>
                            {
                                AppManager.SetLoadingScreen(false);
                                if (result != null)
                                {
                                    LoadPage(result);
                                }
                                else
                                {
                                    Show();
                                    AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
                                }
                            }));
                            break;
                        
                        // Denied and Revoked need a fresh request, while Pending only resends the
                        // invitation. Both end in the approval popup, whose Send Quote button
                        // calls SendQuote again, so the flow repeats until the status is Verified
                        // or the user cancels.
                        case "Denied":
                        case "Revoked":
                            _sm.StartCoroutine(BoldSignManager.instance.RerequestSenderIdentity(
                                _sm.AuthManager.User.Email, () =>
                                {
                                    AppManager.SetLoadingScreen(false);
                                    DisplayApproveRequestPopup();
                                }, (string error) => OnSendQuoteError(error)));
                            break;

                        case "Pending":
                            _sm.StartCoroutine(BoldSignManager.instance.ResendSenderIdentityInvitation(
                                _sm.AuthManager.User.Email, () =>
                                {
                                    AppManager.SetLoadingScreen(false);
                                    DisplayApproveRequestPopup();
                                }, (string error) => OnSendQuoteError(error)));
                            break;

                        // Any other status only shows an error popup.
                        default:
                            _sm.Popup_ErrorMessagePopup.Display($"Could not find a proper action for your sender's identity status {senderIdentityViewModel.Status}");
                            break;
                    }
                }
                // Create it if it wasn't created earlier.
                else
                {
                    // Creates the identity from the user's email and full name, then asks the user
                    // to approve it by email before retrying.
                    _sm.StartCoroutine(BoldSignManager.instance.CreateSenderIdentity(
                        _sm.AuthManager.User.Email, _sm.AuthManager.User.FullName, 
                        (SenderIdentityCreated senderIdentityCreate) =>
                        {
                            AppManager.SetLoadingScreen(false);
                            DisplayApproveRequestPopup();
                        }, (string error) => OnSendQuoteError(error)));
                }
            }, (string error) => OnSendQuoteError(error)));
        }

        void LoadPage(EmbeddedSendCreated result)
        {
            // Kept for UploadQuote, which runs later when the page reports "onCreateSuccess".
            _documentId = result.DocumentId;

            // The handler is declared as null first so the lambda can refer to itself to
            // unsubscribe, which makes it fire only once; later page loads will not call
            // setTargetUrl again.
            Action onPageLoaded = null;
            onPageLoaded = () =>
            {
                _sm.WebViewManager.OnPageLoaded -= onPageLoaded;
                // Hands the BoldSign send URL to the template's setTargetUrl function.
                _sm.WebViewManager.ExecuteJS($"setTargetUrl('{result.SendUrl.AbsoluteUri}');");
            };
            _sm.WebViewManager.OnPageLoaded += onPageLoaded;

            // Loading happens after the subscription so the first OnPageLoaded is not missed.
            _sm.WebViewManager.LoadFromStreamingAssets(_customHtmlFileName);
        }

        private void DisplayApproveRequestPopup()
        {
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Cancel", "Send Quote", 
                "We need your permission before sending documents signature requests on your behalf.",
                $"Please approve the request {Environment.NewLine}we've sent over to your email{Environment.NewLine} then press Send Quote.", null,
                delegate
                {
                    // Restarts the whole identity check, so an identity approved in the meantime
                    // now reaches the Verified branch.
                    SendQuote();
                }, false);
        }
        
        /// <summary>
        /// Shared by every failure in SendQuote: it turns off loading and shows the panel again,
        /// since it was hidden at confirmation.
        /// </summary>
        private void OnSendQuoteError(string error)
        {
            Debug.LogError(error);
            AppManager.SetLoadingScreen(false);
            Show();
            _sm.Popup_ErrorMessagePopup.Display(error);
        }

        private void UploadQuote()
        {
            // Saves the file on the project under _documentId. On success it fetches activities
            // filtered by ProjectId and marks the quote request done; on failure the panel stays
            // open.
            _project.AddQuote(_file, _fileName, _sm.AuthManager.User.Email, _customer.Id, _sm, () =>
            {
                Activity activity = new();
                _sm.StartCoroutine(activity.GetAllWithTask<Activity>(activities =>
                {
                    // Only the first QUOTE_REQUEST activity is marked completed, even if the
                    // project has several.
                    Activity qrActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.QUOTE_REQUEST);

                    if (qrActivity != null)
                    {
                        qrActivity.IsCompleted = true;
                        qrActivity.AddOrUpdateDb(() =>
                        {
                            AppManager.SetLoadingScreen(false);
                            _sm.Popup_SuccessMessagePopup.Display($"You've successfully sent a quote to {_customer.FirstName} {_customer.LastName}!");
                            Close();
                        }, null, null, true);
                    }
                    else
                    {
                        // When no activity matches, the error is logged and shown through the
                        // success popup, and the panel still closes.
                        var error = $"Could not mark the salesperson's activity as completed. Could not find any activity with the ProjectId which equals {_project.Id}";
                        Debug.LogError(error);
                        AppManager.SetLoadingScreen(false);
                        _sm.Popup_SuccessMessagePopup.Display(error);
                        Close();
                    }
                }, null, new Dictionary<string, string>
                {
                    { "ProjectId", _project.Id }
                }, null, true, true));
            }, (error) =>
            {
                Debug.LogError(error);
                _sm.Popup_ErrorMessagePopup.Display(error);
            }, _documentId);
        }
    }
}
