/*
 * Shows and edits the settings of one mower, picked out by its serial number. LoadFromMower reads
 * the mower's JSON configuration into the page's controls, and the Save button builds a new
 * configuration from those controls and sends it back. The NTRIP logins are kept as one flat list
 * of name and login pairs, and the picker's entries mirror those pairs. The ignore_events_ flag
 * lets code change the picker without its handler treating that as a user choice. The page
 * subscribes to mower updates while it is visible so the version and E-stop details stay current,
 * and its buttons send commands through App.connection_.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;

namespace FenroMex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MowerSettingsPage : ContentPage
	{
		/// <summary>
		/// Set when the configuration is missing or fails to parse; Save is then disabled and
		/// OnAppearing shows an error.
		/// </summary>
		bool loading_failed_ = false;
		/// <summary>
		/// Pairs of entries: an even index holds a display name and the next odd index holds its
		/// login string, so picker entry i maps to logins_[2*i] and logins_[2*i+1].
		/// </summary>
		List<string> logins_;
		/// <summary>
		/// Used to match incoming mower updates and as the target of every command sent from this
		/// page.
		/// </summary>
		uint mower_serial_number_ = 0;
		/// <summary>
		/// True while code sets the NTRIP picker, so the selection handler only records the index.
		/// </summary>
		bool ignore_events_ = false;
		/// <summary>
		/// Previous picker selection, restored when the user cancels the new-config prompt.
		/// </summary>
		int last_index_ = -1;

		string update_changelog_ = "";
		string additional_version_info_ = "Unknown";

		public MowerSettingsPage(MowerData mower)
		{
			InitializeComponent();

			LoadFromMower(mower);
        }

		/// <summary>
		/// Also called by Refresh, so loading_failed_ is reset first. On missing or unparsable
		/// JSON, a default-constructed configuration fills the controls instead.
		/// </summary>
		void LoadFromMower(MowerData mower)
		{
			MowerConfigurationJsonProperties config = new MowerConfigurationJsonProperties();
			loading_failed_ = false;
			if (mower.details.configuration != null)
			{
				try
				{
					// Only JsonException is caught here; other exceptions propagate to the caller.
					config = MowerConfigurationJsonProperties.Deserialize(mower.details.configuration);
				}
				catch (System.Text.Json.JsonException) { loading_failed_ = true; }
			}
			else { loading_failed_ = true; }

			bool show_technician_options = App.ShowTechnicianOptions();

            // Only show these buttons if the user is a technician
            ButtonEdit.IsVisible = show_technician_options;
			ButtonDelete.IsVisible = show_technician_options;
			ButtonPair.IsVisible = show_technician_options;
			ButtonReload.IsVisible = show_technician_options;
			ButtonActuatorDiagnostics.IsVisible = show_technician_options;
			ButtonRestartModem.IsVisible = show_technician_options;

            // Load mower config data
            logins_ = config.ntrip_logins;
			CorrectionsPicker.SelectedIndex = config.corrections_source;
			// The picker items are rebuilt here, so this must run before the saved selection is
			// applied.
			UpdateNTRIPList();
			if (logins_.Count > 0)
			{
				// Disable event raising and set selection
				ignore_events_ = true;
				// selected_ntrip_login is a pair index (a picker position), not an index into
				// logins_.
				NTRIPPicker.SelectedIndex = config.selected_ntrip_login;
				ignore_events_ = false;
			}

			LowFuelReturnCB.IsChecked = config.low_fuel_return;

            EnhancedPIDCB.IsChecked = config.enhanced_pid;

			ContrastSlider.Value = config.display_contrast;
			// The handler ignores its arguments, so it is called directly to show the loaded value
			// in the label.
			ContrastSlider_ValueChanged(null, null);

			// Load other info
			mower_serial_number_ = mower.serial_number;
			UpdateVersionInfo(mower);
			// Defaults loaded in place of the mower's configuration must not be saved over it.
			ButtonSave.IsEnabled = !loading_failed_;
		}

		/// <summary>
		/// Handles only the first mower with this page's serial number. UI work is posted to the
		/// main thread because the event may arrive on another thread.
		/// </summary>
		void App_MowerDataUpdate(List<MowerData> obj)
		{
			foreach (MowerData mower in obj)
			{
				if (mower.serial_number == mower_serial_number_)
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						// A user who is not a technician leaves the page when the mower
						// disconnects or another user connects. Technicians stay and keep seeing
						// updates.
						if (!mower.connected || mower.other_user_connected)
						{
							if (!App.CurrentUser.IsTechnician)
							{
								// Exit page when mower disconnects
								await Shell.Current.GoToAsync("..");
								return;
							}
						}

						UpdateVersionInfo(mower);
					});// end BeginInvokeOnMainThread()

					break;
                }

			}// end foreach(m)
		}// end App_MowerDataUpdate()

		void UpdateVersionInfo(MowerData mower)
		{
			// Null texts become "Failed to load." so the Update page and the version alert always
			// have something to show.
			additional_version_info_ = mower.details.additional_version_info == null ? "Failed to load." : mower.details.additional_version_info;
			update_changelog_ = mower.details.update_changelog == null ? "Failed to load." : mower.details.update_changelog;

			// Versions are shown with three decimals, for example 1.5 as "1.500".
			CurrentVersion.Text = "Current: " + mower.details.current_version.ToString("0.000") + " (" + mower.details.current_release_channel + ")";

			// A negative latest_version means there is no newer release in that channel, so text
			// is shown instead of a number.
			if (mower.details.latest_version < 0)
				LatestVersion.Text = "Latest: None Newer In '" + mower.details.latest_release_channel + "'";
			else
				LatestVersion.Text = "Latest: " + mower.details.latest_version.ToString("0.000") + " (" + mower.details.latest_release_channel + ")";

			OtherVersionInfo.Text = "Management Version: " + mower.details.current_management_version.ToString("0.000");

			// While the mower is updating, the button stays disabled whatever update_available
			// says.
			if (mower.state == MowerState.Updating)
			{
				ButtonUpdate.IsEnabled = false;
                ButtonUpdate.Text = "Updating...";
			}
			else
			{
				ButtonUpdate.Text = "Update";
				ButtonUpdate.IsEnabled = mower.details.update_available;
			}

			// The colour is checked in order: red for a required update, green when the latest
			// version is above the current one, grey otherwise.
			if (mower.details.required_update)
			{
				LatestVersion.TextColor = Color.Red;
			}
			else if (mower.details.latest_version > mower.details.current_version)
			{
				LatestVersion.TextColor = Color.Green;
			}
			else
			{
				LatestVersion.TextColor = Color.SlateGray;
			}

            // A network_id of 0 is treated as no paired E-stop, so both E-stop buttons are
            // disabled.
            if (mower.details.estop == null || mower.details.estop.network_id == 0)
            {
                ButtonBuzzEStop.IsEnabled = false;
                ButtonPairEStop.IsEnabled = false;

                EStopInfo.Text = "E-Stop Info:\n    No Contoso E-Stop Found";
            }
            else
            {
                ButtonBuzzEStop.IsEnabled = true;
                ButtonPairEStop.IsEnabled = true;

                String str = "E-Stop Info:\n";

                str += "    Network ID: " + mower.details.estop.network_id.ToString() + "\n";
                str += "    Status: " + mower.details.estop.status.ToString() + "\n";

                // A signal of 0 is treated as no link, and the other live readings are then shown
                // as not connected.
                if (mower.details.estop.signal == 0)
                {
                    str += "    Signal: Not Connected\n";
                    str += "    Packet Percent: Not Connected\n";
                    str += "    Remote Battery: Not Connected\n";
                }
                else
                {
                    str += "    Signal: " + mower.details.estop.signal.ToString() + " dBm\n";
                    str += "    Packet Percent: " + mower.details.estop.packet_percent.ToString() + "%\n";
                    // Raw battery is scaled by 0.1, so 125 displays as 12.5 V.
                    str += "    Remote Battery: " + (mower.details.estop.battery * 0.1).ToString() + " V\n";
                }

                EStopInfo.Text = str;
            }
        }

		/// <summary>
		/// When the update page reports that the update was applied, Shell navigation goes back one
		/// level.
		/// </summary>
		async void Update_Button_Clicked(object sender, EventArgs e)
		{
			UpdatePage page = new UpdatePage(mower_serial_number_, update_changelog_);
			page.UpdateApplied += async (_, nothing) => {
				await Shell.Current.GoToAsync("..");
			};
			await Application.Current.MainPage.Navigation.PushAsync(page);
		}

	    async void ButtonDiagnostics_Clicked(object sender, EventArgs e)
		{
			App.connection_.SendCommandMessage(ControllerMessageType.CommandActuatorDiagnostics, mower_serial_number_);
		}

		async void Check_Updates_Button_Clicked(object sender, EventArgs e)
		{
			App.connection_.CheckUpdatesMower(mower_serial_number_);
		}

		async void ButtonSoftRestart_Clicked(object sender, EventArgs e)
        {
			bool confirmation = await Shell.Current.DisplayAlert("Restart Software", "Are you sure?", "Yes", "Cancel");
			if (confirmation)
			{
				App.connection_.SoftRestartMower(mower_serial_number_);

				await Shell.Current.GoToAsync(".."); //Exit page
			}
		}

		async void ButtonHardRestart_Clicked(object sender, EventArgs e)
		{
			bool confirmation = await Shell.Current.DisplayAlert("Reboot", "Are you sure?", "Yes", "Cancel");
			if (confirmation)
			{
				App.connection_.HardRestartMower(mower_serial_number_);

				await Shell.Current.GoToAsync(".."); //Exit page
			}
		}

		/// <summary>
		/// Fewer than two elements means there is no complete pair to edit. A null result from the
		/// popup leaves the login unchanged. The picker index is read again on submit, so the write
		/// goes to whichever entry is selected at that moment.
		/// </summary>
		async void NTRIP_Login_Button_Clicked(object sender, EventArgs e)
		{
			if (logins_.Count < 2)
				return;

			NTRIPLoginPopup login_page = new NTRIPLoginPopup(logins_[NTRIPPicker.SelectedIndex * 2 + 1]);

			login_page.UserSubmitted += async (_, new_login) => {
				if (new_login != null)
					logins_[NTRIPPicker.SelectedIndex * 2 + 1] = new_login;

				await Navigation.PopPopupAsync();
			};

			await Navigation.PushPopupAsync(login_page);
		}

		/// <summary>
		/// The loop reads whole pairs only; with 5 elements i takes 0 and 2, giving two entries,
		/// and the unpaired last name is skipped. For technicians, "Add New Config" is always
		/// appended last, and the selection handler depends on that. Edit and Delete are enabled
		/// only for technicians when at least one entry exists.
		/// </summary>
		void UpdateNTRIPList()
		{
			ignore_events_ = true;
			NTRIPPicker.Items.Clear();

			for (int i = 0; i < logins_.Count - 1; i += 2)
			{
				string name = logins_[i];
				string login = logins_[i + 1];

				NTRIPPicker.Items.Add(name);
			}

			var show_write_options = App.ShowTechnicianOptions();

			if (NTRIPPicker.Items.Count == 0)
			{
				NTRIPPicker.SelectedIndex = -1;
				ButtonEdit.IsEnabled = false;
				ButtonDelete.IsEnabled = false;
			}
			else
			{
				ButtonEdit.IsEnabled = show_write_options;
				ButtonDelete.IsEnabled = show_write_options;
			}

			if(show_write_options)
				NTRIPPicker.Items.Add("Add New Config");

			ignore_events_ = false;
		}

		/// <summary>
		/// This subscription is balanced by the unsubscription in OnDisappearing, so updates reach
		/// the page only while it is shown.
		/// </summary>
		protected async override void OnAppearing()
		{
			App.connection_.MowerDataUpdate += App_MowerDataUpdate;

			if(loading_failed_)
            {
				await DisplayAlert("Error", "Could not load properties. Saving disabled.", "OK");
				ButtonSave.IsEnabled = false;
			}
            else
            {
				ButtonSave.IsEnabled = true;
            }

			base.OnAppearing();
		}

		async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
			await Shell.Current.GoToAsync("..");
		}

		/// <summary>
		/// The configuration is rebuilt entirely from the current controls. Any exception is shown
		/// in an alert, and nothing is sent if serialization returns null.
		/// </summary>
		async void ButtonSave_Clicked(object sender, EventArgs e)
        {
            try
            {
                MowerConfigurationJsonProperties properties = new MowerConfigurationJsonProperties
                {
                    selected_ntrip_login = NTRIPPicker.SelectedIndex,
                    ntrip_logins = logins_,
                    corrections_source = CorrectionsPicker.SelectedIndex,
                    low_fuel_return = LowFuelReturnCB.IsChecked,
                    display_contrast = ContrastSlider.Value,
                    enhanced_pid = EnhancedPIDCB.IsChecked,
                };

                string serialized_properties = properties.Serialize();
                if (serialized_properties != null)
                {
                    App.connection_.SendConfig(mower_serial_number_, serialized_properties);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.ToString(), "OK");
            }
        }

		protected override void OnDisappearing()
		{
			App.connection_.MowerDataUpdate -= App_MowerDataUpdate;

			base.OnDisappearing();
		}

        /// <summary>
        /// When a technician picks the last item ("Add New Config"), they are prompted for a name
        /// of up to 50 characters. Cancelling restores the previous selection. Otherwise a new pair
        /// is appended and selected at Count - 2, because the add item stays last: two entries plus
        /// the add item become three plus the add item, so index 2 is selected.
        /// </summary>
        async void NTRIPPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
			// Added an ignore events session to avoid an infinite loop
			if (ignore_events_)
			{
                last_index_ = NTRIPPicker.SelectedIndex;
                return;
			}

			if (App.ShowTechnicianOptions() && NTRIPPicker.SelectedIndex == NTRIPPicker.Items.Count - 1)
			{
				string name = await DisplayPromptAsync("Enter Name Of New Config", "", "Add", "", null, 50);

				if (name == null)
				{
					ignore_events_ = true;
					NTRIPPicker.SelectedIndex = last_index_;
					ignore_events_ = false;
					last_index_ = NTRIPPicker.SelectedIndex;
					return;
				}

				logins_.Add(name);
				// New entries start with this fixed login string, which the login popup can then
				// change.
				logins_.Add("TCP:RTCM32::2101:::");

				UpdateNTRIPList();

                ignore_events_ = true;
				NTRIPPicker.SelectedIndex = NTRIPPicker.Items.Count - 2;
                ignore_events_ = false;
            }
			
			last_index_ = NTRIPPicker.SelectedIndex;
		}

		/// <summary>
		/// Removes the selected pair. After the first RemoveAt, the login shifts down into the same
		/// slot, so the same index is removed twice; for index 1, elements 2 and 3 go.
		/// </summary>
		void ButtonDelete_Clicked(object sender, EventArgs e)
		{
			int index = NTRIPPicker.SelectedIndex;

			if(logins_.Count > 1)
            {
				logins_.RemoveAt(index * 2);
				logins_.RemoveAt(index * 2);
			}

			UpdateNTRIPList();

			ignore_events_ = true;
            // With more than one item left, the previous entry is selected, clamped at 0. Deleting
            // entry 1 of three selects entry 0.
            if (NTRIPPicker.Items.Count > 1)
				NTRIPPicker.SelectedIndex = Math.Max(0, index - 1);
			else
				NTRIPPicker.SelectedIndex = index - 1;
			ignore_events_ = false;
		}

		async void Version_Tapped(object sender, EventArgs e)
		{
			await DisplayAlert("Additional Version Info", additional_version_info_, "Close");
		}

		/// <summary>
		/// Discards unsaved edits by reloading from the connection's current data for this serial
		/// number. If no mower matches, the page is left as it is.
		/// </summary>
		async void ButtonRefresh_Clicked(object sender, EventArgs e)
        {
			bool confirmation = await Shell.Current.DisplayAlert("Refresh Settings", "This will discard any unsaved changes and reload settings from the mower. Are you sure?", "Yes", "Cancel");
			if (confirmation)
			{
				foreach (MowerData m in App.connection_.GetMowers())
				{
					if (m.serial_number == mower_serial_number_)
					{
						LoadFromMower(m);
						break;
					}
				}
			}
		}

		/// <summary>
		/// The pairing command is sent only after the user confirms.
		/// </summary>
		async void ButtonPair_Clicked(object sender, EventArgs e)
        {
			bool confirmation = await Shell.Current.DisplayAlert("Pair Actuators", "Are you sure? This may take a moment.", "Yes", "Cancel");
			if (confirmation)
			{
				App.connection_.PairActuatorMower(mower_serial_number_);
			}
		}

		void ButtonReload_Clicked(object sender, EventArgs e)
		{
			App.connection_.ReloadCalibrationMower(mower_serial_number_);
		}

        void ContrastSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
			ContrastValueLabel.Text = ContrastSlider.Value.ToString("0.00");
		}

		void ButtonBuzzEStop_Clicked(object sender, EventArgs e)
		{
			App.connection_.SendCommandMessage(ControllerMessageType.CommandBuzzEStop, mower_serial_number_);
		}

		/// <summary>
		/// The sheet has no cancel button, so any other result, such as dismissing it, sends
		/// nothing. "All Connected Mowers" sends the pair command to each mower returned by
		/// GetMowers.
		/// </summary>
		async void ButtonPairEStop_Clicked(object sender, EventArgs e)
		{
			string[] options = { "This Mower", "All Connected Mowers" };
            string result = await Shell.Current.DisplayActionSheet("Pair E-Stop", null, null, options);
  
            if (result == options[0])
            {
				App.connection_.SendCommandMessage(ControllerMessageType.CommandPairEStop, mower_serial_number_);
			}
			else if (result == options[1])
			{
				foreach (MowerData m in App.connection_.GetMowers())
					App.connection_.SendCommandMessage(ControllerMessageType.CommandPairEStop, m.serial_number);
			}
		}

		/// <summary>
		/// Each tab handler shows one section and marks its button dark red, and the other two
		/// buttons plain red.
		/// </summary>
		void MowerTabButton_Pressed(object sender, EventArgs e)
		{
			MowerSettings.IsVisible = true;
			MowerTabButton.BackgroundColor = Color.DarkRed;

            EStopSettings.IsVisible = false;
            EStopTabButton.BackgroundColor = Color.Red;

            ServiceSettings.IsVisible = false;
            ServiceTabButton.BackgroundColor = Color.Red;
        }

		void EStopTabButton_Pressed(object sender, EventArgs e)
		{
            MowerSettings.IsVisible = false;
            MowerTabButton.BackgroundColor = Color.Red;

            EStopSettings.IsVisible = true;
            EStopTabButton.BackgroundColor = Color.DarkRed;

            ServiceSettings.IsVisible = false;
            ServiceTabButton.BackgroundColor = Color.Red;
        }

		void ServiceTabButton_Pressed(object sender, EventArgs e)
		{
            MowerSettings.IsVisible = false;
            MowerTabButton.BackgroundColor = Color.Red;

            EStopSettings.IsVisible = false;
            EStopTabButton.BackgroundColor = Color.Red;

            ServiceSettings.IsVisible = true;
            ServiceTabButton.BackgroundColor = Color.DarkRed;
        }

		/// <summary>
		/// The modem restart command is sent only after the user confirms.
		/// </summary>
		async void ButtonRestartModem_Clicked(object sender, EventArgs e)
		{
			bool confirmation = await Shell.Current.DisplayAlert("Restart Modem", "Are you sure? This may take several minutes.", "Yes", "Cancel");
			if (confirmation)
			{
				App.connection_.SendCommandMessage(ControllerMessageType.CommandRestartModem, mower_serial_number_);
			}
		}
    }
}
