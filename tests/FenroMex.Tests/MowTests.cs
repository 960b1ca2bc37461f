using System;
using System.Text.RegularExpressions;
using Xunit;

namespace FenroMex.Tests
{
    public class MowTests
    {
        // The Mow page sends Alice, who controls no mower, to MowConnectPage, where she takes mower 1001 with its PIN.
        const string Connect1001 = "go //MowPage; wait 1; tap Connect; answer 2468; wait 1; back; wait 1";

        /// <summary>
        /// Runs the script after Alice's sign-in against servers of the test's own (the mowers keep what a
        /// test does to them); the servers stop when the command kill_at starts.
        /// </summary>
        static string Run(string script, string kill_at = null)
        {
            using var servers = new Servers();
            string output = servers.Run(Phone.LogInAlice + "; " + script, null, line => { if (line == "> " + kill_at) servers.Kill(); });
            Assert.DoesNotContain("app crashed", output);
            return output;
        }

        static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command));

        // The map's centre and mower 1001's pin, from the first `map` after the command.
        static bool Centred(string output, string command) =>
            Regex.Match(After(output, command), @"map: center (\S+)").Groups[1].Value == Regex.Match(After(output, command), "\"1001\" MowerPin (\\S+)").Groups[1].Value;

        [Fact]
        public void ARowIsSelectedPausedAndResumedTheMapSendsTheMowerAndSetsHomeAndAtHomeItsEngineIsStarted()
        {
            string output = Run(Connect1001 + "; touch 200 120; longpress 44.6019 -88.0486; answer Go To Position; wait 1; touch 60 120; wait 1.2; touch 60 120; wait 1.2; "
                + "tap ButtonPauseAll; wait 1.2; touch 200 120 1; answer Done; longpress 44.60185 -88.0486; answer Set Home Position; tap ButtonReturnHome; wait 4; "
                + "touch 60 120; wait 1.2; zoom 20; wait 1.2; tap MowerStatusLabel; map");
            Assert.Contains("== MowConnectPage \"Machines\" at //MowPage/MowConnectPage ==", output);
            Assert.Contains("[0] (checkmark.png) | (mower.png) | (signal_strength_4.png) | \"1001: Idle\" | \"System Good\" | (gascanyellow.png) | \"1.2 gal\"", output);
            // The row's action area pauses and resumes the trip, Pause all pauses it again; a long press shows the faults.
            Assert.Matches(@"touch 60 120\n> wait 1.2\n[^>]*mowerplay[^>]*> touch 60 120\n> wait 1.2\n[^>]*Driving 0% 6.7[^>]*> tap ButtonPauseAll\n> wait 1.2\n[^>]*Paused By Alice"
                + @"[^>]*> touch 200 120 1\n  dialog alert ""Mower Faults"": ""No faults present""", output);
            Assert.Matches(@"\(mower_start_engine.png\) [^>]*""1001: Idle \(Parked At Home\)""[^>]*> touch 60 120\n> wait 1.2\n[^>]*Load A Plan To Continue", output);
            // Zoomed in, the mower is drawn top-down instead of as a pin; its home pin stays.
            Assert.Matches(@"pin \[0\] ""Home Location"" HomePin 44.601850,-88.048600\n  overlay \[0\] go0 mower_top_down.png .* clickable", After(output, "map"));
        }

        [Fact]
        public void APickedPlanIsMowedGetsStuckHalfWayIsPlannedAroundAndIsSentAgainFromTheMowersHistory()
        {
            // Machines' row selects 1002; a touch on 1001's row then picks the mower that the plan goes to.
            string output = Run(Connect1001.Replace("back", "tap Connect; answer 1357; wait 1; back") + "; flyout Machines; wait 2; row ItemsListView 1; wait 1; "
                + "touch 200 120; tap ButtonSelectPlan; wait 1; tap Sort By: Name; type SearchBar Soccer; row PlanListView 0; wait 1; "
                + "tap ButtonLoadPlan; wait 8; wait 10; map; touch 200 120 1; answer Done; tap RevisePlan_Button; wait 1; wait 1.5; "
                + "tap ButtonSelectPlan; wait 1; tap Recently Mowed Plans; wait 1; row PlanListView 0; wait 0.5; tap ButtonLoadPlan; answer Yes; wait 6");
            Assert.Matches(@"> wait 8\n[^>]*""1001: Mowing \d+% 2.5 mph"" \| ""\d+ seconds left""", output);
            Assert.Contains("\"1001: Stuck On Obstacle (Obstacle)\" | \"(Long Tap For Faults)\"", output);
            Assert.Contains("frame StuckBar\n      label StuckAlert: \"Mower 1001 is stuck. Plan around obstacle?\"", output);
            // The obstacle's outline and the mower's obstacle map.
            Assert.Matches(@"polygon \[1\] pg\d+ 5 points [^>]*overlay \[2\] go\d+ 32x32 px \(\d+ not transparent\)", After(output, "map"));
            Assert.Contains("dialog alert \"Mower Faults\": \"Obstacle Detected\n  Bumper pressed, mower stopped\nDrive Stalled", output);
            Assert.Contains("\"1001: Busy (Planning Around)\"", output);
            // The plan from the history, sent after a confirm, goes on from where the mower left it, past the obstacle.
            Assert.Matches(@"== MowPage ""Mow: Plan \(\d+%\)""[^>]*> wait 0.5\n[^>]*> tap ButtonLoadPlan\n  dialog alert ""This mower already has an active plan.*\n"
                + @"> answer Yes\n[^>]*> wait 6\n[^>]*""1001: Mowing [5-9]\d% 2.5 mph""", output);
        }

        [Fact]
        public void APlanSplitInThreeSendsTheTappedSectionAndEditTakesThePlanToPlanPageAndBack()
        {
            string output = Run(Connect1001 + "; go //MowPage?load_plan=1; wait 1; pintap 1001; tap ButtonSplitPlan; back; tap ButtonSplitPlan; answer 3; wait 1; "
                + "polytap 1; map; tap ButtonLoadPlan; wait 1.5; map; tap ButtonEdit; wait 1; tap ButtonSendtoMowPage; wait 1; tap ButtonCleanMap");
            Assert.Contains("label MowerStatusLabel: \"Select Plan Section To Continue\"", output);
            string split = After(output, "polytap").Remove(After(output, "polytap").IndexOf("> tap"));
            Assert.Equal(3, Regex.Matches(split, @"4 points from [^\n]*clickable\n").Count);
            // The mower takes the tapped section: its outline comes back as the mower's bounds.
            string section = Regex.Match(split, @"polygon \[1\] pg\d+ 4 points from (\S+)").Groups[1].Value;
            Assert.Contains($"5 points {section} to {section}", After(output, "tap ButtonLoadPlan"));
            Assert.Contains("label PlanInfoLabel: \"North Field by Alice\"", After(output, "tap ButtonEdit"));
            Assert.Contains("== MowPage \"Mow: North Field\"", After(output, "tap ButtonSendtoMowPage"));
            Assert.Contains("== MowPage \"Mow\" at //MowPage ==", After(output, "tap ButtonCleanMap"));
        }

        [Fact]
        public void TheUpdateBarLaterHidesItUpdateOpensUpdatePageAndABannerTellsOfALostServer()
        {
            const string Select1002 = "go //MowPage; wait 1; tap Connect; answer 1357; wait 1; back; wait 1; touch 200 120; wait 1";
            string output = Run(Select1002 + "; tap Later; touch 200 120; touch 200 120; wait 1");
            Assert.Contains("label UpdateAvailableLabel: \"Mower 1002\\nUpdate Available\"", output);
            Assert.DoesNotContain("    label UpdateAvailableLabel", After(output, "tap Later"));
            output = Run(Select1002 + "; tap Update; wait 1; back; wait 4", "wait 4");
            Assert.Contains("label Changelog: \"Version 1.000, the newest in the fleet\"", After(output, "tap Update"));
            Assert.Contains("label DisconnectedLabel: \"Disconnected From Server\"", After(output, "wait 4"));
        }

        [Fact]
        public void MonitorFollowsTheSelectedMowerUntilADragShowsItsDetailsRecentresAndDeselectsOnAMapTap()
        {
            string output = Run(Connect1001 + "; go //MonitorPage?view_mower=1003; wait 1.5; go //MowPage; wait 1; touch 200 120; longpress 44.6024 -88.0486; answer Go To Position; go //MonitorPage?view_mower=1001; wait 1.5; map; "
                + "tap ButtonMowerDetails; drag; wait 1.5; map; tap MowerOverviewLabel; map; maptap 44.6 -88.04; pintap 1002");
            Assert.True(Centred(output, "go //MonitorPage") && !Centred(output, "drag") && Centred(output, "tap MowerOverviewLabel"));
            // An offline mower named in the route waits for its data.
            Assert.Contains("label MowerOverviewLabel: \"Status Loading...\"", output.Remove(output.IndexOf("> touch")));
            Assert.Contains("1001 Status: Mowing 0%\\nOperated By: Alice", output);
            Assert.Contains("label MowerSpeedLabel: \"Speed: 6.71 mph\"\n      label MowerVoltageLabel: \"Voltage: 13.8 V\"", output);
            Assert.Contains("label MowerOverviewLabel: \"Tap A Mower For More Info\"", After(output, "maptap"));
            Assert.Contains("label MowerOverviewLabel: \"1002 Status: Idle\"", After(output, "pintap"));
        }

        [Fact]
        public void ARecordedOutlineIsToldByANotificationWhoseTapOpensThePlanOnTheMowPage()
        {
            string output = Run(Connect1001 + "; go //PlanPage; tap ButtonSelectPlan; wait 2; type searchbar soccer; row PlanListView 0; wait 1; longpress 44.6 -88.05; "
                + "answer Re-record Perimeter; answer 1001; answer Continue; wait 17; tap ButtonSaveChanges; wait 1; answer OK; go //MowPage; notify tap 0; wait 1; map; "
                + "tap ButtonSelectPlan; wait 1; type SearchBar North; row PlanListView 0; wait 1.5; page");
            Assert.Contains("notification 0: New Plan Recorded: Plan: 2 (plan 2)", output);
            Assert.Contains("label NotificationLabel: \"New Plan Recorded\\nPlan: 2\"", After(output, "go //MowPage"));
            Assert.Contains("== MowPage \"Mow: Soccer Pitch\"", After(output, "notify tap 0"));
            Assert.Matches(@"polygon \[0\] pg\d+ 16 points", After(output, "map"));
            // A plan picked afterwards stays: coming back from Select Plan does not load the notification's plan again.
            Assert.Contains("== MowPage \"Mow: North Field\"", After(output, "page"));
        }
    }
}
