/*
 * Checks signing in and out through scripted phone runs. The tests cover the home page after
 * login, refused empty and wrong PINs, a stored login that lasts until its token expires, logout,
 * and five logo taps that switch to the test server until its label is tapped. Runs given the same
 * data directory share what the app stored there, which is how the cached login and the server
 * switch carry over.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Xamarin.Essentials;
using Xunit;

namespace FenroMex.Tests
{
    public class LoginTests
    {
        [Fact]
        public void LogInShowsTheUserOnHome()
        {
            // Home, opened while nobody is signed in, sends the user to log in first.
            string output = Phone.Run("go //HomePage; wait 1; " + Phone.LogInAlice + "; page");
            Assert.Contains("label welcome: \"Welcome Alice (Operator)\"", output);
            Assert.Contains("label companyName: \"Company: Greenfield Turf Care\"", output);
            Assert.Contains("label branchName: \"Branch: North\"", output);
        }

        [Fact]
        public void AnEmptyOrWrongPinSignsNobodyIn()
        {
            string output = Phone.Run("type PhoneNumber 5550100001; tap ButtonSendCode; wait 1; complete PinNumber; wait 1; "
                + "type PinNumber 1111; tap ButtonSignIn; wait 1");
            // One alert, for the wrong PIN: the empty one sent nothing.
            Assert.Equal(2, output.Split("dialog alert").Length);
            Assert.Contains("dialog alert \"Error\": \"Incorrect pin or phone number.\"", output);
            Assert.DoesNotContain("HomePage", output);
        }

        [Fact]
        public void ACachedLoginGoesStraightHomeUntilItExpires()
        {
            string dir = Phone.NewDataDir();
            Phone.Run(Phone.LogInAlice, dir);
            Assert.Contains("label welcome: \"Welcome Alice (Operator)\"", Phone.Run("wait 1", dir));

            // A token that expired an hour ago replaces the stored login in the same directory
            // before the third run.
            var expired = new JwtSecurityToken(claims: new[] { new Claim("first", "Alice") },
                notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddHours(-1));
            Phone.InDataDir(dir, () => SecureStorage.SetAsync("login", new JwtSecurityTokenHandler().WriteToken(expired)).Wait(1000));
            string output = Phone.Run("wait 1", dir);
            Assert.Contains("dialog alert \"Logged Out\": \"Login expired. Please log in again.\"", output);
            Assert.DoesNotContain("HomePage", output);
        }

        [Fact]
        public void LogoutGoesToTheLoginPageAndHomeAsksForALoginAgain()
        {
            string output = Phone.Run(Phone.LogInAlice + "; flyout Logout; wait 1; answer Dismiss; go //HomePage; wait 1; page");
            Assert.Contains("dialog alert \"Logged Out\": \"Logged out.\"", output);
            // Only the output after the last page command is checked, since the login page also
            // appears before signing in.
            Assert.Contains("== LoginPage at //Login ==", output.Substring(output.LastIndexOf("> page")));
        }

        [Fact]
        public void FiveQuickTapsOnTheLogoSwitchToTheTestServerUntilItsLabelIsTapped()
        {
            string dir = Phone.NewDataDir();
            Assert.Contains("label TestServerLabel: \"Using test server. Tap to switch back.\"",
                Phone.Run("tap ImageLogo; tap ImageLogo; tap ImageLogo; tap ImageLogo; tap ImageLogo", dir));
            // The port is read in-process through Phone.InDataDir, so it reflects what the five
            // taps stored in that directory.
            Assert.Equal(Constants.TestDataServerPort, Phone.InDataDir(dir, () => App.GetMachinesConnectionInfo().Port));
            Assert.Contains("- label TestServerLabel", Phone.Run("page; tap TestServerLabel", dir));
            Assert.Equal(Constants.DataServerPort, Phone.InDataDir(dir, () => App.GetMachinesConnectionInfo().Port));
        }
    }
}
