/*
 * Runs phone scripts that check the home screen's update bar with its changelog and download link,
 * the About and Help pages, and that a crash is reported on the next launch.
 */
using System.IO;
using Xunit;

namespace FenroMex.Tests
{
    public class HomeTests
    {
        [Fact]
        public void HomeShowsTheUpdateBarWithItsChangelogAndDownloadLink()
        {
            string output = Phone.Run(Phone.LogInAlice + "; tap Changelog; answer Close; tap Download");
            Assert.Contains("stacklayout UpdateBar", output);
            Assert.Contains("dialog alert \"Update Changelog\": \"1.1: plan keepouts", output);
            Assert.Contains("open: https://www.downloads.example/Download.aspx?File=rcm_app.apk", output);
        }

        [Fact]
        public void AboutShowsUserAndVersionsAndHelpOpensItsLinkAndPhone()
        {
            string output = Phone.Run(Phone.LogInAlice + "; tap AboutPage; wait 1; back; flyout Help; tap View; tap CustomerSupportImage");
            Assert.Contains("label user: \"User: Alice (Operator)\"", output);
            Assert.Contains("label version: \"Version: 1.000\"", output);
            // The build date is read from App, so this holds for any build.
            Assert.Contains("label date: \"Build Date: " + App.BuildDate + "\"", output);
            Assert.Contains("label newest: \"Latest Version: 1.100\"", output);
            Assert.Contains("open: https://www.vendor-support.example/help", output);
            Assert.Contains("open: tel:2035550100", output);
        }

        [Fact]
        public void ACrashIsReportedByTheNextHomeAndItsFileDeleted()
        {
            // Both runs share this data directory, so the crash file left by the first run is
            // still there when the second run starts.
            string dir = Phone.NewDataDir();
            string crash_file = Path.Combine(dir, "Documents", "rcm_crash.txt");
            Phone.Run(Phone.LogInAlice + "; tap AboutPage; wait 1; tap Crash App", dir);
            Assert.Contains("System.Exception: Test Crash", File.ReadAllText(crash_file));

            // The second run only waits after launch; the test expects that launch to show the
            // apology and then delete the file.
            Assert.Contains("dialog alert \"Sorry\": \"We crashed on a previous launch.", Phone.Run("wait 2", dir));
            Assert.False(File.Exists(crash_file));
        }
    }
}
