/*
 * Builds the machine list by merging mowers reported live by App.connection_ with mowers returned
 * by the backend data store, and keeps it current. ExecuteLoadItemsCommand rebuilds the private
 * mower_list_ from a snapshot of online_mowers_ plus the backend records, while
 * App_MowerDataUpdate, raised by the connection, patches online state in place. Both end in
 * UpdateMowerList, which copies mower_list_ into the bound Items, applying the serial-number
 * search text. The tap and button commands navigate, prompt for a pin to connect or disconnect,
 * open configuration for live mowers, or show a details popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;

using Xamarin.Forms;

using FenroMex.Models;
using FenroMex.Views;
using FenroMex.Services;
using System.Linq;
using Xamarin.Forms.Maps;

namespace FenroMex.ViewModels
{
    public class MowersViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field for SelectedItem; setting the property also triggers navigation.
        /// </summary>
        private Mower _selectedItem;
        public MowerBackendDataStore DataStore;
        private bool loading_failed_ = false;
        private bool none_found_ = false;

        /// <summary>
        /// Set when the backend returns null or the load throws; cleared at the start of each load.
        /// </summary>
        public bool LoadingFailed
        {
            get { return loading_failed_; }
            set { SetProperty(ref loading_failed_, value); }
        }

        public ObservableCollection<Mower> Items { get; }

        public Command LoadItemsCommand { get; }
        public Command AddItemCommand { get; }
        public Command <Mower> ItemTapped { get; }
        public Command<Mower> ImageTapped { get; }
        public Command<Mower> ConfigurePushed { get; }
        public Command<Mower> ConnectPushed { get; }
        public Command ConnectAnyPushed { get; }

        /// <summary>
        /// True only when a search string is active and no mower matches it; an empty unfiltered
        /// list leaves it false.
        /// </summary>
        public bool NoneFound
        {
            get { return none_found_; }
            set { SetProperty(ref none_found_, value); }
        }

        /// <summary>
        /// Last mower list received from the connection; ExecuteLoadItemsCommand copies it, and
        /// OnMowerConfigure reads it to find live data for a serial number.
        /// </summary>
        private List<MowerData> online_mowers_ = new List<MowerData>();
        /// <summary>
        /// Full, unfiltered merged list; Items is only ever rebuilt from it by UpdateMowerList.
        /// </summary>
        private List<Mower> mower_list_ = new List<Mower>();
        /// <summary>
        /// Starts empty, so UpdateMowerList shows every mower until a search is entered.
        /// </summary>
        private string current_search_string_ = "";

        public MowersViewModel()
        {
            Title = "Machines";
            Items = new ObservableCollection<Mower>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            DataStore = MowerBackendDataStore.Instance();
            
            ItemTapped = new Command<Mower>(OnItemSelected);
            ImageTapped = new Command<Mower>(OnImageSelected);
            ConfigurePushed = new Command<Mower>(OnMowerConfigure);
            ConnectPushed = new Command<Mower>(OnMowerConnect);
            ConnectAnyPushed = new Command(OnAnyMowerConnect);

            // Seeds the live list so a load before the first update event still sees online
            // mowers.
            online_mowers_ = App.connection_.GetMowers();
            App.connection_.MowerDataUpdate += App_MowerDataUpdate;
        }

        ~MowersViewModel()
        {
            App.connection_.MowerDataUpdate -= App_MowerDataUpdate;
        }

        /// <summary>
        /// Each entry of mower_list_ is matched to the new live list by serial number. An entry is
        /// rewritten only when its connected or other-user flag differs or it was marked offline,
        /// and an entry missing from the update is marked offline once. Items is rebuilt only if
        /// some entry changed. Example: mower 42 listed offline, now reported with connected true,
        /// becomes online and configurable.
        /// </summary>
        private void App_MowerDataUpdate(List<MowerData> online_mowers)
        {
            online_mowers_ = online_mowers;

            // Technicians can configure any online mower; other users only the one they are
            // connected to.
            bool tech_options = App.ShowTechnicianOptions();

            bool update_items = false;

            // Walks the full list, so a search filter on Items does not shift the positions.
            for (int j = 0; j < mower_list_.Count; j++)
            {
                bool found_match = false;
                Mower mower_item = mower_list_[j];

                foreach (MowerData mower_info in online_mowers)
                {
                    if (mower_info.serial_number == mower_item.MachineSerialNumber)
                    {
                        found_match = true;
                        // Unchanged entries are left alone and cause no rebuild.
                        if (mower_item.Connected != mower_info.connected ||
                            mower_item.OtherUserConnected != mower_info.other_user_connected || mower_item.Online != true)
                        {
                            mower_item.Online = true;
                            mower_item.Connected = mower_info.connected;
                            mower_item.OtherUserConnected = mower_info.other_user_connected;
                            mower_item.AccentColor = mower_info.GetAccentColor();
                            mower_item.CanConfigure = tech_options || mower_info.connected;

                            // The accent character picks the icon: p purple, w grey, anything else
                            // blue.
                            if (mower_info.accent_color == 'p')
                                mower_item.MowersPageImage = "Images/mower_active_purple.png";
                            else if (mower_info.accent_color == 'w')
                                mower_item.MowersPageImage = "Images/mower_active_grey.png";
                            else
                                mower_item.MowersPageImage = "Images/mower_active_blue.png";

                            // Puts the same object back at index j, so the list order stays as
                            // loaded.
                            mower_list_.RemoveAt(j);
                            mower_list_.Insert(j, mower_item);

                            update_items = true;
                            break;
                        }
                    }
                }

                // Only a change from online to offline is applied, so mowers that stay offline
                // cause no rebuild.
                if (found_match == false && mower_item.Online == true)
                {
                    mower_item.Online = false;
                    mower_item.Connected = false;
                    mower_item.OtherUserConnected = false;
                    mower_item.AccentColor = Color.Default;
                    mower_item.CanConfigure = false;
                    mower_item.MowersPageImage = "Images/mower_offline.png";
                    mower_list_.RemoveAt(j);
                    mower_list_.Insert(j, mower_item);
                    update_items = true;
                }
            }

            if (update_items) {
                UpdateMowerList();
            }
        }

        /// <summary>
        /// Rebuilds mower_list_: first every live mower from a sorted copy of online_mowers_, then
        /// backend records merged by serial number. A backend record matching a live mower only
        /// lends it timing, version, vehicle and last-online details; one with no match is appended
        /// as an offline, non-configurable row. Example: live [7, 3] and backend [3, 5] give [3
        /// live with backend details, 7 live, 5 offline].
        /// </summary>
        async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;

            LoadingFailed = false;

            bool tech_options = App.ShowTechnicianOptions();

            try
            {
                // Cleared before the await, so an exception part way leaves mower_list_ partly
                // built while Items keeps its previous contents, because the catch does not
                // rebuild it.
                mower_list_.Clear();

                // Sorting a copy leaves online_mowers_ itself in its received order.
                List<MowerData> online_mowers = new List<MowerData>(online_mowers_);
                online_mowers.Sort((x, y) => (int)(x.serial_number - y.serial_number));

                foreach (MowerData mower_info in online_mowers)
                {
                    Mower mower_item = new Mower();
                    mower_item.MachineSerialNumber = (int) mower_info.serial_number;
                    mower_item.Connected = mower_info.connected;
                    mower_item.OtherUserConnected = mower_info.other_user_connected;
                    mower_item.Online = true;
                    mower_item.AccentColor = mower_info.GetAccentColor();

                    if (mower_info.accent_color == 'p')
                        mower_item.MowersPageImage = "Images/mower_active_purple.png";
                    else if (mower_info.accent_color == 'w')
                        mower_item.MowersPageImage = "Images/mower_active_grey.png";
                    else
                        mower_item.MowersPageImage = "Images/mower_active_blue.png";

                    mower_item.CanConfigure = (tech_options || mower_info.connected);

                    mower_list_.Add(mower_item);
                }

                var mowers = await DataStore.GetItemsAsync(true);
                // A null result counts as a failed backend load; the live mowers alone are still
                // shown.
                if (mowers == null)
                {
                    LoadingFailed = true;
                    UpdateMowerList();
                    return;
                }

                List<Mower> list = mowers.ToList();
                list.Sort((x, y) => x.MachineSerialNumber - y.MachineSerialNumber);

                foreach (Mower item2 in list)
                {
                    bool found_match = false;

                    // Only matters if this record ends up appended as an offline row; a matched
                    // record is discarded.
                    item2.MowersPageImage = "Images/mower_offline.png";

                    for (int j = 0; j < mower_list_.Count; j++)
                    {
                        Mower item1 = mower_list_[j];
                        if (item1.MachineSerialNumber == item2.MachineSerialNumber)
                        {
                            item1.TimePositionUpdated = item2.TimePositionUpdated;
                            item1.CurrentVersion = item2.CurrentVersion;
                            item1.VehicleInfo = item2.VehicleInfo;
                            item1.LastOnlineTime = item2.LastOnlineTime;
                            found_match = true;

                            mower_list_.RemoveAt(j);
                            mower_list_.Insert(j, item1);

                            break;
                        }
                    }

                    if (found_match == false) {
                        item2.CanConfigure = false;
                        mower_list_.Add(item2);
                    }
                }

                UpdateMowerList();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                LoadingFailed = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void OnDisappearing() { }

        /// <summary>
        /// Shows the busy state only when nothing is listed yet, and clears the selection; that
        /// calls OnItemSelected with null, which returns at once.
        /// </summary>
        public void OnAppearing()
        {
            if (Items.Count == 0)
                IsBusy = true;

            SelectedItem = null;
        }

        /// <summary>
        /// Selecting a row through binding navigates immediately via OnItemSelected.
        /// </summary>
        public Mower SelectedItem
        {
            get => _selectedItem;
            set
            {
                SetProperty(ref _selectedItem, value);
                OnItemSelected(value);
            }
        }

        /// <summary>
        /// Prompts for a pin of up to six digits and connects with serial number 0; a cancelled or
        /// non-numeric entry fails TryParse and nothing is sent.
        /// </summary>
        async void OnAnyMowerConnect()
        {
            string pin = await Shell.Current.DisplayPromptAsync("Enter Mower Pin", "The pin is shown on the LCD.", "OK", "Cancel", null, 6, Keyboard.Numeric);

            int pin_int;
            if (int.TryParse(pin, out pin_int))
            {
                App.connection_.ConnectToMower(0, pin_int);
            }
        }

        /// <summary>
        /// Stores the search text and refilters Items from mower_list_ without reloading.
        /// </summary>
        public void OnSearchCallback(string text)
        {
            current_search_string_ = text;
            UpdateMowerList();
        }

        /// <summary>
        /// Rebuilds Items from mower_list_ in its current order. With a search string, a mower is
        /// kept when its decimal serial number contains the text, so 12 matches both 12 and 3120.
        /// </summary>
        private void UpdateMowerList()
        {
            NoneFound = false;

            if (current_search_string_.Length == 0) {

                Items.Clear();
                foreach (Mower item in mower_list_)
                {
                    Items.Add(item);
                }

                return;
            }

            Items.Clear();
            foreach (Mower item in mower_list_)
            {
                if (item.MachineSerialNumber.ToString().Contains(current_search_string_))
                {
                    Items.Add(item);
                }
            }

            if (Items.Count == 0)
                NoneFound = true;
        }

        /// <summary>
        /// A mower held by another user only shows a notice, a free unconnected mower asks for its
        /// pin and connects, and a connected mower asks for confirmation before disconnecting.
        /// </summary>
        async void OnMowerConnect(Mower item)
        {
            if (item == null)
                return;

            if (item.OtherUserConnected)
            {
                await Shell.Current.DisplayAlert("Notice", "Someone else is already controlling this mower.", "OK");
            } else if (item.Connected == false)
            {

                string pin = await Shell.Current.DisplayPromptAsync("Enter Mower Pin", "The pin is shown on the LCD.", "OK", "Cancel", null, 6, Keyboard.Numeric);

                int pin_int;
                if (int.TryParse(pin, out pin_int))
                {
                    App.connection_.ConnectToMower((uint)item.MachineSerialNumber, pin_int);
                }

            } else
            {
                bool response = await Shell.Current.DisplayAlert("Disconnect From Mower", "Are you sure? Any active plan will be canceled.", "Disconnect", "Cancel");
                if (response) {
                    App.connection_.DisconnectFromMower((uint)item.MachineSerialNumber);
                }
            }
        }

        /// <summary>
        /// Opens configuration with the live MowerData for this serial; a mower absent from the
        /// last update opens nothing.
        /// </summary>
        async void OnMowerConfigure(Mower item)
        {
            if (item == null)
                return;

            foreach(MowerData mower_info in online_mowers_)
            {
                if (mower_info.serial_number == item.MachineSerialNumber)
                {
                    await Application.Current.MainPage.Navigation.PushAsync(new ConfigureMowerTabPage(mower_info));
                    break;
                }
            }
        }

        /// <summary>
        /// Connected mowers go to the Mow page with the serial as select_mower, online but
        /// unconnected ones to the Monitor page as view_mower, and offline mowers do nothing.
        /// </summary>
        async void OnItemSelected(Mower item)
        {
            if (item == null)
                return;

            if (item.Connected)
            {
                await Shell.Current.GoToAsync($"//{nameof(MowPage)}?select_mower={item.MachineSerialNumber.ToString()}");
            }
            else if (item.Online)
            {
                await Shell.Current.GoToAsync($"//{nameof(MonitorPage)}?view_mower={item.MachineSerialNumber.ToString()}");
            }
        }

        /// <summary>
        /// Refreshes VehicleInfo from the connection's current data when it has any for this
        /// serial, then shows the details popup even if no live data was found.
        /// </summary>
        async void OnImageSelected(Mower item)
        {
            List<MowerData> mower_infos = App.connection_.GetMowers();

            foreach(MowerData mower in mower_infos)
            {
                if (mower.serial_number == item.MachineSerialNumber)
                {
                    if (mower.details.mower_vehicle_info == null)
                        break;

                    item.VehicleInfo = mower.details.mower_vehicle_info;

                    break;
                }
            }

            MowerDetailsPopup page = new MowerDetailsPopup(item);

            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(page);
        }
    }
}
