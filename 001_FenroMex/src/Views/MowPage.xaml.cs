/*
 * Drives a map page that shows connected mowers, a tappable list of mower items, obstacle overlays
 * and plan controls. The constructor binds the page to itself, builds the tap commands and
 * subscribes to a global touch feed, which hit-tests each release against the list items and sends
 * it to the action, fault or selection handler. OnAppearing hooks the connection's data and map
 * events and starts a half-second timer. That timer shows the disconnected label and drops
 * overlays whose mower has not reported for two seconds. Map updates create or refresh one overlay
 * per serial number in overlays_, on the main thread.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using FenroMex.Services;
using FenroMex.Utils;
using FenroMex.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms.Shapes;
using FenroMex.Models;

namespace FenroMex.Views
{
    [QueryProperty("select_mower", "select_mower")]
    [QueryProperty("load_plan", "load_plan")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MowPage : ContentPage
    {
        public MowingPlanBackendDataStore DataStore;
        public Command<MowerDetailStruct> ItemTapped { get; }
        public Command<MowerDetailStruct> ItemDoubleTapped { get; }
        public Command<MowerDetailStruct> MowerActionButtonTapped { get; }


        private bool has_centered_ = false;
        /// <summary>
        /// Zero means no mower is selected; Map_OnLongTap does nothing while it is zero.
        /// </summary>
        private uint selected_serial_number_ = 0;
        private bool appeared_ = false;

        private bool help_active_ = false;
        private MowingPlan loaded_plan_;

        private INotificationManager notifications_;

        // Shell applies a route's query again when the user comes back with "..", and 0 for a key that a
        // later route lacks: a key acts only when the route being navigated to names it.
        private string route_;
        /// <summary>
        /// The condition is true when route_ is null (null != false) or the route names the key. A
        /// query of "select_mower=5" applied on the way back through ".." to a route without that
        /// key is therefore ignored.
        /// </summary>
        public int select_mower { set { if (route_?.Contains("select_mower=") != false) SelectMower((uint)value); } }
        public int load_plan { set { if (route_?.Contains("load_plan=") != false) LoadPlan(value); } }

        private uint stuck_mower_ = 0;

        public bool is_tracking_ = true;

        /// <summary>
        /// Toggles selection: tapping the already selected item deselects it, and any other item is
        /// selected by its serial number.
        /// </summary>
        async void OnMowerSelected(MowerDetailStruct item)
        {
            if (item == null)
            {
                return;
            }

            if (item.is_selected)
            {
                Deselect_Mower();
            }
            else
            {
                SelectMower(item.serial_num);
            }


        }

        /// <summary>
        /// Work is posted to the main thread, so false is returned at once. Used as a
        /// Device.StartTimer callback, that false makes the timer fire only once.
        /// </summary>
        bool VisualizeTap(MowerDetailStruct s, bool tapped)
        {
            Device.BeginInvokeOnMainThread( () =>
            {
                MapMower mm;
                if (mowers_.TryGetValue(s.serial_num, out mm))
                {
                    mm.recently_tapped = tapped;
                }

                for (int i = 0; i < MowViewModel.ItemsGlobal.Count; i++)
                {
                    MowerDetailStruct m = MowViewModel.ItemsGlobal[i];
                    if (s.serial_num == m.serial_num)
                    {
                        // Tapped items are dimmed to half opacity until a later call with tapped
                        // false restores full opacity.
                        m.opacity = tapped ? 0.5 : 1;
                        MowViewModel.ItemsGlobal.RemoveAt(i);
                        MowViewModel.ItemsGlobal.Insert(i, m);//RemoveAt + Insert calls notification on update

                        break;
                    }
                }
            });

            return false;
        }

        async void OnMowerActionTapped(MowerDetailStruct item)
        {
            if (item == null)
            {
                return;
            }

            // Items whose button state is Nothing get no command and no dimming.
            if (item.actionButtonState == ActionButtonState.Nothing) return;

            // The dimmed feedback lasts 500 ms for pause and resume and 2000 ms for an engine
            // start.
            int reset_delay = 500;

            if (item.actionButtonState == ActionButtonState.Pause)
            {
                App.connection_.PauseMower(item.serial_num);
            }
            else if (item.actionButtonState == ActionButtonState.Resume)
            {
                App.connection_.ResumeMower(item.serial_num);
            }
            else if (item.actionButtonState == ActionButtonState.StartEngine)
            {
                reset_delay = 2000;
                App.connection_.StartMowerEngine(item.serial_num);
            }

            VisualizeTap(item, true);
            Device.StartTimer(TimeSpan.FromMilliseconds(reset_delay), () =>
            {
                return VisualizeTap(item, false);
            });
        }
        /// <summary>
        /// Builds the fault text from the mower's fault strings, read under the mowers_ lock. Each
        /// string is split on '~': the first part is a line and the second is indented beneath it.
        /// Faults "A~B" and "C" give "A\n  B\nC"; no faults give "No faults present".
        /// </summary>
        async void OnMowerDoubleTapped(MowerDetailStruct item)
        {
            if (item == null)
            {
                return;
            }

            string faults = "";
            string[] faultsArray;
            lock (mowers_)
            {
                faultsArray = mowers_[item.serial_num].data.details.faults;
            }

            if (faultsArray == null || faultsArray.Length == 0)
            {
                faults = "No faults present";
            }
            else
            {
                for (int i = 0; i < faultsArray.Length; i++)
                {
                    string[] fault = faultsArray[i].Split('~');
                    faults += fault[0];
                    if (fault.Length > 1)
                    {
                        faults += "\n  " + fault[1];
                    }
                    if (i != faultsArray.Length - 1)
                    {
                        faults += "\n";
                    }
                }
            }

            await DisplayAlert("Mower Faults", faults, "Done");
        }

        public MowPage()
        {
            // The commands are assigned before InitializeComponent, so the bindings created there
            // find non-null values without any change notification.
            BindingContext = this;
            ItemTapped = new Command<MowerDetailStruct>(OnMowerSelected);
            ItemDoubleTapped = new Command<MowerDetailStruct>(OnMowerDoubleTapped);
            MowerActionButtonTapped = new Command<MowerDetailStruct>(OnMowerActionTapped);

            InitializeComponent();
            BindableLayout.SetItemTemplate(MowerInfoListView, CreateMowerItemTemplate());

            map.OnMapDrag += Map_OnMapDrag;
            map.OnPolyClick += Map_OnPolyClick;
            map.OnLongTap += Map_OnLongTap;
            map.OnOverlayClick += Map_OnOverlayClick;

            // Split, load and edit start disabled; the touch handler enables the split button once
            // a plan is loaded.
            this.ButtonSplitPlan.IsEnabled = false;
            this.ButtonLoadPlan.IsEnabled = false;
            this.ButtonEdit.IsEnabled = false;

            DataStore = MowingPlanBackendDataStore.Instance();
            // route_ stays null while the route that creates this page applies its query (only its own keys);
            // a page pushed over this one applies none.
            Shell.Current.Navigating += (sender, e) => { if (e.Source != ShellNavigationSource.Push) route_ = e.Target.Location.OriginalString; };

            notifications_ = DependencyService.Get<INotificationManager>();
            notifications_.NotificationSent += Notifications__NotificationSent;

            // Handles touches in pixels: each list item's bounds are scaled by screen density and
            // shifted down by a fixed 90-unit header. With density 2, an item at Y 0 and 60 high
            // covers pixel Y 180 to 300. Only releases are handled, and only while the page has
            // appeared and the list is not empty.
            DependencyService.Get<IGlobalTouch>().Subscribe((sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var eventArgs = e as TouchEventArgs;
                    if (Shell.Current.FlyoutIsPresented) return; //we don't want to let them change the mowers while the flyout is open

                    if (!eventArgs.Down && appeared_ && MowViewModel.ItemsGlobal.Count > 0)//do tap thing
                    {
                        var density = DeviceDisplay.MainDisplayInfo.Density;

                        VisualElement mis = MowerInfoListView;
                        double fl_offx = 0;
                        Point point = new Point(mis.X, mis.Y);

                        double headerHeight = 90; //hardcoded, change this if we change the height of the header

                        while (true)
                        {
                            VisualElement parent = mis.Parent as VisualElement;
                            if (parent is null)
                            {
                                break;
                            }
                            point.Offset(parent.Bounds.X, parent.Bounds.Y);
                            mis = parent;
                        }

                        // Child index i is used to index ItemsGlobal, so the list's children must
                        // stay in the same order as that collection.
                        for (int i = 0; i < MowerInfoListView.Children.Count; i++)
                        {
                            View listItem = MowerInfoListView.Children[i];
                            Xamarin.Forms.Rectangle rect = new Xamarin.Forms.Rectangle((listItem.Bounds.X + fl_offx) * density, (listItem.Bounds.Y + headerHeight) * density, listItem.Bounds.Width * density, listItem.Bounds.Height * density);

                            // Both comparisons are strict, so a touch exactly on an item's top or
                            // bottom edge matches no item.
                            if (eventArgs.Point.Y > rect.Y && eventArgs.Point.Y < rect.Height + rect.Y)
                            {
                                // A horizontal band from 40 to 95 units is the action button.
                                // Outside it, a press held over 0.75 seconds opens the fault list
                                // and a shorter one toggles selection.
                                if (eventArgs.Point.X > 40 * density && eventArgs.Point.X < 95 * density)
                                {
                                    OnMowerActionTapped(MowViewModel.ItemsGlobal[i]);
                                    break;
                                }
                                else if (eventArgs.DownTime > 0.75)
                                {
                                    OnMowerDoubleTapped(MowViewModel.ItemsGlobal[i]);
                                    break;
                                }
                                else
                                {
                                    OnMowerSelected(MowViewModel.ItemsGlobal[i]);
                                    break;
                                }
                            }
                        }

                        // The split button's enabled state is refreshed after every handled
                        // release, tracking whether a plan is loaded.
                        if (loaded_plan_ is not null)
                        {
                            this.ButtonSplitPlan.IsEnabled = true;
                        }
                        else
                        {
                            this.ButtonSplitPlan.IsEnabled = false;
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Finds the mower whose overlay is the clicked one and selects it. Interface operands
        /// compare by reference, so only the exact overlay object matches.
        /// </summary>
        private void Map_OnOverlayClick(object sender, IOverlay e)
        {
            lock (mowers_)
            {
                foreach (var idmap in mowers_)
                {
                    if (idmap.Value.overlay == e)
                    {
                        SelectMower(idmap.Key);
                        return;
                    }
                }
            }
        }

        private bool show_details_all_mowers_ = true;

        /// <summary>
        /// The action sheet has no cancel or destruction button. Dismissing it returns a value
        /// matching neither branch, so no command is sent.
        /// </summary>
        private async void Map_OnLongTap(object sender, Position e)
        {
            if (selected_serial_number_ == 0)
            {
                return;
            }

            var action = await DisplayActionSheet("", null, null, "Go To Position", "Set Home Position");
            if (action == "Go To Position")
            {
                App.connection_.MowerGoTo(selected_serial_number_, e.Latitude, e.Longitude);
            }
            else if (action == "Set Home Position")
            {
                App.connection_.MowerSetHome(selected_serial_number_, e.Latitude, e.Longitude);
            }
        }

        /// <summary>
        /// Shows the notification's title and message in the page label and hides it when the 3500
        /// ms animation finishes. This is why OnAppearing turns off toasts.
        /// </summary>
        private void Notifications__NotificationSent(object sender, NotificationSentEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                NotificationLabel.Text = e.Title + "\n" + e.Message;
                NotificationLabel.IsVisible = true;
                
                var FadeAnimation = new Animation(v => { }, 0, 1, finished: () =>
                {
                    NotificationLabel.IsVisible = false;
                });

                NotificationLabel.Animate("hide", FadeAnimation, 100, 3500, finished: (v, m) =>
                {
                    NotificationLabel.IsVisible = false;
                });
            });
        }

        /// <summary>
        /// Detaches the notification handler only when the page is collected.
        /// </summary>
        ~MowPage()
        {
            notifications_.NotificationSent -= Notifications__NotificationSent;
        }
        protected override async void OnAppearing()
        {
            App.ShowNotificationsAsToasts = false;
            // Login is enforced before base.OnAppearing and before any connection events are
            // hooked.
            await App.EnforceLogin();

            base.OnAppearing();
            appeared_ = true;

            // Device.StartTimer runs its callback on the main thread, the same thread as the map
            // update handler that writes overlays_. Returning appeared_ keeps the timer running
            // while the page stays appeared.
            Device.StartTimer(TimeSpan.FromSeconds(.5), () =>
            {
                
                DisconnectedLabel.IsVisible = !App.connection_.Connected();

                int tick = Environment.TickCount;

                List<uint> serials_to_remove = new List<uint>();
                foreach (var idol in overlays_)
                {
                    // The int subtraction stays correct when Environment.TickCount wraps past
                    // int.MaxValue. An overlay not refreshed for over 2000 ms is removed from the
                    // map.
                    if(tick - idol.Value.last_update_time > 2000)
                    {
                        idol.Value.overlay.Remove();
                        serials_to_remove.Add(idol.Key);
                    }
                }

                // Removal happens after the loop because changing a Dictionary while enumerating
                // it throws.
                foreach(var serial in serials_to_remove)
                {
                    overlays_.Remove(serial);
                }

                return appeared_;
            });

            App.connection_.MowerDataUpdate += App_MowerDataUpdate;
            App.connection_.MowerMapUpdate += Connection__MowerMapUpdate;

            // With no mower connected the page sends the user to MowConnectPage, unless that page
            // is already current.
            if (!App.connection_.AnyMowersConnected() && (Shell.Current.CurrentPage == null || Shell.Current.CurrentPage.GetType().Name != "MowConnectPage"))
            {
                await Shell.Current.GoToAsync($"MowConnectPage");
            }

            // A plan queued in PlanToLoad is loaded once the page is visible, then cleared so it
            // loads only once.
            if (PlanToLoad is not null)
            {
                await LoadPlan(PlanToLoad);
                PlanToLoad = null;
            }

        }

        private List<Xamarin.Forms.Maps.Polygon> plan_polygons_ = new List<Xamarin.Forms.Maps.Polygon>();

        /// <summary>
        /// Keyed by mower serial number, holding each obstacle overlay and the tick count of its
        /// last update.
        /// </summary>
        Dictionary<uint, OverlayData> overlays_ = new Dictionary<uint, OverlayData>();

        /// <summary>
        /// Locked while it is searched or read in the overlay-click and fault handlers.
        /// </summary>
        private Dictionary<uint, MapMower> mowers_ = new Dictionary<uint, MapMower>();

        private List<MapElement> preview_polygons_ = new List<MapElement>();


        /// <summary>
        /// Map data is ignored until the map renderer exists. A serial seen for the first time gets
        /// a new overlay, and a known one is updated in place.
        /// </summary>
        private void Connection__MowerMapUpdate(ControllerConnection.ObstacleMap obj)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if(map.renderer_ == null)
                {
                    return;
                }
                OverlayData o;
                if(overlays_.TryGetValue(obj.mower_serial_number, out o))
                {
                    o.overlay.Update(obj.data, obj.w, obj.h, obj.bottom_left, obj.bearing, obj.width_m);
                }
                else
                {
                    o = new OverlayData();
                    o.overlay = map.renderer_.AddOverlay(obj.data, obj.h, obj.w, obj.bottom_left, obj.bearing, obj.width_m);
                    overlays_[obj.mower_serial_number] = o;
                }
                // The update time is stamped in both branches, so the purge timer keeps any
                // overlay that still receives data.
                o.last_update_time = Environment.TickCount;
            });
        }
    }
}
