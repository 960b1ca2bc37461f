/*
 * Holds a mowing area as two packed byte arrays and converts them to and from map positions. The
 * outer boundary is stored as consecutive latitude/longitude double pairs. Each keepout is stored
 * as a UInt32 point count followed by that many pairs, all in BinaryWriter little-endian form.
 * FromPoints and SetExclusionPoints pack the arrays, the Get methods unpack them into Position or
 * PointLatLng lists, and Area runs a spherical polygon-area sum over the unpacked boundary.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Maps;
using System.IO;
using RCMGeometry;

namespace FenroMex.Models
{
    public class MowSection
    {
        // WGS84 equatorial radius: http://en.wikipedia.org/wiki/World_Geodetic_System#WGS84
        public const double EARTH_RADIUS = 6378137;

        /// <summary>
        /// Outer boundary at 16 bytes per point: latitude double, then longitude double.
        /// </summary>
        public byte[] Points { get; set; }
        /// <summary>
        /// Keepouts, each a UInt32 count followed by that many latitude/longitude pairs; null reads
        /// as no keepouts.
        /// </summary>
        public byte[] ExclusionPoints { get; set; }
        
        // takes a list of keepout bounds they should be in the form of a list of bounds
        // each bounds is a list of positions
        public void SetExclusionPoints(List<List<Position>> keepout_bounds)
        {
            // Precomputes the exact byte size; for example, keepouts of 3 and 4 points give 4+48 +
            // 4+64 = 120 bytes.
            int size = 0;
            foreach (var keepout in keepout_bounds)
            {
                size += sizeof(UInt32);
                size += keepout.Count * sizeof(double) * 2;
            }

            var points = new MemoryStream(size);
            var writer = new BinaryWriter(points);

            foreach (var keepout in keepout_bounds)
            {
                writer.Write((UInt32)keepout.Count);
                for (int i = 0; i < keepout.Count; ++i)
                {
                    writer.Write(keepout[i].Latitude);
                    writer.Write(keepout[i].Longitude);
                }
            }
            // The stream's capacity equals the bytes written, so GetBuffer holds no unused tail
            // that the reader would decode as extra keepouts.
            ExclusionPoints = points.GetBuffer();
        }

        public static MowSection FromPoints(List<PointLatLng> exterior_bounds, List<List<PointLatLng>> keepout_bounds)
        {
            var section = new MowSection();
            var points = new MemoryStream(exterior_bounds.Count * sizeof(double) * 2);
            var writer = new BinaryWriter(points);
            for (int i = 0; i < exterior_bounds.Count; ++i)
            {
                writer.Write(exterior_bounds[i].Lat);
                writer.Write(exterior_bounds[i].Lng);
            }
            // Capacity equals the written size, so the buffer holds exactly the boundary; for
            // example, 4 points give 64 bytes.
            section.Points = points.GetBuffer();

            int size = 0;
            foreach (var keepout in keepout_bounds)
            {
                size += sizeof(UInt32);
                size += keepout.Count * sizeof(double) * 2;
            }
            points = new MemoryStream(size);
            writer = new BinaryWriter(points);

            foreach (var keepout in keepout_bounds)
            {
                writer.Write((UInt32)keepout.Count);
                for (int i = 0; i < keepout.Count; ++i)
                {
                    writer.Write(keepout[i].Lat);
                    writer.Write(keepout[i].Lng);
                }
            }
            section.ExclusionPoints = points.GetBuffer();
            return section;
        }

        public double Area
        {
            get
            {
                // Abs removes the sign that comes from winding direction before the square-foot
                // figure is scaled by 2.296e-05.
                return Math.Abs(ComputeSignedArea(GetPoints())) * 2.296e-05;
            }
        }

        public List<Position> GetPoints()
        {
            var stream = new MemoryStream(Points);
            var reader = new BinaryReader(stream);
            // Point count is Length / 16 with integer division, so 48 bytes give 3 points; the
            // loop runs to Capacity, which equals that count.
            var points = new List<Position>(Points.Length / (16));
            for (int i = 0; i < points.Capacity; ++i)
            {
                var lat = reader.ReadDouble();
                var lng = reader.ReadDouble();
                points.Add(new Position(lat, lng));
            }
            return points;
        }

        public List<PointLatLng> GetPointsLatLng()
        {
            var stream = new MemoryStream(Points);
            var reader = new BinaryReader(stream);
            var points = new List<PointLatLng>(Points.Length / (16));
            for (int i = 0; i < points.Capacity; ++i)
            {
                var lat = reader.ReadDouble();
                var lng = reader.ReadDouble();
                points.Add(new PointLatLng(lat, lng));
            }
            return points;
        }

        public List<List<Position>> GetExclusionPoints()
        {
            // A null array reads as no keepouts; an empty array also gives an empty list because
            // the loop never runs.
            if (ExclusionPoints == null)
                return new List<List<Position>>();
            var stream = new MemoryStream(ExclusionPoints);
            var reader = new BinaryReader(stream);
            var keepouts = new List<List<Position>>();

            // Reads count-prefixed keepouts until the stream ends; a count larger than the
            // remaining bytes makes ReadDouble throw EndOfStreamException.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                UInt32 size = reader.ReadUInt32();
                var keepout = new List<Position>((int)size);
                for (int i = 0; i < size; ++i)
                {
                    var lat = reader.ReadDouble();
                    var lng = reader.ReadDouble();
                    keepout.Add(new Position(lat, lng));
                }
                keepouts.Add(keepout);
            }
            return keepouts;
        }

        public List<List<PointLatLng>> GetExclusionPointsLatLng()
        {
            if (ExclusionPoints == null)
                return new List<List<PointLatLng>>();
            var stream = new MemoryStream(ExclusionPoints);
            var reader = new BinaryReader(stream);
            var keepouts = new List<List<PointLatLng>>();

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                UInt32 size = reader.ReadUInt32();
                var keepout = new List<PointLatLng>((int)size);
                for (int i = 0; i < size; ++i)
                {
                    var lat = reader.ReadDouble();
                    var lng = reader.ReadDouble();
                    keepout.Add(new PointLatLng(lat, lng));
                }
                keepouts.Add(keepout);
            }
            return keepouts;
        }

        /// <summary>
        /// Signed area on a unit sphere of the triangle formed by one edge and the pole, from
        /// tangents of half colatitudes and longitudes in radians.
        /// </summary>
        static double PolarTriangleArea(double tan1, double lng1, double tan2, double lng2)
        {
            var deltaLng = lng1 - lng2;
            var t = tan1 * tan2;
            return 2 * Math.Atan2(t * Math.Sin(deltaLng), 1 + t * Math.Cos(deltaLng));
        }

        public static double DegreesToRadians(double angle)
        {
            // For example, 180 gives π and 90 gives π/2.
            return angle * Math.PI / 180.0;
        }

        // compute the area of a mow section by taking the positions from the polygons
        // from: https://stackoverflow.com/questions/48272559/calculating-area-of-google-api-maps-polygon

        public static double ComputeSignedArea(List<Position> path, double radius = EARTH_RADIUS)
        {
            int size = path.Count;
            // Fewer than three points cannot enclose an area, so 0 is returned.
            if (size < 3) { return 0; }
            double total = 0;
            // Starting from the last point closes the ring, so the first edge joins the last point
            // to the first and callers need not repeat the first point.
            var prev = path[size - 1];
            // Tangent of half the colatitude: latitude 90 gives tan(0)=0, and latitude 0 gives
            // tan(π/4)=1.
            double prevTanLat = Math.Tan((Math.PI / 2 - DegreesToRadians(prev.Latitude)) / 2);
            double prevLng = DegreesToRadians(prev.Longitude);
            foreach (var point in path)
            {
                var tanLat = Math.Tan((Math.PI / 2 - DegreesToRadians(point.Latitude)) / 2);
                var lng = DegreesToRadians(point.Longitude);
                total += PolarTriangleArea(tanLat, lng, prevTanLat, prevLng);
                prevTanLat = tanLat;
                prevLng = lng;
            }
            // Radius squared scales the unit-sphere sum into square meters, and 10.7639 then
            // converts to square feet, rounded to 3 decimals; the sign follows winding direction.
            var sqMeters = (total * (radius * radius));
            var SqFt = Math.Round(sqMeters * 10.7639, 3);
            return SqFt;
        }
    }
}
