/*
 * Partial MowPage code that drives the mow screen's mower status area, plan loading and map
 * preview, and the buttons that send plans and commands through App.connection_.
 * UpdateMowerDetails reads the shared mowers_ dictionary under its lock and rebuilds the e-stop
 * icons, the update bar and the MowViewModel.ItemsGlobal detail cells. LoadPlan checks a
 * MowingPlan, stores it in loaded_plan_ and calls UpdatePlanPreview, which draws outline polygons
 * and cut lines and keeps them in plan_polygons_ and preview_polygons_ so they can be removed
 * later. Tapping a section polygon sets loaded_plan_.SelectedPolygon, and that value, together
 * with selected_serial_number_ (0 when nothing is selected), decides whether ButtonLoadPlan is
 * enabled and which section ButtonLoadPlan_Clicked sends.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.FirebasePushNotification;
using RCMGeometry;
using Xamarin.Forms.Maps;
using System.Text.Json;
using System.Threading.Tasks;
using FenroMex.Models;
using FenroMex.Services;

namespace FenroMex.Views
{
    public partial class MowPage : ContentPage
    {
        /// <summary>
        /// Rebuilds all mower-dependent UI in two separate locked passes. The first sets the e-stop
        /// icons and the selected mower's status label and update bar. The second refills the
        /// detail list from scratch. ItemsGlobal is cleared between the two passes, outside the
        /// lock, so the list is briefly empty before it is refilled.
        /// </summary>
        private void UpdateMowerDetails()
        {
            lock(mowers_) //can't busy wait on mutex when stuff like status takes time to update
            {
                // Only the first mower in dictionary enumeration order that reports a paired
                // e-stop drives the icons, because the loop breaks after handling it.
                bool found_estop = false;
                foreach (KeyValuePair<UInt32, MapMower> item in mowers_)
                {
                    // A missing estop object, or one with network_id 0, counts as no e-stop for
                    // this mower.
                    if (item.Value.data.details.estop != null && item.Value.data.details.estop.network_id != 0)
                    {
                        estop_battery_image.IsVisible = true;
                        estop_signal_image.IsVisible = true;
                        EStopInfo estop_info = item.Value.data.details.estop;

                        // A battery of 0 hides the icon. Otherwise the value is bucketed by strict
                        // greater-than checks: 70 fails >80 and >72 but passes >65, so it shows
                        // battery_50.png; 65 or lower shows battery_0.png.
                        if(estop_info.battery == 0)
                        {
                            estop_battery_image.IsVisible = false;
                        } else
                        {
                            estop_battery_image.IsVisible = true;
                            if (estop_info.battery > 80)
                            {
                                estop_battery_image.Source = "battery_100.png";
                            }
                            else if (estop_info.battery > 72)
                            {
                                estop_battery_image.Source = "battery_75.png";
                            }
                            else if (estop_info.battery > 65)
                            {
                                estop_battery_image.Source = "battery_50.png";
                            }
                            else
                            {
                                estop_battery_image.Source = "battery_0.png";
                            }
                        }

                        // A signal of 0 shows the empty icon. Other values are compared as
                        // negative readings, so -90 fails >-50 and >-85 but passes >-100 and shows
                        // strength 2. Any positive nonzero value lands in the strength 4 branch.
                        if(estop_info.signal == 0)
                        {
                            estop_signal_image.Source = "signal_strength_0.png";
                        }
                        else
                        if (estop_info.signal > -50)
                        {
                            estop_signal_image.Source = "signal_strength_4.png";
                        } else if(estop_info.signal > -85)
                        {

                            estop_signal_image.Source = "signal_strength_3.png";
                        } else if(estop_info.signal > -100)
                        {
                            estop_signal_image.Source = "signal_strength_2.png";
                        } else
                        {
                            estop_signal_image.Source = "signal_strength_1.png";
                        }

                        found_estop = true;
                        break;
                    }
                }
                // With no e-stop found on any mower, both e-stop icons are hidden, even though an
                // earlier refresh may have shown them.
                if (!found_estop)
                {
                    estop_battery_image.IsVisible = false;
                    estop_signal_image.IsVisible = false;
                }

                // When no mower in the dictionary has the selected serial (including the 0
                // no-selection value), the status label asks for a selection and the update bar is
                // hidden.
                if (mowers_.TryGetValue(selected_serial_number_, out var mower))
                {
                    UpdateStatusLabel(mower);
                    // The bar appears only if the user has not already been asked, an update is
                    // reported, and the mower is not already updating. A required update disables
                    // the decline button so it cannot be dismissed.
                    if(!mower.update_already_asked && mower.data.details.update_available && mower.data.state != MowerState.Updating)
                    {
                        UpdateBar.IsVisible = true;
                        if (mower.data.details.required_update)
                        {
                            UpdateAvailableLabel.Text = "Mower " + selected_serial_number_ + "\nRequired Update Available";
                            UpdateDeclineButton.IsEnabled = false;
                        } else
                        {
                            UpdateAvailableLabel.Text = "Mower " + selected_serial_number_ + "\nUpdate Available";
                            UpdateDeclineButton.IsEnabled = true;
                        }
                    } else
                    {
                        UpdateBar.IsVisible = false;
                    }
                }
                else
                {
                    MowerStatusLabel.Text = "Select A Mower To Continue";
                    UpdateBar.IsVisible = false;
                }
            }
            // The cells are rebuilt from nothing on each refresh, so nothing from an earlier call
            // survives in the list.
            ViewModels.MowViewModel.ItemsGlobal.Clear();
            lock(mowers_)
            {
                foreach (KeyValuePair<UInt32, MapMower> item in mowers_)
                {
                    MapMower mower = item.Value;
                    //if mower is the selected one or we're showing all mowers details
                    if(show_details_all_mowers_ || mower.data.serial_number == selected_serial_number_)
                    {
                        // Each cell starts with no action; the state checks further down overwrite
                        // actionButtonState when a button applies.
                        ViewModels.MowerDetailStruct cell = new ViewModels.MowerDetailStruct();
                        cell.actionButtonState = ViewModels.ActionButtonState.Nothing;
                        cell.line1_text = mower.status_string;
                        cell.line2_text = mower.status_string2;
                        cell.line2_text_color = Color.Black;

                        if (item.Value.data.details.faults != null && item.Value.data.details.faults.Length > 1)
                        {
                            cell.line2_text = "(Long Tap For Faults)";
                            cell.line2_text_color = Color.Red;
                        }
                        else if (cell.line2_text.Contains("Warning"))
                        {
                            cell.line2_text_color = Color.Orange;
                        }
                        else if (cell.line2_text.Contains("Error"))
                        {
                            cell.line2_text_color = Color.Red;
                        }
                        else if (cell.line2_text.Contains("Fault"))
                        {
                            cell.line2_text_color = Color.Red;
                        }

                        cell.serial_num = mower.data.serial_number;
                        // The accent letter maps to a color; any other character, including an
                        // unset one, gives black.
                        if (mower.data.accent_color == 'p')
                        {
                            cell.accent_color = Color.Purple;
                        }
                        else if (mower.data.accent_color == 'w')
                        {
                            cell.accent_color = Color.LightGray;
                        }
                        else if (mower.data.accent_color == 'b')
                        {
                            cell.accent_color = Color.FromHex("#2196f3");
                        }
                        else
                        {
                            cell.accent_color = Color.Black;
                        }

                        //handle progress
                        int progress = mower.data.progress;

                        // Finished forces full progress whatever the mower reports. Progress
                        // becomes two column widths that sum to 100: 37 gives 37 and 63, and
                        // anything at or over 100 gives 100 and 0.
                        if(mower.data.state == MowerState.Finished)
                        {
                            progress = 100;
                        }

                        if (progress == 0)
                        {
                            cell.left_column_width = 0;
                            cell.right_column_width = 100;
                        }
                        else if (progress >= 100)
                        {
                            cell.left_column_width = 100;
                            cell.right_column_width = 0;
                        }
                        else
                        {
                            cell.left_column_width = progress;
                            cell.right_column_width = 100 - progress;
                        }
                        cell.is_selected = selected_serial_number_ == mower.data.serial_number;
                        // A recently tapped mower is drawn at half opacity. The engine-wait branch
                        // below resets this to full.
                        cell.opacity = mower.recently_tapped ? 0.5 : 1;

                        //handle signal image
                        int radio_status = (mower.data.flags & 28) >> 2;
                        // radio_status takes bits 2 to 4 of flags, so it ranges 0 to 7. For
                        // example, flags 13 masked with 28 gives 12, shifted right by two gives 3,
                        // which shows strength 3. The values 5 to 7 match no branch and leave
                        // signal_image_source at its default.
                        if (radio_status == 0)
                        {
                            cell.signal_image_source = "signal_strength_0.png";
                        }
                        else if (radio_status == 1)
                        {
                            cell.signal_image_source = "signal_strength_1.png";
                        }
                        else if (radio_status == 2)
                        {
                            cell.signal_image_source = "signal_strength_2.png";
                        }
                        else if (radio_status == 3)
                        {
                            cell.signal_image_source = "signal_strength_3.png";
                        }
                        else if (radio_status == 4)
                        {
                            cell.signal_image_source = "signal_strength_4.png";
                        }

                        //handle fuel level
                        cell.fuel_text = mower.fuel_string;

                        // Active states are tested first, so a mowing, returning or busy mower
                        // always shows pause regardless of flag bit 0. The later Paused, Ready and
                        // Faulted branches are reached only when bit 0 is set. With bit 0 clear,
                        // the start-engine button shows; if bit 1 is also clear, it becomes a wait
                        // icon with no action.
                        if (mower.data.state == MowerState.Mowing || mower.data.state == MowerState.ReturningHome || mower.data.state == MowerState.Busy)
                        {
                            cell.actionButtonState = ViewModels.ActionButtonState.Pause;
                            cell.pauseresume_image_source = "mowerpause.png";
                        }
                        else if ((mower.data.flags & 0x1) == 0)
                        {
                            cell.actionButtonState = ViewModels.ActionButtonState.StartEngine;
                            cell.pauseresume_image_source = "mower_start_engine.png";
                            if ((mower.data.flags & 0x2) == 0)
                            {
                                cell.opacity = 1;
                                cell.actionButtonState = ViewModels.ActionButtonState.Nothing;
                                cell.pauseresume_image_source = "mowerwait.png";
                            }
                        }
                        else if (mower.data.state == MowerState.Paused)
                        {
                            cell.actionButtonState = ViewModels.ActionButtonState.Resume;
                            cell.pauseresume_image_source = "mowerplay.png";
                        }
                        else if (mower.data.state == MowerState.Ready || mower.data.state == MowerState.LocalPause)
                        {
                            cell.pauseresume_image_source = "mowerwait.png";
                        }
                        else if (mower.data.state == MowerState.FaultCleared)
                        {
                            cell.actionButtonState = ViewModels.ActionButtonState.Resume;
                            cell.pauseresume_image_source = "mowerplay.png";
                        }
                        else if (mower.data.state == MowerState.Faulted)
                        {
                            cell.pauseresume_image_source = "mowerfault.png";
                        }
                        else
                        {
                            cell.pauseresume_image_source = "mower.png";
                        }

                        //handle fuel image
                        float fuel = mower.data.fuel_level;
                        // The gas can color comes from the numeric fuel_level, while the text
                        // comes from fuel_string. For example, 95 or more is green, 40 up to below
                        // 95 is yellow, and 39.9 is red.
                        if (fuel >= 95)
                        {
                            cell.fuel_image_source = "gascangreen.png";
                        }
                        else if (fuel >= 40)
                        {
                            cell.fuel_image_source = "gascanyellow.png";
                        }
                        else
                        {
                            cell.fuel_image_source = "gascanred.png";
                        }
                        ViewModels.MowViewModel.ItemsGlobal.Add(cell);
                    }
                }
            }

            // While the help popup is open, StatusHelpTab_Clicked has hidden this button, so it is
            // left alone here. Otherwise it shows unless there is exactly one mower and it is
            // selected.
            if (!help_active_)
            {
                ShowMowersButton.IsVisible = mowers_.Count != 1 || selected_serial_number_ == 0;
            }
        }

        /// <summary>
        /// Any drag of the map clears is_tracking_, the flag that tapping the status label sets.
        /// </summary>
        private void Map_OnMapDrag(object sender, int e)
        {
            is_tracking_ = false;
        }

        /// <summary>
        /// The serial is reset to 0 before the two refreshes, so both see no selection: the load
        /// button becomes disabled and the status falls back to the prompt.
        /// </summary>
        void Deselect_Mower()
        {
            is_tracking_ = false;
            //reset mower selection
            MowerStatusLabel.Text = mower_deselected_text;
            selected_serial_number_ = 0;
            MowerControls.IsVisible = false;
            UpdateLoadPlanButton();
            UpdateMowerDetails();
        }


        /// <summary>
        /// The button is enabled only when a plan and a mower are both chosen, and for a plan split
        /// into several sections only once one is tapped. For example, three sections with
        /// SelectedPolygon 0 keep it disabled; tapping section 2 enables it.
        /// </summary>
        void UpdateLoadPlanButton()
        {
            //load button requires selected mowers and loaded plan
            if (loaded_plan_ == null || selected_serial_number_ == 0)
            {
                ButtonLoadPlan.IsEnabled = false;
            }
            else
            {
                //if a plan is already made with multiple areas, we require a selected area to send out to
                if (loaded_plan_.SelectedPolygon == 0 && loaded_plan_.MowSections != null && loaded_plan_.MowSections.Count > 1)
                {
                    ButtonLoadPlan.IsEnabled = false;
                }
                else
                {
                    ButtonLoadPlan.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Sends the loaded plan to the selected mower. A mower in an active state first needs
        /// confirmation to cancel its current plan. Then one of three payloads is chosen: a partly
        /// mowed plan as is, the tapped section of a split plan, or the original boundary. A
        /// selected serial that is missing from mowers_ skips the prompt and sends directly.
        /// </summary>
        async void ButtonLoadPlan_Clicked(System.Object sender, System.EventArgs e)
        {
            if (loaded_plan_ == null)
            {
                return;
            }

            MapMower mower;
            lock (mowers_)
            {
                mowers_.TryGetValue(selected_serial_number_, out mower);
            }

            //if mower is busy, we must cancel it and send new plan out
            if (mower != null)
            {
                // Only these states trigger the prompt; Ready, Busy, Finished and other states go
                // straight to sending.
                if (mower.data.state == MowerState.Paused || mower.data.state == MowerState.Mowing || mower.data.state == MowerState.ReturningHome ||
                    mower.data.state == MowerState.FaultCleared || mower.data.state == MowerState.Faulted || mower.data.state == MowerState.LocalPause)
                {
                    if (await DisplayAlert("This mower already has an active plan. Would you like to cancel it?", "", "Yes", "No"))
                    {
                        // The cancel is issued and the new plan is sent right after it, with no
                        // wait for the mower to report the cancel.
                        App.connection_.CancelMower(selected_serial_number_);
                    }
                    else
                    {
                        return;
                    }
                }
            }


            if (loaded_plan_.MowedPlan != null)
            {
                //if plan is a mowedplan then send it out as is (important for backed out data)
                App.connection_.SendPlan(selected_serial_number_, loaded_plan_.MowedPlan);
            }
            else
            {
                //check if planapart
                MowingPlan plan = loaded_plan_;

                //if split plan and have more than the base plan (an extra splitted section appened at the front)
                if (plan.MowSections != null && plan.MowSections.Count > 1)
                {
                    //only send if a valid polygon is selected
                    //selected polygon always starts at one
                    if (plan.MowSections.Count >= plan.SelectedPolygon && plan.SelectedPolygon != 0)
                    {
                        //mow the section self is referring to
                        App.connection_.SendPlan(selected_serial_number_, plan, plan.MowSections[plan.SelectedPolygon - 1]);

                        // After a section is sent, its highlight is reset and SelectedPolygon
                        // returns to 0. For example, with 3 sections and SelectedPolygon 2,
                        // MowSections[1] is sent and the selection is then cleared.
                        DeselectMapPoly();
                    }
                }
                else//must be a boundaryplan, so send boundary over
                {
                    App.connection_.SendPlan(selected_serial_number_, plan, plan.OriginalMowPlan);
                }
            }

            // The cut-line preview is removed even when an out-of-range or zero section meant
            // nothing was sent.
            ClearPlanPathPreview();

        }

        /// <summary>
        /// Toggles between showing every mower's card and only the selected one. The help popup's
        /// top margin changes to match the height of the list, and the list is then rebuilt.
        /// </summary>
        void ShowMowers_Tapped(object sender, System.EventArgs e)
        {
            show_details_all_mowers_ = !show_details_all_mowers_;
            if (show_details_all_mowers_)
            {
                ShowMowersButton.Text = "Hide Mowers";
            }
            else
            {
                ShowMowersButton.Text = "Show All Mowers";
            }

            if (show_details_all_mowers_)
            {
                popupStatusHelp.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                popupStatusHelp.Margin = new Thickness(0, 59, 0, 0);
            }

            UpdateMowerDetails();
        }

        /// <summary>
        /// Turns on tracking and zooms to a 0.1 mile radius around the selected mower's pin. Only
        /// MowerPin labels are parsed as numbers, thanks to the short-circuit &amp;&amp;. A pin
        /// still at 0,0 returns without moving the map, but tracking stays on.
        /// </summary>
        private void StatusLabelTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (selected_serial_number_ > 0)
            {
                is_tracking_ = true;
                foreach (Pin pin in map.Pins)
                {
                    //tracking mower
                    if (pin is MowerPin && Int32.Parse(pin.Label) == selected_serial_number_)
                    {
                        if (pin.Position.Latitude == 0 && pin.Position.Longitude == 0)
                        {
                            return;
                        }

                        map.MoveToRegion(MapSpan.FromCenterAndRadius(pin.Position, Distance.FromMiles(0.1)));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the plan picker, passing the selected mower when there is one, and waits for the
        /// page to report its choice when it disappears.
        /// </summary>
        async void ButtonSelectPlan_Clicked(object sender, EventArgs e)
        {
            var completion_tcs = new TaskCompletionSource<MowingPlan>();

            MapMower mower = null;

            lock (mowers_)
            {
                foreach (var item in mowers_)
                {
                    if (item.Value.data.serial_number == selected_serial_number_)
                    {
                        // The page gets a new MapMower built from the dictionary entry's data, so
                        // it does not hold the entry stored in mowers_.
                        mower = new MapMower(item.Value.data);
                    }
                }
            }
            PlanSelectPage page;
            if (mower != null)
            {
                page = new PlanSelectPage(mower);
            }
            else
            {
                //no mower selected, open without one
                page = new PlanSelectPage();
            }

            //callback fires when modal is dismissed
            page.PageDisapearing += (MowingPlan result) =>
            {
                // The picker's disappearing callback is what completes the wait below; a null
                // result means nothing was chosen.
                completion_tcs.SetResult(result);
            };

            await Application.Current.MainPage.Navigation.PushAsync(page);
            // Execution resumes only after PageDisapearing fires; pushing the page alone does not
            // complete this task.
            var returned_plan = await completion_tcs.Task;    //what we get back, ought to be a plan
            if (returned_plan != null)
            {
                await LoadPlan(returned_plan);
            }        
        }

        /// <summary>
        /// Clears the loaded plan and its map drawings. Because loaded_plan_ is null first,
        /// UpdatePlanPreview only removes polygons and lines. ButtonCleanMap is left as it is; only
        /// its own click handler hides it.
        /// </summary>
        void UnloadPlan()
        {
            //unloading so no plan is loaded
            ButtonEdit.IsEnabled = false;
            ButtonSplitPlan.IsEnabled = false;

            Title = "Mow";
            loaded_plan_ = null;
            UpdateLoadPlanButton();
            UpdatePlanPreview(false);
        }

        /// <summary>
        /// Rejects any plan, or any section of a split plan, with fewer than 3 points: it unloads
        /// and warns. Otherwise, on the main thread, it unloads the old plan, sets the title and
        /// loaded_plan_, then redraws and centers the map. loaded_plan_ must be set before
        /// UpdatePlanPreview and UpdateLoadPlanButton, which both read it.
        /// </summary>
        async Task LoadPlan(MowingPlan plan)
        {
            ClearPlanPathPreview();
            if (plan.MowSections != null)
            {
                foreach (MowSection mow_region in plan.MowSections)
                {
                    if (mow_region.GetPoints().Count < 3)
                    {
                        //we don't care awaiting the task in this case since we're just unloading on error
                        Device.BeginInvokeOnMainThread(() => { 
                            UnloadPlan();
                        });
                        await DisplayAlert("Invalid Area", "A mowing area must have a minimum of 3 points.", "OK");

                        return;
                    }
                }
            } else
            {
                if (plan.GetPoints().Count < 3)
                {
                    Device.BeginInvokeOnMainThread(() => { 
                        UnloadPlan();
                    });
                    await DisplayAlert("Invalid Area", "A mowing area must have a minimum of 3 points.", "OK");

                    return;
                }
            }
            Device.BeginInvokeOnMainThread(() => {
                UnloadPlan();
                // With no name the title falls back to the id, so plan 42 shows as "Mow: #42".
                if (plan.PlanName == null)
                {
                    Title = "Mow: #" + plan.Id;
                }
                else
                {
                    Title = "Mow: " + plan.PlanName;
                }
                loaded_plan_ = plan;

                //update plan everything
                UpdatePlanPreview(true);
                ButtonCleanMap.IsVisible = true;
                ButtonEdit.IsEnabled = true;
                ButtonSplitPlan.IsEnabled = true;
                // The load button needs a selected mower, and a section when the plan has several.
                UpdateLoadPlanButton();

                is_tracking_ = false;
            });
        }

        /// <summary>
        /// Loads a plan by id. An id of 0 or less unloads without a message, and an empty result
        /// from DataStore unloads and shows an error. Otherwise only the first returned plan is
        /// passed to the MowingPlan overload, which does its own point check.
        /// </summary>
        async void LoadPlan(int plan_id)
        {
            ClearPlanPathPreview();
            if (plan_id <= 0)
            {
                //wont be awaited but we don't care. The user still ought to be on the map
                Device.BeginInvokeOnMainThread(() => { 
                    UnloadPlan();
                });
                return;
            }

            var plans = await DataStore.GetCompanyMowingPlan(plan_id);
            if (plans.Count == 0)
            {
                //again we don't need to await this since we just unload and return. The user is still on the map
                Device.BeginInvokeOnMainThread(() =>
                {
                    UnloadPlan();
                });
                await DisplayAlert("Error", "Failed to load plan " + plan_id, "OK");
                return;
                
            }
            await LoadPlan(plans[0]);

            

        }

        /// <summary>
        /// The action sheet returns "2", "3", "Cancel" or null, and only the numeric answers reach
        /// Convert.ToInt32. SplitPlan is called with 0.5 and the plan's stripe angle. The preview
        /// and load button are refreshed whether or not the split succeeded, without recentering
        /// the map. A split that produces several sections leaves the load button disabled until a
        /// section is tapped.
        /// </summary>
        async void ButtonSplitPlan_Clicked(object sender, EventArgs e)
        {
            string action = await DisplayActionSheet("Select Number of Mow Sections?", "Cancel", null, "2", "3");
            if(action == null || action.Equals("Cancel") || loaded_plan_ == null)
            {
                return;
            }

            int splits = Convert.ToInt32(action);

            MowingPlanJsonProperties properties = MowingPlanJsonProperties.Deserialize(loaded_plan_.Properties);
            if (!Splitting.SplitPlan(loaded_plan_, splits, 0.5, properties.stripeangle))
            {
                await DisplayAlert("Info", "Plan splitting failed.", "Ok");
            }
            UpdatePlanPreview(false);
            UpdateLoadPlanButton();
        }

        /// <summary>
        /// The button is dimmed to half opacity and a one-shot 500 ms timer restores it; returning
        /// false stops the timer from repeating. The pause command is sent straight away and does
        /// not wait for this flash.
        /// </summary>
        void ButtonPauseAll_Clicked(System.Object sender, System.EventArgs e)
        {
            //send everything
            Device.BeginInvokeOnMainThread(() =>
            {
                this.ButtonPauseAll.Opacity = 0.5;
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                this.ButtonPauseAll.Opacity = 1;
                            });
                        return false;
                    });
            });
            App.connection_.PauseAllMowers();
        }

        void ButtonReturnHome_Clicked(System.Object sender, System.EventArgs e)
        {
            // Uses selected_serial_number_ as it stands, which is 0 when no mower is selected.
            App.connection_.ReturnHomeMower(selected_serial_number_);
        }

        async void ConnectToolbar_Clicked(System.Object sender, System.EventArgs e)
        {
            await Shell.Current.GoToAsync("MowConnectPage");
        }

        void RevisePlan_Button_Clicked(System.Object sender, System.EventArgs e)
        {
            // Asks for a revised plan around stuck_mower_, whatever value that field currently
            // holds.
            App.connection_.PlanAroundMower(stuck_mower_);
        }

        /// <summary>
        /// Partly mowed plans cannot be edited. Otherwise a clone is reshaped into a single-section
        /// plan holding only the original boundary, so any split is dropped. The edit button is
        /// enabled only while a plan is loaded, which keeps the Clone call from running on a null
        /// plan.
        /// </summary>
        async void ButtonEdit_Clicked(System.Object sender, System.EventArgs e)
        {
            if(loaded_plan_ != null && loaded_plan_.MowedPlan != null)
            {
                await DisplayAlert("Notice", "Cannot edit partially mowed plans.", "Ok");
                return;
            }
            //need to convert back to the format the planpage expects me by stuffing the originalmowpage in its own list
            MowingPlan edit_plan = loaded_plan_.Clone();
            edit_plan.MowSections = new List<MowSection>();
            edit_plan.MowSections.Add(edit_plan.OriginalMowPlan);
            //have to set the plan before actual navigation

            PlanPage.PlanToLoad = edit_plan;
            await Shell.Current.GoToAsync("//PlanPage");
        }
        /// <summary>
        /// Removes each stored cut line from the map. The preview_polygons_ list itself is not
        /// emptied here, and removing an element that is no longer on the map does nothing.
        /// </summary>
        void ClearPlanPathPreview()
        {
            foreach (MapElement poly in preview_polygons_)
            {
                map.MapElements.Remove(poly);
            }
        }

        /// <summary>
        /// Redraws the loaded plan. Old outlines and cut lines are removed first, so calling it
        /// with no plan just clears the map. The first outline polygon plus nearby pins give a
        /// bounding box used for centering when center is true. New outlines replace
        /// plan_polygons_, and cut lines are appended to preview_polygons_ so later calls can
        /// remove them.
        /// </summary>
        void UpdatePlanPreview(bool center)
        {

            foreach (Polygon poly in plan_polygons_)
            {
                map.MapElements.Remove(poly);
            }
            plan_polygons_.Clear();
            ClearPlanPathPreview();

            //text could be blank if we set unloadplanclicked
            if (loaded_plan_ == null)
            {
                return;
            }

            MowingPlanJsonProperties properties = loaded_plan_.GetProperties();

            //create and display plan outline
            List<Polygon> outline_polygons = loaded_plan_.MakePolygon(properties.remowperimeter);

            // These sentinels sit outside any valid latitude or longitude, so the first geopath
            // point replaces them.
            double min_lat = 100000, min_long = 100000;
            double max_lat = -1000000, max_long = -1000000;
            for (int i = 0; i < outline_polygons[0].Geopath.Count; i++)
            {
                Position outline_position = outline_polygons[0].Geopath[i];
                if (outline_position.Latitude < min_lat)
                {
                    min_lat = outline_position.Latitude;
                }
                if (outline_position.Latitude > max_lat)
                {
                    max_lat = outline_position.Latitude;
                }

                if (outline_position.Longitude < min_long)
                {
                    min_long = outline_position.Longitude;
                }
                if (outline_position.Longitude > max_long)
                {
                    max_long = outline_position.Longitude;

                }  
            }

            //iterate mower pins and widen the window to fit those within 2 miles of the plan's center
            for(int i = 0; i < map.Pins.Count; ++i)
            {
                // Every pin on the map, of any type, is checked here, not only mower pins.
                Pin pin = map.Pins[i];
                Position pin_position = pin.Position;

                //we don't logically care how far off the mower is, only that it is outside the view based on the map zoom (which happens to be plan right now)
                if (MathUtil.GetDistance(pin_position.Latitude, pin_position.Longitude, loaded_plan_.CenterLat, loaded_plan_.CenterLon) * 0.00018939 <= 2)
                {
                    if (pin_position.Latitude < min_lat)
                    {
                        min_lat = pin_position.Latitude;
                    }
                    if (pin_position.Latitude > max_lat)
                    {
                        max_lat = pin_position.Latitude;
                    }

                    if (pin_position.Longitude < min_long)
                    {
                        min_long = pin_position.Longitude;
                    }
                    if (pin_position.Longitude > max_long)
                    {
                        max_long = pin_position.Longitude;

                    }
                }
            }

            foreach (Polygon polygon in outline_polygons)
            {

                map.MapElements.Add(polygon);
            }
            // Stored so the next call can remove exactly these outlines from the map.
            plan_polygons_ = outline_polygons;
            if (center)
                map.MoveToRegion(new MapSpan(new Position((min_lat + max_lat) / 2, (min_long + max_long) / 2), Math.Abs(min_lat - max_lat) * 1.3, Math.Abs(min_long - max_long) * 1.3));

            //create and display plan's preview lines
            List<Polyline> preview_cut_lines = loaded_plan_.PreviewCut(properties);

            foreach (MapElement polyline in preview_cut_lines)
            {
                map.MapElements.Add(polyline);
            }
            //claims to be thread safe but there are no locks in add range itself, only getters and setters
            preview_polygons_.AddRange(preview_cut_lines);
          
        }

        /// <summary>
        /// Toggles the selection of the tapped section. Its fill alpha is halved but not below
        /// 0x33, and its stroke becomes light cyan; tapping the selected one again clears
        /// SelectedPolygon to 0. Every other AdvancedPolygon is reset to the default look. The
        /// status label and load button are refreshed once per polygon visited.
        /// </summary>
        private void Map_OnPolyClick(object sender, string Id)
        {
            foreach (MapElement element in map.MapElements)
            {
                AdvancedPolygon poly = element as AdvancedPolygon;
                if (poly != null)
                {
                    Color stroke_color;
                    if (loaded_plan_.GetProperties().remowperimeter)
                    {
                        stroke_color = Color.DarkGreen;
                    }
                    else
                    {
                        stroke_color = Color.Gray;
                    }
                    // Xamarin Color.ToHex gives "#AARRGGBB", so stripping the "#" and parsing base
                    // 16 yields a uint with alpha in the top byte.
                    uint color = Convert.ToUInt32(poly.FillColor.ToHex().Replace("#", ""), 16);
                    if (poly.MapElementId.Equals(Id))
                    {
                        if (poly.ClickedId == loaded_plan_.SelectedPolygon)
                        {
                            uint bg_color = 0x881BA1E2;
                            // The existing RGB is kept and OR'ed with 0x881BA1E2, which forces
                            // alpha to 0x88 while its RGB bits merge with the current color.
                            color &= 0x00ffffff;
                            color = color | bg_color;
                            poly.FillColor = Color.FromHex("#" + color.ToString("X8"));
                            poly.StrokeColor = stroke_color;
                            loaded_plan_.SelectedPolygon = 0;
                        }
                        else
                        {
                            loaded_plan_.SelectedPolygon = poly.ClickedId;
                            uint new_alpha = color & 0xff000000; //equal to bg region alpha
                            // Halving works on the top byte in place: alpha 0x88 becomes 0x44,
                            // while 0x40 halves to 0x20 and is raised to the 0x33 floor.
                            new_alpha /= 2; //half it
                            new_alpha = new_alpha < 0x33000000 ? 0x33000000 : new_alpha;
                            color &= 0x00ffffff;
                            color = color | new_alpha;
                            poly.FillColor = Color.FromHex("#" + color.ToString("X8"));
                            poly.StrokeColor = Color.LightCyan;
                        }
                    }
                    else
                    {
                        uint bg_color = 0x881BA1E2;
                        color &= 0x00ffffff;
                        color = color | bg_color;
                        poly.FillColor = Color.FromHex("#" + color.ToString("X8"));
                        poly.StrokeColor = stroke_color;
                    }
                    lock (mowers_)
                    {
                        if (mowers_.TryGetValue(selected_serial_number_, out var mower))
                        {
                            UpdateStatusLabel(mower);
                            UpdateLoadPlanButton();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Resets the polygon matching SelectedPolygon to the fixed default fill, the
        /// perimeter-dependent stroke and width 16, and clears SelectedPolygon to 0.
        /// </summary>
        private void DeselectMapPoly()
        {
            int deselect_counter = 0;
            AdvancedPolygon prev_poly = new AdvancedPolygon();
            foreach (MapElement element in map.MapElements)
            {

                AdvancedPolygon poly = element as AdvancedPolygon;
                if (poly != null)
                {
                    Color stroke_color;
                    if (loaded_plan_.GetProperties().remowperimeter)
                    {
                        stroke_color = Color.DarkGreen;
                    }
                    else
                    {
                        stroke_color = Color.Gray;
                    }
                    if (loaded_plan_.SelectedPolygon == poly.ClickedId)
                    {
                        poly.FillColor = Color.FromHex("#881BA1E2");
                        poly.StrokeColor = stroke_color;
                        poly.StrokeWidth = 16;
                        loaded_plan_.SelectedPolygon = 0;

                    }


                }
            }

            if (deselect_counter == 1)
            {
                loaded_plan_.SelectedPolygon = prev_poly.ClickedId;
                uint color = Convert.ToUInt32(prev_poly.FillColor.ToHex().Replace("#", ""), 16);
                    uint new_alpha = color & 0xff000000; //equal to bg region alpha
                    new_alpha /= 2; //half it
                    new_alpha = new_alpha < 0x33000000 ? 0x33000000 : new_alpha;
                    color &= 0x00ffffff;
                    color = color | new_alpha;
                    prev_poly.FillColor = Color.FromHex("#" + color.ToString("X8"));
                    prev_poly.StrokeColor = Color.LightCyan;

            }

        }

        /// <summary>
        /// Opening help hides the show-mowers button and the buttons bar. Closing it restores the
        /// bar and recomputes the button with the same rule as UpdateMowerDetails, this time
        /// holding the lock for the count.
        /// </summary>
        void StatusHelpTab_Clicked(object sender, System.EventArgs e)
        {

            if (!help_active_)
            {
                popupStatusHelp.IsVisible = true;
                help_active_ = true;
                ShowMowersButton.IsVisible = false;
                ButtonsBar.IsVisible = false;
            }
            else
            {
                popupStatusHelp.IsVisible = false;
                help_active_ = false;
                ButtonsBar.IsVisible = true;
                lock(mowers_)
                {
                    ShowMowersButton.IsVisible = mowers_.Count != 1 || selected_serial_number_ == 0;
                }
            }
        }

        /// <summary>
        /// The button hides itself before unloading; LoadPlan makes it visible again the next time
        /// a plan is loaded.
        /// </summary>
        void ButtonCleanMap_Clicked(object sender, System.EventArgs e)
        {
            ButtonCleanMap.IsVisible = false;
            UnloadPlan();
        }

        async void ButtonSettings_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Builds a new MapMower for the selected serial inside the lock, so the settings
                // page does not hold the dictionary entry.
                MapMower selected_mower = null;
                lock (mowers_)
                {
                    foreach (var item in mowers_)
                    {
                        if (item.Value.data.serial_number == selected_serial_number_) 
                        {
                            selected_mower = new MapMower(item.Value.data);
                        }
                    }
            }
                // With no mower selected selected_mower stays null, and the exception lands in the catch
                // below as the error alert.
                await Application.Current.MainPage.Navigation.PushAsync(new ConfigureMowerTabPage(selected_mower.data));
            }
            catch (Exception)
            {
                // Any exception from building or pushing the settings page ends here, including
                // the null selected_mower case described above.
                await DisplayAlert("Error", "There was an issue in updating mower settings. If issue persists contact customer support.", "OK");
            }
        }
    }
}
