/*
 * End-to-end tests drive the app through console command lines ("click name", "type name text")
 * against a state machine. They then check the current state, on-screen labels and the Project
 * records read back from the database. A lazily built fixture registers one admin through the
 * registration screens, verifies the e-mail, adds a product and saves one customer, and every test
 * reaches it through people.Value. StartAs signs in by custom token before a scene starts, Tap
 * presses controls inside scroller rows, and Saved queries projects by name. Each helper pumps the
 * frame loop until idle so asynchronous work finishes before the next step or assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Aldalix.FiniteStateMachine;
using Desktop;
using EnhancedUI.EnhancedScroller;
using Firebase.Auth;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace App.Tests
{
    // Creating projects (customer; salesperson wizard on mobile and desktop) and managing one.
    public class ProjectJobTests : IDisposable
    {
        // Each test leaves nobody signed in, as the other tests of the run expect.
        public void Dispose() => FirebaseAuth.DefaultInstance.SignOut();

        // A company admin registered through the app, with one product ("Window", measurement "Width") added through
        // the admin catalog screens, and one customer of that company. The invitation e-mail is not delivered here
        // (nothing sends it), so the customer's User document is saved with the project's own classes, its account
        // signed in with a custom token as the invitation redeem would give.
        static readonly Lazy<(string admin, string company, string customer)> people = new Lazy<(string, string, string)>(() =>
        {
            // Collects every log message while the handler is swapped, so the verification link
            // the registration logs can be read afterwards.
            var printed = "";
            // Kept so the finally block can put the original handler back even if registration
            // throws; without that, later logs would keep piling into the captured string.
            var log = Debug.LogHandler;
            Debug.LogHandler = (type, message) => printed += message + "\n";
            // Declared outside the try so the same state machine carries on into the steps after
            // the handler is restored.
            AppStateMachine sm;
            try
            {
                sm = TestData.StartSignedOut<AppStateMachine>("mobile");
                Run(sm, "click homeState_Button_Register", "type SalespersonRegister_InputField_Email projects-admin@example.com",
                    "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                    "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register");
            }
            finally { Debug.LogHandler = log; }
            // Takes the first https URL in the captured log that carries mode=verifyEmail.
            // FollowLink must report success, or the fixture fails here instead of stalling at the
            // verification screen.
            Assert.True(FirebaseAuth.FollowLink(Regex.Match(printed, @"https://\S+mode=verifyEmail\S+").Value));
            // The order matters: proceed past verification, fill in the company details, skip
            // invites, walk settings to the product catalog, name the product, accept the popup
            // before the measurement fields appear, save the measurement, then save the product.
            Run(sm, "click bothUserViewsEmailVerification_Button_Proceed",
                "type SalespersonRegisterInformation_InputField_Firstname Ada", "type SalespersonRegisterInformation_InputField_Lastname Admin",
                "type SalespersonRegisterInformation_InputField_Phone 5551234", "type SalespersonRegisterInformation_InputField_CompanyName Projects Co",
                "click SalespersonRegisterInformation_Button_Continue", "click SalespersonViewsSendInvites_Button_SkipForNow",
                "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_AdminsPanel",
                "click SalespersonViewsAdminPanel_Button_CompanyProducts", "click SalespersonViewsAdminProductsPanel_Button_AddProduct",
                "type SalespersonViewsAdminAddEditProductsPanel_InputField_ProductName Window",
                "click SalespersonViewsAdminAddEditProductsPanel_Button_AddMeasurement", "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2",
                "type SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName Width",
                "type SalespersonViewsAdminProductMeasurementPanel_InputField_Description Across",
                "click SalespersonViewsAdminProductMeasurementPanel_Button_Save", "click SalespersonViewsAdminAddEditProductsPanel_Button_MainAction");
            // Saving the product lands on the admin product list, so this checks the whole
            // registration and catalog chain completed.
            Assert.Same(sm.salespersonAdminProductsState, sm.GetCurrentState());
            var admin = sm.AuthManager.User;

            // Format "N" gives 32 hex digits without dashes, cut to 28. The same value serves as
            // document id and Firebase uid, so StartAs can sign the customer in with it.
            var customerId = Guid.NewGuid().ToString("N").Substring(0, 28);
            // CompanyId and AssociatedUserId tie the customer to the admin, which is how the
            // admin's client list and the customer's projects reach each other in the tests below.
            var customer = new User { Id = customerId, FirebaseUserId = customerId, Email = "projects-customer@example.com", FirstName = "Carl",
                LastName = "Cust", HasSetPassword = true, CompanyId = admin.CompanyId, AssociatedUserId = admin.Id,
                UserType = User.UserTypes.Customer, UserRole = User.UserRoles.Regular, PhoneNumber = new PhoneNumber { Value = "5550000" } };
            // Adds a profile with the same company, associate, type and role as the fields above.
            customer.AddNewProfile(customerId, admin.CompanyId, admin.Id, User.UserTypes.Customer, User.UserRoles.Regular);
            customer.AddOrUpdateDb();
            // The save is asynchronous; pumping until idle makes sure the document exists before
            // any test signs in as this customer.
            FrameLoop.RunUntilIdle();
            // Only ids are returned; each test starts its own state machine, and the fixture's one
            // is dropped.
            return (admin.Id, admin.CompanyId, customerId);
        });

        // Signed in (with "remember me", the login screens' default) as that person, the app started.
        static T StartAs<T>(string uid, string scene) where T : StateMachine
        {
            // Set before the app starts so the start-up sees the signed-in user as remembered.
            PlayerPrefs.SetInt(PlayerPrefsGlobal.REMEMBER_USER_CREDENTIALS, 1);
            // Clears any session left by an earlier call, so the token sign-in below is the only
            // account in play.
            FirebaseAuth.DefaultInstance.SignOut();
            // Only the customer's token carries an e-mail; the admin's passes null. Wait blocks
            // until the sign-in completes, so the scene never starts signed out.
            FirebaseAuth.DefaultInstance.SignInWithCustomTokenAsync(FirebaseAuth.CreateCustomToken(uid, TimeSpan.FromHours(1),
                uid == people.Value.customer ? "projects-customer@example.com" : null)).Wait();
            return TestData.Start<T>(scene);
        }

        static void Run(StateMachine sm, params string[] lines)
        {
            // Each line is executed in the given order against sm.
            foreach (var line in lines) PlayerConsole.Run(line, sm);
        }

        // Taps the control named `control` in the shown list row that reads `text`.
        static void Tap(string text, string control)
        {
            // Searches every scroller cell for a text label equal to text; if several match, the
            // last one found is used, and if none does, Last throws and fails the test.
            var row = UnityEngine.Object.FindObjectsOfType<EnhancedScrollerCellView>()
                .Last(c => c.GetComponentsInChildren<TMP_Text>().Any(t => t.text == text));
            // Matches the child by exact GameObject name, anywhere under the row; First throws if
            // no such child exists.
            var target = row.GetComponentsInChildren<Transform>().First(t => t.name == control).gameObject;
            // A Toggle on the target takes precedence over a Button, so the same helper serves
            // selection rows and plain button rows.
            if (target.GetComponents<Toggle>().FirstOrDefault() is Toggle toggle) toggle.Press();
            else target.GetComponents<Button>().First().Press();
            // Lets the press's follow-up work run before the caller goes on.
            FrameLoop.RunUntilIdle();
        }

        static Project Saved(StateMachine sm, string name)
        {
            // Stays null until the query's callback fires during the frame pump below.
            List<Project> found = null;
            // Filters the query by the project's Name field, so each test finds its project by the
            // name it typed.
            sm.StartCoroutine(new Project().GetAllWithTask<Project>(list => found = list, null,
                new Dictionary<string, string> { ["Name"] = name }));
            FrameLoop.RunUntilIdle();
            // Single demands exactly one match. Projects persist across tests (this one is
            // renamed, that one archived), so every test must use a project name no other test
            // uses.
            return found.Single();
        }

        /// <summary>
        /// GameObject.Find returns null for a missing name, which makes this throw instead of
        /// returning an empty text.
        /// </summary>
        static string Text(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;

        [Fact]
        public void CustomerPicksAProductAndNamesTheProject()
        {
            // The admin id is needed because the admin becomes a contributor of the customer's
            // project.
            var (admin, _, customer) = people.Value;
            var sm = StartAs<AppStateMachine>(customer, "mobile");
            // The home offers "Create first project" only while the customer has none (other tests give it some).
            Run(sm, "click CustomerViewsMain_Button_Projects", "click CustomerViewsProjects_Button_CreateNewProject");
            // Picks the product added by the fixture from the products list.
            Tap("Window", "Button");
            Run(sm, "type NameYourProject_InputField_ProjectName Kitchen window", "click NameYourProject_Button_Next");

            Assert.Same(sm.customerProjectOverviewNewState, sm.GetCurrentState());
            Assert.Equal("Kitchen window", sm.CustomerProjectOverviewNew_Label_ProjectName.text);
            var project = Saved(sm, "Kitchen window");
            Assert.Equal(customer, project.CreatorId);
            // Contributors are stored creator first, then the customer's associated salesperson.
            Assert.Equal(new[] { customer, admin }, project.Contributors);
            // The project copies the product's single measurement.
            Assert.Equal("Width", project.Measurements.Single().Name);
            // The home offers the project instead of "Create first project".
            Run(sm, "click CustomerProjectOverviewNew_Button_Back", "click CustomerViewsMain_Button_Home");
            Assert.Equal("Kitchen window", sm.CustomerViewsHome_Text_LastEditedProject.text);
        }

        [Fact]
        public void SalespersonCreatesAProjectForAClientThroughTheWizard()
        {
            var (admin, _, customer) = people.Value;
            var sm = StartAs<AppStateMachine>(admin, "mobile");
            Run(sm, "click SalespersonViewsMain_Button_Projects", "click SalespersonViewsProjects_Button_CreateNewProject");
            Tap("Window", "Button");
            Run(sm, "type NameYourProject_InputField_ProjectName Patio door", "click NameYourProject_Button_Next");
            // Chooses the call-to-action row that later shows up as ProjectCta.RequestEstimate.
            Tap("Request estimate", "Toggle");
            Run(sm, "click SalespersonProjectSetCta_NextButton");
            // The contributors step opens on colleagues; skipping moves the same screen to clients
            // rather than to another state.
            Assert.Equal("Add colleagues", sm.SalespersonProjectContributors_Label_Subtitle.text);
            Run(sm, "click SalespersonProjectContributors_Button_Skip");
            Assert.Equal("Add clients", sm.SalespersonProjectContributors_Label_Subtitle.text);
            // The client row reads the customer's first and last name joined by a space.
            Tap("Carl Cust", "Toggle");
            Run(sm, "click SalespersonProjectContributors_Button_Next");

            Assert.Same(sm.salespersonProjectOverviewNewState, sm.GetCurrentState());
            var project = Saved(sm, "Patio door");
            Assert.Equal(ProjectCTA.RequestEstimate, project.ProjectCta);
            Assert.Contains(customer, project.Contributors);
        }

        [Fact]
        public void WizardLeavesTheContributorsStepWhenItsProjectIsGone()
        {
            var (admin, _, _) = people.Value;
            var sm = StartAs<AppStateMachine>(admin, "mobile");
            Run(sm, "click SalespersonViewsMain_Button_Projects", "click SalespersonViewsProjects_Button_CreateNewProject");
            Tap("Window", "Button");
            Run(sm, "type NameYourProject_InputField_ProjectName Porch door", "click NameYourProject_Button_Next");
            Tap("Request estimate", "Toggle");
            Run(sm, "click SalespersonProjectSetCta_NextButton");
            // Deletes the project while the wizard still stands on the contributors step.
            sm.StartCoroutine(Saved(sm, "Porch door").DeleteFromDbWithTask()); // as from another device
            FrameLoop.RunUntilIdle();
            Run(sm, "click SalespersonProjectContributors_Button_Skip");
            // With the project gone, skipping returns to the CTA step instead of moving on to
            // clients.
            Assert.Same(sm.salespersonProjectSetCtaState, sm.GetCurrentState());
        }

        [Fact]
        public void CustomerFindsRenamesArchivesAndRestoresAProject()
        {
            var (_, _, customer) = people.Value;
            var sm = StartAs<AppStateMachine>(customer, "mobile");
            Run(sm, "click CustomerViewsMain_Button_Projects", "click CustomerViewsProjects_Button_CreateNewProject");
            Tap("Window", "Button");
            Run(sm, "type NameYourProject_InputField_ProjectName Attic window", "click NameYourProject_Button_Next",
                "click CustomerProjectOverviewNew_Button_Back", "click CustomerViewsProjects_Button_Filters", "click ProjectsFilterPanel_Button_ResetAll");
            // The row's buttonMain control opens the project's overview.
            Tap("Attic window", "buttonMain");
            Run(sm, "click CustomerProjectOverviewNew_Button_DotMenu", "click CustomerProjectOverviewNew_Button_RenameProject",
                "type Popup_ConfirmationPopup_TitleInput/InputField Loft window", "click Popup_ConfirmationPopup_TitleInput/ConfirmButtonDesign2");
            Assert.Equal("Loft window", sm.CustomerProjectOverviewNew_Label_ProjectName.text);
            Run(sm, "click CustomerProjectOverviewNew_Button_DotMenu", "click CustomerProjectOverviewNew_Button_ProjectInfo");
            Assert.Same(sm.projectInfoState, sm.GetCurrentState());
            Assert.Equal("Carl Cust", Text("ProjectInfo_Label_Creator"));
            // The customer flow has no CTA step, yet the info screen reports this goal for the
            // project.
            Assert.Equal("Request quote", Text("ProjectInfo_Label_Goal"));

            Run(sm, "click ProjectInfo_Button_Back", "click CustomerProjectOverviewNew_Button_DotMenu",
                "click CustomerProjectOverviewNew_Button_ArchiveProject", "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            Assert.True(Saved(sm, "Loft window").IsArchived);
            // Resets the filters, then flips Active and Archived, so only the archived project
            // list is shown and the archived project can be tapped.
            Run(sm, "click CustomerProjectOverviewNew_Button_Back", "click CustomerViewsProjects_Button_Filters",
                "click ProjectsFilterPanel_Button_ResetAll", "click CustomerViewsProjects_Button_Filters",
                "click ProjectsFilterPanel_Toggle_Active", "click ProjectsFilterPanel_Toggle_Archived", "click ProjectsFilterPanel_Button_Apply");
            Tap("Loft window", "buttonMain");
            Run(sm, "click CustomerProjectOverviewNew_Button_DotMenu", "click CustomerProjectOverviewNew_Button_RestoreProject",
                "click Popup_ConfirmationPopup_Title/ConfirmButtonDesign2");
            // Restoring clears the flag in the stored project, not only on screen.
            Assert.False(Saved(sm, "Loft window").IsArchived);
        }

        // The customer makes a project of the product (the products list's row that reads it) and opens the home's project card.
        static AppStateMachine ProjectCard(string product, string name)
        {
            var sm = StartAs<AppStateMachine>(people.Value.customer, "mobile");
            Run(sm, "click CustomerViewsMain_Button_Projects", "click CustomerViewsProjects_Button_CreateNewProject");
            Tap(product, "Button");
            // The typed name follows the field name after a space. The steps go back to the list,
            // then home, then open the home's project card.
            Run(sm, "type NameYourProject_InputField_ProjectName " + name, "click NameYourProject_Button_Next",
                "click CustomerProjectOverviewNew_Button_Back", "click CustomerViewsMain_Button_Home", "click CustomerViewsHome_Button_Project");
            return sm;
        }

        // The home's project card shows the page of the project's status: in progress, it offers the quote request,
        // which lists the product's models to choose from (Undecided first) and leaves the project QuoteRequested.
        [Fact]
        public void CustomerRequestsAQuoteFromTheHomesProjectCard()
        {
            var sm = ProjectCard("Window", "Shed window");
            var card = PlayerConsole.Screen(sm);
            // The card of a new project offers deletion but no quote signing.
            Assert.Contains("button CustomerViewsProjectInfo_Button_DeleteProject", card);
            Assert.DoesNotContain("CustomerViewsProjectInfo_Button_SignQuote", card);

            Run(sm, "click CustomerViewsProjectInfo_Button_RequestQuote");
            Assert.Same(sm.customerProjectSelectPreferredModelState, sm.GetCurrentState());
            // The model list starts with the Undecided entry ahead of the product's models.
            Assert.Contains("productNameLabel: Undecided", PlayerConsole.Screen(sm));
            // Proceeding asks for confirmation before the request is sent, and afterwards the app
            // lands on the projects list.
            Run(sm, "click CustomerProjectSelectPreferredModel_Button_Proceed", "click Popup_ConfirmationPopup_TitleSubtitle/ConfirmButtonDesign2");
            Assert.Same(sm.customerProjectsState, sm.GetCurrentState());
            Assert.Equal(ProjectStatus.QuoteRequested, Saved(sm, "Shed window").Status);
        }

        // A project with no product (the products list's first row) opens on the card with no progress to show; such a
        // project is complete, with no quote document to view.
        [Fact]
        public void CustomersProjectCardOpensForAProjectWithNoProduct()
        {
            var sm = ProjectCard("No product", "Garden plan");
            Assert.Equal("Garden plan", sm.CustomerViewsProjectInfo_Label_ProjectName.text);
            // The loading overlay is gone, so the card finished loading even though there is no
            // product to show progress for.
            Assert.False(sm.Loading_Screen_Canvas.enabled);
            Run(sm, "click CustomerViewsProjectInfo_Button_ViewQuote");
            // Viewing a quote with no file shows this error popup instead of opening anything.
            Assert.Equal("Could not view quote. File is missing.", sm.Popup_ErrorMessagePopup.ErrorMessageText.text);
        }

        [Fact]
        public void DesktopWizardAsksForTeamThenClientsAndPreviousGoesBack()
        {
            var (admin, _, customer) = people.Value;
            // The desktop scene runs its own state machine; the projects entry is reached through
            // projectsButton/button.
            var sm = StartAs<DesktopStateMachine>(admin, "desktop");
            Run(sm, "click projectsButton/button", "click SalespersonViewsProjects_Button_CreateNewProject");
            Tap("Window", "Button");
            Run(sm, "type NameYourProject_InputField_ProjectName Garage door", "click NameYourProject_Button_Next");
            Tap("Request information", "Toggle");
            Run(sm, "click SalespersonProjectSetCta_NextButton");
            Assert.Equal("Add colleagues", sm.SalespersonProjectContributors_Label_Subtitle.text);
            Run(sm, "click SalespersonProjectContributors_Button_Skip");
            Assert.Equal("Add clients", sm.SalespersonProjectContributors_Label_Subtitle.text);
            // The "none" label stays hidden because the company has a client to list.
            Assert.False(sm.SalespersonProjectContributors_Label_None.gameObject.activeSelf);
            // Previous goes back from clients to colleagues on the same screen.
            Run(sm, "click SalespersonProjectContributors_Button_Previous");
            Assert.Equal("Add colleagues", sm.SalespersonProjectContributors_Label_Subtitle.text);
            Run(sm, "click SalespersonProjectContributors_Button_Skip");
            Tap("Carl Cust", "Toggle");
            Run(sm, "click SalespersonProjectContributors_Button_Next");

            // On desktop the wizard ends on projectOverviewState rather than the mobile
            // salespersonProjectOverviewNewState.
            Assert.Same(sm.projectOverviewState, sm.GetCurrentState());
            var project = Saved(sm, "Garage door");
            Assert.Equal(ProjectCTA.RequestInformation, project.ProjectCta);
            Assert.Contains(customer, project.Contributors);
        }

        [Fact]
        public void DesktopOverviewAddsAMeasurementRenamesAndArchives()
        {
            var (admin, company, _) = people.Value;
            var sm = StartAs<DesktopStateMachine>(admin, "desktop");
            Run(sm, "click projectsButton/button", "click SalespersonViewsProjects_Button_CreateNewProject");
            Tap("Window", "Button");
            // Goes on past the CTA step without choosing an option, then skips both colleagues and
            // clients.
            Run(sm, "type NameYourProject_InputField_ProjectName Shed door", "click NameYourProject_Button_Next",
                "click SalespersonProjectSetCta_NextButton", "click SalespersonProjectContributors_Button_Skip",
                "click SalespersonProjectContributors_Button_Skip");
            Assert.Same(sm.projectOverviewState, sm.GetCurrentState());

            Run(sm, "click ProjectMeasurements_Button_AddMeasurement", "type Popup_ConfirmationPopup_TitleInput/InputField Height",
                "click Popup_ConfirmationPopup_TitleInput/ConfirmButtonDesign2");
            // The product's Width plus the new Height makes 2.
            Assert.Equal("2", sm.ProjectOverviewMeasurementsCounter.text);
            Run(sm, "click ProjectOverviewButtonDotMenu", "click ProjectRenameButton",
                "type Popup_ConfirmationPopup_TitleInput/InputField Tool shed door", "click Popup_ConfirmationPopup_TitleInput/ConfirmButtonDesign2");
            Assert.Equal("Tool shed door", sm.ProjectOverviewProjectNameLabel.text);
            Run(sm, "click ProjectOverviewButtonDotMenu", "click ProjectArchiveButton",
                "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");

            var project = Saved(sm, "Tool shed door");
            // The stored order is the product's measurement first, then the one added on the
            // overview.
            Assert.Equal(new[] { "Width", "Height" }, project.Measurements.Select(m => m.Name));
            Assert.True(project.IsArchived);
            // After archiving, the overview shows the restore button.
            Assert.True(sm.ProjectRestoreButton.gameObject.activeSelf);
        }
    }
}
