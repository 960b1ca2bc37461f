using Xunit;

namespace FenroMex.Tests
{
    public class LoginTests
    {
        [Fact]
        public void LogInShowsTheUserOnHome()
        {
            string output = Phone.Run(Phone.LogInAlice + "; page");
            Assert.Contains("label welcome: \"Welcome Alice (Operator)\"", output);
            Assert.Contains("label companyName: \"Company: Greenfield Turf Care\"", output);
            Assert.Contains("label branchName: \"Branch: North\"", output);
        }
    }
}
