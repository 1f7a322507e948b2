/*
 * Drives the sign-in and sign-up flows end to end by feeding console lines to the app's state
 * machines and reading what the app logs. The constructor sends every Unity log message into one
 * buffer and signs Firebase out. Dispose puts the handler back, clears the start link and signs
 * out again, so each test begins signed out. The helpers register an admin, send invites, finish
 * an invited sign-up and log in. LastLink and OpenInvitation pull the newest matching email link
 * from the buffer, so they work only after the app has logged that email. Tests check the
 * machine's current state and the USER documents read back from Firestore.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Aldalix.FiniteStateMachine;
using Desktop;
using EnhancedUI.EnhancedScroller;
using Firebase.Auth;
using Firebase.Firestore;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace App.Tests
{
    // Log in (password, remember me, forgot password, several profiles, archived notice), register a
    // company admin and onboard, accept an emailed invitation (a Branch link; on the desktop the melmebex:// link).
    public class AuthJobTests : IDisposable
    {
        /// <summary>
        /// Every message logged since construction, each followed by "\n". The multi-line patterns
        /// in LastLink and OpenInvitation depend on that separator between an email's header lines.
        /// </summary>
        readonly StringBuilder printed = new StringBuilder();
        /// <summary>
        /// The handler that was in place before the test, kept so Dispose can restore it.
        /// </summary>
        readonly Action<LogType, string> log = Debug.LogHandler;

        public AuthJobTests()
        {
            // The handler is replaced, not chained. While a test runs, messages go only into the
            // buffer.
            Debug.LogHandler = (type, message) => printed.Append(message + "\n");
            // Signs out first, so the first TestData.Start in each test finds no signed-in user.
            FirebaseAuth.DefaultInstance.SignOut();
        }

        public void Dispose()
        {
            Debug.LogHandler = log;
            // Clears any start link a test left set, for example after a failed assertion.
            // Otherwise a later app start in the same process would read it.
            Branch.StartLink = null;
            FirebaseAuth.DefaultInstance.SignOut();
        }

        static void Run(StateMachine sm, params string[] lines)
        {
            // The lines run in order on the same machine. Each one acts on the screen that the
            // previous line left.
            foreach (var line in lines) PlayerConsole.Run(line, sm);
        }

        /// <summary>
        /// Takes the last match, so when the buffer holds several emails of the same kind the
        /// newest link wins. Enumerable.Last throws when nothing matches, which fails the test at
        /// that point.
        /// </summary>
        string LastLink(string pattern) => Regex.Matches(printed.ToString(), pattern).Last().Value;

        // Opens the app as the invitation email's link does. The desktop gets the link's query under melmebex:// from its
        // command line, which a test cannot give: the session is opened with it as the desktop's Branch manager does.
        T OpenInvitation<T>(string app, string email) where T : StateMachine
        {
            // The pattern matches the "To:" line for this address, the invitation subject, one
            // line of any text, and then a line indented by two spaces holding one token; the
            // https URL is taken from that match. Regex.Escape keeps the dots in the address
            // literal.
            var link = Regex.Match(LastLink(@"To: " + Regex.Escape(email) + @"\nSubject: You have been invited\n.*\n  \S+"), @"https://\S+").Value;
            // On mobile the link is set before the app starts, so the app reads it during its
            // start.
            if (app == "mobile") Branch.StartLink = link;
            var sm = TestData.Start<T>(app);
            // Cleared right after the start, so later starts in the same test are not opened by
            // this link again.
            Branch.StartLink = null;
            // On the desktop only the query is carried over, from the first '?' on. With a link
            // ending in "?c=7", the session opens with the custom invite path followed by "?c=7".
            if (app == "desktop") App.BranchWindows.BranchWindowsBridge.OpenSession("melmebex://invite" + link.Substring(link.IndexOf('?')));
            // Runs the frames that opening the session started, so the returned machine is already
            // on the screen the link leads to.
            FrameLoop.RunUntilIdle();
            return sm;
        }

        // Register, verify the email (the emailed link), personal information: the admin lands on "send invites".
        T RegisterAdmin<T>(string app, string email) where T : StateMachine
        {
            // A fresh app start on the home state; the caller's earlier machines are left behind.
            var sm = TestData.Start<T>(app);
            Run(sm, "click homeState_Button_Register", "type SalespersonRegister_InputField_Email " + email,
                "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register");
            // Follows the verification link directly through FirebaseAuth instead of the UI. The
            // newest verifyEmail link is the one this registration just logged. FollowLink
            // returning false fails the test here.
            Assert.True(FirebaseAuth.FollowLink(LastLink(@"https://\S+mode=verifyEmail\S+")));
            // The company name includes the email, so each admin registered in the same run gets a
            // different company.
            Run(sm, "click bothUserViewsEmailVerification_Button_Proceed",
                "type SalespersonRegisterInformation_InputField_Firstname Ann", "type SalespersonRegisterInformation_InputField_Lastname Admin",
                "type SalespersonRegisterInformation_InputField_Phone 5551234567", "type SalespersonRegisterInformation_InputField_CompanyName Co " + email,
                "click SalespersonRegisterInformation_Button_Continue");
            // Returns the machine on the send-invites state, where SendInvites expects to start.
            return sm;
        }

        /// <summary>
        /// Starts on the send-invites screen, which RegisterAdmin leaves, and ends on the
        /// salesperson home after a single invitation.
        /// </summary>
        static void SendInvites(StateMachine sm, string email) =>
            Run(sm, "click SalespersonViewsSendInvites_Button_SendInvites", "type InputField_Email " + email,
                "click SalespersonViewsSendInvitesEmailListState_Button_SendInvites", "click SalespersonViewsInvitationsSentState_Button_GoToHomepage");

        // The invitee finishes the sign-up that the invitation link started.
        static void FinishSignUp(StateMachine sm) =>
            Run(sm, "type userPersonalInformation_InputField_Firstname Mia", "type userPersonalInformation_InputField_Lastname Member",
                "type userPersonalInformation_InputField_Phone 5559876543", "click userPersonalInformation_Button_Continue",
                "type SetPassword_Input_NewPassword newpass123", "type SetPassword_Input_ConfirmPassword newpass123", "click SetPassword_Button_SaveChanges");

        /// <summary>
        /// Starts from the home state and takes the password route of the two-step login.
        /// </summary>
        static void LogIn(StateMachine sm, string email, string password) =>
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email " + email,
                "type loginStep2_InputField_Password " + password, "click loginStep2_Button_Login");

        /// <summary>
        /// Several USER documents can carry the same email. Only the one whose Id equals its
        /// FirebaseUserId is returned. First throws if no such document exists, and .Result blocks
        /// until the query finishes.
        /// </summary>
        static User SavedUser(string email) =>
            FirebaseFirestore.DefaultInstance.Collection("USER").WhereEqualTo("Email", email).GetSnapshotAsync().Result
                .Documents.Select(d => d.ConvertTo<User>()).First(u => u.Id == u.FirebaseUserId);

        [Fact]
        public void AdminRegistersOnboardsAndInvitesTheTeam()
        {
            var home = TestData.Start<AppStateMachine>("mobile");
            // The agreement text's T & C link opens the terms screen. Back must return to the
            // admin register screen, not to home.
            Run(home, "click homeState_Button_Register", "click SalespersonRegister_Text_Agreement T & C");
            Assert.Same(home.salespersonTermsOfUseState, home.GetCurrentState());
            Run(home, "click SalespersonViewsTermsOfUse_Button_Back");
            Assert.Same(home.salespersonAdminRegisterState, home.GetCurrentState());
            // A new start for the registration itself; the machine checked above is no longer
            // used.
            var sm = RegisterAdmin<AppStateMachine>("mobile", "m2-admin@j1.test");
            Assert.Same(sm.sendInvitesState, sm.GetCurrentState());
            var admin = SavedUser("m2-admin@j1.test");
            // Comparing one tuple checks both saved fields in a single assertion.
            Assert.Equal(("Ann", User.UserRoles.Admin), (admin.FirstName, admin.UserRole));

            // The same steps as SendInvites, stopped before Go to homepage so the intermediate
            // state and the logged email can be checked.
            Run(sm, "click SalespersonViewsSendInvites_Button_SendInvites", "type InputField_Email m2-member@j1.test",
                "click SalespersonViewsSendInvitesEmailListState_Button_SendInvites");
            Assert.Same(sm.sendInvitesGoToHomepage, sm.GetCurrentState());
            Assert.Contains("To: m2-member@j1.test\nSubject: You have been invited", printed.ToString());
            Run(sm, "click SalespersonViewsInvitationsSentState_Button_GoToHomepage");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
        }

        [Fact]
        public void TheInvitationLinkSignsTheMemberUpOnce()
        {
            var sm = RegisterAdmin<AppStateMachine>("mobile", "m3-admin@j1.test");
            SendInvites(sm, "m3-member@j1.test");

            // The invitee opens the newest invitation logged for their address as a new app start.
            sm = OpenInvitation<AppStateMachine>("mobile", "m3-member@j1.test");
            Assert.Same(sm.userPersonalInformationState, sm.GetCurrentState());
            FinishSignUp(sm);
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            var member = SavedUser("m3-member@j1.test");
            // The member must land in the admin's company with a password set by FinishSignUp.
            Assert.Equal((SavedUser("m3-admin@j1.test").CompanyId, "Mia", true), (member.CompanyId, member.FirstName, member.HasSetPassword));

            sm.AuthManager.SignOut();
            // The same link, opened again after sign-out, must not sign anyone in. A used
            // invitation counts as invalid.
            sm = OpenInvitation<AppStateMachine>("mobile", "m3-member@j1.test");
            Assert.Null(sm.AuthManager.User);
            Assert.Contains("Your invitation is invalid or has expired", printed.ToString());
        }

        [Fact]
        public void RememberedPasswordLoginAndForgottenPassword()
        {
            // Registers an account, then signs out, so the password flow starts with no session.
            RegisterAdmin<AppStateMachine>("mobile", "m1-admin@j1.test").AuthManager.SignOut();
            var sm = TestData.Start<AppStateMachine>("mobile");
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "click loginStep2_Button_ForgotPassword",
                "type forgotPassword_InputField_Email m1-admin@j1.test", "click forgotPassword_Button_ResetPassword");
            // The reset link carries a NEW_PASSWORD placeholder. Replacing it before following
            // sets the new password, which the login below uses.
            Assert.True(FirebaseAuth.FollowLink(LastLink(@"https://\S+mode=resetPassword\S+").Replace("NEW_PASSWORD", "changed123")));

            sm = TestData.Start<AppStateMachine>("mobile");
            LogIn(sm, "m1-admin@j1.test", "changed123");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            // A second start with no login steps still reaches home, because the session from the
            // last login is remembered.
            sm = TestData.Start<AppStateMachine>("mobile");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
        }

        [Fact]
        public void AnArchivedUserIsToldSoAndSentBackHome()
        {
            RegisterAdmin<AppStateMachine>("mobile", "m1-archived@j1.test").AuthManager.SignOut();
            // Archives the user directly in Firestore, outside the app, before the login.
            FirebaseFirestore.DefaultInstance.Collection("USER").Document(SavedUser("m1-archived@j1.test").Id).UpdateAsync("IsArchived", true).Wait();

            var sm = TestData.Start<AppStateMachine>("mobile");
            LogIn(sm, "m1-archived@j1.test", "secret123");
            Assert.Same(sm.customerArchivedNotificationState, sm.GetCurrentState());
            Assert.Equal("support@vendor.example", sm.customerArchivedNotification_Email_Text.text);
            Run(sm, "click customerArchivedNotification_Button_Back");
            Assert.Same(sm.homeState, sm.GetCurrentState());
            // Leaving the archived notice also signs the user out of Firebase.
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
        }

        // A member of two companies' teams and the client of one: LoginAs, then the company list (mobile and desktop).
        [Fact]
        public void SeveralProfilesPickRoleAndCompany()
        {
            // Three invitations to the same address: a team invite and a client invite from the
            // first admin, and a team invite from a second admin's company.
            var sm = RegisterAdmin<AppStateMachine>("mobile", "p-admin1@j1.test");
            SendInvites(sm, "p-member@j1.test");
            // Taken right after each send, since LastLink only sees the newest link at that
            // moment.
            var firstLink = LastLink(@"https://\S+invite\S+");
            Run(sm, "click SalespersonViewsMain_Button_Clients", "click SalespersonViewsClients_Button_InviteClients",
                "type salespersonViewsInviteNewClients_InputField_Email p-member@j1.test", "type salespersonViewsInviteNewClients_InputField_Firstname Mia",
                "type salespersonViewsInviteNewClients_InputField_Lastname Member", "type salespersonViewsInviteNewClients_InputField_Phone 5559876543",
                "click salespersonViewsInviteNewClients_Button_SendInvites");
            var clientLink = LastLink(@"https://\S+invite\S+");
            sm.AuthManager.SignOut();
            // The assignment inside the call registers the second admin and sends from that
            // machine.
            SendInvites(sm = RegisterAdmin<AppStateMachine>("mobile", "p-admin2@j1.test"), "p-member@j1.test");
            var teamLink = LastLink(@"https://\S+invite\S+");
            sm.AuthManager.SignOut();

            Branch.StartLink = firstLink;
            // The first team link leads into the invited sign-up, which FinishSignUp completes.
            FinishSignUp(sm = TestData.Start<AppStateMachine>("mobile"));
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            // The member, signed in, opens the other two invitations: each adds a profile (no sign-out); then the app asks which.
            Branch.StartLink = teamLink;
            sm = TestData.Start<AppStateMachine>("mobile");
            // Two team profiles in different companies send the start to company selection.
            Assert.Same(sm.selectCompanyState, sm.GetCurrentState());
            Branch.StartLink = clientLink;
            sm = TestData.Start<AppStateMachine>("mobile");
            Branch.StartLink = null;
            // Adding the client profile makes the role choice come first.
            Assert.Same(sm.loginAsState, sm.GetCurrentState());
            sm.AuthManager.SignOut();

            sm = TestData.Start<AppStateMachine>("mobile");
            LogIn(sm, "p-member@j1.test", "newpass123");
            Assert.Same(sm.loginAsState, sm.GetCurrentState());
            Run(sm, "click LoginAsState_SalespersonButton");
            Assert.Same(sm.selectCompanyState, sm.GetCurrentState());
            // One row per company the member is a salesperson of.
            Assert.Equal(2, Rows(sm.SelectCompany_ScrollController).Length);
            // Rows are found by dataIndex, not by child order, so index 0 is the first entry of
            // the list's data.
            PressRow(sm.SelectCompany_ScrollController, 0);
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            sm.AuthManager.SignOut();
            // As the client, the profile's switch lists the salesperson profiles.
            LogIn(sm = TestData.Start<AppStateMachine>("mobile"), "p-member@j1.test", "newpass123");
            Run(sm, "click LoginAsState_CustomerButton", "click CustomerViewsHome_Button_Settings", "click CustomerViewsSettings_Button_ProfileInformation",
                "click CustomerViewsProfileInformation_Button_SalespersonSwitch");
            Assert.Equal(2, Rows(sm.SelectCompany_ScrollController).Length);
            sm.AuthManager.SignOut();

            var desktop = TestData.Start<DesktopStateMachine>("desktop");
            LogIn(desktop, "p-member@j1.test", "newpass123");
            Assert.Same(desktop.selectCompanyState, desktop.GetCurrentState());
            Assert.Equal(2, Rows(desktop.SelectCompany_ScrollController).Length);
            // The desktop skips the role choice here and goes straight to company selection.
            PressRow(desktop.SelectCompany_ScrollController, 1);
            Assert.Same(desktop.salespersonHomeState, desktop.GetCurrentState());
            Run(desktop, "click settingsButton/button", "click SalespersonViewsSettings_Button_ProfileInformation", "click SalespersonViewsProfileInformation_ChangeCompany_Button");
            Assert.Same(desktop.selectCompanyState, desktop.GetCurrentState());
        }

        // The console cannot name one of several rows of the same name: the row's button is pressed here.
        static EnhancedScrollerCellView[] Rows(Component list) => list.GetComponentsInChildren<EnhancedScrollerCellView>();

        /// <summary>
        /// Presses the first Button under the row whose dataIndex matches. First throws when no row
        /// has that index.
        /// </summary>
        static void PressRow(Component list, int index)
        {
            Rows(list).First(c => c.dataIndex == index).GetComponentsInChildren<Button>().First().onClick.Invoke();
            // Runs the frames the click started, so the caller sees the resulting state.
            FrameLoop.RunUntilIdle();
        }

        [Fact]
        public void DesktopAdminOnboardsAndTheInviteeSignsUpByTheDesktopLink()
        {
            var home = TestData.Start<DesktopStateMachine>("desktop");
            // The desktop home offers the same terms link as mobile.
            Run(home, "click homeState_Button_Register", "click SalespersonRegister_Text_Agreement T & C");
            Assert.Same(home.salespersonTermsOfUseState, home.GetCurrentState());
            var sm = RegisterAdmin<DesktopStateMachine>("desktop", "d-admin@j1.test");
            Assert.Same(sm.sendInvitesState, sm.GetCurrentState());
            SendInvites(sm, "d-member@j1.test");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());

            // On the desktop the invitation opens through the custom-scheme session instead of a
            // start link.
            sm = OpenInvitation<DesktopStateMachine>("desktop", "d-member@j1.test");
            Assert.Same(sm.userPersonalInformationState, sm.GetCurrentState());
            FinishSignUp(sm);
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            // The invitee joins the company of the admin who invited them.
            Assert.Equal(SavedUser("d-admin@j1.test").CompanyId, SavedUser("d-member@j1.test").CompanyId);
        }
    }
}
