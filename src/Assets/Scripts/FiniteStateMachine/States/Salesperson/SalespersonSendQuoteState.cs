/*
 * Lets a salesperson attach a quote file to a project and send it for signature through BoldSign
 * embedded sending, shown in a web view. Enter loads the project by id, then its customer, and
 * only then displays the screen. The send button leads to a confirmation popup and then SendQuote,
 * which checks the sender identity and, when it is verified, creates a signature request whose
 * send URL LoadPage passes to a local HTML page. When that page reports success, UploadQuote
 * stores the quote with the document id and marks the project's quote-request activity complete.
 * Listeners added in Enter are removed in Exit.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonSendQuoteState : State
{
    private AppStateMachine _sm;

    private Project project;
    private Product product;

    private User customer;

    /// <summary>
    /// The file bytes and name come from the file picker; documentId comes from the signature
    /// request result and is later passed to AddQuote.
    /// </summary>
    private byte[] file;
    private string fileName;
    private string documentId;

    /// <summary>
    /// A page under StreamingAssets that is loaded into the web view; LoadPage hands it the
    /// BoldSign send URL once it has loaded.
    /// </summary>
    private string customHTMLFileName = "Html/EmbeddedSignatureHtmlNative.html";

    public SalespersonSendQuoteState(AppStateMachine stateMachine) : base("SalespersonSendQuoteState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Holds only the id until the fetch below replaces it with the loaded project.
        project = new Project((string)parameters[0]);

        _sm.SalespersonViewsSendQuote_Canvas.enabled = true;
        _sm.SalespersonViewsSendQuote_FilePicker.OnFileLoadedSuccessfully.AddListener(OnFileChanged);
        _sm.SalespersonViewsSendQuote_FilePicker.OnFileDeleted.AddListener(OnFileDeleted);
        _sm.SalespersonViewsSendQuote_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsSendQuote_Button_SendToClient.onClick.AddListener(OnButtonSendToClient);

        // Disabled until Display finds a selected file.
        _sm.SalespersonViewsSendQuote_Button_SendToClient.interactable = false;

        _sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess, OnGetProjectFailure));

        // Every subscription made here has a matching removal in Exit. Without it, re-entering the
        // state would add the handlers again and run them more than once per event.
        _sm.WebViewManager.BackButton.onClick.AddListener(OnBrowserBackButtonClicked);
        _sm.WebViewManager.OnMessageFromJS += OnWebViewMessage;
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsSendQuote_Canvas.enabled = false;
        _sm.SalespersonViewsSendQuote_FilePicker.OnFileLoadedSuccessfully.RemoveListener(OnFileChanged);
        _sm.SalespersonViewsSendQuote_FilePicker.OnFileDeleted.RemoveListener(OnFileDeleted);
        _sm.SalespersonViewsSendQuote_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsSendQuote_Button_SendToClient.onClick.RemoveListener(OnButtonSendToClient);
        _sm.WebViewManager.BackButton.onClick.RemoveListener(OnBrowserBackButtonClicked);
        _sm.WebViewManager.OnMessageFromJS -= OnWebViewMessage;
    }

    public override bool Validate()
    {
        if (parameters.Length != 1)
            return false;

        // The single parameter must be a non-empty string, because Enter casts it to the project
        // id.
        if (parameters[0] == null || parameters[0].GetType() != typeof(string) || (string)parameters[0] == "")
            return false;

        return true;
    }

    public override void Display()
    {
        base.Display();

        // Display can run before the loads finish, so a null product or project blanks its label
        // rather than throwing.
        _sm.SalespersonViewsSendQuote_Text_ProductName.text = (product != null) ? product.Name : "";
        _sm.SalespersonViewsSendQuote_Text_ProjectName.text = (project != null) ? project.Name : "";
        _sm.SalespersonViewsSendQuote_FilePicker.SetData(fileName, file);
        _sm.SalespersonViewsSendQuote_Button_SendToClient.interactable = (file != null);
    }

    public override void Clear()
    {
        base.Clear();

        file = null;
        fileName = "";

        product = null;
        project = null;
        customer = null;
    }

    private void OnGetProjectSuccess(Project project)
    {
        this.project = project;
        product = this.project.Product;

        // A customer id that is blank or whitespace, such as "  ", falls back to the current
        // requester id.
        string customerId = (!String.IsNullOrWhiteSpace(project.CustomerId)) ? project.CustomerId : project.CurrentRequesterId;
        customer = new User(customerId);
        // The customer loads after the project. Only its success displays the screen and hides the
        // loading screen, and a failure at either step goes back.
        _sm.StartCoroutine(customer.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
    }

    private void OnGetProjectFailure(string error)
    {
        _sm.Back();
    }

    private void OnGetCustomerSuccess(User customer)
    {
        this.customer = customer;

        Display();
        AppManager.SetLoadingScreen(false);
    }

    private void OnGetCustomerFailure(string error)
    {
        _sm.Back();
    }

    /// <summary>
    /// Storing the file and calling Display enables the send button.
    /// </summary>
    private void OnFileChanged(string fileName, byte[] file)
    {
        this.file = file;
        this.fileName = fileName;

        Display();
    }

    private void OnFileDeleted()
    {

    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    /// <summary>
    /// Confirming the popup runs SendQuote. The text uses the customer's name, which is only filled
    /// in after the customer fetch succeeds.
    /// </summary>
    private void OnButtonSendToClient()
    {
        _sm.Popup_ConfirmationPopup_Title.Display(
            true,
            false,
            "Go back",
            "Send",
            "Are you sure you want to send a quote to " + customer.FirstName + " " + customer.LastName + "?",
            null, 
            SendQuote,
            true);
    }

    private void OnBrowserBackButtonClicked()
    {
        _sm.WebViewManager.HideBrowser();
    }

    /// <summary>
    /// Each known message from the page hides the browser. Any other message is only logged.
    /// onCreateSuccess is the only message that goes on to store the quote.
    /// </summary>
    private void OnWebViewMessage(string msg)
    {
        Debug.Log("HTML message: " + msg);

        if (msg == "back")
        {
            _sm.WebViewManager.HideBrowser();
        }
        else if (msg == "onCreateSuccess")
        {
            _sm.WebViewManager.HideBrowser();

            UploadQuote();
        }
        else if (msg == "onCreateFailed")
        {
            _sm.WebViewManager.HideBrowser();
            App.AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
        }
        else if (msg == "onDraftSuccess")
        {
            _sm.WebViewManager.HideBrowser();
            _sm.Popup_SuccessMessagePopup.Display("You've saved your draft successfully.");
        }
        else if (msg == "onDraftFailed")
        {
            _sm.WebViewManager.HideBrowser();
            App.AppManager.instance.LogErrorPopup("An error occurred while saving the draft.");
        }
    }

    /// <summary>
    /// Looks up the BoldSign sender identity for the logged-in user's email. Verified starts the
    /// signature request. Denied or Revoked asks for approval again, and Pending resends the
    /// invitation; both then show the approval popup. An unknown status shows an error. A null
    /// identity creates a new one for the user's email and full name, then shows the same popup.
    /// </summary>
    private void SendQuote()
    {
        _sm.StartCoroutine(BoldSignManager.instance.GetSenderIdentity(_sm.AuthManager.User.Email, (senderIdentityViewModel) =>
        {
            if (senderIdentityViewModel != null)
            {
                switch (senderIdentityViewModel.Status)
                {
                    case "Verified":
                        _sm.StartCoroutine(BoldSignManager.instance.CreateEmbeddedSignatureRequest(fileName, file, customer, senderIdentityViewModel, project.Id, (result) =>
                        {
                            AppManager.SetLoadingScreen(false);
                            // A null result only hides the loading screen, and no page is opened.
                            if (result != null)
                            {
                                documentId = result.DocumentId;
                                LoadPage(result);
                            }
                        }));

                        break;

                    case "Denied":
                    case "Revoked":
                        _sm.StartCoroutine(BoldSignManager.instance.RerequestSenderIdentity(_sm.AuthManager.User.Email, () =>
                        {
                            AppManager.SetLoadingScreen(false);
                            DisplayApproveRequestPopup();
                        }, (error) =>
                        {
                            Debug.LogError(error);
                            AppManager.SetLoadingScreen(false);
                            App.AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
                        }));
                        break;

                    case "Pending":
                        _sm.StartCoroutine(BoldSignManager.instance.ResendSenderIdentityInvitation(_sm.AuthManager.User.Email, () =>
                        {
                            AppManager.SetLoadingScreen(false);
                            DisplayApproveRequestPopup();
                        }, (error) =>
                        {
                            Debug.LogError(error);
                            AppManager.SetLoadingScreen(false);
                            App.AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
                        }));
                        break;

                    default:
                        _sm.Popup_ErrorMessagePopup.Display("Could not find a proper action for your sender's identity status " + senderIdentityViewModel.Status);
                        break;
                }
            }
            else
            {
                _sm.StartCoroutine(BoldSignManager.instance.CreateSenderIdentity(_sm.AuthManager.User.Email, _sm.AuthManager.User.FullName, (senderIdentityCreate) =>
                {
                    AppManager.SetLoadingScreen(false);
                    DisplayApproveRequestPopup();
                }, (error) =>
                {
                    Debug.LogError(error);
                    AppManager.SetLoadingScreen(false);
                    App.AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
                }));
            }
        }, (error) =>
        {
            Debug.LogError(error);
            AppManager.SetLoadingScreen(false);
            App.AppManager.instance.LogErrorPopup("An error occurred while sending your quote.");
        }));
    }

    /// <summary>
    /// Removing the handler before adding it keeps repeated sends from stacking duplicate handlers.
    /// The local handler removes itself, so setTargetUrl runs once per load and only after the page
    /// reports that it has loaded.
    /// </summary>
    private void LoadPage(BoldSign.Model.EmbeddedSendCreated result)
    {
        documentId = result.DocumentId;

        _sm.WebViewManager.OnPageLoaded -= WebViewManager_OnPageLoaded;
        _sm.WebViewManager.OnPageLoaded += WebViewManager_OnPageLoaded;
        _sm.WebViewManager.LoadFromStreamingAssets(customHTMLFileName);

        void WebViewManager_OnPageLoaded()
        {
            _sm.WebViewManager.OnPageLoaded -= WebViewManager_OnPageLoaded;
            _sm.WebViewManager.ExecuteJS("setTargetUrl('" + result.SendUrl.AbsoluteUri + "');");
        }
    }

    /// <summary>
    /// Confirming calls SendQuote again, so the identity status is checked afresh after the user
    /// approves the request by email. This repeats until the identity is Verified or the user
    /// cancels.
    /// </summary>
    private void DisplayApproveRequestPopup()
    {
        _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(
            true,
            false,
            "Cancel",
            "Send Quote",
            "We need your permission before sending documents signature requests on your behalf.",
            "Please approve the request " + Environment.NewLine + "we've sent over to your email" + Environment.NewLine + " then press Send Quote.",
            null,
            () =>
            {
                SendQuote();
            },
            false);
    }

    private void UploadQuote()
    {
        // The quote is stored with the file, the sender's email, the customer id and the BoldSign
        // documentId that was set when the signature request was created.
        project.AddQuote(file, fileName, _sm.AuthManager.User.Email, customer.Id, _sm, () =>
        {
            Activity activity = new Activity();
            // Only activities whose ProjectId equals this project's id are requested. The first of
            // type QUOTE_REQUEST is marked completed and saved, and then the screen moves to the
            // project overview with true and the project id.
            _sm.StartCoroutine(activity.GetAllWithTask<Activity>((activities) =>
            {
                Activity quoteRequestActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.QUOTE_REQUEST);
                if (quoteRequestActivity != null)
                {
                    quoteRequestActivity.IsCompleted = true;
                    quoteRequestActivity.AddOrUpdateDb(() =>
                    {
                        AppManager.SetLoadingScreen(false);
                        _sm.Popup_SuccessMessagePopup.Display("You've successfully sent a quote to " + customer.FirstName + " " + customer.LastName + "!");
                        _sm.ChangeState(_sm.salespersonProjectOverviewNewState, true, project.Id);
                    });
                }
                else
                {
                    // When no quote-request activity exists, the quote is already stored, but the
                    // error is shown and the screen goes back.
                    string errorMessage = "Could not mark the salesperson's activity as completed. Could not find any activity with the ProjectId which equals " + project.Id;
                    Debug.LogError(errorMessage);
                    AppManager.SetLoadingScreen(false);
                    _sm.Popup_ErrorMessagePopup.Display(errorMessage);
                    _sm.Back();
                }
            }, null, new System.Collections.Generic.Dictionary<string, string>() { { "ProjectId", project.Id} }, null));
            
        }, (string error) =>
        {
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error);
        }, documentId);
    }
}
