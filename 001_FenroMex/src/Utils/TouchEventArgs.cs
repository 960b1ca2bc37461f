using System;
using Xamarin.Forms;

namespace FenroMex.Utils
{
    /// <summary>
    /// A touch on the screen, as the platform's global touch service reports it.
    /// </summary>
    public class TouchEventArgs : EventArgs
    {
        public TouchEventArgs(bool down, Point point, double down_time)
        {
            Down = down;
            Point = point;
            DownTime = down_time;
        }

        /// <summary>True when the finger goes down, false when it is lifted.</summary>
        public bool Down { get; }

        /// <summary>Where, in pixels.</summary>
        public Point Point { get; }

        /// <summary>How long the finger was down, in seconds.</summary>
        public double DownTime { get; }
    }
}
