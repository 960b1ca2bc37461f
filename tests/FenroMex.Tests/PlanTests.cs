/*
 * Drives the app through the Plan flyout against the shared servers and checks the text it shows.
 * Scripts are built by joining command constants, each ending in "; ", after Alice's sign-in. The
 * shared servers keep what each test does, so Orchard restores the archived Orchard Strip before
 * changing it, and Archive archives it again at the end. One test starts its own servers so it can
 * stop them partway through. The last test reads plan properties in this process, with no app or
 * servers involved.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FenroMex.Views;
using Xunit;

namespace FenroMex.Tests
{
    public class PlanTests
    {
        /// <summary>
        /// Find ends with "type searchbar ", so the search text is appended straight after it; for
        /// example, Find + "soccer; " searches for soccer.
        /// </summary>
        const string Alice = Phone.LogInAlice + "; ", Find = "flyout Plan; tap ButtonSelectPlan; wait 2; type searchbar ";
        const string North = Find + "north; row PlanListView 0; wait 1; ";
        // Mower 1002: the other tests drive 1001, and a moving mower records nothing.
        const string Connect = "flyout Machines; wait 2; tap Connect; wait 1; answer 1357; wait 2; ";
        // The archived Orchard Strip is the plan that is saved; it is archived again at the end.
        const string Orchard = "flyout Plan; tap ButtonSelectPlan; wait 2; tap Archived Plans; wait 1; type searchbar orchard; "
            + "rowtap PlanListView 0 Restore; wait 1; tap Sort By: Name; wait 1; row PlanListView 0; wait 1; ";
        /// <summary>
        /// The keepout test inserts "answer Discard" before the first "wait 2", because that plan
        /// is left with unsaved changes.
        /// </summary>
        const string Archive = "tap ButtonSelectPlan; wait 2; type searchbar orchard; rowtap PlanListView 0 Archive; answer Yes; wait 1";
        /// <summary>
        /// This is the Soccer Pitch row up to its button cell, so appending "[Restore]" or
        /// "[Archive]" shows which list the row is in.
        /// </summary>
        const string Soccer = "\"Soccer Pitch by Ben\" | \"400 Park Avenue, 54301\" | \"03/18/2024 13:02:00 (2.37 acres)\" | ";

        /// <summary>
        /// LastIndexOf takes the marker's last use, so later commands override earlier ones;
        /// Substring throws if the marker never appears.
        /// </summary>
        static string After(string output, string marker) => output.Substring(output.LastIndexOf(marker));

        /// <summary>
        /// Each item is the output from one "map" up to the next one, including any commands in
        /// between; Skip(1) drops everything before the first map.
        /// </summary>
        static string[] Maps(string output) => output.Split("> map").Skip(1).ToArray();

        [Fact]
        public void SelectPlanListsSortsSearchesAndOpensAPlan()
        {
            string output = Phone.Run(Alice + "flyout Plan; tap ButtonSelectPlan; wait 2; tap Sort By: Date (Newest); "
                + "refresh PlanListView; wait 1; page; type searchbar county road; row PlanListView 0; wait 1; map");
            // Sorted by newest date, the first row is Soccer Pitch with its 50x50 thumbnail.
            Assert.Matches(@"\[0\] StackLayout \[tap\] \| \(50x50 bitmap, \d+ px drawn\) \| ""Soccer Pitch", After(output, "> page"));
            Assert.Contains("list PlanListView: 1 rows", output);
            Assert.Contains("label PlanInfoLabel: \"North Field by Alice\"", output);
            // The first map shows the plan's outline with one hole, followed by a polyline.
            Assert.Matches(@"polygon \[0\] pg\d+ 4 points from .* with 1 holes\n(.*\n)*  polyline \[0\]", Maps(output)[0]);
        }

        [Fact]
        public void ArchiveAsksFirstAndRestoreBringsThePlanBack()
        {
            // Archive is tapped twice: once cancelled, then confirmed.
            string output = Phone.Run(Alice + Find + "soccer; rowtap PlanListView 0 Archive; answer Cancel; rowtap PlanListView 0 Archive; answer Yes; wait 1; "
                + "tap Archived Plans; wait 1; rowtap PlanListView 0 Restore; wait 1; tap Sort By: Name; wait 1; page");
            // Three pieces means the confirm appeared exactly twice, so even the cancelled tap
            // asked first.
            Assert.Equal(3, output.Split("\n  dialog alert \"Archive Plan\": \"Are you sure?\"").Length);
            Assert.Contains(Soccer + "[Restore]", output);
            Assert.Contains(Soccer + "[Archive]", After(output, "> page"));
        }

        [Fact]
        public void PropertiesRefuseSlowSpeedAndWideOverlapAndDoneRedraws()
        {
            // Each invalid entry is saved and its error dismissed; the valid values are entered
            // last and the page is reopened to read them back.
            string output = Phone.Run(Alice + North + "tap ButtonEditPlan; slide SpeedSlider 3; tap ButtonSave; answer OK; slide SpeedSlider 10; "
                + "type OverlapWidth 51; tap ButtonSave; answer OK; type OverlapWidth x; tap StripeAngleSlider; answer OK; type OverlapWidth 30; pick StripePicker Cross-hatch; "
                + "check SleepWhenCompleteCB on; tap ButtonSave; wait 1; map; tap ButtonEditPlan");
            Assert.Contains("dialog alert \"Error\": \"Speed cannot be set to less than 20%.\"", output);
            Assert.Contains("dialog alert \"Error\": \"Overlap width must be at least 0 and less than 50.\"", output);
            // Non-numeric overlap text is reported when the angle slider is tapped, not only on
            // save.
            Assert.Contains("dialog alert \"Error\": \"System.FormatException", After(output, "tap StripeAngleSlider"));
            Assert.Contains("polyline [1]", Maps(output)[0]);
            Assert.Matches("\"50 %\"\n(.*\n)*.*\"30.0\"\n(.*\n)*  checkbox SleepWhenCompleteCB: on", After(output, "== PlanPropertiesPage"));
        }

        [Fact]
        public void StripeAngleSliderPreviewsAutoAppliesAndCancelKeepsThePlan()
        {
            string output = Phone.Run(Alice + North + "map; tap ButtonEditPlan; tap StripeAngleSlider; wait 1; slide StripeAngleSlider 45; map; "
                + "tap ButtonAutoAngle; tap ButtonApplyAngle; tap StripeAngleSlider; wait 1; slide StripeAngleSlider 120; tap ButtonCancelAngle; "
                + "tap ButtonCancel; wait 1; map");
            // Each map contributes the text after its first polyline's id: [0] before editing, [1]
            // in the 45° preview, [2] after both cancels.
            string[] lines = Maps(output).Select(m => Regex.Match(m, @"polyline \[0\] pl\d+ (.*)").Groups[1].Value).ToArray();
            Assert.NotEqual(lines[0], lines[1]);
            Assert.Equal(lines[0], lines[2]);
            Assert.Contains("label AngleDegreeLabel: \"0°\"", output);
            Assert.Contains("label StripeAngleLabel: \"Stripe Angle: 0°\"", After(output, "== PlanPropertiesPage"));
        }

        [Fact]
        public void SaveChangesKeepsTheNameAndPropertiesOnTheBackend()
        {
            // The page is left with back and not saved, so Archive can still run straight after.
            string output = Phone.Run(Alice + Orchard + "tap ButtonRenamePlan; answer Orchard Strip West; tap ButtonEditPlan; "
                + "slide SpeedSlider 10; tap ButtonSave; wait 1; tap ButtonSaveChanges; wait 2; answer OK; tap ButtonSelectPlan; wait 2; "
                + "type searchbar orchard; row PlanListView 0; wait 1; tap ButtonEditPlan; back; " + Archive);
            Assert.Contains("dialog alert \"Success\": \"Mowing plan successfully updated\"", output);
            // "> row " matches the last row command, which reloads the saved plan from the
            // backend.
            Assert.Contains("label PlanInfoLabel: \"Orchard Strip West by Alice\"", After(output, "> row "));
            Assert.Contains("label SliderValueLabel: \"50 %\"", After(output, "== PlanPropertiesPage"));
        }

        [Fact]
        public void RecordedOutlineAndKeepoutAreSavedAndAKeepoutDeletes()
        {
            // {0} is the sheet choice; 1002 answers which mower records, and the wait gives the
            // recording time to arrive.
            string record = "longpress 44.59 -88.04; answer {0}; answer 1002; answer Continue; wait 16; ";
            // Archive's Replace adds "answer Discard" because deleting the keepout on North leaves
            // unsaved changes.
            string output = Phone.Run(Alice + Connect + Orchard + string.Format(record, "Re-record Perimeter")
                + string.Format(record, "Record Keepout") + "tap ButtonSaveChanges; wait 2; answer OK; tap ButtonSelectPlan; wait 2; "
                + "type searchbar orchard; row PlanListView 0; wait 1; map; tap ButtonSelectPlan; wait 2; type searchbar north; "
                + "row PlanListView 0; wait 1; longpress 44.60195 -88.04815; answer Delete Keepout; map; " + Archive.Replace("wait 2", "answer Discard; wait 2"));
            // Three pieces means two recordings arrived: the perimeter and the keepout.
            Assert.Equal(3, output.Split("Got recorded perimeter").Length);
            Assert.Contains("dialog alert \"Success\": \"Mowing plan successfully updated\"", output);
            // The reloaded Orchard plan has a 16-point outline with one hole and a separate
            // 16-point keepout.
            Assert.Matches(@"polygon \[0\] pg\d+ 16 points from .* with 1 holes\n  polygon \[1\] pg\d+ 16 points", Maps(output)[0]);
            Assert.Contains("dialog sheet \"\": [Delete Keepout]", output);
            // The second map is North after its keepout was deleted.
            Assert.DoesNotContain("holes", Maps(output)[1]);
        }

        [Fact]
        public void AKeepoutAfterAPerimeterThatNeverCameIsAKeepoutAndAPlanThatFailsToLoadLeavesNothingToSave()
        {
            // Servers of its own: they stop before the last plan is picked.
            using var servers = new Servers();
            // Unlike the other test, there is no wait, so the perimeter recording is cut off when
            // the mower is disconnected and reconnected.
            string record = "longpress 44.59 -88.04; answer {0}; answer 1002; answer Continue; ";
            // The handler receives each echoed command, so the servers stop when "> wait 3" is
            // printed, before the next plan is picked.
            string output = servers.Run(Alice + Connect + North + string.Format(record, "Re-record Perimeter") + "wait 1; flyout Machines; wait 1; "
                + "rowtap ItemsListView 1 Disconnect; answer Disconnect; wait 2; tap Connect; answer 1357; wait 2; flyout Plan; "
                + string.Format(record, "Record Keepout") + "wait 17; map; tap ButtonRenamePlan; answer West; tap ButtonSelectPlan; answer Discard; "
                + "wait 2; wait 3; row PlanListView 0; wait 2; answer OK; tap ButtonSelectPlan", null, line => { if (line == "> wait 3") servers.Kill(); });
            // The perimeter never arrived, so the keepout recording becomes a second hole in the
            // 4-point plan instead of replacing its outline.
            Assert.Matches(@"polygon \[0\] pg\d+ 4 points from .* with 2 holes", After(output, "> map"));
            Assert.Contains("dialog alert \"ERROR\"", output);
            // The plan that failed to load leaves nothing unsaved, so the next Select Plan does
            // not prompt.
            Assert.DoesNotContain("unsaved changes", After(output, "tap ButtonSelectPlan"));
        }

        [Fact]
        public void SendToMowPageShowsThePlanOnTheMowPage()
        {
            string output = Phone.Run(Alice + Connect + North + "tap ButtonSendtoMowPage; wait 1; map");
            Assert.Contains("== MowPage \"Mow: North Field\" at //MowPage ==", output);
            Assert.Matches(@"polygon \[0\] pg\d+ 4 points from .* with 1 holes", After(output, "> map"));
        }

        [Fact]
        public void PropertiesOutOfRangeFallBackAndMissingKeepDefaults()
        {
            // A cutpattern of 3 and a perimetermode of -1 are out of range; overlapwidth is
            // missing.
            var properties = MowingPlanJsonProperties.Deserialize("{\"cutpattern\":3,\"perimetermode\":-1,\"percentspeed\":40}");
            // The out-of-range values fall back to 0, percentspeed keeps 40, and overlapwidth
            // defaults to 20.
            Assert.Equal((0, 0, 40.0, 20.0), (properties.cutpattern, properties.perimetermode, properties.percentspeed, properties.overlapwidth));
        }
    }
}
