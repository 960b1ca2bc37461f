using System.Collections.Generic;

namespace RCMGeometry
{
    public class Geoline
    {
        public PointLatLng Start { get; }
        public PointLatLng End { get; }

        public Geoline(PointLatLng start, PointLatLng end)
        {
            Start = start;
            End = end;
        }

        public Geoline(double lat1, double lng1, double lat2, double lng2)
            : this(new PointLatLng(lat1, lng1), new PointLatLng(lat2, lng2))
        {
        }
    }

    /// <summary>
    /// A ring as its edges: lines[i] runs from vertex i to vertex i+1, the last one back to
    /// vertex 0.
    /// </summary>
    public class GeoPolygon
    {
        public List<Geoline> lines = new List<Geoline>();

        public GeoPolygon(List<PointLatLng> points)
        {
            for (int i = 0; i < points.Count; i++)
                lines.Add(new Geoline(points[i], points[(i + 1) % points.Count]));
        }
    }
}
