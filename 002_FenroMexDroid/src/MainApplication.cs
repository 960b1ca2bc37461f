using System;
using Android.App;
using Android.Runtime;
using Plugin.FirebasePushNotification;

namespace FenroMex.Droid
{
    /// <summary>
    /// Starts the push plugin with the process, as the plugin asks: it then holds the device's token,
    /// which App hands to the data server.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            FirebasePushNotificationManager.Initialize(this, false);
        }
    }
}
