/*
 * A fresh phone run given only the page command must print the login page with its phone-number
 * entry and its send-PIN button.
 */
using Xunit;

namespace FenroMex.Tests
{
    public class HostStartTests
    {
        [Fact]
        public void AppStartsOnTheLoginPage()
        {
            string output = Phone.Run("page");
            Assert.Contains("== LoginPage at //Login ==", output);
            Assert.Contains("entry PhoneNumber", output);
            Assert.Contains("button ButtonSendCode: \"Send PIN\"", output);
        }
    }
}
