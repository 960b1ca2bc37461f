namespace FenroMex
{
    /// <summary>
    /// Possible E-Stop status. (Must match GpioESTOP.hpp)
    /// </summary>
    public enum EStopStatus : sbyte
    {
        /// <summary>
        /// sbyte allows -1 here. The default value is EStopped (0), not Unknown.
        /// </summary>
        Unknown = -1,
        EStopped = 0,           // A. E-stop tripped - NO relay state
        Active = 1,             // E-Stop active, relay driven high
        Pairing = 2,            // Prepairing mode, relay driven low
        RelayFault = 3,         // Logic error, e.g. different readings
    }

}
