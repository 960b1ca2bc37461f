/*
 * Event data holding a received notification's title and command as settable strings.
 */
using System;

namespace FenroMex
{
    public class NotificationReceivedEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Command { get; set; }
    }
}
