/*
 * Abstracts local notifications: set up with Initialize, send with a title, timeout, command and
 * ARGB color, and raise events on send and receipt.
 */
using System;

namespace FenroMex
{
    public interface INotificationManager
    {
        event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
        event EventHandler<NotificationSentEventArgs> NotificationSent;

        void Initialize();
        void SendNotification(string title, string message, double timeout_sec, string command, int color_argb);
        void ReceiveNotification(string title, string message);
    }
}
