/*
 * A mower row for the Machines page. The serial, version, vehicle and time fields come from the
 * backend's JSON. The JsonIgnore properties hold live state that the app sets, and they raise
 * PropertyChanged so bound controls redraw.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Xamarin.Forms;

namespace FenroMex.Models
{
    /// <summary>
    /// One row of the Machines page: a mower as the backend lists it (api/mowers/list), with the
    /// live state that the controller connection adds.
    /// </summary>
    public class Mower : INotifyPropertyChanged
    {
        bool online_;
        bool connected_;
        bool other_user_connected_;
        bool can_configure_;
        Color accent_color_ = Color.Default;
        /// <summary>
        /// The offline image is shown until something sets another one.
        /// </summary>
        string mowers_page_image_ = "Images/mower_offline.png";

        public int MachineSerialNumber { get; set; }
        public DateTime? TimePositionUpdated { get; set; }
        public string CurrentVersion { get; set; }
        public string VehicleInfo { get; set; }
        public DateTime? LastOnlineTime { get; set; }

        [JsonIgnore]
        public bool Online { get => online_; set => Set(ref online_, value); }

        [JsonIgnore]
        public bool Connected
        {
            get => connected_;
            // ConnectButtonString is computed from Connected, so its change is raised here too; it
            // reads "Disconnect" once Connected is true.
            set { Set(ref connected_, value); OnPropertyChanged(nameof(ConnectButtonString)); }
        }

        [JsonIgnore]
        public bool OtherUserConnected { get => other_user_connected_; set => Set(ref other_user_connected_, value); }

        [JsonIgnore]
        public bool CanConfigure { get => can_configure_; set => Set(ref can_configure_, value); }

        [JsonIgnore]
        public Color AccentColor { get => accent_color_; set => Set(ref accent_color_, value); }

        [JsonIgnore]
        public string MowersPageImage { get => mowers_page_image_; set => Set(ref mowers_page_image_, value); }

        [JsonIgnore]
        public string ConnectButtonString => Connected ? "Disconnect" : "Connect";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unlike BaseViewModel.SetProperty, this raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            field = value;
            OnPropertyChanged(name);
        }

        void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
