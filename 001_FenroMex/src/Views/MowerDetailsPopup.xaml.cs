/*
 * Shows a popup with a mower's version, serial number, last online time and per-category hours,
 * all filled in once by the constructor from a Models.Mower. The serial number is kept in a field
 * so the SIM Info button, visible only to support users, can open MowerSIMPage for that mower.
 * Close, SIM Info and a background click all dismiss every open popup through the shared popup
 * navigation service.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MowerDetailsPopup : Rg.Plugins.Popup.Pages.PopupPage {
        /// <summary>
        /// Stays -1 until the constructor sets it, and is cast to uint when the SIM page is opened.
        /// </summary>
        int serial_number_ = -1;

        /// The constructor
        public MowerDetailsPopup(Models.Mower item) {
            InitializeComponent();
            SimInfoButton.IsVisible = App.CurrentUser.IsSupport;
            CurrentVersion.Text = "Current Version: " + item.CurrentVersion;
            SerialNumber.Text = "Serial Number: " + item.MachineSerialNumber.ToString();
            serial_number_ = item.MachineSerialNumber;
            if (item.Online)
                LastMow.Text = "Last Online Time: Now";
            else
                LastMow.Text = "Last Online Time: " + (item.LastOnlineTime is null ? "Never" : item.LastOnlineTime.Value.ToLocalTime().ToString());

            try {
                // VehicleInfo is a JSON object of strings whose "Hours" value is itself a JSON
                // object of numbers, so it is parsed twice; malformed JSON at either level, or a
                // null VehicleInfo, ends in the catch.
                if (JsonSerializer.Deserialize<Dictionary<string, string>>(item.VehicleInfo)
                    .TryGetValue("Hours", out string hours_str)) {
                    Dictionary<string, double> hours = JsonSerializer.Deserialize<Dictionary<string, double>>(hours_str);
                    StringBuilder builder = new StringBuilder();
                    builder.Append("Hours:\n");
                    foreach (var hour_entry in hours)
                        builder.AppendFormat("  {0}: {1:0.0} hr\n", hour_entry.Key.Replace('_', ' '), hour_entry.Value.ToString("0.0"));
                    Hours.Text = builder.ToString();
                } else {
                    // A missing "Hours" key shows the same text as a parse failure.
                    Hours.Text = "Hours: Failed to load";
                }
            } catch {
                Hours.Text = "Hours: Failed to load";
            }
        }
        /// On Encounter of the button "Close"
        private void OnClose(object sender, EventArgs e) {
            CloseAllPopup();
        }

        /// On Encounter of the button "SIM Info"
        private async void OnSimInfo(object sender, EventArgs e) {
            // Popups are cleared first so the SIM page is not left beneath the popup layer.
            CloseAllPopup();
            await App.Current.MainPage.Navigation.PushAsync(
                new MowerSIMPage((uint)serial_number_));
        }

        /// On Encounter of clicking anywhere outside of the popup that closes the popup
        protected override bool OnBackgroundClicked() {
            CloseAllPopup();
            return false;
        }
        /// Closes all popups
        private async void CloseAllPopup() {
            // Being async void, callers do not wait for this, so the popups finish closing after
            // the calling handler returns.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync();
        }
    }
}
