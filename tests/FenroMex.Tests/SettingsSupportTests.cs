/*
 * Signs Ben or Carla in and checks the Settings and Provide Support pages against the app's
 * output. The preferences test runs on servers of its own because the saved preferences stay on
 * Carla's mower; the other tests use the shared servers. Each test is one script, and After picks
 * out the text following the last use of a command.
 */
using Xunit;

namespace FenroMex.Tests
{
    public class SettingsSupportTests
    {
        /// <summary>
        /// These are sign-ins in the same form as Phone.LogInAlice, for Ben and for Carla.
        /// </summary>
        const string LogInBen = "type PhoneNumber 5550100002; tap ButtonSendCode; wait 1; type PinNumber 7350; tap ButtonSignIn; wait 2";
        const string LogInCarla = "type PhoneNumber 5550100003; tap ButtonSendCode; wait 1; type PinNumber 9164; tap ButtonSignIn; wait 2";

        static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command));

        [Fact]
        public void SaveSendsThePreferencesToTheMowerAndDiscardReloads()
        {
            // Auto with an entry of 0 is stored as -1, since -0 would not read back as auto.
            using var servers = new Servers();
            // Only the third save has valid numbers; Stripe is then picked and discarded, and the
            // mower's logs are read to see what was stored.
            string output = servers.Run(LogInCarla + "; flyout Machines; wait 2; tap Connect; answer 9753; wait 2; flyout Settings; "
                + "type OverlapWidth x; tap ButtonSave; answer OK; check AutoStripeAngle off; type StripeAngle ; check AutoStripeAngle on; "
                + "type OverlapWidth 10; tap ButtonSave; answer OK; "
                + "check AutoStripeAngle off; type StripeAngle 0; check AutoStripeAngle on; pick PatternPicker Spiral; "
                + "type OverlapWidth 25; slide MowSpeedSlider 60; pick PerimeterPicker 2; tap ButtonSave; pick PatternPicker Stripe; "
                + "tap ButtonDiscard; flyout Machines; rowtap ItemsListView 0 gear_white.png; tab Logs; tap ButtonUpdate; wait 2; row ItemsListView 3");
            // Text that is not a number is refused, not stored.
            Assert.Equal(3, output.Split("\n  dialog alert \"Error\": \"Stripe angle and overlap width must be numbers.\"").Length);
            // Discard reloads the saved Spiral, dropping the unsaved choice of Stripe.
            Assert.Contains("picker PatternPicker: \"Cut Pattern\" = [2] Spiral", After(output, "tap ButtonDiscard"));
            // This is row 3 of the mower's logs, showing the preferences the mower received from
            // the third save.
            Assert.Contains("dialog alert \"Preferences\": \"{\"defaultoverlap\":25,\"defaultcutpattern\":2,\"defaultstripeangle\":-1,"
                + "\"defaultmowspeed\":60,\"defaultperimetermode\":2}\"", output);
        }

        [Fact]
        public void TechnicianModeOffReloadsMachinesWithoutTheGears()
        {
            string output = Phone.Run(LogInBen + "; flyout; flyout Machines; wait 2; flyout Settings; check EnableTechnicianBox off; "
                + "tap ButtonSave; flyout Machines; wait 2; page");
            // Ben's flyout never lists Provide Support.
            Assert.DoesNotContain("Provide Support", output);
            string machines = After(output, "flyout Machines");
            // After the setting is saved, opening Machines reloads the list.
            Assert.Contains("refreshview: refreshing", machines);
            Assert.DoesNotContain("gear_white", After(machines, "page"));
        }

        [Fact]
        public void SwitchingToTheTestServerLogsOut()
        {
            string output = Phone.Run(LogInBen + "; flyout Settings; check UseTestServerBox on; tap ButtonSave; wait 1; page");
            string login = After(output, "page");
            Assert.Contains("== LoginPage at //Login ==", login);
            Assert.Contains("label TestServerLabel", login);
            Assert.Contains("dialog alert \"Logged Out\": \"Switching To Test Server\"", login);
        }

        [Fact]
        public void SupportingACompanyShowsItsMowersUntilReset()
        {
            // Machines is read once while supporting a company and again after Reset.
            string output = Phone.Run(LogInCarla + "; flyout; flyout Provide Support; wait 1; row CollectionView 0; wait 2; flyout Home; "
                + "flyout Machines; wait 3; page; flyout Provide Support; tap Reset; wait 2; flyout Home; flyout Machines; wait 3; page");
            Assert.Contains("[8] Provide Support", output);
            Assert.Contains("label companyName: \"Company: Greenfield Turf Care\\nSupporting: Greenfield Turf Care - North\"", output);
            int page = output.IndexOf("> page");
            // This is the text from the first page up to the second visit to Provide Support,
            // while the company is supported.
            Assert.Contains("\"1001\"", output.Substring(page, output.LastIndexOf("> flyout Provide Support") - page));
            // The last page comes after Reset, so it lists Carla's own mowers.
            string own = After(output, "page");
            Assert.Contains("\"2001\"", own);
            Assert.DoesNotContain("\"1001\"", own);
            Assert.Contains("label companyName: \"Company: Greenfield Turf Care\"", After(output, "flyout Home"));
        }

        [Fact]
        public void PickingAMowerSupportsItsBranch()
        {
            string output = Phone.Run(LogInCarla + "; flyout Provide Support; wait 1; tap Mowers; wait 1; row CollectionView 0; flyout Home");
            // The Mowers tab lists each mower with its company and branch; picking the row
            // supports that branch.
            Assert.Contains("[0] StackLayout [tap] | \"1001 Greenfield Turf Care (North)\"", output);
            Assert.Contains("Supporting: Greenfield Turf Care (North)\"", After(output, "flyout Home"));
        }
    }
}
