/*
 * Event data for a sent notification: title, command and message strings plus a Cancel flag that
 * handlers can set.
 */
using System;

namespace FenroMex
{
    public class NotificationSentEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public string Title { get; set; }
        public string Command { get; set; }
        public string Message { get; set; }
    }
}
