/*
 * Drives scripted phone sessions against servers set up for each test and checks the text the
 * sessions print. The tests cover general and e-stop settings, the version update of the older
 * mower, the mow-speed floor, a technician's service screens, and NTRIP configs shared by two
 * users. Run joins the output of all its scripts. After keeps only what follows the last echo of a
 * command, so an assertion sees just the screen reached after that step. Saved values are checked
 * by leaving the settings and opening them again, so they have to come back from the servers.
 */
using System;
using Xunit;

namespace FenroMex.Tests
{
    public class ConfigureTests
    {
        /// <summary>
        /// Take1001 opens the Machines flyout, connects, answers the prompt that follows and waits,
        /// then opens Gear, the gear icon of the first list row; tests append '; tab 1' or other
        /// steps to it.
        /// </summary>
        const string Caster = "27002", Gear = "rowtap ItemsListView 0 gear_white.png", Take1001 = "flyout Machines; wait 2; tap Connect; answer 2468; wait 3; " + Gear;
        /// <summary>
        /// Both logins end in the separator, so more steps can be appended directly. Ben signs in
        /// through the phone-number and PIN fields; Alice uses Phone.LogInAlice.
        /// </summary>
        const string Alice = Phone.LogInAlice + "; ", Ben = "type PhoneNumber 5550100002; tap ButtonSendCode; wait 1; type PinNumber 7350; tap ButtonSignIn; wait 2; ";

        /// <summary>Runs each script on a phone of its own against servers of this test's own (mowers keep what they are sent).</summary>
        static string Run(params string[] scripts)
        {
            // All scripts of one call run in order against this one Servers instance, so a later
            // script sees what an earlier one saved; the instance is disposed when Run returns.
            using var servers = new Servers();
            string output = "";
            foreach (string script in scripts)
                output += servers.Run(script);
            return output;
        }

        /// <summary>
        /// Substring starts at the last '&gt; command' echo. For example, After(output, "rowtap")
        /// skips the first visit to the settings and keeps the reopened one. A command that never
        /// appears gives -1, and Substring throws.
        /// </summary>
        static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command));

        [Fact]
        public void GeneralSettingsComeBackFromTheMowerAndTheEStopPairs()
        {
            string output = Run(Alice + Take1001 + "; tab 1; pick CorrectionsPicker None; check LowFuelReturnCB off; check EnhancedPIDCB off; slide ContrastSlider 0.5; "
                + "tap ButtonSave; wait 2; back; " + Gear + "; tab 1; tap EStopTabButton; tap ButtonBuzzEStop; tap ButtonPairEStop; answer This Mower; wait 2");
            Assert.Contains("\"Corrections Source\" = [0] None", After(output, "rowtap"));
            Assert.Contains("LowFuelReturnCB: off\n    label: \"Return On Low Fuel\"\n    checkbox EnhancedPIDCB: off", After(output, "rowtap"));
            Assert.Contains("ContrastValueLabel: \"0.50\"", After(output, "rowtap"));
            Assert.Contains("Status: Pairing", After(output, "answer This Mower"));
        }

        [Fact]
        public void TheOlderMowerUpdatesToTheNewVersion()
        {
            // Replacing " 0 " with " 1 " makes the gear tap hit row 1, the machine connected with
            // the other answer.
            string gear = Gear.Replace(" 0 ", " 1 ");
            string output = Run(Alice + "flyout Machines; wait 2; tap Connect; answer 1357; wait 3; " + gear + "; tab 1; tap ServiceTabButton; tap ButtonUpdate; "
                + "tap YesButton; " + gear + "; tab 1; tap ServiceTabButton; wait 2; wait 10; back; refresh ItemsListView; wait 2; rowtap ItemsListView 1 icon_about.png");
            Assert.Contains("\"Current: 0.950 (stable)\" [tap]\n    label LatestVersion: \"Latest: 1.000 (stable)\"", output);
            Assert.Contains("label Changelog: \"Version 1.000, the newest", output);
            Assert.Contains("ButtonUpdate: \"Updating...\" (disabled)", After(output, "tap YesButton"));
            Assert.Contains("\"Current: 1.000 (stable)\"", After(output, "wait 10"));
            // After a refresh, the backend lists the version that the mower now runs.
            Assert.Contains("label CurrentVersion: \"Current Version: 1.000\"", After(output, "rowtap"));
        }

        [Fact]
        public void RuntimeSettingsUnder20PercentAreRefusedOthersComeBack()
        {
            // On the 0..20 slider, 3 is 15 %, under the 20 % floor, so the first save shows the
            // error that OK dismisses. 12 is 60 %, and after the second save the reopened screen
            // shows that value with PTO off.
            string output = Run(Alice + Take1001 + "; slide MowSpeedSlider 3; tap ButtonSave; answer OK; slide MowSpeedSlider 12; check EnablePTOCB off; "
                + "tap ButtonSave; wait 2; back; " + Gear);
            Assert.Contains("dialog alert \"Error\": \"Speed cannot be set to less than 20%.\"", output);
            Assert.Contains("\"60 %\"\n  label: \"Mow Speed\"\n  slider MowSpeedSlider: 12 (0..20)\n  label: \"Enable PTO?\"\n  checkbox EnablePTOCB: off", After(output, "rowtap"));
        }

        [Fact]
        public void ATechnicianRunsActuatorCommandsAndReadsDiagnosticsAndLogs()
        {
            string output = Run(Ben + Take1001 + "; tab 1; tap ServiceTabButton; tap ButtonActuatorDiagnostics; tap ButtonPair; answer Yes; "
                + "tab Diagnostics; wait 2; tab Logs; tap ButtonUpdate; wait 2; row ItemsListView 0; answer Ok; tap FaultLabel");
            Assert.Contains("notification 0: Mower Message (Blue, 1001): Actuators paired", output);
            Assert.Contains("\"actuator_test\" | \"OK at ", output);
            Assert.Contains("dialog alert \"State\": \"Powered on, software 1.000\"", output);
            Assert.Contains("dialog alert \"Mower Faults\": \"No faults present\"", output);
        }

        [Fact]
        public void MountPointsComeFromTheNamedCasterAndAnOperatorPicksAnyConfig()
        {
            // A cancelled name leaves nothing selected, so "Add New Config" asks again.
            string output = Run(Ben + Take1001 + "; tab 1; pick NTRIPPicker Add New Config; back; pick NTRIPPicker Add New Config; answer Alpha; tap ButtonEdit; type ServerEntry 127.0.0.1; type PortEntry 1; "
                + "tap MountPointButton; wait 1; answer Dismiss; type PortEntry " + Caster + "; tap MountPointButton; wait 1; tap GRNFLD_N; tap SaveButton; "
                + "pick NTRIPPicker Add New Config; answer Beta; pick NTRIPPicker Alpha; tap ButtonSave; wait 2; back; rowtap ItemsListView 0 Disconnect; answer Disconnect; wait 1",
                Alice + Take1001 + "; tab 1; pick NTRIPPicker Beta");
            Assert.Contains("dialog alert \"Failed To Retreive Mount Points\"", output);
            Assert.Contains("entry MountPointEntry: \"GRNFLD_N\"", output);
            // An operator has no "Add New Config" item: the last item is a config of the mower's.
            Assert.Contains("\"NTRIP Config\" = [1] Beta of Alpha, Beta\n", After(output, "pick NTRIPPicker Beta"));
            Assert.DoesNotContain("Enter Name Of New Config", After(output, "pick NTRIPPicker Beta"));
        }
    }
}
