/*
 * Assigns a fixed 16-bit code to each message kind exchanged with the controllers, mixing mower
 * reports, user commands and replies in one enum. Codes are not in declaration order, and several
 * replies or setters take the code one above their request or setting.
 */
using System;

namespace FenroMex
{
    /// <summary>
    /// Messages to the controllers
    /// </summary>
    public enum ControllerMessageType : UInt16
    {
        /// <summary>
        /// Every value is explicit, so members can be reordered freely; a repeated value would make
        /// two names share one code.
        /// </summary>
        MowerUpdate = 1000,
        AggregateMowerUpdate = 1001,
        MowerInfo = 10000,
        NotifyUser = 20,
        UploadPlan = 2000,
        CurrentPlan = 69,
        NewMowerPlan = 50,
        ControllingUserChange = 70,
        CurrentBounds = 169,
        CurrentFaults = 99,
        ObstacleBounds = 170,
        MowerConfiguration = 75,
        MowerVersionInfo = 180,
        KickReason = 254,                       // Mower requests a user to give control (or not)
        MowerVersionCheck = 210,
        MowerRuntimeSettings = 71,
        MowerDiagnostics = 220,                 // Mower diagnostic information                   
        MowerLogResponse = 223,                 // Mower log information
        /// <summary>
        /// One above CommandRequestPlanHistory (12345), matching the request and reply pairs
        /// 222/223, 210/211 and 2820/2821.
        /// </summary>
        PlanHistoryResponse = 12346,            //0x303A - History of plans
        PinNumber = 111,
        MowerHomePosition = 225,                // Not used: See PinNumber
        MowerVehicleInfo = 3235,
        RecordedPerimeter = 2820,               // User ended recording of perimeter
        EStopStatus = 7777,                     // E-Stop status for units utilizing a remote e-stop
        MowerObstacles = 9001,
        UserInfo = 0,
        LoadPlan = 1,
        CommandPause = 2,
        CommandResume = 3,
        CommandGoHome = 4,
        CommandPlanAround = 5,
        CommandCancelPlan = 6,
        CommandUpdate = 7,
        CommandCheckUpdates = 15,
        CommandSoftRestart = 8,
        CommandHardRestart = 9,
        CommandRequestMowerLogs = 222,
        CommandRequestPlanHistory = 12345,
        CommandStartEngine = 6788,
        CommandGoTo = 7302,
        CommandPairActuators = 5959,
        CommandReloadCalibration = 5960,
        CommandActuatorDiagnostics = 6759,
        CommandRecordPerimeter = 2810,
        CommandPairEStop = 2999,
        CommandBuzzEStop = 3000,
        /// <summary>
        /// Close to the top of the UInt16 range; any value above 65535 will not compile.
        /// </summary>
        CommandRestartModem = 30001,
        MowerRegistration = 10,
        Heartbeat = 100,
        UserConnect = 200,
        UserDisconnect = 201,
        ProtocolVersion = 255,
        /// <summary>
        /// One above MowerConfiguration (75), just as SetMowerRuntimeSettings (72) follows
        /// MowerRuntimeSettings (71) and ChangePinNumber (112) follows PinNumber (111).
        /// </summary>
        SetMowerConfiguration = 76,
        PhoneInfo = 27,
        SetMowerRuntimeSettings = 72,
        MowerVersionReply = 211,
        ChangePinNumber = 112,
        SetHomePosition = 3920,
        SetMowerUserPreferences = 73,
        RecordedPerimeterAck = 2821,
        ChangeUserCompany = 11511,
    }
}
