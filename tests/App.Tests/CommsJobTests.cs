/*
 * Drives chat, calls, scheduled calls and activities between a salesperson and a customer, on the
 * mobile app and on the desktop. Each test first calls World with its own tag: it registers the
 * salesperson through the console, writes a verified customer of that company directly, and leaves
 * nobody signed in. Tests then sign in with LogIn or LogInDesktop. Both start through
 * StartAsNewProcess, which resets the customer home's static call-request state that would
 * otherwise carry over between starts. Docs reads Firestore through the project's own coroutine
 * query and is how tests check what the app wrote. BookCall and NextWeekday give several tests the
 * same booked call on the next weekday.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Firebase.Auth;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace App.Tests
{
    // Chat, calls and scheduled calls between a salesperson and a customer.
    // The salesperson registers through the console; the customer (whose invitation email no backend sends here)
    // is made with the project's own User class, as AuthManager makes an invited user.
    public class CommsJobTests : IDisposable
    {
        /// <summary>
        /// xUnit's per-test output. The console replies written to it appear with the test's
        /// result.
        /// </summary>
        readonly ITestOutputHelper output;
        /// <summary>
        /// xUnit builds a new instance for each test and passes in that test's output helper.
        /// </summary>
        public CommsJobTests(ITestOutputHelper output) { this.output = output; }

        // The next test's app starts signed out, as each of these does.
        public void Dispose() => FirebaseAuth.DefaultInstance.SignOut();

        /// <summary>
        /// Returns the replies of all lines joined in order, so a caller can write them to the test
        /// output.
        /// </summary>
        static string Run(AppStateMachine sm, params string[] lines) => string.Concat(lines.Select(l => PlayerConsole.Run(l, sm)));

        // A salesperson registered and set up through the app, and an invited customer of the company; both verified.
        // Returns the salesperson's and the customer's user ids; nobody is signed in afterwards.
        internal static (string salesperson, string customer) World(string tag)
        {
            // The tag is the start of both addresses, so each test works with accounts of its own,
            // which its LogIn calls must use.
            string sp = tag + "-sp@j5.test", cu = tag + "-cu@j5.test";
            // Only this method's log messages are collected here; the verification links are read
            // from this string.
            var printed = "";
            var log = Debug.LogHandler;
            // Unlike AuthJobTests, the previous handler is still called, so messages keep reaching
            // it.
            Debug.LogHandler = (type, message) => { printed += message + "\n"; log?.Invoke(type, message); };
            try
            {
                // Starts with no session, whatever an earlier start left.
                var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
                Run(sm, "click homeState_Button_Register", "type SalespersonRegister_InputField_Email " + sp,
                    "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                    "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register");
                // Only one verification mail has been logged in this capture so far, so the first
                // match is the salesperson's.
                FirebaseAuth.FollowLink(Regex.Match(printed, @"https://\S+mode=verifyEmail\S+").Value);
                Run(sm, "click bothUserViewsEmailVerification_Button_Proceed",
                    "type SalespersonRegisterInformation_InputField_Firstname Sam", "type SalespersonRegisterInformation_InputField_Lastname " + tag,
                    "type SalespersonRegisterInformation_InputField_Phone 5551234", "type SalespersonRegisterInformation_InputField_CompanyName Co" + tag,
                    "click SalespersonRegisterInformation_Button_Continue", "click SalespersonViewsSendInvites_Button_SkipForNow");
                Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
                // Kept for its Id and CompanyId, which the customer document is built from.
                var salesperson = sm.AuthManager.User;

                var auth = FirebaseAuth.DefaultInstance;
                // Creates the customer's Firebase account directly. .Result blocks until it
                // exists, and the new account is signed in, which is why auth.SignOut follows.
                var account = auth.CreateUserWithEmailAndPasswordAsync(cu, "secret123").Result.User;
                account.SendEmailVerificationAsync().Wait();
                // The customer's verification mail is the newest verifyEmail link in the capture.
                FirebaseAuth.FollowLink(Regex.Matches(printed, @"https://\S+mode=verifyEmail\S+").Last().Value);
                // The customer belongs to the salesperson's company and points to the salesperson
                // through AssociatedUserId.
                var customer = new User(account.UserId, cu, User.UserTypes.Customer, User.UserRoles.Regular, salesperson.CompanyId)
                {
                    AssociatedUserId = salesperson.Id, FirstName = "Cora", LastName = tag, HasSetPassword = true,
                    PhoneNumber = new PhoneNumber("5557654", Country.GetSupportedCountryByIndex(0)),
                };
                // Adds a customer profile for that company and salesperson, so the login sees the
                // customer role.
                customer.AddNewProfile(customer.Id, customer.CompanyId, salesperson.Id, User.UserTypes.Customer, User.UserRoles.Regular);
                // The write runs as a coroutine hosted by the machine. RunUntilIdle lets it finish
                // before the sign-outs.
                sm.StartCoroutine(customer.AddOrUpdateDbWithTask());
                FrameLoop.RunUntilIdle();
                // Signs out both the Firebase default instance and the app's AuthManager, so the
                // next start finds no session.
                auth.SignOut();
                sm.AuthManager.SignOut();
                // Returns the ids tests use in their Docs queries.
                return (salesperson.Id, customer.Id);
            }
            finally { Debug.LogHandler = log; }
        }

        // Starts the mobile app and logs in with a password.
        internal static AppStateMachine LogIn(string email)
        {
            // Each login is a new process start, so statics set by an earlier start do not leak
            // in.
            var sm = StartAsNewProcess<AppStateMachine>("mobile");
            Run(sm, "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email " + email,
                "type loginStep2_InputField_Password secret123", "click loginStep2_Button_Login");
            return sm;
        }

        // Loads the scene as the Player does. A new start of the app is a new process: the customer home's once-per-run
        // call-request listener is not there yet.
        internal static T StartAsNewProcess<T>(string scene) where T : Aldalix.FiniteStateMachine.StateMachine
        {
            // Both are statics, which outlive one scene load and carry into the next in the same
            // test run. Without the reset, a later customer start would skip registering its
            // listener.
            CustomerHomeState.CallRequestListener.StopListening();
            CustomerHomeState.HasRegisteredForCallRequest = false;
            return TestData.StartSignedOut<T>(scene);
        }


        static DateTime NextWeekday()
        {
            // Starts from tomorrow and skips Saturday and Sunday. A Friday gives Monday; a
            // Saturday gives Monday too, since Sunday is skipped.
            var day = DateTime.Today.AddDays(1);
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) day = day.AddDays(1);
            return day;
        }

        // The customer picks a day and a time of the salesperson's schedule, sees the confirmation, and the call is booked.
        [Fact]
        public void CustomerSchedulesACallOnTheCalendar()
        {
            var (sp, cu) = World("sched");
            var sm = LogIn("sched-cu@j5.test");
            Run(sm, "click CustomerViewsHome_Button_ScheduleCall");
            Assert.Same(sm.customerScheduleState, sm.GetCurrentState());
            var day = NextWeekday();
            // When the next weekday falls in the next month, the calendar is paged forward before
            // its day cell is clicked by number.
            if (day.Month != DateTime.Today.Month) Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/NextMonthButton");
            output.WriteLine(Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/" + day.Day));
            // One row per line of the day's available times; an empty list fails the test below.
            var rows = sm.CustomerViewsScheduleCall_ListViewer_AvailableTimes.GetComponentsInChildren<ListViewerItem>();
            Assert.NotEmpty(rows);
            // The first time of the first row is picked by setting its toggle directly, and frames
            // are run so the screen reacts.
            var first = rows[0].Toggles[0];
            output.WriteLine(string.Join(", ", rows.SelectMany(r => r.Labels).Select(l => l.text)));
            first.isOn = true;
            FrameLoop.RunUntilIdle();
            output.WriteLine(Run(sm, "click CustomerViewsScheduleCall_Button_Schedule"));
            Assert.Same(sm.customerScheduleToHomeState, sm.GetCurrentState());
            output.WriteLine(sm.CustomerViewsScheduleToHome_Text.text);
            // The confirmation names the weekday and the day number, as in "Monday, 3 of".
            Assert.Contains(day.DayOfWeek + ", " + day.Day + " of", sm.CustomerViewsScheduleToHome_Text.text);
            Run(sm, "click CustomerViewsScheduleToHome_Button");
            Assert.Same(sm.customerHomeState, sm.GetCurrentState());
            // Single requires exactly one call and exactly one activity pointing to it.
            var booked = Docs<Call>(sm, "CallerId", cu).Single();
            Assert.Equal(sp, booked.CalleeId);
            Assert.Equal(booked.Id, Docs<Activity>(sm, "CallId", booked.Id).Single().CallId);
            // The time is formatted with the invariant culture, for example "09:00 AM",
            // independent of the machine's culture.
            Assert.Contains(booked.ScheduledDateTime.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture), sm.CustomerViewsHome_Text_Date.text);

            // Reschedule: the same call moves to the day's second time.
            Run(sm, "click CustomerViewsHome_Canvas_Button_CallExists_Reschedule");
            Assert.Same(sm.customerScheduleState, sm.GetCurrentState());
            // The calendar reopens on the current month, so the same paging is needed again.
            if (day.Month != DateTime.Today.Month) Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/NextMonthButton");
            Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/" + day.Day);
            Run(sm, "click Slot1#1", "click CustomerViewsScheduleCall_Button_Schedule", "click CustomerViewsScheduleToHome_Button");
            var moved = Docs<Call>(sm, "CallerId", cu).Single();
            // Rescheduling changes the existing call in place: the same Id, one hour later.
            Assert.Equal(booked.Id, moved.Id);
            Assert.Equal(booked.ScheduledDateTime.AddHours(1), moved.ScheduledDateTime);
            // The activity's time moves with the call.
            Assert.Equal(moved.ScheduledDateTime, Docs<Activity>(sm, "CallId", booked.Id).Single().ScheduledDateTime);

            // Cancel, confirmed in the popup: the call and its activity are gone.
            Run(sm, "click CustomerViewsHome_Canvas_Button_CallExists_CancelCall", "click Popup_ConfirmationPopup_TitleSubtitleDatetime/CancelButtonDesign1");
            // Both queries come back empty after the cancel, not null, because Docs returns the
            // list the callback gave.
            Assert.Empty(Docs<Call>(sm, "CallerId", cu));
            Assert.Empty(Docs<Activity>(sm, "CallId", booked.Id));
        }

        // The salesperson's side: the scheduled call's cell on the home activity list → Reschedule → another time.
        [Fact]
        public void SalespersonReschedulesFromTheActivityList()
        {
            var (sp, cu) = World("resched");
            // The salesperson works in a zone other than the machine's (and the customer's): the screens show its own times.
            var sm = LogIn("resched-sp@j5.test");
            Run(sm, "click SalespersonViewsHome_Button_Settings", "click SalespersonViewsAdminSettings_Button_ProfileInformation", "click SalespersonViewsProfileInformation_Button_ChangeTimezone");
            // The dropdown index is found by the option text that ends with the zone name.
            // FindIndex returns -1 when there is none.
            Run(sm, "pick SalespersonViewsChangeTimezone_Dropdown " + sm.SalespersonViewsChangeTimezone_Dropdown.options.FindIndex(o => o.text.EndsWith("America/Phoenix")),
                "click SalespersonViewsChangeTimezone_Button_SaveChanges");
            // BookCall logs in as the customer and signs out. Then the salesperson starts again as
            // a new process.
            var call = BookCall("resched-cu@j5.test");
            sm = LogIn("resched-sp@j5.test");
            // Exactly one scheduled-call cell must be on the home list.
            var cell = sm.GetComponentsInChildren<SalespersonActivityListScroller.CellViewActivityScheduledCall>().Single();
            cell.RescheduleCallButton.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonScheduleState, sm.GetCurrentState());
            // The day preselected (today) lists the times that choosing today lists.
            string Times() => string.Join(",", sm.SalespersonScheduleCall_ListViewer_AvailableTimes.GetComponentsInChildren<ListViewerItem>().SelectMany(r => r.Labels).Select(l => l.text));
            var preselected = Times();
            // Clicks another day (the 2nd when today is the 1st, otherwise the 1st) and then
            // today, so today's list is rebuilt by clicks and compared with the list shown on
            // entry.
            Run(sm, "click SalespersonScheduleCall_CalendarPicker_Calendar/" + (DateTime.Today.Day == 1 ? 2 : 1), "click SalespersonScheduleCall_CalendarPicker_Calendar/" + DateTime.Today.Day);
            Assert.Equal(Times(), preselected);
            var day = NextWeekday();
            if (day.Month != DateTime.Today.Month) Run(sm, "click SalespersonScheduleCall_CalendarPicker_Calendar/NextMonthButton");
            output.WriteLine(Run(sm, "click SalespersonScheduleCall_CalendarPicker_Calendar/" + day.Day));
            var rows = sm.SalespersonScheduleCall_ListViewer_AvailableTimes.GetComponentsInChildren<ListViewerItem>();
            // Picks the second time of the second row. The assertions below tie that choice to the
            // shown 12:00 PM and to three hours after the booked time.
            rows[1].Toggles[1].isOn = true;
            output.WriteLine(Run(sm, "click SalespersonScheduleCall_Button_Schedule"));
            Assert.Same(sm.salespersonScheduleToHomeState, sm.GetCurrentState());
            Assert.Contains("Be here at 12:00 PM.", sm.SalespersonScheduleToHome_Text.text);
            var moved = Docs<Call>(sm, "CallerId", cu).Single();
            // The same call keeps its Id; only its time moves.
            Assert.Equal((call.Id, call.ScheduledDateTime.AddHours(3)), (moved.Id, moved.ScheduledDateTime));
            // The activity carries the moved time as well.
            Assert.Equal(moved.ScheduledDateTime, Docs<Activity>(sm, "CallId", call.Id).Single().ScheduledDateTime);
        }

        // A project call, and an incoming call on the desktop home: the customer calls the salesperson from the project
        // overview (Call → pick the participant → Start call); the salesperson's desktop home shows the request, Accept opens
        // the desktop call for that project.
        [Fact]
        public void ProjectCallReachesTheDesktopHome()
        {
            var (sp, cu) = World("pcall");
            var sm = LogIn("pcall-cu@j5.test");
            // Creates a project from the customer's home, which the call below is tied to.
            Run(sm, "click CustomerViewsHome_Button_CreateFirstProject", "click CustomerViewsProductsList_Canvas/Button",
                "type NameYourProject_InputField_ProjectName PcallPatio", "click NameYourProject_Button_Next");
            Run(sm, "click CustomerProjectOverviewNew_Button_CallViaApp");
            // The salesperson is the only participant offered.
            var person = sm.ProjectSelectCallParticipant_ScrollerController.GetComponentsInChildren<ContributorCellView>().Single();
            Assert.Equal("Sam pcall", person.Label.text);
            person.Toggle.isOn = true;
            Run(sm, "click ProjectSelectCallParticipant_Button_StartCall");
            // Starting the call writes a CallRequest addressed to the salesperson, carrying the
            // project's id.
            var request = Docs<CallRequest>(sm, "CalleeId", sp).Single();
            Assert.Equal(Docs<Project>(sm, "Name", "PcallPatio").Single().Id, request.ProjectId);
            sm.AuthManager.SignOut();

            // The desktop login shows the waiting request as a call popup naming the caller.
            var desktop = LogInDesktop("pcall-sp@j5.test");
            Assert.Contains("popup: Popup_ConfirmationPopup_TitleCall | Cora pcall", PlayerConsole.Screen(desktop));
            PlayerConsole.Run("click Popup_ConfirmationPopup_TitleCall/ConfirmButtonDesign2", desktop);
            Assert.Equal("DesktopCallState", desktop.GetCurrentState().name);
            var call = Docs<Call>(desktop, "CallerId", cu).Single();
            // The call document takes the request's Id and has the salesperson as callee.
            Assert.Equal((request.Id, sp), (call.Id, call.CalleeId));
            Assert.False(call.Participants[sp].HasLeft);
            // Accepting marks the request as accepted and joins the salesperson.
            Assert.True(Docs<CallRequest>(desktop, "CalleeId", sp).Single().Accepted);

            PlayerConsole.Run("click SalespersonCall_Button_StopCall", desktop);
            // Stop call asks for confirmation; the popup's cancel-styled button is the one that
            // ends the call.
            PlayerConsole.Run("click Popup_FullSize_ConfirmationPopup_Title/CancelButtonDesign2", desktop);

            // The project's group chat from the desktop's project overview.
            PlayerConsole.Run("click projectsButton/button", desktop);
            PlayerConsole.Run("click buttonMain", desktop);
            PlayerConsole.Run("click ProjectOverviewGroupChatButton", desktop);
            Assert.Equal("DesktopProjectGroupChatState", desktop.GetCurrentState().name);
            PlayerConsole.Run("type ProjectGroupChat_ChatSystem/messageInputField See you on site", desktop);
            PlayerConsole.Run("click ProjectGroupChat_ChatSystem/buttonSend", desktop);
            Assert.Contains("label message: See you on site", PlayerConsole.Screen(desktop));
            // Single with a predicate keeps only the salesperson's message among the project's
            // messages.
            Assert.Equal("See you on site", Docs<Message>(desktop, "ProjectId", request.ProjectId).Single(m => m.SenderId == sp).Text);
        }

        // Create new activity (a task for the customer, tomorrow) appears on the desktop home list.
        [Fact]
        public void DesktopCreatesATask()
        {
            var (sp, cu) = World("dtask");
            var sm = LogInDesktop("dtask-sp@j5.test");
            // Dropdown index 1 picks the customer in the associated-customer list; World makes
            // only one customer per test.
            foreach (var line in new[] { "click SalespersonViewsHome_Button_CreateNewActivity", "type SalespersonViewsCreateActivity_InputField_NameOfActivity Send brochure",
                "pick SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer 1", "click SalespersonViewsCreateActivity_Toggle_Tomorrow",
                "click SalespersonViewsCreateActivity_Button_CreateActivity" })
                PlayerConsole.Run(line, sm);
            // The task is found by the customer it was created for.
            var task = Docs<Activity>(sm, "CustomerId", cu).Single();
            Assert.Equal(("Send brochure", ActivityTypes.TASK), (task.Name, task.Type));
            // The home counter counts open activities: 1 after creating, 0 after the check below.
            Assert.Equal("1", sm.SalespersonViewsHome_Text_ActivityCount.text);
            var cell = sm.GetComponentsInChildren<Desktop.CellViewActivityTaskDesktop>().Single();
            Assert.Equal("Send brochure <b>Cora dtask</b>", cell.TaskDescriptionLabel.text);
            // The due date label contains tomorrow in long invariant form, such as "March 4,
            // 2025".
            Assert.Contains(DateTime.Today.AddDays(1).ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture), cell.DueToLabel.text);
            // Ticking the checkmark marks the task completed in Firestore and drops the counter.
            cell.Checkmark.isOn = true;
            FrameLoop.RunUntilIdle();
            Assert.True(Docs<Activity>(sm, "CustomerId", cu).Single().IsCompleted);
            Assert.Equal("0", sm.SalespersonViewsHome_Text_ActivityCount.text);
        }

        /// <summary>
        /// Queries collection T for documents whose field equals value, one equality filter. The
        /// new T() only runs the query; the results come through the callback. The method returns
        /// null if the callback never ran before the frames went idle.
        /// </summary>
        internal static System.Collections.Generic.List<T> Docs<T>(Aldalix.FiniteStateMachine.StateMachine sm, string field, string value) where T : FirestoreCollection, new()
        {
            System.Collections.Generic.List<T> found = null;
            sm.StartCoroutine(new T().GetAllWithTask<T>(list => found = list, null, new System.Collections.Generic.Dictionary<string, string> { { field, value } }));
            // Runs frames until the coroutine has finished and set the list.
            FrameLoop.RunUntilIdle();
            return found;
        }

        // The customer writes to the salesperson from Chat; the salesperson sees the unread badge and the conversation,
        // opens it and answers.
        [Fact]
        public void CustomerAndSalespersonChatOneToOne()
        {
            var (sp, cu) = World("chat");
            var sm = LogIn("chat-cu@j5.test");
            Run(sm, "click CustomerViewsMain_Button_Chat");
            var cell = sm.CustomerChatListConversationScrollerController.GetComponentsInChildren<ConversationCellView>().Single();
            Assert.Equal("Sam chat", cell.Name.text);
            // A PDF first: it shows in the file cell.
            var pdf = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ENTERPRISE_DATA"), "plan.pdf");
            // A minimal PDF: just a header and an end marker.
            System.IO.File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            // The file line selects the PDF, and the upload button attaches it before sending.
            Run(sm, "click ChatBtn", "file " + pdf, "click CustomerViewsChat_ChatSystem/UploadFileButton", "click CustomerViewsChat_ChatSystem/Button_Send");
            Assert.Contains("SenderFile", PlayerConsole.Screen(sm));
            Run(sm, "type CustomerViewsChat_ChatSystem/Message_InputField Hello Sam", "click CustomerViewsChat_ChatSystem/Button_Send");
            Assert.Same(sm.customerChatState, sm.GetCurrentState());
            Assert.Contains("label message: Hello Sam", PlayerConsole.Screen(sm));
            sm.AuthManager.SignOut();

            sm = LogIn("chat-sp@j5.test");
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            output.WriteLine(PlayerConsole.Screen(sm));
            // Two unread messages, the file and the text, shown on the salesperson's counter.
            Assert.Equal("2", sm.SalespersonViewsMain_Label_MessagesCounter.text);
            Run(sm, "click SalespersonViewsMain_Button_Chat");
            cell = sm.salespersonViewsChatListConversationScrollerController.GetComponentsInChildren<ConversationCellView>().Single();
            Assert.Equal(("Cora chat", "Hello Sam"), (cell.Name.text, cell.Message.text));
            Run(sm, "click ChatBtn");
            Assert.Same(sm.salespersonChatState, sm.GetCurrentState());
            Assert.Contains("label message: Hello Sam", PlayerConsole.Screen(sm));
            // The customer's PDF, in the receiver's file cell, opens the file's popup.
            Run(sm, "click row" + Regex.Match(PlayerConsole.Screen(sm), @"row (\d+) ReceiverFile").Groups[1].Value + "/btn");
            Assert.Contains("popup: deleteDownloadViewPopup | plan.pdf", PlayerConsole.Screen(sm));
            // Closes the popup, so the chat takes input again.
            Run(sm, "click cancelButtons0");
            Run(sm, "type SalespersonViewsChat_ChatSystem/Message_InputField Hi Cora", "click SalespersonViewsChat_ChatSystem/Button_Send");
            Assert.Contains("label message: Hi Cora", PlayerConsole.Screen(sm));
            Run(sm, "click SalespersonViewsChat_CustomerProfile");
            Assert.Same(sm.salespersonClientProfileState, sm.GetCurrentState());
            Run(sm, "click SalespersonViewsClients_Button_Back", "click SalespersonViewsChat_Button_Back");
            Assert.Same(sm.salespersonChatListState, sm.GetCurrentState());
            // Reading the conversation clears the unread counter, and the list shows the latest
            // message.
            Assert.Equal("0", sm.SalespersonViewsMain_Label_MessagesCounter.text);
            Assert.Equal("Hi Cora", sm.salespersonViewsChatListConversationScrollerController.GetComponentsInChildren<ConversationCellView>().Single().Message.text);
        }

        // The customer makes a project (the salesperson is added to it) and writes in its group chat; the
        // salesperson finds the project's conversation in Chat and sees the message among the group's.
        [Fact]
        public void ProjectGroupChat()
        {
            var (sp, cu) = World("group");
            var sm = LogIn("group-cu@j5.test");
            Run(sm, "click CustomerViewsHome_Button_CreateFirstProject", "click CustomerViewsProductsList_Canvas/Button",
                "type NameYourProject_InputField_ProjectName Kitchen", "click NameYourProject_Button_Next");
            Run(sm, "click CustomerProjectOverviewNew_Button_GroupChat", "type ProjectGroupChat_ChatSystem/messageInputField Hi all", "click ProjectGroupChat_ChatSystem/buttonSend");
            Assert.Same(sm.projectGroupChatState, sm.GetCurrentState());
            Assert.Contains("SenderText", PlayerConsole.Screen(sm));
            Assert.Contains("label message: Hi all", PlayerConsole.Screen(sm));
            sm.AuthManager.SignOut();

            sm = LogIn("group-sp@j5.test");
            Run(sm, "click SalespersonViewsMain_Button_Chat");
            // Among the salesperson's conversations, the project's group is the one named after
            // the project.
            var project = sm.salespersonViewsChatListConversationScrollerController.GetComponentsInChildren<ConversationCellView>().Single(c => c.Name.text == "Kitchen");
            Assert.Equal("Hi all", project.Message.text);
            // Pressed directly, then frames run, since the console is not used to name this row.
            project.ChatBtn.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.projectGroupChatState, sm.GetCurrentState());
            Assert.Contains("label message: Hi all", PlayerConsole.Screen(sm));

            // A photo from the gallery goes to the group as an image message, its file shared with the project.
            var png = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ENTERPRISE_DATA"), "tile.png");
            // Writes an image file from the embedded base64 bytes, for the gallery step to pick.
            System.IO.File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            Run(sm, "click ProjectGroupChat_ChatSystem/attachmentButton", "file " + png, "click ProjectGroupChat_ChatSystem/panelGalleryButton",
                "click ProjectGroupChat_ChatSystem/buttonSend");
            Assert.Contains("SenderImage", PlayerConsole.Screen(sm));
            // A PDF goes as a file message.
            var pdf = System.IO.Path.ChangeExtension(png, "pdf");
            System.IO.File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            Run(sm, "file " + pdf, "click ProjectGroupChat_ChatSystem/UploadFileButton", "click ProjectGroupChat_ChatSystem/buttonSend");
            Assert.Contains("SenderFile", PlayerConsole.Screen(sm));

            // The camera (TakePhotoState): the photo, named, is sent the same way.
            Run(sm, "click ProjectGroupChat_ChatSystem/buttonCamera", "wait 1", "click bothUserViewsTakePhoto_Button", "click Popup_ConfirmationPopup_Photo/ConfirmButtonDesign2",
                "type Popup_ConfirmationPopup_TitleInput/InputField Site", "click Popup_ConfirmationPopup_TitleInput/ConfirmButtonDesign2", "click ProjectGroupChat_ChatSystem/buttonSend");
            Assert.Same(sm.projectGroupChatState, sm.GetCurrentState());
            // The photo is saved under the typed name with .jpg added and sent as an image
            // message.
            Assert.Equal(MessageCategory.Image, Docs<Message>(sm, "SenderId", sp).Single(m => m.Text == "Site.jpg").Category);
            // The camera photo's shared file has a display name starting with photo_. Its message
            // is found through SharedFileId.
            var shared = Docs<SharedFile>(sm, "ProjectId", Docs<Project>(sm, "Name", "Kitchen").Single().Id).Single(f => f.GenericFile.FileDisplayName.StartsWith("photo_"));
            Assert.Equal(MessageCategory.Image, Docs<Message>(sm, "SharedFileId", shared.Id).Single().Category);
        }

        // The salesperson calls the customer from the client's profile; the customer's home shows the incoming call,
        // Accept opens the call (Call document, Agora channel), the in-call tools work and Stop call ends it.
        [Fact]
        public void SalespersonCallsTheCustomerViaTheApp()
        {
            var (sp, cu) = World("call");
            var sm = LogIn("call-sp@j5.test");
            Run(sm, "click SalespersonViewsMain_Button_Clients");
            // World makes one customer, so the client list has a single cell.
            var client = sm.CustomersListScroller_Scroller_Controller.GetComponentsInChildren<CustomersListScroller.CellView>().Single();
            Assert.Equal("Cora call", client.Label.text);
            client.button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Same(sm.salespersonClientProfileState, sm.GetCurrentState());
            Run(sm, "click SalespersonViewsClients_Button_CallViaApp");
            Assert.Contains("popup: SalespersonViewsClients_ConfirmationPopup_CallRequest", PlayerConsole.Screen(sm));
            // The request is addressed to the customer; its Id becomes the call's Id on accept.
            var request = Docs<CallRequest>(sm, "CalleeId", cu).Single();
            sm.AuthManager.SignOut();

            sm = LogIn("call-cu@j5.test");
            // The customer's login shows the waiting call as a popup naming the salesperson.
            Assert.Contains("popup: Popup_ConfirmationPopup_TitleCall | Sam call", PlayerConsole.Screen(sm));
            Run(sm, "click Popup_ConfirmationPopup_TitleCall/ConfirmButtonDesign2");
            Assert.Same(sm.callState, sm.GetCurrentState());
            var call = Docs<Call>(sm, "CallerId", sp).Single();
            Assert.Equal((request.Id, cu), (call.Id, call.CalleeId));
            Assert.False(call.Participants[cu].HasLeft);
            Assert.True(Docs<CallRequest>(sm, "CalleeId", cu).Single().Accepted);
            // The channel folder lives under FIREBASE_DATA, one folder per call Id, with one JSON
            // file per participant's uid.
            var channel = System.IO.Path.Combine(Environment.GetEnvironmentVariable("FIREBASE_DATA"), "agora", call.Id);
            var presence = System.IO.Path.Combine(channel, call.Participants[cu].AgoraUid + ".json");
            // The participant file records video as on after joining; the toggle below turns it
            // off.
            Assert.Contains("\"video\":true", System.IO.File.ReadAllText(presence));

            // Camera off, microphone muted, then Stop call (confirmed): back home, the channel left.
            Run(sm, "click SalespersonCall_Toggle_VideoControl", "click SalespersonCall_Toggle_AudioControl");
            Assert.Contains("\"video\":false", System.IO.File.ReadAllText(presence));
            // A screenshot shared goes to the files shared with the salesperson.
            Run(sm, "click SalespersonCall_Button_TakeScreenshot", "click Popup_Screenshot/ShareButton");
            // A shared screenshot becomes a SharedFile for the salesperson; Single requires
            // exactly one.
            var shot = Docs<SharedFile>(sm, "CollaboratorId", sp).Single();
            Assert.StartsWith("Screenshot_", shot.GenericFile.FileDisplayName);
            Run(sm, "click SalespersonCall_Button_StopCall", "click Popup_ConfirmationPopup_Title/CancelButtonDesign2");
            Assert.Same(sm.customerHomeState, sm.GetCurrentState());
            // Leaving the call removes the participant's file and sets HasLeft on the call
            // document.
            Assert.False(System.IO.File.Exists(presence));
            Assert.True(Docs<Call>(sm, "CallerId", sp).Single().Participants[cu].HasLeft);
        }

        /// <summary>
        /// The desktop counterpart of LogIn; it uses the machine's console directly, since Run here
        /// takes only the mobile machine.
        /// </summary>
        internal static Desktop.DesktopStateMachine LogInDesktop(string email)
        {
            var sm = StartAsNewProcess<Desktop.DesktopStateMachine>("desktop");
            foreach (var line in new[] { "click homeState_Button_Login", "click loginStep2Link_Button_LoginWithPassword", "type loginStep2_InputField_Email " + email,
                "type loginStep2_InputField_Password secret123", "click loginStep2_Button_Login" })
                PlayerConsole.Run(line, sm);
            return sm;
        }

        // The customer books a call for the next weekday's first time (as in CustomerSchedulesACallOnTheCalendar) and signs out.
        internal static Call BookCall(string customerEmail)
        {
            var sm = LogIn(customerEmail);
            Run(sm, "click CustomerViewsHome_Button_ScheduleCall");
            var day = NextWeekday();
            if (day.Month != DateTime.Today.Month) Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/NextMonthButton");
            Run(sm, "click CustomerViewsScheduleCall_CalendarPicker_Calendar/" + day.Day);
            sm.CustomerViewsScheduleCall_ListViewer_AvailableTimes.GetComponentsInChildren<ListViewerItem>()[0].Toggles[0].isOn = true;
            Run(sm, "click CustomerViewsScheduleCall_Button_Schedule", "click CustomerViewsScheduleToHome_Button");
            // Finds the call by the signed-in customer's id before signing out.
            var call = Docs<Call>(sm, "CallerId", sm.AuthManager.User.Id).Single();
            sm.AuthManager.SignOut();
            return call;
        }

        // The desktop home lists the salesperson's activities; the scheduled call's cell offers Reschedule (calendar and
        // time from the salesperson's schedule, then the success panel) and Cancel.
        [Fact]
        public void DesktopHomeListsTheScheduledCall()
        {
            var (sp, cu) = World("dhome");
            var call = BookCall("dhome-cu@j5.test");
            var sm = LogInDesktop("dhome-sp@j5.test");
            // The booked call is the salesperson's one open activity.
            Assert.Equal("1", sm.SalespersonViewsHome_Text_ActivityCount.text);
            var cell = sm.GetComponentsInChildren<Desktop.CellViewActivityScheduledCallDesktop>().Single();
            Assert.Equal("Call with <b>Cora dhome</b>", cell.CustomerNameLabel.text);

            // Reschedule to the day's fifth time (second row of four, first column).
            cell.RescheduleCallButton.Press();
            FrameLoop.RunUntilIdle();
            var day = NextWeekday();
            if (day.Month != DateTime.Today.Month) PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/NextMonthButton", sm);
            PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/" + day.Day, sm);
            var rows = sm.SalespersonScheduleCall_ListViewer_AvailableTimes.GetComponentsInChildren<ListViewerItem>();
            // The second row starts at 01:00 PM; the "Slot0#2" click below picks that time.
            Assert.Equal("01:00 PM", rows[1].Labels[0].text);
            PlayerConsole.Run("click Slot0#2", sm);
            // Another day clicked (Saturday, no times): Schedule can't be pressed until a time of that day is picked.
            var saturday = day.AddDays(DayOfWeek.Saturday - day.DayOfWeek);
            // Pages forward when that Saturday is in the next month, and back again before the
            // weekday is clicked.
            if (saturday.Month != day.Month) PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/NextMonthButton", sm);
            PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/" + saturday.Day, sm);
            // Saturday has no times, so nothing is picked and Schedule stays disabled even after a
            // time was picked on another day.
            Assert.False(sm.SalespersonScheduleCall_Button_Schedule.interactable);
            if (saturday.Month != day.Month) PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/PreviousMonthButton", sm);
            PlayerConsole.Run("click SalespersonScheduleCall_CalendarPicker_Calendar/" + day.Day, sm);
            // The time is picked again after returning to the weekday, since switching days
            // cleared the choice.
            PlayerConsole.Run("click Slot0#2", sm);
            PlayerConsole.Run("click SalespersonScheduleCall_Button_Schedule", sm);
            Assert.Contains("Be here at 01:00 PM.", sm.SalespersonScheduleToHome_Text.text);
            var moved = Docs<Call>(sm, "CallerId", cu).Single();
            // Four hours after the first slot, matching the 01:00 PM shown.
            Assert.Equal(call.ScheduledDateTime.AddHours(4), moved.ScheduledDateTime);
            PlayerConsole.Run("click SalespersonScheduleToHome_Button", sm);

            // Cancel, confirmed: the call and its activity are gone.
            cell.CancelCallButton.Press();
            FrameLoop.RunUntilIdle();
            PlayerConsole.Run("click Popup_ConfirmationPopup_TitleSubtitleDatetime/CancelButtonDesign1", sm);
            Assert.Empty(Docs<Call>(sm, "CallerId", cu));
            Assert.Empty(Docs<Activity>(sm, "CallId", call.Id));
        }

        // On the desktop the salesperson opens Conversations, picks the customer and writes; the customer's mobile chat shows it.
        [Fact]
        public void DesktopChat()
        {
            var (sp, cu) = World("dchat");
            var sm = LogInDesktop("dchat-sp@j5.test");
            PlayerConsole.Run("click conversationsButton/button", sm);
            Assert.Equal("DesktopChatListState", sm.GetCurrentState().name);
            var cell = sm.salespersonViewsChatListConversationScrollerController.GetComponentsInChildren<ConversationCellView>().Single();
            // A conversation with no messages shows the placeholder text.
            Assert.Equal(("Cora dchat", "No messages..."), (cell.Name.text, cell.Message.text));
            cell.ChatBtn.Press();
            FrameLoop.RunUntilIdle();
            Assert.Equal("DesktopChatState", sm.GetCurrentState().name);
            // The first message of a conversation shows at once (the list was emptied when the chat was last hidden).
            PlayerConsole.Run("type SalespersonViewsChat_ChatSystem/messageInputField Hello from the office", sm);
            PlayerConsole.Run("click SalespersonViewsChat_ChatSystem/buttonSend", sm);
            Assert.Contains("label message: Hello from the office", PlayerConsole.Screen(sm));
            PlayerConsole.Run("click SalespersonViewsChat_CustomerProfile", sm);
            Assert.Equal("DesktopClientProfileState", sm.GetCurrentState().name);
            sm.AuthManager.SignOut();

            var mobile = LogIn("dchat-cu@j5.test");
            // The customer opens Chat and its single conversation on the mobile app.
            Run(mobile, "click CustomerViewsMain_Button_Chat", "click ChatBtn");
            Assert.Contains("label message: Hello from the office", PlayerConsole.Screen(mobile));
        }

        // On the desktop the salesperson calls the customer from the client's profile; when the customer accepts (done
        // here as the customer's app does it: the Call document, then the request marked accepted), the desktop joins the
        // call; the in-call tools work and Stop call leaves the channel.
        [Fact]
        public void DesktopCallViaApp()
        {
            var (sp, cu) = World("dcall");
            var sm = LogInDesktop("dcall-sp@j5.test");
            PlayerConsole.Run("click clientsButton/button", sm);
            var client = sm.CustomersListScroller_Scroller_Controller.GetComponentsInChildren<CustomersListScroller.CellView>().Single();
            client.button.Press();
            FrameLoop.RunUntilIdle();
            Assert.Equal("DesktopClientProfileState", sm.GetCurrentState().name);
            PlayerConsole.Run("click SalespersonViewsClients_Button_CallViaApp", sm);
            var request = Docs<CallRequest>(sm, "CalleeId", cu).Single();

            // Builds the Call the way the customer's accept would: the request's Id, company,
            // caller and callee.
            var call = new Call(DateTime.UtcNow, request.CompanyId, request.CallerId, request.CalleeId) { Id = request.Id };
            // The token is made for the call's Id and is valid for 24 * 60 * 60 = 86400 seconds.
            call.AgoraToken = sm.AgoraManager.GenerateToken(call.Id, DateTime.UtcNow, 24 * 60 * 60);
            // The request is marked accepted only inside the callback that runs after the Call is
            // saved, so the Call exists before the desktop sees the accept.
            sm.StartCoroutine(call.AddOrUpdateDbWithTask(() => { request.Accepted = true; sm.StartCoroutine(request.AddOrUpdateDbWithTask()); }));
            FrameLoop.RunUntilIdle();
            Assert.Equal("DesktopCallState", sm.GetCurrentState().name);
            // The desktop's own participant entry gives the uid its channel file is named by.
            var joined = Docs<Call>(sm, "CallerId", sp).Single().Participants[sp];
            var presence = System.IO.Path.Combine(Environment.GetEnvironmentVariable("FIREBASE_DATA"), "agora", call.Id, joined.AgoraUid + ".json");
            Assert.True(System.IO.File.Exists(presence));

            // Camera off, then Message opens the chat with the customer under the minimized call, and back to the call.
            PlayerConsole.Run("click SalespersonCall_Toggle_VideoControl", sm);
            Assert.Contains("\"video\":false", System.IO.File.ReadAllText(presence));
            PlayerConsole.Run("click SalespersonCall_Button_Message", sm);
            Assert.Equal("DesktopChatState", sm.GetCurrentState().name);
            Assert.Equal("Cora dcall", sm.SalespersonViewsChat_CustomerName.text);
            // The minimized overlay returns from the chat to the running call.
            PlayerConsole.Run("click SalespersonCall_Button_MinimizedOverlay", sm);
            Assert.Equal("DesktopCallState", sm.GetCurrentState().name);
            PlayerConsole.Run("click SalespersonCall_Button_StopCall", sm);
            PlayerConsole.Run("click Popup_FullSize_ConfirmationPopup_Title/CancelButtonDesign2", sm);
            // Only leaving the call state is checked, not which screen follows.
            Assert.NotEqual("DesktopCallState", sm.GetCurrentState().name);
            Assert.False(System.IO.File.Exists(presence));
            Assert.True(Docs<Call>(sm, "CallerId", sp).Single().Participants[sp].HasLeft);
        }
    }
}
