/*
 * Edits a mowing plan's settings. The constructor decodes the plan's JSON properties, falling back
 * to defaults if that fails, then fills the controls and runs the change handlers so labels and
 * enabled states match. Save checks the inputs, serializes the controls into updated_properties_
 * and navigates back. OnDisappearing passes that string, which is null after Cancel or a rejected
 * save, to PageDisappearing subscribers and then removes them. To change the stripe angle, the
 * current values are parked in the static fields and the page navigates back; the next constructed
 * page reads the parked values and clears the statics.
 */
using System;
using System.Text.Json;
using FenroMex.Models;
using FenroMex.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RCMGeometry;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlanPropertiesPage : ContentPage
    {
        /// <summary>
        /// Set by the constructor, which cannot await, so OnAppearing shows the alert instead.
        /// </summary>
        bool loading_failed_ = false;
        /// <summary>
        /// Stays true from a stripe-angle request until the next page is constructed, which reads
        /// it and resets it along with the two fields below.
        /// </summary>
        public static bool AngleChanging = false;
        public static MowingPlanJsonProperties AngleChangingProperties = null;
        public static Models.MowingPlan AngleChangingPlan = null;
        /// <summary>
        /// The angle has no control of its own on this page; GetCurrentProperties writes it out as
        /// stripeangle.
        /// </summary>
        double current_stripe_angle_;
        public event Action<string> PageDisappearing;
        /// <summary>
        /// Stays null unless Save passed every check, so subscribers can tell a save from a cancel.
        /// </summary>
        string updated_properties_;

        public PlanPropertiesPage(FenroMex.Models.MowingPlan plan)
        {
            InitializeComponent();

            Title = "Plan Properties";

            MowingPlanJsonProperties pprops = new MowingPlanJsonProperties();
            if (plan != null && plan.Properties != null)
            {
                try
                {
                    // On JsonException, pprops keeps the defaults from the line above.
                    pprops = MowingPlanJsonProperties.Deserialize(plan.Properties);
                }
                catch (JsonException)
                {
                    loading_failed_ = true;
                }
            }

            // On return from an angle change, the parked values replace those read from the plan,
            // so unsaved edits carry through the trip.
            if (AngleChanging)
            {
                pprops = AngleChangingProperties;
                // The new angle is taken from PlanPage, not from the parked properties.
                current_stripe_angle_ = FenroMex.Views.PlanPage.StripeAngle;
                AngleChanging = false;
                AngleChangingProperties = null;
                AngleChangingPlan = null;
            }
            else
            {
                current_stripe_angle_ = pprops.stripeangle;
            }

            StripeAngleLabel.Text = "Stripe Angle: " + current_stripe_angle_.ToString() + "°";

            // The slider counts in 5% steps. A stored 70 becomes 14 and shows as "70 %". Zero or
            // less falls back to step 14.
            if (pprops.percentspeed <= 0)
            {
                SpeedSlider.Value = 14;
            }
            else
            {
                SpeedSlider.Value = pprops.percentspeed / 5;
            }

            // Called directly so the label is filled whether or not setting Value raised the
            // event.
            SpeedSlider_ValueChanged(null, null);

            // Only a negative width gets the default; zero is kept and shown as "0.0".
            if (pprops.overlapwidth < 0)
            {
                OverlapWidth.Text = "20";
            }
            else
            {
                OverlapWidth.Text = pprops.overlapwidth.ToString("0.0");
            }

            // A negative stored index is reset to the first pattern.
            StripePicker.SelectedIndex = pprops.cutpattern;
            if (StripePicker.SelectedIndex < 0)
            {
                StripePicker.SelectedIndex = 0;
            }

            StripePicker_SelectedIndexChanged(null, null);

            ReturnToStartCB.IsChecked = pprops.returntostart;
            EnablePTOCB.IsChecked = pprops.enablepto;
            MowPerimeterCB.IsChecked = pprops.remowperimeter;
            SleepWhenCompleteCB.IsChecked = pprops.sleepwhencomplete;
            PerimeterPicker.SelectedIndex = pprops.perimetermode;
            if (PerimeterPicker.SelectedIndex < 0)
            {
                PerimeterPicker.SelectedIndex = 0;
            }

            PerimeterPicker_SelectedIndexChanged(null, null);

            // Set at the end of every construction, including one that used the parked values.
            AngleChangingPlan = plan;
        }

        protected override async void OnAppearing()
        {
            if (loading_failed_)
            {
                await DisplayAlert("Error", "Could not load properties. Using default.", "OK");
            }

            base.OnAppearing();
        }

        /// <summary>
        /// double.Parse throws FormatException on a non-numeric overlap entry; both callers catch
        /// it. Speed is rounded as the label shows it, so 3.6 gives 4 × 5 = 20.
        /// </summary>
        MowingPlanJsonProperties GetCurrentProperties()
        {
            return new MowingPlanJsonProperties
            {
                percentspeed = Math.Round(SpeedSlider.Value) * 5,
                overlapwidth = double.Parse(OverlapWidth.Text),
                cutpattern = StripePicker.SelectedIndex,
                returntostart = ReturnToStartCB.IsChecked,
                enablepto = EnablePTOCB.IsChecked,
                stripeangle = current_stripe_angle_,
                remowperimeter = MowPerimeterCB.IsChecked,
                sleepwhencomplete = SleepWhenCompleteCB.IsChecked,
                perimetermode = PerimeterPicker.SelectedIndex
            };
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            updated_properties_ = null;
            await Shell.Current.GoToAsync("..");
        }

        private async void ButtonSave_Clicked(object sender, EventArgs e)
        {
            // Cleared first so a rejected save reports null when the page closes.
            updated_properties_ = null;

            try
            {
                // Rounded as the label shows it: a step below 4 is under 20%, since 4 × 5 = 20.
                if (Math.Round(SpeedSlider.Value) < 4)
                {
                    await DisplayAlert("Error", "Speed cannot be set to less than 20%.", "OK");
                    return;
                }

                // 0 and 50 both pass; non-numeric text throws and goes to the catch below.
                if (double.Parse(OverlapWidth.Text) < 0 || double.Parse(OverlapWidth.Text) > 50)
                {
                    await DisplayAlert("Error", "Overlap width must be at least 0 and less than 50.", "OK");
                    return;
                }

                if (StripePicker.SelectedIndex == -1)
                {
                    await DisplayAlert("Error", "Striping direction must be selected", "OK");
                    return;
                }

                // Stored before navigating, because OnDisappearing reads it during the navigation.
                updated_properties_ = GetCurrentProperties().Serialize();

                await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.ToString(), "OK");
            }
        }

        protected override void OnDisappearing()
        {
            // Each subscriber is then removed, so one hears from this page at most once even if it
            // disappears again.
            PageDisappearing?.Invoke(updated_properties_);

            if (PageDisappearing != null)
            {
                foreach (Delegate d in PageDisappearing.GetInvocationList())
                {
                    PageDisappearing -= d as Action<string>;
                }
            }

            base.OnDisappearing();
        }

        private void StripePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The angle row is shown only for stripes and cross-hatch. The spiral turns off perimeter
            // selection.
            StripeAngleLayout.IsVisible = (StripePicker.SelectedIndex == (int)CutPattern.CrossHatch || StripePicker.SelectedIndex == (int)CutPattern.Stripe);

            PerimeterPicker.IsEnabled = StripePicker.SelectedIndex != (int)CutPattern.Spiral;
        }

        private void SpeedSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // For example, 13.4 rounds to 13 and shows "65 %".
            SliderValueLabel.Text = (Math.Round(SpeedSlider.Value) * 5).ToString() + " %";
        }

        private async void StripeAngleSlider_Clicked(object sender, EventArgs e)
        {
            try
            {
                AngleChangingProperties = GetCurrentProperties();
            }
            catch (FormatException ex)
            {
                // The overlap entry is not a number; the page stays open, as Save leaves it.
                await DisplayAlert("Error", ex.ToString(), "OK");
                return;
            }
            // Set only once the values are parked, so a failed read never leaves the flag on.
            AngleChanging = true;
            await Shell.Current.GoToAsync("..");
        }

        private void PerimeterPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skip Perimeter makes the "mow perimeter" checkbox unavailable.
            MowPerimeterCB.IsEnabled = PerimeterPicker.SelectedIndex != (int)PerimeterMode.SkipPerimeter;
        }
    }
}
