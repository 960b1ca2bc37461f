using System.Collections.Generic;
using Xamarin.Forms.Maps;
using RCMGeometry;

namespace FenroMex.Models
{
    public class SortedMowingPlan
    {
        public double plan_latitude;
        public double plan_longitude;
        public MowingPlan mowing_plan;
        public double plan_distance;
        public bool in_polygon;

        /// <summary>
        /// All values are captured once here, so a later change of position needs a new instance.
        /// </summary>
        public SortedMowingPlan(MowingPlan plan, Position currentPosition)
        {
            //Determine if the user is in the mow plan polygon or not            
            PointLatLng currentpoint = new PointLatLng(currentPosition.Latitude, currentPosition.Longitude);

            // mowing polygon
            List<PointLatLng> polygon = plan.GetPointsLatLng(); 

            in_polygon = RCMGeometry.MathUtil.PointInPolygon(currentpoint, polygon);

            //distance of the point to the center of each polygon.
            plan_distance = RCMGeometry.MathUtil.GetHaversineDistance(currentPosition.Latitude, currentPosition.Longitude, plan.CenterLat, plan.CenterLon);
            // The distance is to the plan's center, not its edge, so it can be nonzero while
            // in_polygon is true.
            plan_latitude = plan.CenterLat;
            plan_longitude = plan.CenterLon;

            mowing_plan = plan;
        }
    }
}
