namespace BrimeRel.Models
{
    // The byte values of the console protocol: the frames the app writes to the console and those the console
    // notifies. The console stand-in (stubs/Plugin.BluetoothLE, BeldarioConsole) uses the same table. The underlying
    // type stays int: the code tests received bytes with Enum.IsDefined(typeof(e...), (int)data[n]).

    /// <summary>Frame header base, added to the opcode of a command.</summary>
    public enum eDataType
    {
        SMARTDEVICE_TO_HOST_START = 0x00,
        SMARTDEVICE_TO_BLE_START = 0xD0
    }

    /// <summary>Commands of the console's main application.</summary>
    public enum eCommandOpCode
    {
        Start = 0x01,
        Stop = 0x02,
        Pause = 0x03,
        GetState = 0x04,
        SubscribeToRealTimeData = 0x05,
        AcceptContraindications = 0x06,
        SetSessionData = 0x07,
        SetSessionDataPoint = 0x09,
        SetPressure = 0x0A,
        SetPressureValve = 0x0B,
        GetVersions = 0x0C,
        SetLed = 0x0D,
        ToFlash = 0x0E,
        GetTemp = 0x0F,
        SetAudio = 0x11,
        GetAudio = 0x12,
        ParamType = 0x13,
        GetPID = 0x14,
        Stop_all = 0x15
    }

    /// <summary>Notifications of the console (data[0]). Upper-case names are the older names used by the Android service.</summary>
    public enum eNotificationOpCode
    {
        Communication = 0x08,
        ParamType = 0x0F,
        StateChanged = 0x20,
        CONSOLE_STATE = StateChanged,
        HeartBeat = 0x21,
        ElapsedSecond = 0x22,
        ELAPSED_TIME = ElapsedSecond,
        EndOfSession = 0x23,
        SESSION_END = EndOfSession,
        Error = 0x24,
        MESSAGE_ERROR = Error,
        Fatal = 0x25,
        Oxymetry = 0x26,
        ValveOpening = 0x27,
        ValveClosing = 0x28,
        Warning = 0x29,
        EmergencyButton = 0x2A,
        Information = 0x2B,
        AppliedPressure = 0x2C,
        SwichtToBLE = 0x2D
    }

    /// <summary>Commands of the BLE module's bootloader; an answer starts with SMARTDEVICE_TO_BLE_START + opcode.</summary>
    public enum eFlashCommandOpCode
    {
        SetInfos = 0x01,
        SendData = 0x02,
        SendExe = 0x03
    }

    /// <summary>Status byte (data[1]) of a bootloader answer.</summary>
    public enum eFlashResponse
    {
        OK = 0,
        Busy = 1,
        CRC_Failed = 2,
        PacketNb_Failed = 3,
        Failed = 4
    }

    /// <summary>Console state carried by StateChanged; the order matters (the code compares states).</summary>
    public enum eConsoleBelvivexState
    {
        IdleStateID = 1,
        Unknowned = IdleStateID,
        IDLE = IdleStateID,
        InitStateID = 2,
        MonitoringDeviceCheckStateID = 3,
        WaitForPlayCommandStateID = 4,
        FirstCheckStateID = 5,
        SecondCheckStateID = 6,
        PreInflateStateID = 7,
        TreatmentStateID = 8,
        ACTIVE = TreatmentStateID,
        PausedStateID = 9,
        PAUSED = PausedStateID,
        SESSIONPAUSED = 10,
        SESSIONACTIVE = 11
    }

    /// <summary>Error code (data[1]) of an Error notification.</summary>
    public enum eError
    {
        NoSynchronizationSignal = 1,
        PreInflateTimeExceeded = 2,
        MaxPressureExceeded = 3,
        OutOfBoundsHeartbeatFrequency = 4,
        Med_Comm_lost = 5,
        Valves_Com_lost = 6,
        Sensor_Com_lost = 7
    }

    /// <summary>Sub-device (data[1]) of a Communication notification.</summary>
    public enum eComNotificationDevice
    {
        Spo2Sensor = 0
    }

    /// <summary>State (data[2]) of a Communication notification.</summary>
    public enum eComNotificationState
    {
        NoSignal = 0,
        Ok = 1
    }
}
