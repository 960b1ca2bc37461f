/*
 * A Xamarin.Forms map page for viewing and editing a mowing plan. A plan arrives either through
 * the static PlanToLoad, read on the next appearance, or through the plan picker, and is drawn on
 * the map as mow polygons plus a cut preview. Edits to properties, name, perimeter or keepouts
 * mark the plan dirty, and Save sends each changed part to the backend store. Recording is a
 * two-step flow: a long tap starts a recording on a connected mower and sets a flag, and a later
 * HandlePerimeter call with the points uses that flag to decide where they go. A separate mode,
 * entered while PlanPropertiesPage reports an angle change, lets a slider redraw only the stripe
 * preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Microsoft.IdentityModel.Tokens;
using FenroMex.Services;
using FenroMex.Models;
using RCMGeometry;
using Clipper2Lib;

namespace FenroMex.Views
{ 
    public partial class PlanPage : ContentPage
    {
        /// <summary>
        /// Each list holds what this page put on the map, so a redraw removes exactly those
        /// elements and nothing else on the map.
        /// </summary>
        List<Pin> pins_ = new List<Pin>();
        /// <summary>
        /// Mow-area polygons from the selected plan, kept apart from the cut preview so the angle
        /// slider can replace only the preview.
        /// </summary>
        List<MapElement> polygons_ = new List<MapElement>();
        List<MapElement> preview_polygons_ = new List<MapElement>();
        /// <summary>
        /// Drives whether the Save button is enabled; set by any edit and cleared on a successful
        /// save or when a plan is opened or cleared.
        /// </summary>
        bool unsaved_changes_ = false;
        /// <summary>
        /// These two decide which backend calls Save makes: properties alone, or keepouts plus
        /// perimeter.
        /// </summary>
        bool properties_changed_ = false;
        bool perimeters_changed_ = false;
        /// <summary>
        /// Null means no plan is open; most handlers return early or hide their buttons in that
        /// case.
        /// </summary>
        MowingPlan selected_plan_;
        public MowingPlanBackendDataStore DataStore;

        // MowPage variables
        public static double StripeAngle;
        /// <summary>
        /// A hand-off slot: another page sets it and OnAppearing consumes it once, clearing it
        /// whether or not the user agreed to replace the open plan.
        /// </summary>
        public static MowingPlan PlanToLoad;
        /// <summary>
        /// Points at this page only between OnAppearing and OnDisappearing, giving outside code a
        /// way to reach the visible instance and its public HandlePerimeter.
        /// </summary>
        public static PlanPage active_page_;

        // Record variables
        private bool recording_perimeter_ = false;
        /// <summary>
        /// At most one of these two flags is meant to be set at a time; HandlePerimeter checks
        /// perimeter first and clears both after use.
        /// </summary>
        private bool recording_keepout_ = false;

        public PlanPage()
        {
            // InitializeComponent must run first, because the map and buttons used below are
            // created by it.
            InitializeComponent();
            DataStore = MowingPlanBackendDataStore.Instance();
            DisplayCurrentLocation();
            map.OnLongTap += Map_OnLongTap;
        }

        /// <summary>
        /// A long tap inside an existing keepout offers to delete that keepout; a tap anywhere else
        /// offers to start recording a keepout or a new perimeter on a connected mower.
        /// </summary>
        private async void Map_OnLongTap(object sender, Position e)
        {
            if (selected_plan_ == null)
                return;

            // The tap is converted to PointLatLng so it can be tested against keepouts in the same
            // lat/lng form the geometry helper takes.
            PointLatLng p = new PointLatLng(e.Latitude, e.Longitude);
            // Counts keepouts in step with the loop, so the index of the hit polygon can be
            // removed from GetExclusionPoints; this relies on both getters listing keepouts in the
            // same order.
            int keepout_index = 0;
            foreach (List<PointLatLng> polypoints in selected_plan_.OriginalMowPlan.GetExclusionPointsLatLng())
            {
                if (MathUtil.PointInPolygon(p, polypoints))
                {
                    string[] options_delete = { "Delete Keepout" };
                    string selected_delete = await DisplayActionSheet("", null, null, options_delete);
                    // A null choice means the sheet was dismissed, so nothing is deleted.
                    if (selected_delete != null)
                    {
                        List<List<Position>> keepouts = selected_plan_.OriginalMowPlan.GetExclusionPoints();
                        keepouts.RemoveAt(keepout_index);
                        selected_plan_.OriginalMowPlan.SetExclusionPoints(keepouts);
                        unsaved_changes_ = true;
                        perimeters_changed_ = true;
                        // The map and buttons are refreshed on the main thread because this runs
                        // after an await.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            UpdateButtons();
                            UpdatePlanPreview(false);
                        });
                    }
                    // Returns after the first hit so a tap is only ever checked against one
                    // keepout and never falls through to the record menu.
                    return;
                }
                keepout_index++;
            }

            string[] options = { "Record Keepout", "Re-record Perimeter" };
            string selected = await DisplayActionSheet("", null, null, options);
            if (selected != null)
            {
                // Only connected mowers are offered; with none, an alert is shown and no recording
                // starts.
                List<MowerData> mower_list = App.connection_.GetMowers();
                List<string> options_available = new List<string>();
                foreach (var item in mower_list)
                {
                    if (item.connected)
                        options_available.Add(item.serial_number.ToString());
                }
                if (options_available.Count == 0)
                {
                    await DisplayAlert("Connect To A Mower To Continue", "", "Close");
                    return;
                }
                string selected_mower = await DisplayActionSheet("Record on which mower?", null, null, options_available.ToArray());
                if (selected_mower != null)
                {
                    // The serial number is parsed back from the text shown in the sheet, so the
                    // sheet's entries must stay plain numbers.
                    App.connection_.SendCommandMessage(ControllerMessageType.CommandRecordPerimeter, UInt32.Parse(selected_mower));
                    // The choice is matched against the options array itself, so renaming an
                    // option keeps both places in step.
                    if (selected == options[0])
                    {
                        recording_keepout_ = true;
                        // A perimeter recording that never came back must not take this keepout.
                        recording_perimeter_ = false;
                    }
                    else if (selected == options[1])
                    {
                        recording_perimeter_ = true;
                    }
                    // Keeps the screen on until HandlePerimeter receives the points or the page
                    // disappears.
                    Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;
                    await DisplayAlert("Use The Selected Mower To Record", "Please don't leave this page until finished.", "Continue");
                }
            }
        }

        protected override async void OnAppearing()
        {
           // Login is enforced before any plan is loaded or shown.
           await App.EnforceLogin();

            // While the properties page is changing an angle, this appearance only enters slider
            // mode and skips plan loading, button refresh and setting active_page_.
            if (PlanPropertiesPage.AngleChanging)
            {
                AngleChangeSlider();
                return;
            }
            if (PlanToLoad != null)
            {
                bool replacePlan = true;
                // Asks before replacing only when an open plan has unsaved edits; with no plan or
                // no edits, the new plan loads directly.
                if (selected_plan_ != null && unsaved_changes_)
                {
                   replacePlan = await DisplayAlert("Loading Plan", "You have a plan open with unsaved changes. Would you like to replace it with this one and discard any changes?", "Yes", "No");
                }

                if (replacePlan)
                {
                    await OpenMowingPlan(PlanToLoad);
                    unsaved_changes_ = false;
                }
               PlanToLoad = null;
            }
            
            // Button state is refreshed on every normal appearance, since edits may have happened
            // on another page.
            UpdateButtons();

            active_page_ = this;
            base.OnAppearing();
        }

        /// <summary>
        /// Edit, rename, save and send buttons are visible only while a plan is open; Save is
        /// enabled only while there are unsaved changes.
        /// </summary>
        private void UpdateButtons()
        {
            if (selected_plan_ == null)
            {
                ButtonEditPlan.IsVisible = false;
                ButtonRenamePlan.IsVisible = false;
                ButtonSaveChanges.IsVisible = false;
                ButtonSendtoMowPage.IsVisible = false;
            }
            else
            {
                ButtonEditPlan.IsVisible = true;
                ButtonRenamePlan.IsVisible = true;
                ButtonSendtoMowPage.IsVisible = true;
                ButtonSaveChanges.IsVisible = true;
                ButtonSendtoMowPage.IsVisible = true;
            }
            ButtonSaveChanges.IsEnabled = unsaved_changes_;
        }

        protected override void OnDisappearing()
        {
            // Clearing the reference means points arriving after the page has left are not applied
            // to it.
            active_page_ = null;
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = false;
            base.OnDisappearing();
        }

        /// <summary>
        /// Takes the points of a finished recording and stores them as the perimeter or as a new
        /// keepout, according to the flag set by the long-tap menu; with no plan open or no
        /// recording pending, the points are ignored.
        /// </summary>
        public void HandlePerimeter(List<Position> points)
        {
            if (selected_plan_ != null)
            {
                if (recording_perimeter_ || recording_keepout_)
                {
                    if (recording_perimeter_)
                    {
                        // Each point takes two 8-byte doubles, so 4 points give a 64-byte stream;
                        // sizing the capacity exactly means GetBuffer returns just the written
                        // pairs, latitude before longitude.
                        MemoryStream result_poly = new MemoryStream(points.Count * 8 * 2);
                        BinaryWriter writer = new BinaryWriter(result_poly);
                        for (int i = 0; i < points.Count; i++)
                        {
                            writer.Write(points[i].Latitude);
                            writer.Write(points[i].Longitude);
                        }
                        selected_plan_.OriginalMowPlan.Points = result_poly.GetBuffer();
                    }
                    else if (recording_keepout_)
                    {
                        // The keepout list is read, extended and written back as a whole through
                        // SetExclusionPoints rather than changed in place.
                        List<List<Position>> keepouts = selected_plan_.OriginalMowPlan.GetExclusionPoints();
                        keepouts.Add(points);
                        selected_plan_.OriginalMowPlan.SetExclusionPoints(keepouts);
                    }

                    unsaved_changes_ = true;
                    perimeters_changed_ = true;
                    // UI updates are posted to the main thread so this method works whichever
                    // thread calls it.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UpdateButtons();
                        UpdatePlanPreview(false);
                    });
                    // Both flags are cleared so the next batch of points is not taken without a
                    // new recording being started.
                    recording_perimeter_ = recording_keepout_ = false;
                    Xamarin.Essentials.DeviceDisplay.KeepScreenOn = false;
                } 
            }
        }

        /// <summary>
        /// Loads one plan by id from the store; any count other than exactly one is treated as a
        /// server problem and nothing is opened.
        /// </summary>
        async Task OpenMowingPlan(int planId)
        {
            List<MowingPlan> planList = await DataStore.GetCompanyMowingPlan(planId);
            if(planList.Count() != 1)
            {
                await DisplayAlert("ERROR", "The server is having some trouble. If issue persists, contact support.", "OK");
                return;
            }
            await OpenMowingPlan(planList[0]);
        }

        async Task OpenMowingPlan(MowingPlan plan)
        {
            // The page is cleared first, so if validation below fails the user is left with no
            // plan open rather than the previous one.
            ClearMowingPlan();

            // A plan with sections is checked section by section, and each needs at least 3
            // points; without sections, the whole plan needs at least 3 points.
            if (plan.MowSections != null)
            {
                foreach (MowSection section in plan.MowSections)
                {
                    if (section.GetPoints().Count < 3)
                    {
                        await DisplayAlert("Invalid Plan", "A mowing area must have a minimum of 3 points.", "OK");
                        return;
                    }
                }
            }
            else if (plan.GetPoints().Count < 3)
            {
                await DisplayAlert("Invalid Plan", "A mowing area must have a minimum of 3 points.", "OK");
                return;
            }
            PlanInfoLabel.Text = plan.HumanReadableIdentifier;
            selected_plan_ = plan;
            // Passing true recenters the map on the new plan's first mow polygon.
            UpdatePlanPreview(true);
            
            if (selected_plan_ == null)
            {
                ButtonEditPlan.IsVisible = false;
                ButtonRenamePlan.IsVisible = false;
                ButtonSaveChanges.IsVisible = false;
                ButtonSendtoMowPage.IsVisible = false;
            }
            else
            {
                ButtonRenamePlan.IsEnabled = true;
                ButtonRenamePlan.IsVisible = true;
                ButtonEditPlan.IsVisible = true;
                ButtonEditPlan.IsEnabled = true;
                ButtonSaveChanges.IsVisible = true;
                ButtonSendtoMowPage.IsVisible = true;
            }
            // A freshly opened plan starts with every change flag cleared, so Save stays disabled
            // until the next edit.
            ButtonSaveChanges.IsEnabled = false;
            unsaved_changes_ = false;
            properties_changed_ = false;
            perimeters_changed_ = false;
        }

        /// <summary>
        /// A null location gives position (0, 0) rather than null, so callers always get a usable
        /// Position.
        /// </summary>
        public static Position GetUsersPosition(Xamarin.Essentials.Location location)
        {
            Position pos = new Position(0, 0);
            if (location != null)
            {
                pos = new Position(location.Latitude, location.Longitude);
            }
            return pos;
        }

        /// <summary>
        /// Centers the map on the last known device location with a 0.01-degree span; a null
        /// location leaves the map where it is, and disabled location or denied permission are
        /// ignored without an alert.
        /// </summary>
        async void DisplayCurrentLocation()
        {
            try
            {
                var location = await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync();

                if (location != null)
                {
                    Position pos = GetUsersPosition(location);
                    MapSpan mapSpan = new MapSpan(pos, 0.01, 0.01);
                    map.MoveToRegion(mapSpan);
                }
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException)
            {
                // Handle not supported on device exception
                await DisplayAlert("Unsupported", "This device does not support this feature.", "OK");
            }
            catch (Xamarin.Essentials.FeatureNotEnabledException)
            {
            }
            catch (Xamarin.Essentials.PermissionException)
            {
            }
            catch (Exception)
            {
                // Unable to get location
                await DisplayAlert("Error", "Could not get location.", "OK");
            }
        }

        /// <summary>
        /// Resets the label, selection and Save state, then redraws, which with no plan just
        /// removes this page's map elements.
        /// </summary>
        void ClearMowingPlan()
        {
            PlanInfoLabel.Text = "Select A Plan";
            selected_plan_ = null;
            // The changes went with the plan, so there is nothing left to save.
            unsaved_changes_ = false;
            UpdateButtons();
            UpdatePlanPreview(false);
        }

        /// <summary>
        /// Opens the plan picker and waits for it to close; a negative id from the picker means no
        /// plan was chosen, and the current plan stays open.
        /// </summary>
        private async void ButtonSelectPlan_Clicked(object sender, EventArgs e)
        {
            if (unsaved_changes_)
            {
                var resp = await DisplayAlert("Notice", "You have unsaved changes. Would you like to discard them and load a new plan?", "Discard", "Cancel");
                if (!resp)
                {
                    return;
                }
            }
            // The completion source turns the picker's closing event into an awaitable result, so
            // this handler resumes only after the user leaves that page.
            var tcs = new TaskCompletionSource<int>();
            var navPage = new PlanManagePage();

            navPage.PageDisapearing += result =>
            {
                tcs.SetResult(result);
            };

            await Application.Current.MainPage.Navigation.PushAsync(navPage);
            var planId = await tcs.Task;   // Wait until the pop up is done

            if (planId < 0)
            {
                return;
            }

            ClearMowingPlan();
            await OpenMowingPlan(planId);

            IsBusy = false;
            MapLoading.IsRunning = false;
        }

        /// <summary>
        /// Opens the properties page for the current plan and waits for its result; a null result
        /// means nothing is applied.
        /// </summary>
        private async void ButtonEditPlan_Clicked(object sender, EventArgs e)
        {
            if (selected_plan_ == null)
            {
                await DisplayAlert("Select a plan", "You must select a plan before trying to edit.", "OK");
                return;
            }

            var tcs = new TaskCompletionSource<string>();
            var navPage = new PlanPropertiesPage(selected_plan_);

            navPage.PageDisappearing += result =>
            {
                tcs.SetResult(result);
            };

            await Application.Current.MainPage.Navigation.PushAsync(navPage);
            var planSettings = await tcs.Task;   // Wait until the pop up is done
            if (planSettings != null)
            {
                // The plan is marked dirty only when the returned settings differ from the current
                // ones, so closing the page unchanged does not enable Save.
                if(selected_plan_.Properties != planSettings)
                {
                    unsaved_changes_ = true;
                    properties_changed_ = true;
                    selected_plan_.Properties = planSettings;
                    UpdateButtons();
                    UpdatePlanPreview(false);
                }
            }
        }

        /// <summary>
        /// Removes everything this page drew, then with a plan open draws its mow polygons and cut
        /// preview from its current properties; with center set it fits the map to the first mow
        /// polygon.
        /// </summary>
        private void UpdatePlanPreview(bool center)
        {
            // Create mow and excluded polygons
            foreach (MapElement polyToDelete in polygons_)
            {
                map.MapElements.Remove(polyToDelete);
            }
            polygons_.Clear();
            foreach (MapElement polyToDelete in preview_polygons_)
            {
                map.MapElements.Remove(polyToDelete);
            }
            preview_polygons_.Clear();
            foreach (Pin pinToDelete in pins_)
            {
                map.Pins.Remove(pinToDelete);
            }
            pins_.Clear();
            if (selected_plan_ == null)
            {
                return;
            }

            List<List<Position>> exclusionPositions = new List<List<Position>>();
            if (selected_plan_.MowSections != null)
            {
                foreach (MowSection section in selected_plan_.MowSections)
                {
                    foreach (List<Position> lp in section.GetExclusionPoints())
                    {
                        exclusionPositions.Add(lp);
                    }
                }
            }
            else
            {
                exclusionPositions = selected_plan_.GetExclusionPoints();
            }
            MowingPlanJsonProperties properties = selected_plan_.GetProperties();
            // The remowperimeter setting from the properties is passed on to shape the mow
            // polygons.
            List<Polygon> mowPolygons = selected_plan_.MakePolygon(properties.remowperimeter);

            foreach (Polygon poly in mowPolygons)
            {
                map.MapElements.Add(poly);
                polygons_.Add(poly);
            }

            List<Polyline> previewCut = selected_plan_.PreviewCut(properties);
            foreach (var poly in previewCut)
            {
                map.MapElements.Add(poly);
                preview_polygons_.Add(poly);
            }

            // Centering reads mowPolygons[0], so it needs MakePolygon to return at least one
            // polygon.
            if (center)
            {
                // The start values lie outside any valid latitude or longitude, so the first point
                // replaces all four.
                double minLat = 100000;
                double minLon = 100000;
                double maxLat = -1000000;
                double maxLon = -1000000;
                for (int i = 0; i < mowPolygons[0].Geopath.Count; i++)
                {
                    Position pos = mowPolygons[0].Geopath[i];
                    if (pos.Latitude < minLat)
                    {
                        minLat = pos.Latitude;
                    }
                    if (pos.Latitude > maxLat)
                    {
                        maxLat = pos.Latitude;
                    }
                    if (pos.Longitude < minLon)
                    {
                        minLon = pos.Longitude;
                    }
                    if (pos.Longitude > maxLon)
                    {
                        maxLon = pos.Longitude;
                    }
                }

                // The span is the bounding box scaled by 1.3 for a margin: latitudes 10.000 to
                // 10.002 give center 10.001 and span 0.0026.
                map.MoveToRegion(new MapSpan(new Position((maxLat + minLat) / 2, (maxLon + minLon) / 2), Math.Abs(maxLat - minLat) * 1.3, Math.Abs(maxLon - minLon) * 1.3));
            }
        }

        /// <summary>
        /// Prompts for a new name, prefilled with the current one and limited to 50 characters;
        /// cancel or an empty entry returns false and changes nothing.
        /// </summary>
        async Task<bool> ButtonRenamePlan_ClickedHandler()
        {
            try
            {
                if (selected_plan_ == null)
                {
                    return false;
                }

                string result = await DisplayPromptAsync("Enter name of plan.", "", "OK", "Cancel", null, 50, null, selected_plan_.PlanName);
                if (string.IsNullOrEmpty(result))
                {
                    return false;
                }
                selected_plan_.PlanName = result;
                unsaved_changes_ = true;
                UpdateButtons();
            }
            catch (Exception exp)
            {
                // Any failure during the prompt is written to the console and reported as false,
                // so the caller skips the label update.
                Console.WriteLine(exp.ToString());
                return false;
            }
            return true;
        }

        public async void ButtonRenamePlan_Clicked(object sender, EventArgs e)
        {
            if (await ButtonRenamePlan_ClickedHandler())
            {
                unsaved_changes_ = true;
                // The label is refreshed from HumanReadableIdentifier after the rename, since it
                // is built from the plan rather than set from the entered text.
                PlanInfoLabel.Text = selected_plan_.HumanReadableIdentifier;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Sends each changed part of the open plan to the store and reports one combined result.
        /// </summary>
        private async void ButtonSaveChanges_Clicked(object sender, EventArgs e)
        {
            if(!unsaved_changes_)
            {
                await DisplayAlert("No Changes", "No changes to be saved", "OK");
                return;
            }
            bool success = true;
            // Properties and perimeters are sent only when their own flags are set, while the name
            // is sent whenever one is present.
            if (properties_changed_)
            {
                // With &= every store call is still awaited after an earlier failure, and one
                // false makes the whole save false.
                success &= await DataStore.UpdateMowingPlanProperties(selected_plan_.Id, selected_plan_.Properties);
            }
            if(selected_plan_.PlanName != null)
            {
                success &= await DataStore.RenameMowingPlan(selected_plan_.Id, selected_plan_.PlanName);
            }
            if (perimeters_changed_)
            {
                // Keepouts are sent before the perimeter, both from the plan's OriginalMowPlan.
                success &= await DataStore.UpdateKeepouts(selected_plan_.Id, selected_plan_.OriginalMowPlan.ExclusionPoints);
                success &= await DataStore.UpdatePerimeter(selected_plan_.Id, selected_plan_.OriginalMowPlan.Points);
            }

            // The change flags are cleared only on full success, so after a failure Save stays
            // enabled and a retry sends the same parts again.
            if(success)
            {
                await DisplayAlert("Success", "Mowing plan successfully updated", "OK");
                properties_changed_ = false;
                perimeters_changed_ = false;
                unsaved_changes_ = false;
                UpdateButtons();
            }
            else
            {
                await DisplayAlert("Error", "There was a problem updating mowing plan. If issue persists contact customer support.", "OK");
            }
        }

        private async void ButtonSendtoMowPage_Clicked(object sender, EventArgs e)
        {
            // The plan is handed over through a static field that the mow page reads, then the app
            // moves to it by Shell route.
            MowPage.PlanToLoad = selected_plan_;
            await Shell.Current.GoToAsync("//MowPage");
        }

        /// <summary>
        /// Switches the page into angle-editing mode for the plan held by PlanPropertiesPage, with
        /// the slider starting at that plan's current stripe angle; without that plan it does
        /// nothing.
        /// </summary>
        private void AngleChangeSlider()
        {
            if (PlanPropertiesPage.AngleChangingPlan == null)
            {
                return;
            }
            StandardOptions.IsVisible = false;
            EditAngleOptions.IsVisible = true;
            MowingPlanJsonProperties properties = PlanPropertiesPage.AngleChangingProperties;
            AngleDegreeLabel.Text = Math.Round(properties.stripeangle) + "°";
            StripeAngle = properties.stripeangle;
            StripeAngleSlider.Value = StripeAngle;
            // Called directly with null arguments so the preview is drawn once for the starting
            // angle; the handler reads only the slider.
            StripeAngleSlider_ValueChanged(null, null);
        }

        /// <summary>
        /// Redraws only the cut preview at the slider angle rounded to whole degrees, leaving the
        /// mow polygons on the map.
        /// </summary>
        private void StripeAngleSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            double roundedValue = Math.Round(StripeAngleSlider.Value);
            AngleDegreeLabel.Text = roundedValue + "°";
            // The preview properties carry only the cut pattern and the rounded angle from the
            // plan being edited.
            MowingPlanJsonProperties properties = new MowingPlanJsonProperties();
            properties.cutpattern = PlanPropertiesPage.AngleChangingProperties.cutpattern;
            properties.stripeangle = roundedValue;
            // The preview comes from the plan under angle change, not from selected_plan_.
            List<Polyline> preview = PlanPropertiesPage.AngleChangingPlan.PreviewCut(properties);
            // Only the map changes are posted to the main thread; the preview lines are computed
            // before that.
            Device.BeginInvokeOnMainThread(() => 
            {
                foreach (MapElement polyToDelete in preview_polygons_)
                {
                    map.MapElements.Remove(polyToDelete);
                }
                preview_polygons_.Clear();
                foreach (var poly in preview)
                {
                    map.MapElements.Add(poly);
                    preview_polygons_.Add(poly);
                }
            });
        }

        private void ButtonAutoAngle_Clicked(object sender, EventArgs e)
        {
            // The estimate is made from the edited plan's own points, then the preview is redrawn
            // through the same handler.
            StripeAngleSlider.Value = MowPlanningUtilities.EstimateBestStripeAngle(PlanPropertiesPage.AngleChangingPlan.GetPointsLatLng());
            StripeAngleSlider_ValueChanged(null, null);
        }

        /// <summary>
        /// Stores the rounded slider angle in the static StripeAngle, leaves slider mode and
        /// reopens the properties page for the open plan.
        /// </summary>
        private void ButtonApplyAngle_Clicked(object sender, EventArgs e)
        {
            StandardOptions.IsVisible = true;
            EditAngleOptions.IsVisible = false;
            StripeAngle = Math.Round(StripeAngleSlider.Value);
            // The plan's own preview comes back; Done redraws it at the new angle.
            UpdatePlanPreview(false);
            ButtonEditPlan_Clicked(null, null);
        }

        /// <summary>
        /// Leaves slider mode without storing the slider value, so StripeAngle keeps the angle read
        /// when slider mode began, then restores the plan's own preview and reopens the properties
        /// page.
        /// </summary>
        private void ButtonCancelAngle_Clicked(object sender, EventArgs e)
        {
            StandardOptions.IsVisible = true;
            EditAngleOptions.IsVisible = false;
            UpdatePlanPreview(false);
            ButtonEditPlan_Clicked(null, null);
        }
    }
}
