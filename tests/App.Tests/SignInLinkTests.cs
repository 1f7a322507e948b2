/*
 * Registers an account through player console commands and then signs out. It asks for an emailed
 * sign-in link and reads that link from captured log output, because the email text is printed
 * through the debug log. Restarting the app with the link as its start link signs the person in. A
 * later restart with the same link leaves them signed out and logs that the link was already used.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Player;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // A registered person asks for a sign-in link by email and opens the app with it, once.
    public class SignInLinkTests
    {
        [Fact]
        public void TheEmailedLinkSignsInOnceAndOnlyOnce()
        {
            var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
            foreach (var line in new[] { "click homeState_Button_Register", "type SalespersonRegister_InputField_Email link@example.com",
                "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register" })
                PlayerConsole.Run(line, sm);
            // Registration ends on the email-verification screen, which shows the account was
            // created.
            Assert.Same(sm.emailVerificationState, sm.GetCurrentState());
            sm.AuthManager.SignOut();

            var printed = "";
            var log = Debug.LogHandler;
            // Every log message is appended, so the link and the later rejection message can both
            // be searched for.
            Debug.LogHandler = (type, message) => printed += message + "\n";
            try
            {
                sm = TestData.Start<AppStateMachine>("mobile");
                foreach (var line in new[] { "click homeState_Button_Login", "type loginStep2Link_InputField_Email link@example.com", "click loginStep2Link_Button_Login" })
                    PlayerConsole.Run(line, sm);
                // The match is the first https URL containing action=login.
                var link = Regex.Match(printed, @"https://\S+action=login\S+").Value;

                Branch.StartLink = link;
                sm = TestData.Start<AppStateMachine>("mobile");
                Assert.Equal("link@example.com", sm.AuthManager.User?.Email);

                sm.AuthManager.SignOut();
                // The start link is still set, so this restart reuses the same link and must be
                // refused.
                sm = TestData.Start<AppStateMachine>("mobile");
                Assert.Null(sm.AuthManager.User);
                Assert.Contains("already been used", printed);
            }
            finally { Debug.LogHandler = log; Branch.StartLink = null; }
        }
    }
}
