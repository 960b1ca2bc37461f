/*
 * Shows live mower positions as pins on a map and a status panel for one selected mower. The
 * connection's MowerDataUpdate event, subscribed while the page is shown, rebuilds every pin from
 * each snapshot and then redraws the panel on the main thread. A mower is chosen through a pin
 * tap, the view_mower query value or a status-label tap, and tapping empty map clears the choice.
 * While tracking is on, each update recenters the map on the selected mower; dragging the map or
 * deselecting turns it off. A half-second timer shows the disconnected label for as long as the
 * page is visible.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using FenroMex.ViewModels;
using static System.Math;
namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [QueryProperty("view_mower", "view_mower")]
    public partial class MonitorPage : ContentPage
    {
        private static readonly string mower_deselected_text_ = "Tap A Mower For More Info";
        /// <summary>
        /// When true, each data update recenters the map on the selected mower at the current zoom;
        /// dragging the map or deselecting clears it, and selecting or tapping the status label
        /// sets it again.
        /// </summary>
        public bool is_tracking_;
        /// <summary>
        /// Makes sure the automatic first centering on the first pin happens only once per page
        /// instance, so later updates don't override the user's view.
        /// </summary>
        private bool has_centered_;
        /// <summary>
        /// Zero means no mower is selected; DeselectMower and OnDisappearing both reset it to zero.
        /// </summary>
        private int selected_serial_number_;
        private MonitorViewModel view_model_;
        private Polyline plan_line_;
        private bool appeared_;
        /// <summary>
        /// Latest snapshot of all mowers, used by SelectMower to find the chosen mower's position
        /// before the next update arrives.
        /// </summary>
        private List<MowerData> mowers_;
        /// <summary>
        /// Holds the last data seen for the selected serial and is not cleared on deselect;
        /// UpdateMowerDetailLabels compares serials so stale data is not shown.
        /// </summary>
        private MowerData mower_selected_;
        /// <summary>
        /// Write-only target for the navigation query parameter of the same name, so navigating
        /// with a serial selects that mower.
        /// </summary>
        public int view_mower
        {
            set { SelectMower(value); }
        }
        public MonitorPage()
        {
            is_tracking_ = true;
            InitializeComponent();
            // Seeds the mower list so a selection made before the first update can still find its
            // mower.
            mowers_ = App.connection_.GetMowers();
            BindingContext = view_model_ = new MonitorViewModel();

            map.OnMapDrag += Map_OnMapDrag;
        }

        protected override async void OnAppearing()
        {
            appeared_ = true;
            // Visibility of the details button follows whether a selection survived, and the
            // details section always starts collapsed.
            await App.EnforceLogin();
            if (selected_serial_number_ == 0)
            {
                ButtonMowerDetails.IsVisible = false;
            }
            else
            {
                ButtonMowerDetails.IsVisible = true;
            }
            ButtonMowerDetails.Text = "Details";
            MowerDetailsExpanded.IsVisible = false;
            base.OnAppearing();
            // The timer keeps running only while its callback returns true, so it stops on the
            // first tick after OnDisappearing sets appeared_ to false.
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
            {
                DisconnectedLabel.IsVisible = !App.connection_.Connected();
                return appeared_;
            });

            // Paired with the unsubscribe in OnDisappearing, so repeated appear/disappear cycles
            // don't stack handlers.
            App.connection_.MowerDataUpdate += App_MowerDataUpdate;
        }
        /// <summary>
        /// Builds the new pins before switching to the main thread, then replaces every map pin at
        /// once.
        /// </summary>
        private void App_MowerDataUpdate(List<MowerData> obj)
        {
            Pin selected_pin = null;
            List<MowerPin> pins = new List<MowerPin>();
            mowers_ = obj;
            foreach (MowerData d in obj)
            {
                if (d.serial_number == selected_serial_number_)
                {
                    mower_selected_ = d;
                }
                // A position of exactly 0,0 is treated as no fix, so that mower gets no pin but
                // can still be the selected mower.
                if(d.lat != 0 || d.lon != 0)
                {
                    MowerPin p = new MowerPin {
                        Label = d.serial_number.ToString(),
                        Position = new Position(d.lat, d.lon),
                        Rotation = d.heading,
                        Color = d.accent_color
                    };
                    p.MarkerClicked += Pin_MarkerClicked;

                    if (d.serial_number == selected_serial_number_)
                    {
                        selected_pin = p;
                    }
                    pins.Add(p);
                }
            }
            // Map and label changes are made on the main thread, since the event may arrive from
            // another thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // clear all old mowers

                if (map.Pins.Count != 0)
                {
                    map.Pins.Clear();
                }
                // add new mowers
                foreach (MowerPin pin in pins)
                {
                    map.Pins.Add(pin);
                }
                map.MowerPins = pins;

                // First centering uses a 0.1 mile radius around the first pin in list order, not
                // the selected mower.
                if (pins.Count > 0 && !has_centered_)
                {
                    map.MoveToRegion(
                        MapSpan.FromCenterAndRadius(
                            pins[0].Position,
                            Distance.FromMiles(0.1)));
                    has_centered_ = true;
                }
                if (selected_pin != null && is_tracking_)
                {
                    // Tracking keeps the user's current zoom by reusing the visible radius and
                    // only moving the center; before the map has a visible region nothing moves.
                    MapSpan r = map.VisibleRegion;
                    if (r != null)
                    {
                        map.MoveToRegion(
                        MapSpan.FromCenterAndRadius(
                            selected_pin.Position,
                            r.Radius));
                        has_centered_ = true;
                    }
                }
                // Runs after the pin clear, so the home pin this adds survives until the next
                // update clears it.
                UpdateMowerDetailLabels(mower_selected_);
            });
        }

        protected override void OnDisappearing()
        {
            App.connection_.MowerDataUpdate -= App_MowerDataUpdate;
            // Leaving the page drops the selection, so returning starts deselected unless
            // view_mower is set again.
            selected_serial_number_ = 0;
            appeared_ = false;
            base.OnDisappearing();
        }
        private void DeselectMower()
        {
            is_tracking_ = false;
            MowerOverviewLabel.Text = mower_deselected_text_;
            ButtonMowerDetails.IsVisible = false;
            MowerDetailsExpanded.IsVisible = false;
            selected_serial_number_ = 0;
            MowerDetailsExpanded.IsVisible = false;
            ButtonMowerDetails.Text = "Details";
        }
        private void SelectMower(int new_serial)
        {
            // The loading text is shown only when the serial changes, so reselecting the same
            // mower keeps its current status.
            if (new_serial != selected_serial_number_)
            {
                MowerOverviewLabel.Text = "Status Loading...";
            }
            selected_serial_number_ = new_serial;
            ButtonMowerDetails.IsVisible = true;
            // update mower selected if it isn't current
            foreach (MowerData m in mowers_)
            {
                if (selected_serial_number_ == m.serial_number)
                {
                    // Recenters without changing zoom, and only when the mower has a fix and the
                    // map already has a visible region.
                    if (m.lat != 0 || m.lon != 0)
                    {
                        // center map on selected mower
                        MapSpan region = map.VisibleRegion;
                        if (region != null)
                        {
                            map.MoveToRegion(MapSpan.FromCenterAndRadius(
                                new Position(m.lat, m.lon),
                                region.Radius));
                        }
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UpdateMowerDetailLabels(m);
                    });
                    break;
                }
            }
            // Tracking is turned on even when the serial isn't in the list yet, so the mower is
            // followed once an update brings its pin.
            is_tracking_ = true;
        }

        private void Pin_MarkerClicked(object sender, PinClickedEventArgs e)
        {
            Pin p = (Pin)sender;
            // get mower that was clicked
            int serial = Int32.Parse(p.Label);
            SelectMower(serial);
        }
        private void MowMap_MapClicked(object sender, MapClickedEventArgs e)
        {
            DeselectMower();
        }
        private void Map_OnMapDrag(object sender, int e)
        {
            // Any manual pan stops following, so the next update does not pull the map back.
            is_tracking_ = false;
        }
        private void StatusLabelTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {  
            if (selected_serial_number_ > 0)
            {
                is_tracking_ = true;
                // center map on selected mower
                foreach (Pin p in map.Pins)
                {
                    // Home pins ("Home Location") share map.Pins; only mower pins carry a serial.
                    if(p is MowerPin && Int32.Parse(p.Label) == selected_serial_number_)
                    {
                        // Unlike selection, this resets the zoom to a fixed 0.1 mile radius.
                        map.MoveToRegion(MapSpan.FromCenterAndRadius(p.Position, Distance.FromMiles(0.1)));
                        break;
                    }
                }
                
            }
        }
        private void ButtonMowerDetails_Clicked(object sender, EventArgs e)
        {
            if(MowerDetailsExpanded.IsVisible == false)
            {
                MowerDetailsExpanded.IsVisible = true;
                ButtonMowerDetails.Text = "Collapse";
            }else if(MowerDetailsExpanded.IsVisible == true)
            {
                MowerDetailsExpanded.IsVisible = false;
                ButtonMowerDetails.Text = "Details";
            }
        }
        private void UpdateMowerDetailLabels(MowerData mower)
        {
            // With no selection, or before an update has brought the selected mower, the label is
            // reset and nothing else is drawn.
            string status_string = selected_serial_number_ > 0 ? "Status Loading..." : mower_deselected_text_;
            if(selected_serial_number_ == 0 || mower == null || mower.serial_number != selected_serial_number_)
            {
                MowerOverviewLabel.Text = status_string;
                return;
            }
            // The old plan line is always removed, so at most one plan is drawn; a mower with no
            // plan leaves none on the map.
            if(plan_line_ != null)
            {
                map.MapElements.Remove(plan_line_);
            }
            if(mower.details.current_plan != null)
            {
                
                plan_line_ = new Xamarin.Forms.Maps.Polyline();
                plan_line_.StrokeColor = Xamarin.Forms.Color.White;
                plan_line_.StrokeWidth = 4;

                foreach (var loc in mower.details.current_plan)
                {
                    plan_line_.Geopath.Add(loc);
                }

                // Add the polyline to the map
                map.MapElements.Add(plan_line_);
            }
            // Both coordinates must be nonzero here, which is stricter than the pin check, where
            // either nonzero coordinate is enough.
            if(mower.details.home_position.Latitude != 0 && mower.details.home_position.Longitude != 0)
            {
                HomePin h = new HomePin() 
                {
                    Position = mower.details.home_position,
                    Type = PinType.SavedPin,
                    Label = "Home Location"
                };
                map.Pins.Add(h);
            }
            
            // set label text
            MowerState status = mower.state;
            if (status == MowerState.Idle)
            {
                status_string = "Status: Idle";
            }
            else if (status == MowerState.Manual)
            {
                status_string = "Status: Manual";
            }
            else if (status == MowerState.Ready)
            {
                status_string = "Status: Ready";
            }
            else if (status == MowerState.Busy)
            {
                status_string = "Status: Busy";
            }
            else if (status == MowerState.Finished)
            {
                status_string = "Status: Finished";
            }
            else if (status == MowerState.Mowing)
            {
                // Progress is appended as a percent, e.g. progress 42 gives "Status: Mowing 42%".
                status_string = "Status: Mowing " + mower.progress.ToString() + "%";
            }
            else if (status == MowerState.Paused)
            {
                status_string = "Status: Paused";
            }
            else if (status == MowerState.LocalPause)
            {
                status_string = "Status: Locally Paused";
            }
            else if (status == MowerState.Faulted)
            {
                status_string = "Status: Fault";
            }
            else if (status == MowerState.FaultCleared)
            {
                status_string = "Status: Fault Cleared";
            }
            else if (status == MowerState.ReturningHome)
            {
                status_string = "Status: Returning Home";
            }
            else if (status == MowerState.Recording)
            {
                status_string = "Status: Recording Plan";
            }else if(status == MowerState.Updating)
            {
                status_string = "Status: Updating " + mower.progress.ToString() + "%";
            }
            else
            {
                status_string = "ERROR: Unknown Status";
            }
            if(mower.details.controller != null && mower.details.controller.name.Length > 0)
            {
                // The operator name goes on a second line of the overview label, e.g. "1234
                // Status: Busy" followed by "Operated By: " and the name.
                status_string += "\nOperated By: " + mower.details.controller.name;
            }
            
            MowerOverviewLabel.Text = mower.serial_number.ToString() + " " + status_string;
            MowerStatusLabel.Text = "Status: " + mower.status_string;
            // The factor is the metres-per-second-to-mph ratio; e.g. speed 3.0 gives 6.708, shown
            // as 6.71 mph.
            float speed = mower.speed * 2.236f; // to mph
            MowerSpeedLabel.Text = "Speed: " + Round(speed, 2) + " mph";
            MowerVoltageLabel.Text = "Voltage: " + mower.voltage + " V";
            // gal
            float fuel = 2f * mower.fuel_level / 100f;
            // Levels of 95 and above give 1.9 or more and read ">= 1.9 gal"; for example, 94 gives
            // 1.88 and shows "1.9 gal" without the prefix.
            if(fuel < 1.9)
            {
                MowerFuelLevelLabel.Text = "Fuel Level: " + fuel.ToString("0.0") + " gal";
            }
            else
            {
                MowerFuelLevelLabel.Text = "Fuel Level: >= " + fuel.ToString("0.0") + " gal";
            }
            
            MowerLatitudeLabel.Text = "Latitude: " + Round(mower.lat, 6);
            MowerLongitudeLabel.Text = "Longitude: " + Round(mower.lon, 6);
            MowerHeadingLabel.Text = "Heading: " + Round(mower.heading, 1);
        }
    }
}
