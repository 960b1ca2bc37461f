namespace FenroMex
{
    public enum MowerState : byte
    {
        /// <summary>
        /// Values are implicit from 0, so inserting an entry shifts every later one. Updating is
        /// 13.
        /// </summary>
        Idle = 0,
        Mowing,
        Paused,
        Busy,                       // Calculating mow plan, loading keepout, etc.
        Ready,                      // Mow plan loaded, ready to mow (but not mowing yet)
        Finished,                   // Mower has finished the current mow plan
        Faulted,
        ReturningHome,              // Return to home position (user initiated)
        Manual,                     // Manual control via controller key
        Recording,                  // Mower is in mow_plan recording mode
        Stuck,                      // Same as Busy, but an error/stuck state
        FaultCleared,               // Notification that a fault was cleared
        LocalPause,                 // Local (Joy stick) pause
        Updating,                   // Updating DAQ/FPGA/OS
    }
}
