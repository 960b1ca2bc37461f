/*
 * Lets the user view and change a mower's mow speed, transport speed and PTO setting. The
 * constructor parses the mower's stored settings JSON and turns each percentage into a slider
 * position in steps of 5%. It also fills the labels. A parse failure is remembered and reported
 * when the page appears. Saving rejects speeds under 20%, rebuilds the settings from the controls,
 * and sends their JSON with the mower's serial number over the app-wide connection.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FenroMex.Services;
using FenroMex.Models;
using System.Text.Json;

namespace FenroMex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MowerRuntimeSettingsPage : ContentPage
    {
        /// <summary>
        /// Set only by the constructor when deserialization throws, and read in OnAppearing, which
        /// shows the alert.
        /// </summary>
        bool loading_failed_ = false;

        MowerData mower_ = null;

        public MowerRuntimeSettingsPage(MowerData mower)
        {
            InitializeComponent();

            mower_ = mower;

            this.Title = "Mow Settings";

            // These defaults stay in use when runtime_settings is null or its JSON cannot be
            // parsed.
            SettingsJsonProperties settings = new SettingsJsonProperties();

            if (mower.details.runtime_settings != null)
            {
                try
                {
                    settings = SettingsJsonProperties.Deserialize(mower.details.runtime_settings);
                }
                catch (JsonException)
                {
                    loading_failed_ = true;
                }
            }

            // The slider holds percent divided by 5, so 70% is position 14. A stored value of zero
            // or below falls back to 14.
            if (settings.mow_speed_percent <= 0)
            {
                MowSpeedSlider.Value = 14; // 70%
            }
            else
            {
                MowSpeedSlider.Value = settings.mow_speed_percent / (double)5;
            }

            // Called directly with null arguments so the label shows the initial value. The
            // handler ignores both arguments.
            MowSpeedSlider_ValueChanged(null, null);

            if (settings.transport_speed_percent <= 0)
            {
                TransportSpeedSlider.Value = 14; // 70%
            }
            else
            {
                TransportSpeedSlider.Value = settings.transport_speed_percent / (double)5;
            }

            TransportSpeedSlider_ValueChanged(null, null);

            EnablePTOCB.IsChecked = settings.enable_pto;
        }

        protected async override void OnAppearing()
        {
            if(loading_failed_)
            {
                await DisplayAlert("Error", "Could not load properties. Using default.", "OK");
            }

            base.OnAppearing();
        }

        // Cancel
        async void ButtonCancel_Clicked(System.Object sender, System.EventArgs e)
        {
            await Shell.Current.GoToAsync("..");
        }

        // Save
        async void ButtonSave_Clicked(System.Object sender, System.EventArgs e)
        {
            try
            {
                // Checked on the rounded step that the labels show, so 3.6 counts as 4 (20%).
                if (Math.Round(MowSpeedSlider.Value) < 4 || // Less than 20%
                    Math.Round(TransportSpeedSlider.Value) < 4) // Less than 20%
                {
                    await DisplayAlert("Error", "Speed cannot be set to less than 20%.", "OK");
                }
                else
                {
                    SettingsJsonProperties newSettings = new SettingsJsonProperties();

                    // Converts back to percent: position 13.6 rounds to 14 and is saved as 70.
                    newSettings.mow_speed_percent = Math.Round(MowSpeedSlider.Value) * 5;
                    newSettings.transport_speed_percent = Math.Round(TransportSpeedSlider.Value) * 5;
                    newSettings.enable_pto = EnablePTOCB.IsChecked;

                    string jsonSettings = newSettings.Serialize();

                    // When Serialize returns null, nothing is sent and no message appears.
                    if (jsonSettings != null)
                    {
                        App.connection_.SendSettings(mower_.serial_number, jsonSettings);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, including one from SendSettings, is shown as the exception's full
                // text.
                await DisplayAlert("Error", exc.ToString(), "OK");
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        void MowSpeedSlider_ValueChanged(System.Object sender, ValueChangedEventArgs e)
        {
            // Rounding makes the label show the same multiple of 5 that Save would store.
            double currentValue = Math.Round(MowSpeedSlider.Value) * 5;
            MowSliderValueLabel.Text = currentValue.ToString() + " %";
        }

        void TransportSpeedSlider_ValueChanged(System.Object sender, ValueChangedEventArgs e)
        {
            double currentValue = Math.Round(TransportSpeedSlider.Value) * 5;
            TransportSliderValueLabel.Text = currentValue.ToString() + " %";
        }
	}
}
