using System;
using System.Collections.Generic;

namespace RCMGeometry
{
    public static class MowPlanningUtilities
    {
        /// <summary>
        /// The stripe angle (degrees counter-clockwise from east, in [0, 180)) with the fewest
        /// turns: the edge direction across which the field is narrowest, since the number of
        /// stripes is that width over the spacing. For a convex field this is its minimum width.
        /// </summary>
        public static double EstimateBestStripeAngle(List<PointLatLng> points)
        {
            if (points.Count < 2)
                return 0;
            var xy = new LocalXYUtil(points[0].Lat, points[0].Lng);
            var px = new double[points.Count];
            var py = new double[points.Count];
            for (int i = 0; i < points.Count; i++)
                xy.FromLatLon(points[i].Lat, points[i].Lng, out px[i], out py[i]);

            double best_angle = 0, best_width = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                int j = (i + 1) % points.Count;
                if (px[j] == px[i] && py[j] == py[i])
                    continue;
                double angle = Math.Atan2(py[j] - py[i], px[j] - px[i]);
                // Width across the stripes: spread of the points along the stripe normal.
                double nx = -Math.Sin(angle), ny = Math.Cos(angle);
                double min = double.MaxValue, max = double.MinValue;
                for (int k = 0; k < points.Count; k++)
                {
                    double d = px[k] * nx + py[k] * ny;
                    min = Math.Min(min, d);
                    max = Math.Max(max, d);
                }
                if (max - min < best_width - 1e-9)
                {
                    best_width = max - min;
                    best_angle = angle * 180.0 / Math.PI;
                }
            }
            best_angle = ((best_angle % 180) + 180) % 180;
            return best_angle >= 180 - 1e-9 ? 0 : best_angle;
        }
    }
}
