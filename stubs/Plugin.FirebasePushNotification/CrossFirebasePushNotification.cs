// Stand-in for the Plugin.FirebasePushNotification package: the device's push token and its refresh event.
using System;

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }

    public delegate void FirebasePushNotificationTokenEventHandler(object source, FirebasePushNotificationTokenEventArgs e);

    public interface IFirebasePushNotification
    {
        string Token { get; }
        event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
    }

    public static class CrossFirebasePushNotification
    {
        public static IFirebasePushNotification Current { get; } = new PushNotificationService();
    }

    /// <summary>
    /// Token stays null and OnTokenRefresh never fires; the real plugin reports the device's
    /// Firebase token.
    /// </summary>
    class PushNotificationService : IFirebasePushNotification
    {
        public string Token { get; }

        public event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
    }
}
