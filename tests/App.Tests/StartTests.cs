/*
 * Starts each app, mobile and desktop, signed out through the player. Each must land on its home
 * state and move to the login step when its Login button is clicked. On mobile, the test also
 * checks that home's canvas is hidden while login shows and that Back returns to home.
 */
using Desktop;
using Player;
using Xunit;

namespace App.Tests
{
    // Both apps start from the player to their home screen, and its Login button leads to the login screen.
    public class StartTests
    {
        [Fact]
        public void MobileAppReachesHomeAndItsLoginButtonLeadsToLogin()
        {
            var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
            Assert.Same(sm.homeState, sm.GetCurrentState());
            Assert.True(sm.homeState_Canvas.enabled);

            PlayerConsole.Run("click homeState_Button_Login", sm);
            Assert.Same(sm.loginStep2LinkState, sm.GetCurrentState());
            // Leaving home must also disable its canvas, not just change the state.
            Assert.False(sm.homeState_Canvas.enabled);

            PlayerConsole.Run("click loginStep2Link_Button_Back", sm);
            Assert.Same(sm.homeState, sm.GetCurrentState());
        }

        [Fact]
        public void DesktopAppReachesHomeAndItsLoginButtonLeadsToLogin()
        {
            var sm = TestData.StartSignedOut<DesktopStateMachine>("desktop");
            Assert.Same(sm.homeState, sm.GetCurrentState());

            PlayerConsole.Run("click homeState_Button_Login", sm);
            Assert.Same(sm.loginStep2LinkState, sm.GetCurrentState());
        }
    }
}
