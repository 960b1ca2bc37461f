/*
 * The Android entry point. OnCreate initialises Essentials, the popup library, Forms and Maps
 * before loading App, then asks for permissions and handles any notification that launched the
 * activity. After that, the activity forwards every press and release to globalTouchHandler, back
 * presses to the popup library, permission results to Essentials, and tapped-notification intents
 * to INotificationManager.ReceiveNotification.
 */
using System;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using FenroMex.Droid.Services;
using FenroMex.Utils;

namespace FenroMex.Droid
{
    /// <summary>
    /// SingleTop sends a notification tap to the running activity through OnNewIntent instead of
    /// starting a second activity; the listed configuration changes don't recreate it.
    /// </summary>
    [Activity(Label = "FenroMex", Theme = "@style/MainTheme", MainLauncher = true, Exported = true,
              LaunchMode = LaunchMode.SingleTop,
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Every touch on the screen, press and release, with TouchEventArgs; GlobalTouch subscribes here.
        /// </summary>
        public event EventHandler globalTouchHandler;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Rg.Plugins.Popup.Popup.Init(this);
            Forms.Init(this, savedInstanceState);
            Xamarin.FormsMaps.Init(this, savedInstanceState);
            // App's constructor uses DependencyService and creates the Shell, so the libraries
            // above must be initialised first.
            LoadApplication(new App());

            // Location for the maps' user location and PlanPage's last known location; notifications from Android 13.
            string[] location = { Manifest.Permission.AccessFineLocation, Manifest.Permission.AccessCoarseLocation };
            // POST_NOTIFICATIONS exists only from Android 13 (Tiramisu), so it is requested only
            // there; the answers come back through OnRequestPermissionsResult.
            RequestPermissions(Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu ? location.Append(Manifest.Permission.PostNotifications).ToArray() : location, 0);
            HandleNotificationIntent(Intent);
        }

        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            // Moves and cancels are not reported. EventTime and DownTime are in milliseconds, so a
            // release at 5300 after a press at 5000 reports 0.3 s.
            if (ev.Action == MotionEventActions.Down || ev.Action == MotionEventActions.Up)
            {
                // DownTime is how long the finger has been down, in seconds (0 on the press).
                globalTouchHandler?.Invoke(this, new TouchEventArgs(ev.Action == MotionEventActions.Down,
                    new Point(ev.GetX(), ev.GetY()), (ev.EventTime - ev.DownTime) / 1000.0));
            }
            // The touch still goes on to the views; subscribers only observe it.
            return base.DispatchTouchEvent(ev);
        }

        public override void OnBackPressed()
        {
            // The popup library closes the top popup if there is one, and otherwise runs the
            // activity's own back handling.
            Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            HandleNotificationIntent(intent);
        }

        /// <summary>
        /// A tapped notification opens this activity with its title and command as extras.
        /// </summary>
        void HandleNotificationIntent(Intent intent)
        {
            var title = intent?.GetStringExtra(AndroidNotificationManager.TitleKey);
            // An intent without the title extra, such as the launcher's, is ignored.
            if (title != null)
                DependencyService.Get<INotificationManager>().ReceiveNotification(title, intent.GetStringExtra(AndroidNotificationManager.CommandKey));
        }
    }
}
