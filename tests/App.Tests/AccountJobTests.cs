/*
 * End-to-end UI tests that drive the mobile AppStateMachine and the desktop DesktopStateMachine
 * with PlayerConsole command lines ("click", "type", "pick", "file"), each starting from a company
 * admin who has just registered. RegisterAdmin walks the sign-up screens and follows the
 * verification link it captures from log output, and StartDesktop then logs the same person in on
 * the desktop machine. Supporting records such as clients and team mates are written straight to
 * the store, and Load and Query read results back. Every store write, coroutine or direct widget
 * change is followed by FrameLoop.RunUntilIdle before anything is asserted, because the effects
 * only land once the frame loop has run. Each test uses its own email prefix and company name, so
 * the email-keyed queries and the Single() checks match only that test's records, even if the
 * store still holds records from earlier tests.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Player;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // A company admin registered through the console as the app does, then its screens.
    public class AccountJobTests
    {
        // Register (Register → verify the emailed link → Proceed → personal information → Skip invites): at SalespersonHomeState.
        static AppStateMachine RegisterAdmin(string email, string company)
        {
            Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut(); // no one signed in on this device from an earlier test
            // Starts the mobile state machine through TestData. SignOut has to run before this, so
            // the machine comes up with nobody signed in and opens on the home screen, where the
            // Register button is expected.
            var sm = TestData.Start<AppStateMachine>("mobile");
            var printed = "";
            // Debug.LogHandler is swapped for a collector only while the registration commands
            // run, because those commands are what print the verification link. The handler saved
            // here is put back in the finally block, even if a command throws, so later logging in
            // this test and in other tests goes to the usual handler.
            var log = Debug.LogHandler;
            // Each message gets a trailing newline. This also marks where a printed URL ends for
            // the \S+ parts of the pattern below.
            Debug.LogHandler = (type, message) => printed += message + "\n";
            try
            {
                Run(sm, "click homeState_Button_Register", $"type SalespersonRegister_InputField_Email {email}",
                    "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                    "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register");
            }
            finally { Debug.LogHandler = log; }
            // The pattern takes the first https URL whose text contains mode=verifyEmail, running
            // up to the next whitespace. Following it has to happen after registration and before
            // Proceed, because the Proceed click on the verification screen comes next.
            Firebase.Auth.FirebaseAuth.FollowLink(Regex.Match(printed, @"https://\S+mode=verifyEmail\S+").Value);
            // The personal information steps set the name Sam Seller. Later tests rely on that
            // last name, for example when they expect "Samuel Seller" or "Dana Seller" after
            // changing only the first name.
            Run(sm, "click bothUserViewsEmailVerification_Button_Proceed", "type SalespersonRegisterInformation_InputField_Firstname Sam",
                "type SalespersonRegisterInformation_InputField_Lastname Seller", "type SalespersonRegisterInformation_InputField_Phone 5551234",
                $"type SalespersonRegisterInformation_InputField_CompanyName {company}", "click SalespersonRegisterInformation_Button_Continue",
                "click SalespersonViewsSendInvites_Button_SkipForNow");
            // Assert.Same checks that the current state is the very same home state object, not
            // just one that looks equal. This assert is the precondition every test builds on.
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            return sm;
        }

        // The desktop app, signed in with the password through its login screens (the person registered on the phone).
        static Desktop.DesktopStateMachine StartDesktop(AppStateMachine phone, string email)
        {
            // Signs the phone's account out before the desktop machine is created, matching the
            // SignOut at the start of RegisterAdmin. The desktop therefore has to reach its home
            // screen through the password login typed below. The password is the secret123 set
            // during registration.
            phone.AuthManager.SignOut();
            // The "desktop" argument selects the desktop setup in TestData.Start, just as "mobile"
            // does for the phone machine.
            var sm = TestData.Start<Desktop.DesktopStateMachine>("desktop");
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", $"type loginStep2_InputField_Email {email}",
                "type loginStep2_InputField_Password secret123", "click loginStep2_Button_Login");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            return sm;
        }

        /// <summary>
        /// Takes the shared StateMachine base type, so the same helper drives both the mobile and
        /// the desktop machines.
        /// </summary>
        static void Run(Aldalix.FiniteStateMachine.StateMachine sm, params string[] lines)
        {
            // Lines run strictly in order. Each one acts on whatever screen the previous line
            // left, so reordering, dropping or inserting a step changes which widget a later name
            // refers to.
            foreach (var line in lines) PlayerConsole.Run(line, sm);
        }

        // A client of this salesperson, as accepting an invitation leaves it (the invitation link is tested in AuthJobTests).
        static User AddClient(AppStateMachine sm, string email, string first)
        {
            // The signed-in admin supplies the company and the association, so the new client
            // belongs to this admin's company and is linked to this salesperson.
            var me = sm.AuthManager.User;
            // A fresh GUID in "N" format (32 hex digits, no dashes) serves as the document id.
            // PhoneNumber "5550000" with country code "+1" is what the SMS test later expects to
            // see as sms:15550000.
            var client = new User { Id = Guid.NewGuid().ToString("N"), CompanyId = me.CompanyId, AssociatedUserId = me.Id,
                UserType = User.UserTypes.Customer, UserRole = User.UserRoles.Regular, FirstName = first, LastName = "Client", Email = email,
                PhoneNumber = new PhoneNumber("5550000", new Country { CountryCode = "+1" }) };
            // FirebaseUserId is set to the same value as Id, because no real auth account exists
            // for this client.
            client.FirebaseUserId = client.Id;
            client.AddOrUpdateDb();
            // Lets the write started by AddOrUpdateDb finish before any screen is opened or
            // anything is queried. Without this the client may not be in the lists yet.
            FrameLoop.RunUntilIdle();
            return client;
        }

        /// <summary>
        /// Reads one record fresh from the store, returning what the callback delivered. If the
        /// callback never runs before the loop goes idle, the result stays null, and a later
        /// property access in the test then throws.
        /// </summary>
        static T Load<T>(MonoBehaviour sm, T model) where T : FirestoreCollection
        {
            T found = null;
            // canUseCache is false, so the assertion sees the stored document and not a copy the
            // app already holds in memory.
            sm.StartCoroutine(model.GetWithTask<T>(x => found = x, canUseCache: false));
            FrameLoop.RunUntilIdle();
            return found;
        }

        /// <summary>
        /// Runs an equality query on a single field. The new T() exists only to call
        /// GetAllWithTask; the results come back through the callback.
        /// </summary>
        static System.Collections.Generic.List<T> Query<T>(MonoBehaviour sm, string field, string value) where T : FirestoreCollection, new()
        {
            System.Collections.Generic.List<T> found = null;
            sm.StartCoroutine(new T().GetAllWithTask<T>(x => found = x, null, new System.Collections.Generic.Dictionary<string, string> { [field] = value }, null));
            FrameLoop.RunUntilIdle();
            return found;
        }

        /// <summary>
        /// Creates a task for the single client, sees it on home, completes it by ticking its row,
        /// and finds it again only with the Completed filter and a start date of today.
        /// </summary>
        [Fact]
        public void CreateATaskForAClientShowsItOnHomeAndTickingCompletesIt()
        {
            // Registers with the m20- prefix. The assertions below depend on there being exactly
            // one client and one task.
            var sm = RegisterAdmin("m20-admin@example.com", "M20Co");
            AddClient(sm, "m20-client@example.com", "Carla");

            // Index 1 of the associated-customer dropdown is picked when Carla is the only client
            // added. The Today toggle gives the task today's date, which the date filter later
            // relies on.
            Run(sm, "click SalespersonViewsHome_Button_CreateNewActivity", "pick SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer 1",
                "type SalespersonViewsCreateActivity_InputField_NameOfActivity Call back Carla", "click SalespersonViewsCreateActivity_Toggle_Today",
                "click SalespersonViewsCreateActivity_Button_CreateActivity");

            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            // The count label holds exactly "1", the single task just created.
            Assert.Equal("1", sm.SalespersonViewsHome_Text_ActivityCount.text);
            // Single() also checks that the scroller shows exactly one task cell, so an extra or
            // duplicated row fails here.
            var row = sm.SalespersonActivityListScroller_Scroller_Controller.scroller.GetComponentsInChildren<SalespersonActivityListScroller.CellViewActivityTask>().Single();
            Assert.Equal("Call back Carla", row.TaskDescriptionLabel.text);
            // The customer label joins first and last names. AddClient always sets the last name
            // "Client", so Carla becomes "Carla Client".
            Assert.Equal("Carla Client", row.CustomerNameLabel.text);

            // Setting isOn directly fires the toggle's change handler without a console click.
            // RunUntilIdle then lets the completion save and the list refresh finish before the
            // count is read.
            row.Checkmark.isOn = true;
            FrameLoop.RunUntilIdle();
            Assert.Equal("0", sm.SalespersonViewsHome_Text_ActivityCount.text); // the default filter shows uncompleted tasks

            // Turns on the Completed filter and opens the From date picker. Today's day number is
            // then clicked on the calendar canvas; on the 7th of a month, for example, the command
            // becomes "click Canvas/7".
            Run(sm, "click SalespersonViewsHome_Button_FilterActivities", "click SalespersonFilterActivities_Toggle_Completed",
                "click SalespersonFilterActivities_ButtonSelect_FromDate/Buttons_SelectValue0", $"click Canvas/{DateTime.Today.Day}"); // from today
            // Before Apply, the filter screen must already show today's date in the long format,
            // which confirms the calendar click set the From date.
            Assert.Contains(DateTimeUtility.GetFormattedDate_Long(DateTime.Today), PlayerConsole.Screen(sm));
            Run(sm, "click SalespersonFilterActivities_Button_Apply");
            // After Apply, the completed task counts again. Its date is today, so it is not before
            // the From date.
            Assert.Equal("1", sm.SalespersonViewsHome_Text_ActivityCount.text);
        }
            /// <summary>
            /// Invites a client by email on the clients screen, then opens an existing client's
            /// profile, sends a text message through the OS URL handler and archives the client.
            /// </summary>
            [Fact]
        public void InviteAClientThenArchiveAClientFromItsProfile()
        {
            var sm = RegisterAdmin("m21-admin@example.com", "M21Co");
            Run(sm, "click SalespersonViewsMain_Button_Clients", "click SalespersonViewsClients_Button_InviteClients",
                "type salespersonViewsInviteNewClients_InputField_Email m21-new@example.com", "type salespersonViewsInviteNewClients_InputField_Firstname Nina",
                "type salespersonViewsInviteNewClients_InputField_Lastname New", "type salespersonViewsInviteNewClients_InputField_Phone 5559876",
                "click salespersonViewsInviteNewClients_Button_SendInvites");
            // Sending invites returns to the clients list state, not to the invite form.
            Assert.Same(sm.salespersonClientsState, sm.GetCurrentState());
            // The invitation is read back from the store by invitee email. Single() requires
            // exactly one invitation for that address, and it must carry the first name typed.
            Assert.Equal("Nina", Query<Invitation>(sm, "InviteeEmail", "m21-new@example.com").Single().InviteeFirstName);

            var client = AddClient(sm, "m21-client@example.com", "Cleo");
            // Going to Home and back to Clients reloads the list, so the client written directly
            // by AddClient appears.
            Run(sm, "click SalespersonViewsMain_Button_Home", "click SalespersonViewsMain_Button_Clients");
            // Only Cleo is a client. The invited person is not in this list, so Single() holds.
            var row = sm.CustomersListScroller_Scroller_Controller.scroller.GetComponentsInChildren<CustomersListScroller.CellView>().Single();
            Assert.Equal("Cleo Client", row.Label.text);
            // Press is called on the row's button directly rather than through a console click.
            // The next RunUntilIdle lets the profile screen load.
            row.button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonClientProfileState, sm.GetCurrentState());
            Assert.Equal("Cleo Client", sm.SalespersonViewsClients_Text_ClientName.text);
            string opened = null;
            Action<string> onOpened = url => opened = url;
            // Watches Application.UrlOpened to capture the URL the SMS button opens. The handler
            // is removed in the finally block so it cannot catch URLs from later tests.
            Application.UrlOpened += onOpened;
            try { Run(sm, "click SalespersonViewsClients_Button_SendTextMessage"); }
            finally { Application.UrlOpened -= onOpened; }
            // Worked value: country code "+1" and number "5550000" from AddClient become
            // "sms:15550000", so the plus sign is dropped and the code is joined directly to the
            // digits.
            Assert.Equal("sms:15550000", opened);

            Run(sm, "click SalespersonViewsClients_Button_Archive");
            // The archive needs confirmation in the popup whose title uses the ColorsReverted
            // style. Without this click, nothing is archived.
            Run(sm, "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            // Archiving is checked in the store with a fresh read by id, not on the screen.
            Assert.True(Load(sm, new User(client.Id)).IsArchived);
        }

        // The admin panel's customer profile: a client who gave no phone number, and only the client's files are counted.
        [Fact]
        public void AdminPanelShowsAClientWithNoPhoneAndCountsOnlyTheClientsFiles()
        {
            // Checks the admin panel's client profile for a client saved with no phone number, and
            // with a file present that is not the client's.
            var sm = RegisterAdmin("m21b-admin@example.com", "M21bCo");
            var client = AddClient(sm, "m21b-client@example.com", "Ciro");
            // Clears the phone after the client is created, then saves again, so the stored client
            // has a null PhoneNumber.
            client.PhoneNumber = null;
            client.AddOrUpdateDb();
            var me = sm.AuthManager.User;
            // A one-byte file shared from the admin to the admin in the same company. It exists so
            // the client's file count can show it is not counted.
            new SharedFile(new GenericFile(me.CompanyId, "price-list.pdf", new byte[] { 1 }), me.Id, me.Id, me.CompanyId).AddOrUpdateDb();
            // One RunUntilIdle covers both pending writes: the client update and the shared file.
            FrameLoop.RunUntilIdle();

            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_Customers", "click row0/button");
            Assert.Same(sm.salespersonAdminClientsProfileState, sm.GetCurrentState());
            Assert.Equal("Ciro Client", sm.SalespersonViewsAdminClientsProfileInformation_Text_ClientName.text);
            // A null phone number shows as an empty label instead of breaking the profile.
            Assert.Equal("", sm.SalespersonViewsAdminClientsProfileInformation_Text_PhoneNumber.text);
            // The admin's own shared file is left out, so the client's count is "0".
            Assert.Equal("0", sm.SalespersonViewsAdminClientsProfileInformation_Text_FilesCount.text);
            // The loading screen is switched off, so the profile finished loading even without a
            // phone number.
            Assert.False(sm.Loading_Screen_Canvas.enabled);
        }
            /// <summary>
            /// Invites a salesperson by email from the team screen, then archives an existing team
            /// member from the member's profile.
            /// </summary>
            [Fact]
        public void InviteATeamMemberThenArchiveAMemberFromItsProfile()
        {
            var sm = RegisterAdmin("m22-admin@example.com", "M22Co");
            // The team-invite form takes only an email. Invitations then opens the list of pending
            // invitations.
            Run(sm, "click SalespersonViewsMain_Button_Team", "click SalespersonViewsTeamList_Button_AddTeamMember",
                "type InputField_Email m22-new@example.com", "click SalespersonViewsSendInvitesEmailListState_Button_SendInvites",
                "click SalespersonViewsTeamList_Button_Invitations");
            Assert.Same(sm.salespersonInvitationsState, sm.GetCurrentState());
            // Invitations sent from the team screen are stored with the Salesperson user type.
            Assert.Equal(User.UserTypes.Salesperson, Query<Invitation>(sm, "InviteeEmail", "m22-new@example.com").Single().InviteeUserType);
            // Exactly one invitation cell is shown, the one just sent.
            Assert.Single(sm.InvitationsListScroller_Scroller_Controller.GetComponentsInChildren<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>());

            var me = sm.AuthManager.User;
            // The team mate is written directly as a Salesperson in the admin's company. It has no
            // AssociatedUserId, unlike clients made by AddClient.
            var mate = new User { Id = Guid.NewGuid().ToString("N"), CompanyId = me.CompanyId, UserType = User.UserTypes.Salesperson,
                UserRole = User.UserRoles.Regular, FirstName = "Mia", LastName = "Mate", Email = "m22-mate@example.com" };
            mate.FirebaseUserId = mate.Id;
            mate.AddOrUpdateDb();
            FrameLoop.RunUntilIdle();
            Run(sm, "click SalespersonViewsInvitations_Button_Back");
            // Going back, then Home, then Team reloads the team list so the newly written mate
            // appears.
            Run(sm, "click SalespersonViewsMain_Button_Home", "click SalespersonViewsMain_Button_Team");
            // Single is filtered by label, because the list may hold other members; the filter
            // only needs exactly one row named "Mia Mate".
            var row = sm.TeamListScroller_Scroller_Controller.GetComponentsInChildren<MembersListScroller.CellView>().Single(r => r.Label.text == "Mia Mate");
            row.Button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonAdminTeamMembersProfileState, sm.GetCurrentState());
            Assert.Equal("m22-mate@example.com", sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail.text);
            // The archive is confirmed through the ColorsReverted popup, the same as for clients.
            Run(sm, "click SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive", "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            Assert.True(Load(sm, new User(mate.Id)).IsArchived);
        }

        /// <summary>
        /// Adds a product with a name, an icon, a 3D model file and one measurement. The
        /// measurement is then renamed through Edit before the product is saved.
        /// </summary>
        [Fact]
        public void AdminAddsAProductWithAMeasurementAndAnIcon()
        {
            var sm = RegisterAdmin("m23-admin@example.com", "M23Co");
            // Writes small files to the temp folder so that the "file" commands have real paths to
            // hand to the pickers.
            var icon = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "m23-icon.png");
            System.IO.File.WriteAllBytes(icon, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            var model = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "m23-model.gltf");
            System.IO.File.WriteAllText(model, "{\"asset\":{\"version\":\"2.0\"}}");
            // Each "file" line comes just before the upload click of the picker it serves: first
            // the icon, then the model. Adding a measurement on mobile needs a popup confirmation
            // first, and Edit needs one too.
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_CompanyProducts", "click SalespersonViewsAdminProductsPanel_Button_AddProduct",
                "type SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName Window", $"file {icon}",
                "click SalespersonViewsAdminAddEditProductsPanel_FilePicker_Icon/UploadFileButton",
                $"file {model}", "click SalespersonViewsAdminAddEditProductsPanel_FilePicker_Model/UploadFileButton",
                "click SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement", "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2",
                "type SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName Width",
                "click SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle" /* the default option, unless changed */,
                "click SalespersonViewsAdminProductMeasurementPanel_Button_Save",
                "click SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements/Edit", "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2" /* Edit */,
                "type SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName Inner width", "click SalespersonViewsAdminProductMeasurementPanel_Button_Save",
                "click SalespersonViewsAdminAddEditProductsPanel_Button_MainAction");

            // Saving with MainAction returns to the products list state.
            Assert.Same(sm.salespersonAdminProductsState, sm.GetCurrentState());
            // Single() means the company has exactly one product, so the save did not create
            // duplicates.
            var product = Query<Product>(sm, "CompanyId", sm.AuthManager.User.CompanyId).Single();
            Assert.Equal("Window", product.Name);
            // Only one measurement remains after the rename, so Edit changed the existing entry
            // rather than adding a second one.
            Assert.Equal("Inner width", product.RequiredMeasurements.Single().Name);
            // The measurement's default option must be one of its allowed options.
            Assert.Contains(product.RequiredMeasurements.Single().DefaultOption, product.RequiredMeasurements.Single().AllowedOptions);
            Assert.NotNull(product.Icon);
            // The uploaded model must exist as a file under the FIREBASE_DATA folder's storage
            // directory, at the product model's storage path.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Environment.GetEnvironmentVariable("FIREBASE_DATA"), "storage", product.Model.GetFirebaseStoragePath())));
        }
            /// <summary>
            /// Renames the company and uploads a logo from the admin panel, then sets auto logout,
            /// late activity time and call summary, and checks the stored company record.
            /// </summary>
            [Fact]
        public void AdminRenamesTheCompanyGivesALogoAndChoosesCompanySettings()
        {
            var sm = RegisterAdmin("m24-admin@example.com", "M24Co");
            var logo = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "m24-logo.png");
            // The logo is a small file in the temp folder. Its file name, m24-logo.png, is what
            // the stored company icon is checked against below.
            System.IO.File.WriteAllBytes(logo, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_CompanyName", "type SalespersonViewsAdminAddCompanyNamePanel_Input_Name M24 Windows",
                $"file {logo}", "click SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon/UploadFileButton",
                "click SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges");
            // The panel's company-name label updates as soon as the changes are saved.
            Assert.Equal("M24 Windows", sm.SalespersonViewsAdminPanel_Text_CompanyName.text);

            // Chooses 30 minutes for auto logout, 48 hours for late activity, and turns on call
            // summary. Each setting is saved on its own screen before moving on.
            Run(sm, "click SalespersonViewsAdminPanel_Button_CompanySettings",
                "click AdminCompanySettings_AutoLogoutButton", "click AdminAutoLogoutSettings_30MinToggle", "click AdminAutoLogoutSettings_SaveButton", "click AdminAutoLogoutSettings_BackButton",
                "click AdminCompanySettings_LateActivityButton", "click AdminLateActivitySettings_48HToggle", "click AdminLateActivitySettings_SaveButton",
                "click AdminCompanySettings_AITranscriptButton", "click AdminCallSummaryCompanySettings_EndbleToggle", "click AdminCallSummaryCompanySettings_SaveButton", "click AdminCallSummaryCompanySettings_BackButton");
            // The flow ends back on the company settings state, with every sub-screen closed.
            Assert.Same(sm.adminCompanySettingsState, sm.GetCurrentState());

            var company = Load(sm, new Company { Id = sm.AuthManager.User.CompanyId });
            Assert.Equal("M24 Windows", company.Name);
            Assert.Equal("m24-logo.png", company.Icon.FileName);
            // The stored enums are compared by their member names, so "Minutes30" and "Hours48"
            // must match the toggles chosen above.
            Assert.Equal("Minutes30", company.AutoLogoutTime.ToString());
            Assert.Equal("Hours48", company.ActivityLateTime.ToString());
            Assert.True(company.IsCallSummaryEnabled);
        }
            /// <summary>
            /// Changes the first name and the time zone, then changes the email. The email change
            /// signs the user out.
            /// </summary>
            [Fact]
        public void ChangeNameTimezoneAndEmailWhichSignsOut()
        {
            var sm = RegisterAdmin("m25-admin@example.com", "M25Co");
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_ProfileInformation",
                "click SalespersonViewsProfileInformation_Button_ChangeInformation", "type SalespersonViewsChangeInformation_Input_FirstName Samuel",
                "click SalespersonViewsChangeInformation_Button_SaveChanges", "click SalespersonViewsProfileInformation_Button_ChangeTimezone");
            // Finds the dropdown entry whose text ends with "Europe/Berlin", so the test does not
            // depend on where that zone sits in the option list.
            var berlin = sm.SalespersonViewsChangeTimezone_Dropdown.options.FindIndex(o => o.text.EndsWith("Europe/Berlin"));
            Run(sm, $"pick SalespersonViewsChangeTimezone_Dropdown {berlin}", "click SalespersonViewsChangeTimezone_Button_SaveChanges");
            Assert.Same(sm.salespersonProfileInformation, sm.GetCurrentState());
            // The label combines the new first name with the last name from registration: "Samuel"
            // plus "Seller".
            Assert.Equal("Samuel Seller", sm.SalespersonViewsProfileInformation_Text_ChangeInformationLabel.text);
            var id = sm.AuthManager.User.Id;
            var user = Load(sm, new User(id));
            // The stored user now has the chosen zone id.
            Assert.Equal("Europe/Berlin", user.TimeZoneId);
            // The active schedule and its entry in the list keep the same hours in the new zone.
            Assert.Equal(user.ActiveSchedule.ScheduleDays[0].ScheduleSlots[0].FromTime, user.AvailableSchedules.Single().ScheduleDays[0].ScheduleSlots[0].FromTime);

            // Changing the email first asks for the current email and password in a popup. After
            // the new email is saved and confirmed, the app signs out.
            Run(sm, "click SalespersonViewsProfileInformation_Button_ChangeEmail", "type Popup_ConfirmationPopup_TitleInputPassword/InputField m25-admin@example.com",
                "type Popup_ConfirmationPopup_TitleInputPassword/InputFieldPassword secret123", "click Popup_ConfirmationPopup_TitleInputPassword/ConfirmButtonDesign2",
                "type SalespersonViewsChangeEmail_Input_Email m25-new@example.com", "click SalespersonViewsChangeEmail_Button_SaveChanges",
                "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2");
            // After the email change, the app is back on the home state with no signed-in user.
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.Null(sm.AuthManager.User);
            // The stored record under the same id now holds the new email.
            Assert.Equal("m25-new@example.com", Load(sm, new User(id)).Email);
        }

        /// <summary>
        /// Adds a schedule called Mornings with a Monday evening timeslot, then makes it the active
        /// schedule from the availability dropdown.
        /// </summary>
        [Fact]
        public void AddAScheduleWithWeekdaysAndMakeItActive()
        {
            var sm = RegisterAdmin("m26-admin@example.com", "M26Co");
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_ProfileInformation",
                "click SalespersonViewsProfileInformation_Button_ChangeAvailability", "click SalespersonViewsAvailability_Button_AddSchedule",
                "type SalespersonViewsEditSchedule_InputField_Description Mornings");
            // Day toggles are indexed from Monday at 0. Setting isOn directly turns the day on so
            // that its timeslot list can take a new slot.
            sm.SalespersonViewsEditSchedule_Toggle_DayEnabled[0].isOn = true; // Monday
            // Picks the From and To hours on the scroll snaps and sets PM on both, then confirms
            // the timeslot popup. MainAction saves the schedule.
            Run(sm, "click SalespersonViewsEditSchedule_ListViewer_DayTimeslots0/Add", "pick ScrollSnap_HourFrom 7", "click Toggle_FromPM", "pick ScrollSnap_HourTo 4", // 6 to 9 PM
                "click Toggle_ToPM", "click Popup_ConfirmationPopup_TitleTimeslot/ConfirmButtonDesign2", "click SalespersonViewsEditSchedule_Button_MainAction");
            Assert.Same(sm.salespersonAvailabilityState, sm.GetCurrentState());
            // The dropdown lists the registration default "9-to-5 work schedule" first and the new
            // "Mornings" second, in that order.
            Assert.Equal(new[] { "9-to-5 work schedule", "Mornings" }, sm.SalespersonViewsAvailability_Dropdown_Availabilities.options.Select(o => o.text));

            // Picking index 1 selects Mornings. The assertions below show this choice is stored as
            // the active schedule.
            Run(sm, "pick SalespersonViewsAvailability_Dropdown_Availabilities 1");
            var saved = Load(sm, new User(sm.AuthManager.User.Id));
            Assert.Equal("Mornings", saved.ActiveSchedule.Description);
            Assert.True(saved.ActiveSchedule.ScheduleDays[0].IsEnabled);
            // Monday in the stored active schedule holds two slots, lasting 8.0 and 3.0 hours in
            // that order. The 3-hour slot is the 6 to 9 PM one added above.
            Assert.Equal(new[] { 8.0, 3.0 }, saved.ActiveSchedule.ScheduleDays[0].ScheduleSlots.Select(s => (s.ToTime - s.FromTime).TotalHours));
        }
            /// <summary>
            /// Deletes the account after confirming the password. This archives both the user and
            /// the company and signs out.
            /// </summary>
            [Fact]
        public void DeletingTheAccountArchivesItsProfileAndCompanyAndSignsOut()
        {
            var sm = RegisterAdmin("m27-admin@example.com", "M27Co");
            // The user is saved before deletion because AuthManager.User is null once the app
            // signs out.
            var me = sm.AuthManager.User;
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_ProfileInformation",
                "click SalespersonViewsProfileInformation_Button_ChangeDeleteAccount", "type Popup_ConfirmationPopup_TitleInputPassword/InputField m27-admin@example.com",
                "type Popup_ConfirmationPopup_TitleInputPassword/InputFieldPassword secret123", "click Popup_ConfirmationPopup_TitleInputPassword/ConfirmButtonDesign2",
                "click SalespersonViewsDeleteConfirmation_Button_Delete");
            // The status text must contain the deactivation message before the Got it popup is
            // closed.
            Assert.Contains("All your profiles have been deactivated", PlayerConsole.Status(sm));
            Run(sm, "click GotIt_Popup/closeButton");
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.Null(sm.AuthManager.User);
            Assert.True(Load(sm, new User(me.Id)).IsArchived);
            // Deleting the admin's account also archives the company record, which is read by the
            // saved company id.
            Assert.True(Load(sm, new Company { Id = me.CompanyId }).IsArchived);
        }
            /// <summary>
            /// Turns on call recording permission, opens and leaves the terms screen, then logs
            /// out.
            /// </summary>
            [Fact]
        public void AllowCallRecordingIsSavedAndLogOutLeadsHome()
        {
            var sm = RegisterAdmin("m28-admin@example.com", "M28Co");
            var id = sm.AuthManager.User.Id;
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_CallRecording",
                "click permissions_AllowRecordToggle/toggle", "click permissions_SaveButton");
            Assert.Same(sm.salespersonAdminSettingsState, sm.GetCurrentState());
            // The stored user records that audio recording is allowed.
            Assert.True(Load(sm, new User(id)).IsAllowedAudioRecording);

            Run(sm, "click SalespersonViewsAdminSettings_Button_TermsOfUse", "click SalespersonViewsTermsOfUse_Button_Back",
                "click SalespersonViewsAdminSettings_Button_Logout", "click Popup_ConfirmationPopup_Title/CancelButtonDesign1" /* the "Log out" button */);
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.Null(sm.AuthManager.User);
        }
            /// <summary>
            /// Desktop version of the client flow. An invite panel closed by an outside click sends
            /// nothing, a second invite is sent, and the existing client is archived.
            /// </summary>
            [Fact]
        public void DesktopInvitesAClientThenArchivesAClientFromItsProfile()
        {
            var phone = RegisterAdmin("d11-admin@example.com", "D11Co");
            // The client is added from the phone session before the desktop starts, so the
            // desktop's client list shows it the first time it loads.
            var client = AddClient(phone, "d11-client@example.com", "Dina");
            var sm = StartDesktop(phone, "d11-admin@example.com");
            // A click outside the invite panel closes it and sends nothing.
            Run(sm, "click clientsButton/button", "click SalespersonViewsClients_Button_InviteClients",
                "type salespersonViewsInviteNewClients_InputField_Email d11-left@example.com");
            // Invokes the outside-click event directly, the same as a click outside the panel. The
            // email already typed must not be sent.
            sm.salespersonViewsInviteNewClients_OutSideClickChecker.onOutSideClick.Invoke();
            FrameLoop.RunUntilIdle();
            Assert.Empty(Query<Invitation>(sm, "InviteeEmail", "d11-left@example.com"));
            // The panel is closed: its email field no longer appears in the screen dump.
            Assert.DoesNotContain("salespersonViewsInviteNewClients_InputField_Email", PlayerConsole.Screen(sm));

            // Desktop invites are sent without a phone number, unlike the mobile form.
            Run(sm, "click SalespersonViewsClients_Button_InviteClients",
                "type salespersonViewsInviteNewClients_InputField_Email d11-new@example.com", "type salespersonViewsInviteNewClients_InputField_Firstname Nora",
                "type salespersonViewsInviteNewClients_InputField_Lastname New", "click salespersonViewsInviteNewClients_Button_SendInvites");
            Assert.Equal("Nora", Query<Invitation>(sm, "InviteeEmail", "d11-new@example.com").Single().InviteeFirstName);

            // Only Dina is a client; invitations are not listed here, so Single() holds.
            var row = sm.CustomersListScroller_Scroller_Controller.scroller.GetComponentsInChildren<CustomersListScroller.CellView>().Single();
            Assert.Equal("Dina Client", row.Label.text);
            row.button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonClientProfileState, sm.GetCurrentState());
            Assert.Equal("d11-client@example.com", sm.SalespersonViewsClients_Text_CustomerEmail.text);
            Run(sm, "click SalespersonViewsClients_Button_Archive", "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            Assert.True(Load(sm, new User(client.Id)).IsArchived);
        }
            /// <summary>
            /// Desktop version of the team flow: invites a salesperson, then archives an existing
            /// member.
            /// </summary>
            [Fact]
        public void DesktopInvitesATeamMemberThenArchivesAMember()
        {
            var phone = RegisterAdmin("d12-admin@example.com", "D12Co");
            var me = phone.AuthManager.User;
            // The mate is written before the desktop starts, so no refresh is needed to see it.
            // Its phone holds only a Value, with no country.
            var mate = new User { Id = Guid.NewGuid().ToString("N"), CompanyId = me.CompanyId, UserType = User.UserTypes.Salesperson,
                UserRole = User.UserRoles.Regular, FirstName = "Max", LastName = "Mate", Email = "d12-mate@example.com", PhoneNumber = new PhoneNumber { Value = "5550001" } };
            mate.FirebaseUserId = mate.Id;
            mate.AddOrUpdateDb();
            FrameLoop.RunUntilIdle();
            var sm = StartDesktop(phone, "d12-admin@example.com");
            Run(sm, "click teamsButton/button", "click SalespersonViewsTeam_Button_AddTeamMember", "type InputField_Email d12-new@example.com",
                "click SalespersonViewsSendInvitesEmailListState_Button_SendInvites", "click SalespersonViewsTeam_Button_Invitations");
            Assert.Same(sm.salespersonInvitationsState, sm.GetCurrentState());
            Assert.Equal(User.UserTypes.Salesperson, Query<Invitation>(sm, "InviteeEmail", "d12-new@example.com").Single().InviteeUserType);
            Assert.Single(sm.InvitationsListScroller_Scroller_Controller.GetComponentsInChildren<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>());

            // Clicking Teams again returns from invitations to the team list.
            Run(sm, "click teamsButton/button");
            // Filtered by label because the list may also include other members, such as the
            // admin.
            var row = sm.TeamListScroller_Scroller_Controller.GetComponentsInChildren<MembersListScroller.CellView>().Single(r => r.Label.text == "Max Mate");
            row.Button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonAdminTeamMembersProfileState, sm.GetCurrentState());
            Assert.Equal("d12-mate@example.com", sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail.text);
            Run(sm, "click SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive", "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            Assert.True(Load(sm, new User(mate.Id)).IsArchived);
        }
            /// <summary>
            /// Desktop product flow: a named product with one measurement, renamed through Edit,
            /// then saved.
            /// </summary>
            [Fact]
        public void DesktopAdminAddsAProductWithAMeasurement()
        {
            var phone = RegisterAdmin("d13-admin@example.com", "D13Co");
            var sm = StartDesktop(phone, "d13-admin@example.com");
            // Unlike mobile, neither Add Measurement nor Edit asks for popup confirmation here,
            // and the product is saved with SaveButton instead of MainAction.
            Run(sm, "click settingsButton/button", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_CompanyProducts", "click SalespersonViewsAdminProductsPanel_Button_AddProduct",
                "type SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName Door", "click SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement",
                "type SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName Height", "click SalespersonViewsAdminProductMeasurementPanel_Button_Save",
                "click SalespersonViewsAdminAddEditProductsPanel_ListViewer_Measurements/Edit", "type SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName Inner height",
                "click SalespersonViewsAdminProductMeasurementPanel_Button_Save", "click SalespersonViewsAdminAddEditProductsPanel_Button_SaveButton");

            Assert.Same(sm.salespersonAdminProductsState, sm.GetCurrentState());
            // Exactly one product exists for the company, and it has exactly one measurement.
            var product = Query<Product>(sm, "CompanyId", sm.AuthManager.User.CompanyId).Single();
            Assert.Equal("Door", product.Name);
            Assert.Equal("Inner height", product.RequiredMeasurements.Single().Name);
        }
            /// <summary>
            /// Desktop rename of the company plus the three company settings, checked both on the
            /// labels and in the store.
            /// </summary>
            [Fact]
        public void DesktopAdminRenamesTheCompanyAndChoosesCompanySettings()
        {
            var phone = RegisterAdmin("d14-admin@example.com", "D14Co");
            var sm = StartDesktop(phone, "d14-admin@example.com");
            // Chooses 15 minutes for auto logout, 72 hours for overdue activities, and turns on
            // call summary. The desktop names these buttons differently from the mobile screens.
            Run(sm, "click settingsButton/button", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_CompanyName", "type SalespersonViewsAdminAddCompanyNamePanel_Input_Name D14 Doors",
                "click SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges", "click SalespersonViewsAdminPanel_Button_CompanySettings",
                "click AdminCompanySettings_AutoLogout_Button", "click AdminAutoLogoutSettings_15MinToggle", "click AdminAutoLogoutSettings_SaveButton", "click AdminAutoLogoutSettings_BackButton",
                "click AdminCompanySettings_OverdueActivities_Button", "click AdminOverdueActivitiesSettings_72HToggle", "click AdminOverdueActivitiesSettings_SaveButton", "click AdminOverdueActivitiesSettings_BackButton",
                "click AdminCompanySettings_CallSummary_Button", "click AdminCallSummaryCompanySettings_EndbleToggle", "click AdminCallSummaryCompanySettings_SaveButton", "click AdminCallSummaryCompanySettings_BackButton");
            // The settings labels show the chosen values as text, for example 15 minutes as "15
            // min of inactivity" and 72 hours as "72 hr".
            Assert.Equal("15 min of inactivity", sm.AdminCompanySettings_AutoLogout_Label.text);
            Assert.Equal("72 hr", sm.AdminCompanySettings_OverdueActivities_Label.text);
            // The team count is "1" because no team members were added; only the admin counts.
            Assert.Equal("1", sm.SalespersonViewsAdminPanel_Text_TeamMembersCount.text);

            var company = Load(sm, new Company { Id = sm.AuthManager.User.CompanyId });
            Assert.Equal("D14 Doors", company.Name);
            Assert.Equal("Minutes15", company.AutoLogoutTime.ToString());
            // The overdue-activities choice is stored in ActivityLateTime, the same field that
            // mobile's late-activity setting writes.
            Assert.Equal("Hours72", company.ActivityLateTime.ToString());
            Assert.True(company.IsCallSummaryEnabled);
        }
            /// <summary>
            /// Desktop profile flow: changes the first name and the time zone, then the password,
            /// which signs out. A fresh login with the new password then succeeds.
            /// </summary>
            [Fact]
        public void DesktopChangesNameThenPasswordWhichSignsOut()
        {
            var phone = RegisterAdmin("d15-admin@example.com", "D15Co");
            var sm = StartDesktop(phone, "d15-admin@example.com");
            var id = sm.AuthManager.User.Id;
            Run(sm, "click settingsButton/button", "click SalespersonViewsSettings_Button_ProfileInformation", "click SalespersonViewsProfileInformation_Button_ChangeInformation",
                "type ChangeUserInformationPanel/firstNameInput Dana", "click ChangeUserInformationPanel/saveChangesButton");
            // The new first name is checked in the store first, then on the profile label, which
            // keeps the last name from registration.
            Assert.Equal("Dana", Load(sm, new User(id)).FirstName);
            Assert.Equal("Dana Seller", sm.SalespersonViewsProfileInformation_Text_ChangeInformationLabel.text);

            // Time zone: the active schedule and its entry in the list keep the same hours in the new zone.
            Run(sm, "click SalespersonViewsProfileInformation_Button_ChangeTimezone");
            // Finds the time-zone row by reading the screen dump. The regex captures the number
            // from a "row N ..." line whose next line is a timeZoneLabel ending in Asia/Tokyo; for
            // N = 12 the command becomes "click row12/selectToggle".
            Run(sm, "click row" + Regex.Match(PlayerConsole.Screen(sm), @"row (\d+) \S+\n\s+label timeZoneLabel: \S+ Asia/Tokyo").Groups[1].Value + "/selectToggle",
                "click SalespersonViewsChangeTimezone_Button_SaveChanges");
            var user = Load(sm, new User(id));
            Assert.Equal("Asia/Tokyo", user.TimeZoneId);
            // Both copies of the schedule, the active one and its entry in the list, give the same
            // first slot start time after the zone change.
            Assert.Equal(user.ActiveSchedule.ScheduleDays[0].ScheduleSlots[0].FromTime, user.AvailableSchedules.Single().ScheduleDays[0].ScheduleSlots[0].FromTime);

            // Like changing the email, changing the password first asks for the current email and
            // password in a popup. The password panel then needs the current password and the new
            // one typed twice.
            Run(sm, "click SalespersonViewsProfileInformation_Button_ChangePassword", "type Popup_ConfirmationPopup_TitleInputPassword/InputField d15-admin@example.com",
                "type Popup_ConfirmationPopup_TitleInputPassword/InputFieldPassword secret123", "click Popup_ConfirmationPopup_TitleInputPassword/ConfirmButtonDesign2",
                "type ChangeUserPasswordPanel/currentPasswordInputField secret123", "type ChangeUserPasswordPanel/newPasswordInputField secret456",
                "type ChangeUserPasswordPanel/confirmNewPasswordInputField secret456", "click ChangeUserPasswordPanel/saveButton",
                "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2");
            Assert.Same(sm.homeState, sm.GetCurrentState());

            // A new desktop machine is started to show the new password works. A successful login
            // with secret456 ends on the salesperson home state.
            sm = TestData.Start<Desktop.DesktopStateMachine>("desktop");
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email d15-admin@example.com",
                "type loginStep2_InputField_Password secret456", "click loginStep2_Button_Login");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
        }
            /// <summary>
            /// Desktop schedule editing: an edit left with Back is dropped, Set Default saves the
            /// edit, a new Friday schedule becomes active, and deleting the former default does not
            /// bring it back. It then deletes the account.
            /// </summary>
            [Fact]
        public void DesktopAddsADefaultScheduleThenDeletesTheAccount()
        {
            var phone = RegisterAdmin("d16-admin@example.com", "D16Co");
            var sm = StartDesktop(phone, "d16-admin@example.com");
            var id = sm.AuthManager.User.Id;
            // "click edit" opens the first schedule in the list, the registration default, for
            // editing. Back leaves without saving.
            Run(sm, "click settingsButton/button", "click SalespersonViewsSettings_Button_ProfileInformation", "click SalespersonViewsProfileInformation_Button_ChangeAvailability",
                "click edit", "type SalespersonViewsEditSchedule_InputField_Description Weekends", "click SalespersonViewsEditSchedule_Button_Back");
            // An edit left with Back is not kept; one set as default is saved in the list too.
            Assert.Equal("9-to-5 work schedule", sm.AuthManager.User.AvailableSchedules[0].Description);
            Run(sm, "click edit", "type SalespersonViewsEditSchedule_InputField_Description Days", "click SalespersonViewsEditSchedule_Button_SetDefault");
            var edited = Load(sm, new User(id));
            // After Set Default, the active schedule and the first list entry both carry the new
            // description.
            Assert.Equal(("Days", "Days"), (edited.ActiveSchedule.Description, edited.AvailableSchedules[0].Description));
            Run(sm, "click SalespersonViewsAvailability_Button_AddSchedule", "type SalespersonViewsEditSchedule_InputField_Description Evenings");
            // Index 4 is Friday when counting from Monday at 0, the same indexing the mobile
            // schedule test uses.
            sm.SalespersonViewsEditSchedule_Toggle_DayEnabled[4].isOn = true; // Friday
            Run(sm, "click SalespersonViewsEditSchedule_ListViewer_DayTimeslots4/Add", "click Popup_ConfirmationPopup_TitleTimeslot/ConfirmButtonDesign2", // another 9 to 5
                "click SalespersonViewsEditSchedule_Button_SetDefault");
            var saved = Load(sm, new User(id));
            Assert.Equal("Evenings", saved.ActiveSchedule.Description);
            Assert.True(saved.ActiveSchedule.ScheduleDays[4].IsEnabled);
            // Friday ends with two slots, and the added slot was confirmed without changing its
            // hours.
            Assert.Equal(2, saved.ActiveSchedule.ScheduleDays[4].ScheduleSlots.Count);
            // The former default, picked and then deleted, does not come back as the active schedule.
            Run(sm, "click selectToggle#1", "click delete", "click SalespersonViewsAvailability_Button_Save");
            Assert.Equal("Evenings", Load(sm, new User(id)).ActiveSchedule.Description);
            Run(sm, "click SalespersonViewsProfileInformation_Button_ChangeAvailability");

            // Deleting from desktop also needs the email and password popup before the Delete
            // confirmation.
            Run(sm, "click SalespersonViewsAvailability_Button_Back", "click SalespersonViewsProfileInformation_Button_ArchiveAccount",
                "type Popup_ConfirmationPopup_TitleInputPassword/InputField d16-admin@example.com", "type Popup_ConfirmationPopup_TitleInputPassword/InputFieldPassword secret123",
                "click Popup_ConfirmationPopup_TitleInputPassword/ConfirmButtonDesign2", "click SalespersonViewsDeleteConfirmation_Button_Delete");
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.True(Load(sm, new User(id)).IsArchived);
            // The company id is read from the stored user, because AuthManager.User is cleared
            // once the deletion signs out.
            Assert.True(Load(sm, new Company { Id = Load(sm, new User(id)).CompanyId }).IsArchived);
        }
            /// <summary>
            /// Desktop settings flow: turns on call recording from the permissions screens, opens
            /// the terms, and logs out.
            /// </summary>
            [Fact]
        public void DesktopAllowsCallRecordingReadsTheTermsAndLogsOut()
        {
            var phone = RegisterAdmin("d17-admin@example.com", "D17Co");
            var sm = StartDesktop(phone, "d17-admin@example.com");
            var id = sm.AuthManager.User.Id;
            Run(sm, "click settingsButton/button", "click SalespersonViewsAdminSettings_Button_Permissions", "click SalespersonPermissionSettings_Button_CallRecording",
                "click CallRecording_AllowRecordToggle", "click CallRecording_SaveButton");
            // Saving call recording leaves the app on the permissions state, not on the settings
            // screen.
            Assert.Same(sm.permissionsState, sm.GetCurrentState());
            Assert.True(Load(sm, new User(id)).IsAllowedAudioRecording);

            Run(sm, "click settingsButton/button", "click SalespersonViewsSettings_Button_TermsOfUse");
            Assert.Same(sm.salespersonTermsOfUsePanelState, sm.GetCurrentState());
            // The settings button is clicked first to leave the terms screen. In the log-out popup
            // the CancelButtonDesign1 button is the one that logs out.
            Run(sm, "click settingsButton/button", "click SalespersonViewsSettings_Button_Logout", "click Popup_ConfirmationPopup_Title/CancelButtonDesign1" /* the "Log out" button */);
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.Null(sm.AuthManager.User);
        }
    }
}
