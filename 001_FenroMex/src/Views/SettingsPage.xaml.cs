/*
 * Edits the mower preferences kept in Xamarin.Essentials Preferences. Each time the page appears,
 * LoadSettings copies stored values into the controls and calls the change handlers to sync
 * dependent controls. Save checks the numeric entries, writes every value back, sends the result
 * of GetUserPreferences to the server, and then flags an icon reset or logs out when technician
 * mode or the server choice changed. The static readers let other code get the same stored values
 * without opening the page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public static class Keys
        {
            public const string useTestServer = "useTestServer";
        }

        public SettingsPage()
        {
            InitializeComponent();
            Title = "Settings";
        }

        /// <summary>
        /// Returns true to use the test server instead of the default server for API calls.
        /// </summary>
        /// <returns></returns>
        public static bool UseTestServer()
        {
            return Preferences.Get("useTestServer", false);
        }

        private void LoadSettings()
        {
            // Values come from the same reader other code uses, so the page shows what the rest of
            // the app sees.
            var settings = GetUserPreferences();

            PatternPicker.SelectedIndex = settings.defaultcutpattern;
            StripeAngle.Text = Math.Abs(settings.defaultstripeangle).ToString();
            OverlapWidth.Text = settings.defaultoverlap.ToString();
            OverideCutPatternCB.IsChecked = Preferences.Get("overidePattern", false);
            MowSpeedSlider.Value = settings.defaultmowspeed;

            EnableTechnicianBox.IsChecked = Preferences.Get("technicianMode", true);
            PerimeterPicker.SelectedIndex = settings.defaultperimetermode;
            // Auto mode is recovered from the sign of the stored angle; the entry above shows its
            // magnitude.
            AutoStripeAngle.IsChecked = settings.defaultstripeangle < 0;

            UseTestServerBox.IsChecked = UseTestServer();

            // These handlers are called directly because setting a control to its current value
            // raises no change event, which would leave the dependent controls stale.
            AutoStripeAngle_CheckedChanged(null, null);
            PatternPicker_SelectedIndexChanged(null, null);
            MowSpeedSlider_ValueChanged(null, null);
        }
        /// <summary>
        /// Technician mode defaults to on when nothing has been stored.
        /// </summary>
        public static bool TechnicianModeIsEnabled()
        {
            return Preferences.Get("technicianMode", true);
        }

        protected override void OnAppearing()
        {
            // The section is shown only when a user is signed in and is a technician.
            HideTechnicianSection.IsVisible = App.CurrentUser == null ? false : App.CurrentUser.IsTechnician;
            // Reloading on every appearance drops any edits that were left unsaved.
            LoadSettings();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {

            base.OnDisappearing();
        }

        /// <summary>
        /// Numbers are stored as strings and parsed here, and a missing key falls back to its
        /// default. The stripe angle default of -90 opens as 90 with auto mode on.
        /// </summary>
        public static UserPreferencesJsonProperties GetUserPreferences()
        {
            return new UserPreferencesJsonProperties()
            {
                defaultcutpattern = Preferences.Get("cutPattern", 0),
                defaultstripeangle = double.Parse(Preferences.Get("stripeAngle", "-90")),
                defaultoverlap = double.Parse(Preferences.Get("overlapDistance", "10")),
                defaultmowspeed = double.Parse(Preferences.Get("mowSpeed", "80")),
                defaultperimetermode = Preferences.Get("perimeterMode", 0)
            };
        }

        void PatternPicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
            // Stripe options apply only to stripes and cross-hatch.
            StripeOptions.IsVisible = (PatternPicker.SelectedIndex == (int)CutPattern.Stripe || PatternPicker.SelectedIndex == (int)CutPattern.CrossHatch);
        }

        void ButtonDiscard_Clicked(System.Object sender, System.EventArgs e)
        {
            // Discarding just reloads the stored values over the controls.
            LoadSettings();

        }

        async void ButtonSave_Clicked(System.Object sender, System.EventArgs e)
        {
            // GetUserPreferences parses both back, so text that is not a number is not stored.
            if (!double.TryParse(StripeAngle.Text, out _) || !double.TryParse(OverlapWidth.Text, out _))
            {
                await DisplayAlert("Error", "Stripe angle and overlap width must be numbers.", "OK");
                return;
            }

            string stripeAngle = StripeAngle.Text;
            // Example: entering 45 with auto on stores "-45", and entering 0 stores -1, which
            // shows as 1 on the next load.
            if (AutoStripeAngle.IsChecked)
            {
                double v = -1 * Double.Parse(stripeAngle);   // Note ※ direction is opposite of user perspective - to support clockwise values. Also can't use zero, which is and "up/down" stripe. 
                if (v == 0) v = -1;
                stripeAngle = v.ToString();
            }

            Preferences.Set("stripeAngle", stripeAngle);
            Preferences.Set("overlapDistance", OverlapWidth.Text);
            Preferences.Set("overidePattern", OverideCutPatternCB.IsChecked);
            Preferences.Set("cutPattern", PatternPicker.SelectedIndex);
            // Rounding before storing keeps the saved speed a whole percentage that parses back as
            // a double.
            Preferences.Set("mowSpeed", Math.Round(MowSpeedSlider.Value).ToString());

            Preferences.Set("perimeterMode", PerimeterPicker.SelectedIndex);
            Preferences.Set("technicianMode", EnableTechnicianBox.IsChecked);
            // This must be read before the Preferences.Set below overwrites it, or a server change
            // cannot be detected.
            var oldUseTestSever = UseTestServer();
            Preferences.Set("useTestServer", UseTestServerBox.IsChecked);
            // This runs after all the Set calls, so the server receives the values just saved.
            App.connection_.UpdateUserPreferences(GetUserPreferences().Serialize());

            // The cached flag holds the mode in effect before this save.
            if (App.EnableTechnicianModeCache != EnableTechnicianBox.IsChecked)
            {
                // needs to recalc icons
                MowersPage.NeedsReset = true;
            }
            App.EnableTechnicianModeCache = EnableTechnicianBox.IsChecked;

            // Changing servers ends the session through App.Logout.
            if (UseTestServerBox.IsChecked != oldUseTestSever)
            {
                await App.Logout("Switching To Test Server");

            }

        }

        void PerimeterPicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {

        }

        void MowSpeedSlider_ValueChanged(System.Object sender, Xamarin.Forms.ValueChangedEventArgs e)
        {
            var sliderVal = Math.Round(MowSpeedSlider.Value);

            // Example: a slider value of 80 reads "80 % (4.8 mph)", taking 100 % as 6 mph.
            MowSliderValueLabel.Text = sliderVal.ToString() + " % (" + (6 * (sliderVal / 100)).ToString() + " mph)";
        }

        void AutoStripeAngle_CheckedChanged(System.Object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            // While auto is checked, the angle entry stays read-only.
            StripeAngle.IsEnabled = (AutoStripeAngle.IsChecked == false);
        }
    }
}
