/*
 * Posts local notifications on the single "default" channel. Each notification carries its title
 * and command as extras of an intent for MainActivity. When the user taps it, MainActivity calls
 * ReceiveNotification, which raises NotificationReceived for App. NotificationSent is raised
 * before posting so that a handler can cancel the notification.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Xamarin.Forms;

[assembly: Dependency(typeof(FenroMex.Droid.Services.AndroidNotificationManager))]
namespace FenroMex.Droid.Services
{
    /// <summary>
    /// Local notifications on one channel; tapping one reopens MainActivity, which hands its title and
    /// command back through ReceiveNotification.
    /// </summary>
    public class AndroidNotificationManager : FenroMex.INotificationManager
    {
        public const string TitleKey = "title";
        public const string CommandKey = "command";
        const string ChannelId = "default";

        NotificationManager manager_;
        /// <summary>
        /// Serves as both the notification id and the PendingIntent request code and goes up after
        /// each post, so notifications don't replace each other and UpdateCurrent never overwrites
        /// an earlier notification's extras.
        /// </summary>
        int message_id_ = 0;

        public event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
        public event EventHandler<NotificationSentEventArgs> NotificationSent;

        public void Initialize()
        {
            // Repeat calls do nothing; SendNotification calls this too, so posting works even
            // before App has initialised the manager.
            if (manager_ != null)
                return;
            manager_ = (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);
            manager_.CreateNotificationChannel(new NotificationChannel(ChannelId, "Notifications", NotificationImportance.Default));
        }

        public void SendNotification(string title, string message, double timeout_sec, string command, int color_argb)
        {
            var args = new NotificationSentEventArgs { Title = title, Message = message, Command = command };
            NotificationSent?.Invoke(this, args);
            if (args.Cancel)
                return;
            Initialize();

            var context = Android.App.Application.Context;
            var intent = new Intent(context, typeof(MainActivity));
            intent.PutExtra(TitleKey, title);
            intent.PutExtra(CommandKey, command);
            // Immutable keeps the system from changing the extras; Android 12 and later require a
            // mutability flag.
            var pending = PendingIntent.GetActivity(context, message_id_, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            // AutoCancel removes the notification once it is tapped; a timeout of 2.5 s becomes
            // SetTimeoutAfter(2500).
            var builder = new NotificationCompat.Builder(context, ChannelId)
                .SetContentIntent(pending)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetSmallIcon(Resource.Drawable.ic_perm_device_information_black_24dp)
                .SetAutoCancel(true);
            // A timeout of 0 or less means the notification stays until dismissed.
            if (timeout_sec > 0)
                builder.SetTimeoutAfter((long)(timeout_sec * 1000));
            // 0 leaves the system's default colour.
            if (color_argb != 0)
                builder.SetColor(color_argb);
            manager_.Notify(message_id_++, builder.Build());
        }

        public void ReceiveNotification(string title, string message)
        {
            // The second argument is the command, not a message.
            NotificationReceived?.Invoke(this, new NotificationReceivedEventArgs { Title = title, Command = message });
        }
    }
}
