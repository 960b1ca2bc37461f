/*
 * Turns each batch of mower telemetry into map state and user-facing text for the mow page, and
 * handles mower selection and the update prompt. App_MowerDataUpdate runs in two phases. First it
 * marks every known mower inactive, then reactivates and refreshes the connected ones under the
 * mowers_ lock, building their info, fuel and status strings. Then, in a queued main-thread block,
 * it redraws pins, overlays and plan lines from that shared dictionary and evicts mowers still
 * inactive. Selection state (selected_serial_number_, is_tracking_, has_centered_) is shared
 * between the update path and SelectMower.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

using Plugin.FirebasePushNotification;


namespace FenroMex.Views
{
	public partial class MowPage : ContentPage
	{
		private void App_MowerDataUpdate(List<MowerData> obj)
		{
			// Gathered while walking the batch and used only later by the main-thread block: the
			// selected mower's pin, its message, and the pins that have a GPS fix.
			Pin selected_pin = null;
			// Falls back to "Status Loading..." when a mower is selected but absent from this
			// batch, and to mower_deselected_text when the selection is 0.
			string selected_mower_status_string = selected_serial_number_ > 0 ? "Status Loading..." : mower_deselected_text;
			List<Pin> pins = new List<Pin>();

			// Clearing every flag first means any mower missing from this batch, or reported
			// disconnected, stays inactive and is evicted in the cleanup step at the end.
			lock (mowers_)
			{
				foreach (KeyValuePair<uint, MapMower> x in mowers_)
				{
					x.Value.active = false;
				}
			}

			// Holds the serial of the last Stuck mower in the batch; 0 means none, so a mower
			// whose serial is 0 would never raise the stuck bar.
			uint stuck_mower = 0;

			foreach (MowerData data in obj)
			{
				if (!data.connected)
				{
					// A disconnected selected mower is deselected on the UI thread and skipped, so
					// it keeps active == false.
					if (selected_serial_number_ == data.serial_number)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							Deselect_Mower();
						});
					}
					continue;
				}

				MapMower mower;
				lock (mowers_)
				{
					// The click handler is attached only when a mower is first seen, so repeated
					// updates do not stack subscriptions.
					if (!mowers_.ContainsKey(data.serial_number))
					{
						mower = new MapMower(data);
						mowers_.Add(data.serial_number, mower);

						mower.pin.MarkerClicked += Pin_MarkerClicked;
					}
					else
					{
						mower = mowers_[data.serial_number];
					}
				}

				mower.data = data;
				mower.active = true;

				//update info string
				if (data.state == MowerState.Idle || data.state == MowerState.Manual)
					mower.info_string = "Load A Plan To Continue";
				else if (data.state == MowerState.Ready)
					mower.info_string = "Press Yes On Mower To Begin";
				else if (data.state == MowerState.Mowing)
					mower.info_string = "Press Pause To Stop";
				else if (data.state == MowerState.Stuck)
					mower.info_string = "Press Pause To Stop";
				else if (data.state == MowerState.ReturningHome)
					mower.info_string = "Press Pause To Stop";
				else if (data.state == MowerState.Paused)
					mower.info_string = "Press Resume To Continue";
				else if (data.state == MowerState.Faulted)
					mower.info_string = "A Fault Has Occurred";
				else if (data.state == MowerState.FaultCleared)
					mower.info_string = "Fault Cleared. Press Resume To Continue";
				else if (data.state == MowerState.Recording)
					mower.info_string = "Use The Display To Record";
				else if (data.state == MowerState.Finished)
					mower.info_string = "Load Another Plan Or Go Home";
				else if (data.state == MowerState.LocalPause)
					mower.info_string = "Press Yes On Mower To Resume";
				else if (data.state == MowerState.Updating)
					mower.info_string = "Please Wait For Update";
				else
					mower.info_string = "Unknown State";

				//update general info
				{
					// Bit 0 clear overrides the state message above; bit 1 then selects the longer
					// prompt.
					if ((mower.data.flags & 1) == 0)
					{
						if ((mower.data.flags & 2) == 0)
							mower.info_string = "Engine Not Running";
						else
							mower.info_string = "Engine Not Running. Please Start To Continue";
					}

					// Negative means unknown and above 95 shows nothing. Otherwise the level is
					// scaled to 2 gallons at 100, so a level of 50 shows "1.0 gal".
					if (data.fuel_level < 0)
					{
						mower.fuel_string = "?";
					}
					else if (data.fuel_level > 95)
					{
						mower.fuel_string = "";
					}
					else
					{
						float gallons = 2 * data.fuel_level / 100;
						mower.fuel_string = gallons.ToString("0.0") + " gal";
					}
				}

				// Only the selected mower's message reaches the status label; the others keep
				// theirs for later selection.
				if (data.serial_number == selected_serial_number_)
				{
					selected_pin = mower.pin;
					selected_mower_status_string = mower.info_string;
				}

				string status_string = $"{data.serial_number}: ";

				if (data.state == MowerState.Idle)
				{
					status_string += "Idle";
					
				}
				else if (data.state == MowerState.Manual)
					status_string += "Manual";
				else if (data.state == MowerState.Ready)
					status_string += "Ready";
				else if (data.state == MowerState.Busy)
					status_string += "Busy";
				else if (data.state == MowerState.Finished)
					status_string += "Finished";
				else if (data.state == MowerState.Mowing)
				{
					// The 2.236 factor treats speed as metres per second, so 5 becomes "5.0" ×
					// 2.236 = "11.2 mph". Flag bit 0x20 chooses between the "Mowing" and "Driving"
					// wording.
					float mph = data.speed * 2.236f;
					if ((data.flags & 0x20) != 0)
						status_string += "Mowing " + data.progress + "% " + mph.ToString("f1") + " mph";
					else
						status_string += "Driving " + data.progress + "% " + mph.ToString("f1") + " mph";
				}
				else if (data.state == MowerState.Stuck)
				{
					status_string += "Stuck On Obstacle";
					stuck_mower = data.serial_number;
				}
				else if (data.state == MowerState.Paused || data.state == MowerState.LocalPause)
					status_string += "Paused";
				else if (data.state == MowerState.Faulted)
					status_string += "Fault";
				else if (data.state == MowerState.FaultCleared)
					status_string += "Fault Cleared";
				else if (data.state == MowerState.ReturningHome)
					status_string += "Returning Home";
				else if (data.state == MowerState.Recording)
					status_string += "Recording Plan";
				else if (data.state == MowerState.Updating)
					status_string += "Updating " + data.progress + "%";

				// Any reported reason for a mode change is appended in parentheses, for example
				// "12: Paused (low fuel)".
				if (data.mode_change_reason != null && data.mode_change_reason.Length > 0)
					status_string += " (" + data.mode_change_reason + ")";

				mower.status_string = status_string;
				mower.status_string2 = data.status_string;

				// While mowing with no problem reported, the second line shows time remaining.
				// From 120 upward it is in minutes; for example, 90 shows "90 seconds left".
				if (mower.status_string2 == "System Good" && data.state == MowerState.Mowing)
				{
					if (data.time_remaining >= 120)
						mower.status_string2 = (data.time_remaining / 60).ToString() + " minutes left";
					else
						mower.status_string2 = data.time_remaining.ToString() + " seconds left";
				}

				// A latitude and longitude of exactly 0 is treated as "no fix" here and throughout
				// the redraw.
				if (data.lat != 0 || data.lon != 0)
				{
					pins.Add(mower.pin);
				}
			}

			stuck_mower_ = stuck_mower;

			// Everything below touches Xamarin views, so it is queued to the UI thread and runs
			// after this handler returns.
			Device.BeginInvokeOnMainThread(() =>
			{
				//first see if we should center the map
				if (pins.Count > 0)
				{
					// Centring on the first located mower happens only once; has_centered_ is also
					// set by tracking and selection, which suppresses it afterwards.
					if (!has_centered_)
					{
						map.MoveToRegion(MapSpan.FromCenterAndRadius(pins[0].Position, Distance.FromMiles(0.1)));
						has_centered_ = true;
					}
				}

				if (stuck_mower > 0)
				{
					StuckBar.IsVisible = true;
					StuckAlert.Text = string.Format("Mower {0} is stuck. Plan around obstacle?", stuck_mower);
				}
				else
				{
					StuckBar.IsVisible = false;
				}

				MowerStatusLabel.Text = selected_mower_status_string;

				if (selected_pin != null)
				{
					// With tracking on, the map follows the selected mower and keeps the current
					// zoom radius, or 50 m before the map reports a visible region.
					if (is_tracking_)
					{
						//re-center map on selected mower
						if (selected_pin.Position.Longitude != 0 || selected_pin.Position.Latitude != 0)
						{
							var region = map.VisibleRegion;
							var radius = region != null ? region.Radius : Distance.FromMeters(50);
							map.MoveToRegion(MapSpan.FromCenterAndRadius(selected_pin.Position, radius));
							has_centered_ = true;
						}
					}
				}

				// All pins are rebuilt from scratch on every update, which is why home pins are
				// created anew below.
				map.Pins.Clear();

				//calculate arrow size from map zoom level
				float stroke_width = 20;
				double meters_to_pixel = 0.3;
				{
					if (map.VisibleRegion != null)
					{
						// Screen pixels per metre of visible radius. For example, 400 px across a
						// 100 m radius gives 4 px/m and a stroke of max(2, 1.54 × 4) = 6.16.
						double pixels = (int)Math.Max(map.Width, map.Height);
						double meters = map.VisibleRegion.Radius.Meters;
						meters_to_pixel = pixels / meters;
						stroke_width = (float)Math.Max(2, 1.54 * meters_to_pixel);
					}
				}

				UpdateMowerDetails();

				lock (mowers_)
				{
					//loop through each mower instance
					foreach (var x in mowers_)
					{
						var mower = x.Value;

						mower.pin.Position = new Position(mower.data.lat, mower.data.lon);
						mower.pin.Rotation = mower.data.heading;
						mower.pin.Color = mower.data.accent_color;
						// The accent colour decides the plan line colour: 'p' gives magenta, 'w'
						// gives white, and anything else gives blue.
						if(mower.pin.Color == 'p') {
							mower.plan_line.StrokeColor = new Color(1,0,1);
						} else if(mower.pin.Color == 'w') {
							mower.plan_line.StrokeColor = new Color(1,1,1);
						} else {
							mower.plan_line.StrokeColor = new Color(0,0,1);
						}
						if (mower.overlay != null)
						{
							// The top-down image is offset by 180 degrees from the reported
							// heading.
							mower.overlay.SetPosition(new Position(mower.data.lat, mower.data.lon), mower.data.heading + 180);
						}
						else
						{
							// The overlay is created lazily once the custom renderer exists, so
							// early updates show only pins.
							if (map.renderer_ != null)
							{
								mower.overlay = map.renderer_.AddOverlay("mower_top_down.png", new Position(mower.data.lat, mower.data.lon), mower.data.heading + 180, 2.159f, 0.25f, 0.5f);
							}
						}

						if (mower.pin.Position.Latitude != 0 || mower.pin.Position.Longitude != 0)
						{
							if (mower.overlay != null && map.VisibleRegion != null)
							{
								//calculate meters to pixel from map size
								if (meters_to_pixel < 20)
								{
									//overlay is too zoomed out, use a pin instead
									map.Pins.Add(mower.pin);
									mower.overlay.SetVisible(false);
								}
								else
								{
									mower.overlay.SetVisible(true);
								}
							}
							else
							{
								map.Pins.Add(mower.pin);
							}
						}
						else
						{
							//no gps position
							if (mower.overlay != null)
							{
								mower.overlay.SetVisible(false);
							}
						}

						//add home pin
						if (mower.data.details.home_position.Latitude != 0 && mower.data.details.home_position.Longitude != 0)
						{
							HomePin home_pin = new HomePin();
							home_pin.Position = mower.data.details.home_position;
							home_pin.Type = PinType.Generic;
							home_pin.Label = "Home Location";
							home_pin.Color = mower.data.accent_color;

							map.Pins.Add(home_pin);
						}

						//remove plan lines
						map.MapElements.Remove(mower.plan_line);
						map.MapElements.Remove(mower.complete_line);
						map.MapElements.Remove(mower.next_waypoint);
						map.MapElements.Remove(mower.recording_line);
						foreach (Polyline p in mower.recording_exclusion_lines)
							map.MapElements.Remove(p);
						mower.recording_exclusion_lines.Clear();
						foreach (Polygon p in mower.object_lines)
							map.MapElements.Remove(p);
						mower.object_lines.Clear();

						mower.complete_line.StrokeWidth = stroke_width;

						//add recording bounds
						{
							if (mower.data.details.recorded_plan != null && mower.data.details.recorded_plan.exterior_bounds.Count > 0)
							{
								List<Position> points = mower.data.details.recorded_plan.exterior_bounds;
								List<List<Position>> exclusions = mower.data.details.recorded_plan.exclusion_zones;

								mower.recording_line.Geopath.Clear();
								foreach (Position p in points)
								{
									mower.recording_line.Geopath.Add(p);
								}
								//close the plan path
								if (points.Count > 2 && exclusions.Count > 0)
								{
									mower.recording_line.Geopath.Add(points[0]);
								}

								map.MapElements.Add(mower.recording_line);

								//add exclusion zones
								mower.recording_exclusion_lines.Clear();
								for (int i = 0; i < exclusions.Count; i++)
								{
									List<Position> ex_points = exclusions[i];

									var line = new Polyline();
									foreach (Position p in ex_points)
									{
										line.Geopath.Add(p);
									}
									//close the plan path
									if (ex_points.Count > 2 && i != exclusions.Count - 1)
									{
										line.Geopath.Add(ex_points[0]);
									}

									line.StrokeColor = Color.Blue;
									line.StrokeWidth = 4;

									map.MapElements.Add(line);
									mower.recording_exclusion_lines.Add(line);
								}
							}
						}

						//add object bounds
						if (mower.data.details.objects != null && mower.data.details.objects.Count > 0)
						{
							// Each object is drawn as a closed polygon by repeating its first
							// vertex. Type 1 gets a blue outline and any other type gets dark red,
							// with the same translucent red fill.
							List<Object> objects = mower.data.details.objects;
							for(int i = 0; i < objects.Count; i++)
							{
								var points = objects[i].polygon;
								var line = new Polygon();
								foreach (Position p in points)
								{
									line.Geopath.Add(p);
								}
								if(points.Count > 0)
								{
									line.Geopath.Add(points[0]);
								}

								line.StrokeWidth = 4;
								if(objects[i].type == 1)
								{
									line.StrokeColor = Color.Blue;
									line.FillColor = Color.FromRgba(255, 50, 50, 100);
								}
								else
								{
									line.StrokeColor = Color.DarkRed;
									line.FillColor = Color.FromRgba(255, 50, 50, 100);
								}

								map.MapElements.Add(line);
								mower.object_lines.Add(line);
							}
						}

						//add plan lines
						var plan = mower.data.details.current_plan;

						if (plan != null && plan.Count > 0 && mower.data.plan_position >= 0)
						{
							mower.plan_line.Geopath.Clear();
							mower.complete_line.Geopath.Clear();

							//clamp to 1 point minimum
							int position = Math.Min(Math.Max(0, mower.data.plan_position), plan.Count - 1);
							for (int i = 0; i <= position; i++)
							{
								mower.complete_line.Geopath.Add(plan[i]);
							}
							for (int i = Math.Max(0, position); i < plan.Count; i++)
							{
								mower.plan_line.Geopath.Add(plan[i]);
							}

							//add next path destination
							{
								int next_pos = Math.Min(Math.Max(0, mower.data.plan_position + 1), plan.Count - 1);
								Position next = plan[next_pos];
								if (next.Latitude != 0 || next.Longitude != 0)
								{
									mower.next_waypoint.Center = next;
									mower.next_waypoint.Radius = new Distance(4);

									map.MapElements.Add(mower.next_waypoint);
								}
							}

							map.MapElements.Add(mower.complete_line);
							map.MapElements.Add(mower.plan_line);
						}
					}
				}

				//cleanup disconnected pins
				lock (mowers_)
				{
					// Keys are collected and removed after the loop, because the dictionary cannot
					// be modified while it is being enumerated.
					List<uint> remove = new List<uint>();
					bool selected_mower_active = false;
					foreach (var x in mowers_)
					{
						if (x.Value.active == false)
						{
							remove.Add(x.Key);
							// Nested queuing runs this removal after the current block finishes.
							// The captured KeyValuePair still refers to the mower after it leaves
							// the dictionary.
							Device.BeginInvokeOnMainThread(() =>
							{
								map.MapElements.Remove(x.Value.complete_line);
								map.MapElements.Remove(x.Value.next_waypoint);
								map.MapElements.Remove(x.Value.plan_line);
								map.MapElements.Remove(x.Value.recording_line);
								foreach (Polyline p in x.Value.recording_exclusion_lines)
									map.MapElements.Remove(p);
								foreach (Polygon p in x.Value.object_lines)
									map.MapElements.Remove(p);						

								if (x.Value.overlay != null)
									x.Value.overlay.Remove();
							});
						}
						else if (x.Key == selected_serial_number_)
						{
							selected_mower_active = true;
						}
					}

					// The deselect is also queued when nothing is selected, because a selection of
					// 0 never matches an active key.
					if (selected_mower_active == false)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							Deselect_Mower();
						});
					}

					foreach (var x in remove)
					{
						mowers_.Remove(x);
					}
				}
			});
		}

		/// <summary>
		/// Unsubscribing here stops telemetry and map events from redrawing a page that is no
		/// longer shown.
		/// </summary>
		protected override void OnDisappearing()
		{
			//re-enable notifications
			App.ShowNotificationsAsToasts = true;

			App.connection_.MowerDataUpdate -= App_MowerDataUpdate;
			App.connection_.MowerMapUpdate -= Connection__MowerMapUpdate;

			appeared_ = false;

			base.OnDisappearing();
		}

		private void Pin_MarkerClicked(object sender, PinClickedEventArgs e)
		{
			Pin pin = (Pin)sender;
			// Relies on the pin's Label holding the mower's serial number as decimal text;
			// UInt32.Parse throws for anything else.
			UInt32 serial_num = UInt32.Parse(pin.Label);

			SelectMower(serial_num);
		}

		private void SelectMower(uint serial_num)
		{
			//re-center map on selected mower
			if (serial_num != selected_serial_number_)
			{
				MowerStatusLabel.Text = "Status Loading...";

				lock (mowers_)
				{
					if (mowers_.TryGetValue(serial_num, out MapMower mower))
					{
						if (mower.pin.Position.Longitude != 0 || mower.pin.Position.Latitude != 0)
						{
							var region = map.VisibleRegion;
							if (region != null)
							{
								map.MoveToRegion(MapSpan.FromCenterAndRadius(mower.pin.Position, region.Radius));
								has_centered_ = true;
							}
						}
					}
				}
			}

			selected_serial_number_ = serial_num;
			// Turning tracking on makes each later telemetry update keep the map centred on this
			// mower.
			is_tracking_ = true;

			MowerControls.IsVisible = true;

			//update plan button
			if (loaded_plan_ != null)
			{
				UpdateLoadPlanButton();

				ButtonEdit.IsEnabled = true;
				ButtonSplitPlan.IsEnabled = true;
			}

			UpdateMowerDetails();
		}

		private async void Update_Button_Clicked(object sender, EventArgs e)
		{
			UpdateBar.IsVisible = false;

			MapMower mower = null;
			lock (mowers_)
			{
				mowers_.TryGetValue(selected_serial_number_, out mower);
			}

			if (mower != null)
			{
				//clear update warning
				if(mower.data.details.required_update == false)
				{
					mower.update_already_asked = true;
				}

				UpdatePage update_page = new UpdatePage(selected_serial_number_, mower.data.details.update_changelog);
				update_page.UpdateApplied += async (_, nothing) =>
				{
					mower.update_already_asked = true;
				};
				
				await App.Current.MainPage.Navigation.PushAsync(update_page);
			}
		}

		private async void Ignore_Update_Button_Clicked(object sender, EventArgs e)
		{
			UpdateBar.IsVisible = false;

			//ignore the server request
			lock (mowers_)
			{
				// A dismissed prompt is remembered per mower, so it is lost when the mower
				// disconnects and is evicted.
				if (mowers_.TryGetValue(selected_serial_number_, out MapMower mower))
					mower.update_already_asked = true;
			}
		}

		private void UpdateStatusLabel(MapMower selected_mower)
		{
			if(selected_mower != null)
			{
				//if mower is looking for a plan, the plan is selected(including just one available default), and the plan has multiple sections: prompt the user to pick a working section
				if (selected_mower.info_string == "Load A Plan To Continue" && loaded_plan_ != null && loaded_plan_.SelectedPolygon == 0 && loaded_plan_.MowSections != null && loaded_plan_.MowSections.Count > 1)
				{
					MowerStatusLabel.Text = "Select Plan Section To Continue";
				}
				else
					MowerStatusLabel.Text = selected_mower.info_string;
			}
			else
				MowerStatusLabel.Text = "Select A Mower To Continue";
		}
	}
}
