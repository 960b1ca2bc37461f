/*
 * Shows the diagnostics of one mower, chosen by serial number, as a list of name/value rows. On
 * appearing it fills the list from the connection's current mowers, subscribes to data updates and
 * starts a half-second timer that toggles the disconnected label. On disappearing it stops the
 * timer and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FenroMex.ViewModels;


namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MowerDiagnosticPage : ContentPage
    {
        private MowerDiagnosticViewModel _viewModel;
        /// <summary>
        /// The timer callback returns this flag, so clearing it in OnDisappearing ends the timer at
        /// its next tick.
        /// </summary>
        bool appeared_ = false;

        uint mower_serial_number_ = 0;

        public MowerDiagnosticPage(uint serial_number)
        {
            InitializeComponent();

            mower_serial_number_ = serial_number;

            BindingContext = _viewModel = new MowerDiagnosticViewModel();
        }

        protected override async void OnAppearing()
        {
            await App.EnforceLogin();
            base.OnAppearing();

            var mowers = App.connection_.GetMowers();
            UpdateMowerDiagnostics(mowers);

            App.connection_.MowerDataUpdate += UpdateMowerDiagnostics;   
            appeared_ = true;

            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
            {
                DisconnectedLabel.IsVisible = !(App.connection_.Connected());
                return appeared_;
            });
        }

        protected override void OnDisappearing()
        {
            appeared_ = false;
            // Removing the handler stops a hidden page from rebuilding the list.
            App.connection_.MowerDataUpdate -= UpdateMowerDiagnostics;
            base.OnDisappearing();
        }

        void UpdateMowerDiagnostics(List<MowerData> obj)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // ItemsGlobal is static and shared, so clearing it first drops rows left from an
                // earlier update or mower.
                var items = MowerDiagnosticViewModel.ItemsGlobal;
                items.Clear();
                foreach (var mower_data in obj)
                {
                    if (mower_data.serial_number == mower_serial_number_)
                    {
                        items.Add(new DiagnosticItem { item_name = "speed", item_value = mower_data.speed.ToString() });
                        items.Add(new DiagnosticItem { item_name = "voltage", item_value = mower_data.voltage.ToString() });
                        items.Add(new DiagnosticItem { item_name = "fuel_level", item_value = mower_data.fuel_level.ToString() });
                        items.Add(new DiagnosticItem { item_name = "heading", item_value = mower_data.heading.ToString() });

                        // Without diagnostics JSON only the four fixed rows are shown.
                        if (mower_data.details.mower_diagnostics == null)
                            return;

                        var mower_diagnostics = JsonSerializer.Deserialize<Dictionary<string, object>>(mower_data.details.mower_diagnostics);

                        foreach (var key_value_pair in mower_diagnostics)
                        {
                            // A null JSON value gives a null item_value.
                            items.Add(new DiagnosticItem { item_name = key_value_pair.Key, item_value = key_value_pair.Value?.ToString() });
                        }
                        
                        // Only the first mower with a matching serial is used; if none matches,
                        // the list stays empty.
                        return;
                    }
                }
            });
        }
    }
}
