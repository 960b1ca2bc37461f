/*
 * Holds one plan's outer boundary and keep-out rings as latitude/longitude lists, along with its
 * settings in two forms: a MowingPlanJsonProperties object in props and JSON text in Properties.
 * GetProperties parses the text into a new object and leaves props untouched. SerializeProperties
 * goes the other way, so call it after editing props.
 */
using System.Collections.Generic;
using System.Text.Json;
using RCMGeometry;
using FenroMex.Views;

namespace FenroMex.Models
{
    public class MowerPlan
    {
        public List<RCMGeometry.PointLatLng> exterior_bounds { get; set; }
        public List<List<RCMGeometry.PointLatLng>> keepout_bounds { get; set; }
        // For use with Plans inside the PlanSelectPage view
        public MowingPlanJsonProperties props;
        public string Properties;

        public MowingPlanJsonProperties GetProperties()
        {
            MowingPlanJsonProperties props = null;
            try
            {
                props = MowingPlanJsonProperties.Deserialize(this.Properties);
            }
            catch (System.Text.Json.JsonException e)
            {
                // we got mangled job properties, fail gracefully
                props = new MowingPlanJsonProperties();
            }
            return props;
        }

        public string SerializeProperties()
        {
            this.Properties = this.props.Serialize();
            return this.Properties;
        }

        public MowerPlan()
        {
            // Both lists start empty rather than null, so callers can add points right away.
            this.exterior_bounds = new List<PointLatLng>();
            this.keepout_bounds = new List<List<PointLatLng>>();
        }
    }
}
