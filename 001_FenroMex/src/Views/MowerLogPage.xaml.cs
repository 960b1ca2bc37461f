/*
 * Shows the fault log and current faults for the one mower whose serial number the page was
 * created with, plus a banner while the connection is down. On appearing it awaits login, renders
 * the current mower list, subscribes to the connection's mower-data updates and starts a
 * half-second poll of the connection state; disappearing clears the flag that keeps the poll alive
 * and unsubscribes. Each update rebuilds the view model's shared item list on the main thread from
 * the matching mower's JSON log. Fault strings are split on '~': the label shows the first field
 * and the tap alert adds the second.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Text.Json;
using FenroMex.ViewModels;

namespace FenroMex.Views
{
    public partial class MowerLogPage : ContentPage
    {
        private MowerLogViewModel _viewModel;
        /// <summary>
        /// Doubles as the timer's keep-running flag, since the timer stops once its callback
        /// returns false.
        /// </summary>
        bool appeared_ = false;

        uint mower_serial_number_;
        /// <summary>
        /// Kept so the tap handler can show the detail of the faults from the latest update.
        /// </summary>
        string[] faults_;
        public MowerLogPage(uint serial_number)
        {
            InitializeComponent();
            mower_serial_number_ = serial_number;
            BindingContext = _viewModel = new MowerLogViewModel();
        }

        protected override async void OnAppearing()
        {
            await App.EnforceLogin();
            base.OnAppearing();
            var mowers = App.connection_.GetMowers();
            // Renders the current snapshot first so the page is filled before the next update
            // event arrives.
            UpdateMowerLog(mowers);
            App.connection_.MowerDataUpdate += UpdateMowerLog;
            appeared_ = true;
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
            {
                DisconnectedLabel.IsVisible = App.connection_.Connected() ? false : true;
                return appeared_;
            });

        }
        protected override void OnDisappearing()
        {
            appeared_ = false;
            App.connection_.MowerDataUpdate -= UpdateMowerLog;
            base.OnDisappearing();
        }

        private void UpdateMowerLog(List<MowerData> obj)
        {
            // Updates come from the connection's event, so the list and label changes are moved
            // onto the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                var list = MowerLogViewModel.ItemsGlobal;
                // Cleared before the search, so the list stays empty if no mower in the update
                // matches.
                list.Clear();
                foreach (var m in obj)
                {
                    if (m.serial_number == mower_serial_number_)
                    {
                        UpdateFaults(m.details.faults);
                        // With no log string only the fault label is refreshed and the list stays
                        // empty.
                        if (m.details.mower_fault_log == null)
                        {
                            return;
                        }

                        // Each entry has the form "ticks~value~description"; the ticks become a
                        // UTC DateTime shown as a local long time, without the date.
                        var faultList = JsonSerializer.Deserialize<List<string>>(m.details.mower_fault_log);
                        foreach (var fault in faultList)
                        {
                            var entries = fault.Split('~');
                            var li = new LogItem();
                            var date = new DateTime(Int64.Parse(entries[0]), DateTimeKind.Utc);
                            li.item_time = date.ToLocalTime().ToString("T");
                            li.item_value = entries[1];
                            li.item_description = entries[2];
                            list.Add(li);

                        }
                        // An empty log gets one placeholder row instead of an empty list.
                        if (faultList.Count == 0)
                        {
                            var li = new LogItem();
                            li.item_time = "Nothing In Log";
                            li.item_value = "";
                            li.item_description = "";
                            list.Add(li);
                        }
                        break;
                    }
                }
            });
        }


        private async void UpdateFaults(string[] faults)
        {
            faults_ = faults;
            string text = "Faults: ";
            if (faults_ == null || faults_.Length == 0)
            {
                text += "None";
            }
            else
            {
                // For faults ["A~x", "B"] the label reads "Faults: ", then "A" and "B" on their
                // own lines, then "Tap For Additional Info".
                for (int i = 0; i < faults_.Length; i++)
                {
                    var entries = faults_[i].Split('~');
                    text += "\n" + entries[0];
                }
                text += "\nTap For Additional Info";
            }
            FaultLabel.Text = text;
        }

        private void ButtonUpdate_Clicked(object sender, EventArgs e)
        {
            MowerLogViewModel.ItemsGlobal.Clear();
            App.connection_.RequestMowerLogs(mower_serial_number_);                
        }

        private async void FaultLabel_Tapped(object sender, EventArgs e)
        {
            string faultText = "";
            if (faults_ == null || faults_.Length == 0)
            {
                faultText = "No faults present";
            }
            else
            {
                for (int i = 0; i < faults_.Length; i++)
                {
                    var entries = faults_[i].Split('~');
                    faultText += entries[0];
                    // Entries without a second field show only their first field.
                    if (entries.Length > 1)
                    {
                        faultText += "\n  " + entries[1];
                    }
                    // Separates faults with a newline but adds none after the last one.
                    if (i != faults_.Length - 1)
                    {
                        faultText += "\n";
                    }
                }
            }
            await DisplayAlert("Mower Faults", faultText, "Done");
        }
    }
}
