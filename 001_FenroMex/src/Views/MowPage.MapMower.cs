/*
 * Holds the mow page's map-side state for each mower. A MapMower bundles the mower's data record
 * with the pin, plan, recorded and completed lines, exclusion and object shapes, waypoint circle
 * and status strings drawn for it. Its constructor styles those shapes and fills the pin from the
 * record. A static field carries a mowing plan for the page to pick up, and a private class pairs
 * an overlay with a last update time.
 */
using FenroMex.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using RectangleGeometry = RCMGeometry.Rectangle;
using RCMGeometry;
using FenroMex.Models;
using Rg.Plugins.Popup.Extensions;

namespace FenroMex.Views
{
    public partial class MowPage : ContentPage
    {
        /// <summary>
        /// Static, so one value is shared by every MowPage instance; it starts as null.
        /// </summary>
        public static MowingPlan PlanToLoad = null;
        public class MapMower
        {
            public MowerData data;
            public MowerPin pin;
            public Polyline plan_line;
            public AdvancedPolyline complete_line;
            public Polyline recording_line;
            public List<Polyline> recording_exclusion_lines = new List<Polyline>();
            public List<Polygon> object_lines = new List<Polygon>();
            public Circle next_waypoint;
            public IOverlay overlay;
            public bool recently_tapped = false;
            public bool active;
            public bool update_already_asked = false;
            public string status_string;
            public string status_string2;
            public string fuel_string;
            public string info_string;

            public MapMower(MowerData mdata)
            {
                plan_line = new Polyline { StrokeWidth = 4, StrokeColor = Color.Red };
                recording_line = new Polyline { StrokeWidth = 4, StrokeColor = Color.Yellow };
                // Alpha 0.4 keeps the covered path translucent, and a ZIndex of -100 draws it
                // beneath map elements with a higher ZIndex.
                complete_line = new AdvancedPolyline{ StrokeWidth = 7, StrokeColor = Color.FromRgba(0,1,0,0.4), ZIndex = -100};
                next_waypoint = new Circle{ StrokeWidth = 4, StrokeColor = Color.Yellow, FillColor = Color.FromRgba(1,1,0,0.2)};
                pin = new MowerPin();
                pin.Label = mdata.serial_number.ToString ();
                pin.Position = new Position(mdata.lat, mdata.lon);
                pin.Type = PinType.Generic;
                pin.Rotation = mdata.heading;
                pin.Color = mdata.accent_color;
                // The pin's fields were copied from mdata one by one above, so the pin keeps those
                // values until something sets them again.
                data = mdata;
            }
        }

        private class OverlayData
        {
            public IOverlay overlay;
            public int last_update_time;
        }
        private static readonly string mower_deselected_text = "Tap A Mower To Start";
    }
}
