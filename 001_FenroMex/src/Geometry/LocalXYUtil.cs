using System;

namespace RCMGeometry
{
    /// <summary>
    /// Flat (equirectangular) plane in metres around an origin: x east, y north. Good for
    /// field-sized shapes; FromLatLon and ToLatLon are exact inverses.
    /// </summary>
    public class LocalXYUtil
    {
        private readonly double lat0_;
        private readonly double lng0_;
        private readonly double m_per_deg_lat_;
        private readonly double m_per_deg_lng_;

        public LocalXYUtil(double lat0, double lng0)
        {
            lat0_ = lat0;
            lng0_ = lng0;
            m_per_deg_lat_ = MathUtil.EarthRadius * Math.PI / 180.0;
            m_per_deg_lng_ = m_per_deg_lat_ * Math.Cos(lat0 * Math.PI / 180.0);
        }

        public void FromLatLon(double lat, double lon, out double x, out double y)
        {
            x = (lon - lng0_) * m_per_deg_lng_;
            y = (lat - lat0_) * m_per_deg_lat_;
        }

        public void ToLatLon(double x, double y, out double lat, out double lon)
        {
            lat = lat0_ + y / m_per_deg_lat_;
            lon = lng0_ + x / m_per_deg_lng_;
        }
    }
}
