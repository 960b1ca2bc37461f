/*
 * Shows a mower's SIM status and its connectivity history, fetched from the backend by the mower's
 * serial number. UpdateData sends the request, writes the status summary into InfoLabel and fills
 * the view model's Items with log rows. OnAppearing checks login, turns on the refresh indicator
 * and starts a half-second timer that shows or hides the disconnected label. The appeared_ flag is
 * shared with that timer so it stops after the page goes away. UpdateMowerLog separately rebuilds
 * the global fault-log list from a batch of mower records.
 */
using RCMGeometry;
using FenroMex.ViewModels;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MowerSIMPage : ContentPage
    {
        /// <summary>
        /// Also serves as the page's BindingContext, so rows added to its Items are the ones the
        /// page binds to.
        /// </summary>
        MowerSIMViewModel _viewModel;
        /// <summary>
        /// The connection timer returns this value, so it keeps running only while the page is
        /// visible.
        /// </summary>
        bool appeared_ = false;
        uint mower_serial_number_ = 0;

        /// <summary>
        /// Target of the JSON response; with default System.Text.Json options the property names
        /// must match the response keys exactly, case included.
        /// </summary>
        public class SIMInfo
        {
            public FenroMexBackend.Models.Telnyx.SIM basic_info { get; set; }
            public List<FenroMexBackend.Models.Telnyx.WirelessConnectivityLog> connectivity_log { get; set; }
        }

        public MowerSIMPage(uint serial_number)
        {
            InitializeComponent();

            Title = serial_number.ToString() + " SIM Info";
            mower_serial_number_ = serial_number;

            BindingContext = _viewModel = new MowerSIMViewModel();
        }

        protected override async void OnAppearing()
        {
            // Login is checked before the base handler and the refresh start, so no request is
            // made without a session.
            await App.EnforceLogin();

            base.OnAppearing();
            appeared_ = true;

            RefreshView.IsRefreshing = true;
            // Checks the connection every half second; returning appeared_ makes the timer end on
            // its first tick after the page disappears.
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () => { DisconnectedLabel.IsVisible = !App.connection_.Connected(); return appeared_; });
        }
        protected override void OnDisappearing()
        {
            // Cleared before the base call so the running connection timer stops on its next tick.
            appeared_ = false;

            base.OnDisappearing();
        }
        void UpdateMowerLog(List<MowerData> obj)
        {
            // The list is cleared and filled on the main thread because it is shared with bound
            // UI.
            Device.BeginInvokeOnMainThread(() => {
                var lst = MowerLogViewModel.ItemsGlobal;
                lst.Clear();
                foreach (var m in obj)
                {
                    // Only the first record with this page's serial number is used; the break
                    // below skips any later duplicates.
                    if (m.serial_number == mower_serial_number_)
                    {
                        if (m.details.mower_fault_log == null)
                        {
                            // Leaves the list empty, with no placeholder, when the matching mower
                            // has no fault log.
                            return;
                        }

                        var strings = System.Text.Json.JsonSerializer.Deserialize<List<string>>(m.details.mower_fault_log);
                        foreach (var str in strings)
                        {
                            // Each entry is expected as "ticks~value~description", with ticks in
                            // UTC, shown as local long time ("T"); an entry with fewer than three
                            // parts throws here.
                            var parts = str.Split('~');
                            LogItem item = new LogItem();
                            item.item_time = new DateTime(long.Parse(parts[0]), DateTimeKind.Utc).ToLocalTime().ToString("T");
                            item.item_value = parts[1];
                            item.item_description = parts[2];


                            lst.Add(item);

                        }

                        // An empty log gets a single "Nothing In Log" row so the list is not
                        // blank.
                        if (strings.Count == 0)
                        {
                            LogItem placeholder = new LogItem();

                            placeholder.item_time = "Nothing In Log";
                            placeholder.item_value = "";
                            placeholder.item_description = "";

                            lst.Add(placeholder);
                        }

                        break;
                    }
                }
            });
        }

        async System.Threading.Tasks.Task UpdateData(uint serial_number)
        {
            // Old rows are removed before the request, so a failed load leaves no stale history on
            // screen.
            _viewModel.Items.Clear();
            InfoLabel.Text = "Loading...";
            try
            {
                HttpResponseMessage response = await App.GetBackendHTTPClient(App.AccessToken, 10).GetAsync("api/Mowers/get_sim_info/" + serial_number.ToString());

                var resp = await response.Content.ReadAsStringAsync();
                // Only 404 and 500 get their own messages; any other status goes on to
                // deserialization, and if that or a later step throws, the catch block shows the
                // retry message.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    InfoLabel.Text = "No SIM info found for this mower.";
                    RefreshView.IsRefreshing = false;
                    return;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                {
                    InfoLabel.Text = "An error occurred on the server loading SIM info for this mower.";
                    RefreshView.IsRefreshing = false;
                    return;
                }

                SIMInfo info = System.Text.Json.JsonSerializer.Deserialize<SIMInfo>(resp);

                string s = "";

                s += "Status: " + info.basic_info.live_data_session + "\n";
                s += "ICCID: " + info.basic_info.iccid + "\n";
                s += "Data Consumed: " + info.basic_info.current_billing_period_consumed_data.amount + " " + info.basic_info.current_billing_period_consumed_data.unit + "\n";
                // Missing addresses are shown as "None" rather than an empty value.
                s += "IPv4: " + (info.basic_info.ipv4 == null ? "None" : info.basic_info.ipv4) + "\n";
                s += "IPv6: " + (info.basic_info.ipv6 == null ? "None" : info.basic_info.ipv6) + "\n";

                InfoLabel.Text = s;

                foreach (var log in info.connectivity_log)
                {
                    SIMLogItem logItem = new SIMLogItem();
                    // created_at is parsed with DateTime.Parse using the current culture and shown
                    // in local time in the short "g" format.
                    logItem.item_time = DateTime.Parse(log.created_at).ToLocalTime().ToString("g");
                    logItem.item_value = log.log_type + ": " + log.state;
                    // Each row reads "type: state", with " (technology)" added only when the radio
                    // technology is present.
                    if (log.radio_access_technology != null)
                    {
                        logItem.item_value += " (" + log.radio_access_technology + ")";
                    }
                    _viewModel.Items.Add(logItem);
                }
            }
            catch (Exception)
            {
                InfoLabel.Text = "Loading Failed. Try Again.";
                Console.WriteLine("loading failed");
            }

            // Reached after both success and the catch block; the two early returns turn the
            // indicator off themselves.
            RefreshView.IsRefreshing = false;
        }

        private async void ButtonUpdate_Clicked(object sender, EventArgs e)
        {
            // Manual reload for the serial number saved in the constructor.
            await UpdateData(mower_serial_number_);
        }
    }
}
