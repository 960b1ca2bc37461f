// Stand-in for the Xamarin.Essentials package: Browser, Launcher, Geolocation, DeviceDisplay and the feature exceptions.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
    }

    // Browser and Launcher print the address they would hand to the system.
    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("open: " + new Uri(uri).OriginalString);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                throw new ArgumentNullException(nameof(uri));
            Console.WriteLine("open: " + new Uri(uri).OriginalString);
            return Task.CompletedTask;
        }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    // There is no location service here, so there is never a last known location.
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double density)
        {
            Density = density;
        }

        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }

        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1);
    }
}
