using System;

namespace FenroMex
{
    /// <summary>
    /// Bit flag values to indicate the recipients of a message.
    /// </summary>
    [Flags]
    public enum DestinationFlags : byte
    {
        /// <summary>
        /// Further flags must be distinct single bits so they can combine; 0 means none.
        /// </summary>
        Latched = 0x01,             // Overloaded: this flag indicates persistence of settings
    }
}
