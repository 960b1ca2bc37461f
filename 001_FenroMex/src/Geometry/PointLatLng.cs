namespace RCMGeometry
{
    /// <summary>
    /// A WGS84 position in degrees. Lat and Lng are fields so callers can pass them as out
    /// arguments.
    /// </summary>
    public struct PointLatLng
    {
        public double Lat;
        public double Lng;

        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }
    }
}
