/*
 * Drives the app end to end through its text console to test quote requests, shared files,
 * signature requests and project contributors on the mobile and desktop state machines. Helpers
 * chain console lines to register a company admin, invite a client, sign people in and open
 * projects. Each test then checks the Firestore documents the flow wrote and the screen the state
 * machine reached. Output printed through Unity's Debug log is captured to pull out emailed links
 * and to check messages. A signed-in user is carried between helpers, so each helper signs out
 * before starting the next person's session.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Aldalix.FiniteStateMachine;
using Player;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // Quotes, shared files, e-signatures and project contributors.
    public class DocumentJobTests : IDisposable
    {
        // Nobody stays signed in for the tests that come next.
        public void Dispose() => Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut();

        /// <summary>
        /// Feeds each line to PlayerConsole.Run in the given order against the same state machine
        /// and joins the returned strings. For example, two lines that return "a" and "b" give
        /// "ab", so a caller can search one string for the output of the whole sequence.
        /// </summary>
        static string Run(StateMachine sm, params string[] lines) => string.Concat(lines.Select(l => PlayerConsole.Run(l, sm)));

        // Runs the app while collecting what it prints.
        static string Printed(Func<string> run)
        {
            // Every message logged while run executes is appended with a newline, and the result
            // is run's return value followed by that log text. The finally block puts the earlier
            // handler back even when run throws, so a later test never keeps writing into this
            // closure.
            var printed = "";
            var log = Debug.LogHandler;
            Debug.LogHandler = (type, message) => printed += message + "\n";
            try { return run() + printed; }
            finally { Debug.LogHandler = log; }
        }

        // A company admin registered, verified and onboarded through the console, left signed in on the home screen.
        static AppStateMachine Admin(string email)
        {
            Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut(); // whoever an earlier test left signed in
            // Starts the mobile state machine for the registration that follows.
            var sm = TestData.Start<AppStateMachine>("mobile");
            // Registration output is captured because the verification link is found only in the
            // printed log.
            var printed = Printed(() => Run(sm, "click homeState_Button_Register", "type SalespersonRegister_InputField_Email " + email,
                "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register"));
            // The pattern takes the first https URL containing mode=verifyEmail; \S+ stops at
            // whitespace, so the match ends at the newline Printed adds after each message.
            Firebase.Auth.FirebaseAuth.FollowLink(Regex.Match(printed, @"https://\S+mode=verifyEmail\S+").Value);
            // Proceed is pressed only after the link has been followed, so the account already
            // counts as verified when the app checks it.
            Run(sm, "click bothUserViewsEmailVerification_Button_Proceed");
            // The profile form fills name, phone and company, and skipping invites leaves the
            // machine on the salesperson home screen.
            Run(sm, "type SalespersonRegisterInformation_InputField_Firstname Ada", "type SalespersonRegisterInformation_InputField_Lastname Admin",
                "type SalespersonRegisterInformation_InputField_Phone 5551234", "type SalespersonRegisterInformation_InputField_CompanyName Acme",
                "click SalespersonRegisterInformation_Button_Continue", "click SalespersonViewsSendInvites_Button_SkipForNow");
            // The admin stays signed in; callers that need another user sign out first.
            return sm;
        }

        // A project made through the salesperson's wizard (product, name, call to action, no colleagues, no clients): its overview shows.
        static void NewProject(AppStateMachine sm, string name) =>
            Run(sm, "click SalespersonViewsMain_Button_Projects", "click SalespersonViewsProjects_Button_CreateNewProject", "click Button",
                "type NameYourProject_InputField_ProjectName " + name, "click NameYourProject_Button_Next", "click SalespersonProjectSetCta_NextButton",
                "click SalespersonProjectContributors_Button_Skip", "click SalespersonProjectContributors_Button_Skip");

        // A registered person signs in with email and password and reaches the home screen.
        static AppStateMachine SignIn(string email)
        {
            // Begins signed out so the login screen is reachable whatever an earlier test left
            // behind.
            var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
            // Chooses the password route and uses the same password every helper registers with.
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email " + email,
                "type loginStep2_InputField_Password secret123", "click loginStep2_Button_Login");
            return sm;
        }

        // A client (who has no password: the invitation signed them in) signs in with the link the app emails them.
        static AppStateMachine SignInWithLink(string email)
        {
            // A first, signed-out machine is used only to request the login link.
            var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
            // The email field and button here are on the link screen, not the password screen
            // SignIn uses.
            var printed = Printed(() => Run(sm, "click homeState_Button_Login", "type loginStep2Link_InputField_Email " + email, "click loginStep2Link_Button_Login"));
            // Setting StartLink before the next Start makes the new machine open through that
            // link; the finally below clears it so later starts in the same run don't reuse it.
            Branch.StartLink = Regex.Match(printed, @"https://\S+action=login\S+").Value;
            try { sm = TestData.Start<AppStateMachine>("mobile"); }
            finally { Branch.StartLink = null; }
            // A client reaching this screen has no password yet, so one is set before the machine
            // is returned.
            if (sm.GetCurrentState() == sm.setPasswordState)
                Run(sm, "type SetPassword_Input_NewPassword secret123", "type SetPassword_Input_ConfirmPassword secret123", "click SetPassword_Button_SaveChanges");
            return sm;
        }

        // A client the salesperson invites through the console, who accepts the invitation: the invitation backend (a cloud
        // function, not in this tree) would give it a custom token and email its link; here the test does that, and the client
        // opens the app with the link and lands on the customer home.
        static AppStateMachine Client(AppStateMachine salesperson, string email)
        {
            // The invitation is sent from the salesperson's clients screen, which then returns to
            // home.
            Run(salesperson, "click SalespersonViewsMain_Button_Clients", "click SalespersonViewsClients_Button_InviteClients",
                "type salespersonViewsInviteNewClients_InputField_Email " + email, "type salespersonViewsInviteNewClients_InputField_Firstname Carl",
                "type salespersonViewsInviteNewClients_InputField_Lastname Client", "type salespersonViewsInviteNewClients_InputField_Phone 5550000",
                "click salespersonViewsInviteNewClients_Button_SendInvites", "click SalespersonViewsMain_Button_Home");
            var db = Firebase.Firestore.FirebaseFirestore.DefaultInstance;
            // Finds the invitation written for this email; First throws if none was written.
            var invitation = db.Collection("INVITATION").WhereEqualTo("InviteeEmail", email).GetSnapshotAsync().Result.Documents.First();
            // The "N" format gives the user id as 32 hex digits with no dashes, and the token is
            // valid for one hour and carries the invitee's email.
            var token = Firebase.Auth.FirebaseAuth.CreateCustomToken(Guid.NewGuid().ToString("N"), TimeSpan.FromHours(1), email);
            // Token and UseJWT are written onto the invitation so the app can match the link's
            // token; Wait blocks until the update is stored.
            invitation.Reference.UpdateAsync(new System.Collections.Generic.Dictionary<string, object> { ["Token"] = token, ["UseJWT"] = false }).Wait();
            // The salesperson is signed out so the next machine starts as the invited client.
            salesperson.AuthManager.SignOut();

            // EscapeDataString percent-encodes the token so characters such as + / = survive in
            // the query, and use_jwt=false matches the UseJWT value stored above.
            Branch.StartLink = "https://enterprise.app.link/invite?token=" + Uri.EscapeDataString(token) + "&use_jwt=false";
            try
            {
                var sm = TestData.Start<AppStateMachine>("mobile");
                // The wait lets the app handle the start link before the machine is returned on
                // the customer home.
                Run(sm, "wait 2");
                return sm;
            }
            finally { Branch.StartLink = null; }
        }

        // Ticks the toggle of the list row that shows this label (rows are all named alike, so the console can't tell them apart).
        static void Tick(Component screen, string label)
        {
            // Every text with exactly this label is mapped to its enclosing scroller cell, and the
            // first cell that also contains a Toggle is taken, so labels outside list rows are
            // skipped; First throws when no row matches.
            var row = screen.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.text == label)
                .Select(t => t.GetComponentInParent<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>()).First(r => r != null && r.GetComponentsInChildren<UnityEngine.UI.Toggle>().Any());
            var toggle = row.GetComponentsInChildren<UnityEngine.UI.Toggle>().First();
            // Flipping isOn raises the toggle's onValueChanged, which is how the row's selection
            // reaches the screen.
            toggle.isOn = !toggle.isOn;
            // Lets the frame loop finish the work the toggle change started before the test goes
            // on.
            FrameLoop.RunUntilIdle();
        }

        /// <summary>
        /// Single throws on zero or several matches, which is why each test uses its own names and
        /// emails such as m11 or d7.
        /// </summary>
        static Firebase.Firestore.DocumentSnapshot Doc(string collection, string field, object value) =>
            Firebase.Firestore.FirebaseFirestore.DefaultInstance.Collection(collection).WhereEqualTo(field, value).GetSnapshotAsync().Result.Documents.Single();

        // The client makes a project (first product, a name) and requests a quote from its overview's action button.
        static void RequestQuote(AppStateMachine client, string project) =>
            Run(client, "click CustomerViewsHome_Button_CreateFirstProject", "click Button", "type NameYourProject_InputField_ProjectName " + project,
                "click NameYourProject_Button_Next", "click CustomerProjectOverviewNew_Button_ActionButton", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2");

        /// <summary>
        /// A quote request creates an activity and locks the client's overview; cancelling closes
        /// the project as Cancelled and unlocks it.
        /// </summary>
        [Fact]
        public void ClientRequestsAQuoteAndCancelsIt()
        {
            // The salesperson machine serves only to send the invitation; the test then acts as
            // the client.
            var client = Client(Admin("m11-sales@example.com"), "m11-client@example.com");
            RequestQuote(client, "M11Bath");
            var project = Doc("PROJECT", "Name", "M11Bath");
            Assert.Equal("QuoteRequested", project.GetValue<string>("Status"));
            var activity = Doc("ACTIVITY", "ProjectId", project.Id);
            Assert.Equal("QUOTE_REQUEST", activity.GetValue<string>("Type"));
            Assert.False(activity.GetValue<bool>("IsCompleted"));
            Assert.InRange(activity.GetValue<DateTime>("ScheduledDateTime"), DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25)); // the company's late time: 24 h
            // The lock panel is shown while a quote request is open.
            Assert.True(client.CustomerProjectOverviewNew_LockPanel.activeSelf);

            Run(client, "click CustomerProjectOverviewNew_Button_CancelRequest", "click Popup_ConfirmationPopup_TitleSubtitle/CancelButtonDesign2");
            // The project is read again because a DocumentSnapshot keeps the values from the time
            // it was read.
            project = Doc("PROJECT", "Name", "M11Bath");
            Assert.Equal("Complete", project.GetValue<string>("Status"));
            Assert.Equal("Cancelled", project.GetValue<string>("SubStatus"));
            Assert.True(Doc("ACTIVITY", "ProjectId", project.Id).GetValue<bool>("IsCompleted"));
            Assert.False(client.CustomerProjectOverviewNew_LockPanel.activeSelf);
            // After cancelling, the action button offers a new quote request.
            Assert.Equal("Request a quote", client.CustomerProjectOverviewNew_Label_ActionLabel.text);
        }
        // The salesperson signs in again and opens the client's project from the Projects tab (filter: active projects).
        static AppStateMachine SalespersonOpensProject(AppStateMachine client, string salesperson)
        {
            // The client is signed out so the salesperson's password login starts clean.
            client.AuthManager.SignOut();
            var sm = SignIn(salesperson);
            // buttonMain opens the first project row in the active list, which here is the
            // client's only project.
            Run(sm, "click SalespersonViewsMain_Button_Projects", "click buttonMain");
            return sm;
        }

        /// <summary>
        /// The salesperson ticks the upload step, visits the files screen and completes the
        /// request, closing the project and its activity.
        /// </summary>
        [Fact]
        public void SalespersonWorksThroughTheChecklistAndCompletesTheRequest()
        {
            var client = Client(Admin("m12-sales@example.com"), "m12-client@example.com");
            RequestQuote(client, "M12Deck");
            var sm = SalespersonOpensProject(client, "m12-sales@example.com");
            Assert.Equal("Start quoting process", sm.SalespersonProjectOverviewNew_Label_ActionLabel.text);

            // Pressing upload leaves the quoting checklist for the files screen and sets
            // ProjectRequest_IsDocumentUploaded on the project.
            Run(sm, "click SalespersonProjectOverviewNew_Button_ActionButton", "click SalespersonProcessQuoting_Toggle_UploadDocument", "click SalespersonProcessQuoting_Button_UploadDocument");
            Assert.Same(sm.projectFilesState, sm.GetCurrentState());
            Assert.True(Doc("PROJECT", "Name", "M12Deck").GetValue<bool>("ProjectRequest_IsDocumentUploaded"));
            // Back returns to the quoting checklist, where the upload toggle is still on.
            Run(sm, "click ProjectSharedFiles_Button_Back");
            Assert.Same(sm.salespersonProcessQuotingState, sm.GetCurrentState());
            Assert.True(sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn);

            Run(sm, "click SalespersonProcessQuoting_Button_CompleteRequest", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2");
            var project = Doc("PROJECT", "Name", "M12Deck");
            Assert.Equal("Complete", project.GetValue<string>("Status"));
            Assert.True(Doc("ACTIVITY", "ProjectId", project.Id).GetValue<bool>("IsCompleted"));
            Assert.Same(sm.salespersonProjectOverviewNewState, sm.GetCurrentState());
            // With the request complete, the overview hides its action panel.
            Assert.False(sm.SalespersonProjectOverviewNew_ActionPanel.activeSelf);
        }

        /// <summary>
        /// Asking for more information marks the project and completes the activity, and the
        /// question is stored as a message on the project.
        /// </summary>
        [Fact]
        public void SalespersonAsksTheClientForMoreInformation()
        {
            var client = Client(Admin("m12b-sales@example.com"), "m12b-client@example.com");
            RequestQuote(client, "M12Roof");
            var sm = SalespersonOpensProject(client, "m12b-sales@example.com");
            // The success message is checked in the captured log, not on screen.
            var printed = Printed(() => Run(sm, "click SalespersonProjectOverviewNew_Button_ActionButton", "click SalespersonProcessQuoting_Button_RequestMoreInformation",
                "type SalespersonRequestMoreInformation_InputField Which colour?", "click SalespersonRequestMoreInformation_Button_RequestMoreInformation"));
            Assert.Contains("You've successfully requested additional information!", printed);
            var project = Doc("PROJECT", "Name", "M12Roof");
            Assert.Equal("AdditionalInfoRequested", project.GetValue<string>("SubStatus"));
            Assert.True(Doc("ACTIVITY", "ProjectId", project.Id).GetValue<bool>("IsCompleted"));
            // The question's text is used to find its message, whose ProjectId must point at this
            // project.
            Assert.Equal(project.Id, Doc("MESSAGE", "Text", "Which colour?").GetValue<string>("ProjectId"));
        }

        // From a project's overview: Files shared -> the picker gives a PDF -> its row -> Request signature.
        static void UploadAndOpenRequestSignature(AppStateMachine sm, string overview, string fileName)
        {
            // The PDF is written to the temp folder so the file line can hand its path to the
            // picker before the upload button is pressed.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
            // A header and end marker are enough for the file to be taken as a PDF.
            System.IO.File.WriteAllText(path, "%PDF-1.4\n%%EOF\n");
            Run(sm, "click " + overview + "_Button_FilesShared", "file " + path, "click ProjectSharedFiles_FilePicker_AddSharedFile/UploadFileButton", "click requestSignatureButton");
        }

        /// <summary>
        /// A salesperson shares a PDF on their own project and asks themselves to sign it; the file
        /// becomes InProgress with a pending signer.
        /// </summary>
        [Fact]
        public void SalespersonSharesAFileAndRequestsASignature()
        {
            var sm = Admin("m13-sales@example.com");
            NewProject(sm, "M13Garage");
            UploadAndOpenRequestSignature(sm, "SalespersonProjectOverviewNew", "m13-offer.pdf");
            // The project's id is looked up first, and the shared file is then found by that id.
            var file = Doc("SHAREDFILE", "ProjectId", Doc("PROJECT", "Name", "M13Garage").Id);
            // The dotted path reads FileDisplayName from the nested GenericFile map.
            Assert.Equal("m13-offer.pdf", file.GetValue<string>("GenericFile.FileDisplayName"));
            Assert.Same(sm.requestSignatureState, sm.GetCurrentState());

            // The admin's own row is ticked, making the sender the only signer.
            Tick(sm.ProjectRequestSignature_Canvas, "Ada Admin");
            // First request: BoldSign asks the sender to approve their identity by email, then to press Request signature again.
            var printed = Printed(() => Run(sm, "click ProjectRequestSignature_Button_Request", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2"));
            Assert.Contains("[BoldSign] email to m13-sales@example.com: Ada Admin sent you \"m13-offer.pdf\" to sign", printed);
            // Read again so the status written by the request is seen.
            file = Doc("SHAREDFILE", "ProjectId", file.GetValue<string>("ProjectId"));
            Assert.Equal("InProgress", file.GetValue<string>("Status"));
            // Signers maps each signer's email to their signing state.
            Assert.Equal("Pending", file.GetValue<System.Collections.Generic.Dictionary<string, string>>("Signers")["m13-sales@example.com"]);
            Assert.Same(sm.projectFilesState, sm.GetCurrentState());
        }

        /// <summary>
        /// The salesperson asks the client to sign a quote; the client signs in by link, opens it
        /// from the home banner and signs, completing the file.
        /// </summary>
        [Fact]
        public void ClientSignsTheQuoteFromTheHomeBanner()
        {
            var client = Client(Admin("m14-sales@example.com"), "m14-client@example.com");
            // The client makes a project without requesting a quote, so the salesperson's request
            // is the only activity on it.
            Run(client, "click CustomerViewsHome_Button_CreateFirstProject", "click Button", "type NameYourProject_InputField_ProjectName M14Pool", "click NameYourProject_Button_Next");
            var sm = SalespersonOpensProject(client, "m14-sales@example.com");
            UploadAndOpenRequestSignature(sm, "SalespersonProjectOverviewNew", "m14-quote.pdf");
            Tick(sm.ProjectRequestSignature_Canvas, "Carl Client");
            Run(sm, "click ProjectRequestSignature_Button_Request", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2");
            // The salesperson is signed out so the client's link login starts clean.
            sm.AuthManager.SignOut();

            // The client has no password from the invitation, so the emailed link is used to sign
            // in.
            client = SignInWithLink("m14-client@example.com");
            Run(client, "click CustomerViewsHome_Button_ViewDocumentButton");
            Assert.Same(client.projectFilesState, client.GetCurrentState());
            // The sign result is read from the captured log.
            var printed = Printed(() => Run(client, "click signButton"));
            Assert.Contains("The document has been successfully signed", printed);
            var file = Doc("SHAREDFILE", "ProjectId", Doc("PROJECT", "Name", "M14Pool").Id);
            Assert.Equal("Completed", file.GetValue<System.Collections.Generic.Dictionary<string, string>>("Signers")["m14-client@example.com"]);
            Assert.Equal("Completed", file.GetValue<string>("Status"));
        }

        /// <summary>
        /// The client reaches the salesperson's profile from a project's contributors, and the
        /// salesperson adds the client to another project.
        /// </summary>
        [Fact]
        public void ContributorsOfAProject()
        {
            // The client sees the salesperson among their project's contributors and emails them from the card.
            var client = Client(Admin("m15-sales@example.com"), "m15-client@example.com");
            Run(client, "click CustomerViewsHome_Button_CreateFirstProject", "click Button", "type NameYourProject_InputField_ProjectName M15Hall",
                "click NameYourProject_Button_Next", "click CustomerProjectOverviewNew_Button_Contributors", "click ProfileButton");
            Assert.Same(client.customerProjectOverviewSalesProfileState, client.GetCurrentState());
            Assert.Equal("m15-sales@example.com", client.CustomerProjectOverviewSalesProfile_Label_Email.text);
            // The email button opens a mailto URL, which the app logs.
            Assert.Contains("Opening URL: mailto:m15-sales@example.com", Printed(() => Run(client, "click CustomerProjectOverviewSalesProfile_Button_Email")));

            // The salesperson adds the client to another project and opens the client's profile from its contributors.
            client.AuthManager.SignOut();
            var sm = SignIn("m15-sales@example.com");
            NewProject(sm, "M15Shed");
            // Opens the add-contributor screen and switches its list to clients before a row is
            // ticked.
            Run(sm, "click SalespersonProjectOverviewNew_Button_Contributors", "click ProjectContributors_Button_AddСontributor", "click SalespersonInviteContributors_Toggle_Clients");
            // The client's row is found by the name given in the invitation.
            Tick(sm.SalespersonInviteContributors_Canvas, "Carl Client");
            Run(sm, "click SalespersonInviteContributors_Button_Invite");
            Assert.Same(sm.projectContributorsState, sm.GetCurrentState());
            // The client's USER document id is what the project's Contributors list stores.
            var clientId = Doc("USER", "Email", "m15-client@example.com").Id;
            Assert.Contains(clientId, Doc("PROJECT", "Name", "M15Shed").GetValue<System.Collections.Generic.List<string>>("Contributors"));
            // ProfileButton on the contributors screen opens the client's profile.
            Run(sm, "click ProfileButton");
            Assert.Same(sm.salespersonClientProfileState, sm.GetCurrentState());
            Assert.Equal("Carl Client", sm.SalespersonViewsClients_Text_ClientName.text);
        }

        // The salesperson signs in on the desktop and opens their only project: side menu Projects, Active projects, its row.
        static Desktop.DesktopStateMachine DesktopSalespersonOpensProject(string email)
        {
            // Signs out first, since this helper starts from a fresh desktop machine.
            Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut();
            // Starts the desktop state machine, whose screens and console names differ from the
            // mobile ones.
            var sm = TestData.Start<Desktop.DesktopStateMachine>("desktop");
            // After the password login, the side menu's Projects button and the first row open the
            // salesperson's only project.
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email " + email,
                "type loginStep2_InputField_Password secret123", "click loginStep2_Button_Login", "click projectsButton/button",
                "click buttonMain");
            return sm;
        }

        /// <summary>
        /// On desktop a salesperson shares a PDF, asks themselves to sign, and signs it in the same
        /// session.
        /// </summary>
        [Fact]
        public void DesktopSalespersonSharesAFileAndSignsIt()
        {
            var client = Client(Admin("d7-sales@example.com"), "d7-client@example.com");
            Run(client, "click CustomerViewsHome_Button_CreateFirstProject", "click Button",
                "type NameYourProject_InputField_ProjectName D7Porch", "click NameYourProject_Button_Next");
            // The desktop session opens the project the client just made.
            var sm = DesktopSalespersonOpensProject("d7-sales@example.com");
            Assert.Same(sm.projectOverviewState, sm.GetCurrentState());

            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "d7-quote.pdf");
            System.IO.File.WriteAllText(path, "%PDF-1.4\n%%EOF\n");
            // Desktop uploads from a toggle on the overview, through a picker with a different
            // path than on mobile.
            Run(sm, "click ProjectOverviewFilesSharedToggle", "file " + path, "click ProjectSharedFiles_FilePicker/UploadFileButton", "click requestSignatureButton");
            // The files counter on the overview reads 1 after the single upload.
            Assert.Equal("1", sm.ProjectOverviewFilesCounter.text);
            Tick(sm.ProjectRequestToSignPanel, "Ada Admin");
            var printed = Printed(() => Run(sm, "click requestToSignButton", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2"));
            Assert.Contains("[BoldSign] email to d7-sales@example.com: Ada Admin sent you \"d7-quote.pdf\" to sign", printed);
            Assert.Equal("InProgress", Doc("SHAREDFILE", "ProjectId", Doc("PROJECT", "Name", "D7Porch").Id).GetValue<string>("Status"));

            // The sender is also the signer, so signing happens without switching user.
            Assert.Contains("The document has been successfully signed", Printed(() => Run(sm, "click signButton")));
            var file = Doc("SHAREDFILE", "ProjectId", Doc("PROJECT", "Name", "D7Porch").Id);
            Assert.Equal("Completed", file.GetValue<System.Collections.Generic.Dictionary<string, string>>("Signers")["d7-sales@example.com"]);
            Assert.Equal("Completed", file.GetValue<string>("Status"));
        }

        /// <summary>
        /// On desktop the quoting checklist returns to the overview after upload, and a second
        /// opening of the checklist shows the step done.
        /// </summary>
        [Fact]
        public void DesktopSalespersonProcessesAQuoteRequest()
        {
            var client = Client(Admin("d8-sales@example.com"), "d8-client@example.com");
            RequestQuote(client, "D8Loft");
            var sm = DesktopSalespersonOpensProject("d8-sales@example.com");
            // The overview's action label offers to start quoting because the client's request is
            // open.
            Assert.Equal("Start quoting process", sm.ProjectOverviewActionLabel.text);

            // Desktop stays on the project overview and turns on its files toggle instead of
            // moving to a separate files state.
            Run(sm, "click ProjectActionButton", "click SalespersonProcessQuoting_Toggle_UploadDocument", "click SalespersonProcessQuoting_Button_UploadDocument");
            Assert.Same(sm.projectOverviewState, sm.GetCurrentState());
            Assert.True(sm.ProjectOverviewFilesSharedToggle.isOn);
            Assert.True(Doc("PROJECT", "Name", "D8Loft").GetValue<bool>("ProjectRequest_IsDocumentUploaded"));

            // Opening the checklist again shows the upload step already ticked.
            Run(sm, "click ProjectActionButton");
            Assert.True(sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn);
            // Completing from the checklist closes the project and its quote-request activity.
            Run(sm, "click SalespersonProcessQuoting_Button_CompleteRequest", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2");
            var project = Doc("PROJECT", "Name", "D8Loft");
            Assert.Equal("Complete", project.GetValue<string>("Status"));
            Assert.True(Doc("ACTIVITY", "ProjectId", project.Id).GetValue<bool>("IsCompleted"));
        }
    }
}
