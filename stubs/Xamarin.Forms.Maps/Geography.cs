// Stand-in for the Xamarin.Forms.Maps package: Position, Distance and MapSpan (map coordinates and regions).
using System;

namespace Xamarin.Forms.Maps
{
    public struct Position : IEquatable<Position>
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public bool Equals(Position other) => Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);
        public override bool Equals(object obj) => obj is Position other && Equals(other);
        public override int GetHashCode() => (Latitude.GetHashCode() * 397) ^ Longitude.GetHashCode();
        public static bool operator ==(Position left, Position right) => left.Equals(right);
        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }

    /// <summary>
    /// This Distance carries metres only, with FromMeters and FromMiles; the library's Distance
    /// also has Kilometers, Miles and FromKilometers.
    /// </summary>
    public struct Distance
    {
        const double MetersPerMile = 1609.344;

        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        const double EarthCircumferenceKm = 6371 * 2 * Math.PI;
        const double MinimumRangeDegrees = 0.001 / EarthCircumferenceKm * 360;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, MinimumRangeDegrees), 90.0);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, MinimumRangeDegrees), 180.0);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        // Half the shorter side of the span.
        public Distance Radius
        {
            get
            {
                double latKm = EarthCircumferenceKm * LatitudeDegrees / 360;
                double lonKm = LatitudeCircumferenceKm(Center) * LongitudeDegrees / 360;
                return new Distance(1000 * Math.Min(latKm, lonKm) / 2);
            }
        }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double km = radius.Meters / 1000;
            return new MapSpan(center, 2 * km / EarthCircumferenceKm * 360, 2 * km / LatitudeCircumferenceKm(center) * 360);
        }

        static double LatitudeCircumferenceKm(Position position) => EarthCircumferenceKm * Math.Cos(position.Latitude * Math.PI / 180.0);
    }
}
