// Stand-in for the device behind Plugin.BluetoothLE: the simulated Beldario console (the GATT server at the other end of
// the link), with the settings of the simulated phone and console. Host-facing: none of this is Plugin.BluetoothLE's
// surface; tests, the Android stand-in and the start program set and read it. It answers, frame by frame, what BLEService
// and the view models write (commands, flash frames, DFU requests) and runs sessions on a clock a test can drive (Clock).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text;

namespace Plugin.BluetoothLE.Server
{
    public static class BeldarioConsole
    {
        // The protocol's byte values, chosen here once: the project's own enums (missing from the first commit) use the
        // same values. Upper-case names are 002's (ForegroundServiceListener), aliases of 001's names.
        enum eDataType { SMARTDEVICE_TO_HOST_START = 0x00, SMARTDEVICE_TO_BLE_START = 0xD0 }
        enum eCommandOpCode
        {
            Start = 0x01, Stop = 0x02, Pause = 0x03, GetState = 0x04, SubscribeToRealTimeData = 0x05,
            AcceptContraindications = 0x06, SetSessionData = 0x07, SetSessionDataPoint = 0x09, SetPressure = 0x0A,
            SetPressureValve = 0x0B, GetVersions = 0x0C, SetLed = 0x0D, ToFlash = 0x0E, GetTemp = 0x0F, SetAudio = 0x11,
            GetAudio = 0x12, ParamType = 0x13, GetPID = 0x14, Stop_all = 0x15
        }
        enum eNotificationOpCode
        {
            Communication = 0x08, ParamType = 0x0F, StateChanged = 0x20, CONSOLE_STATE = StateChanged, HeartBeat = 0x21,
            ElapsedSecond = 0x22, ELAPSED_TIME = ElapsedSecond, EndOfSession = 0x23, SESSION_END = EndOfSession,
            Error = 0x24, MESSAGE_ERROR = Error, Fatal = 0x25, Oxymetry = 0x26, ValveOpening = 0x27, ValveClosing = 0x28,
            Warning = 0x29, EmergencyButton = 0x2A, Information = 0x2B, AppliedPressure = 0x2C, SwichtToBLE = 0x2D
        }
        enum eFlashCommandOpCode { SetInfos = 0x01, SendData = 0x02, SendExe = 0x03 }
        enum eFlashResponse { OK = 0, Busy = 1, CRC_Failed = 2, PacketNb_Failed = 3, Failed = 4 }
        enum eConsoleBelvivexState
        {
            IdleStateID = 1, Unknowned = IdleStateID, IDLE = IdleStateID, InitStateID = 2, MonitoringDeviceCheckStateID = 3,
            WaitForPlayCommandStateID = 4, FirstCheckStateID = 5, SecondCheckStateID = 6, PreInflateStateID = 7,
            TreatmentStateID = 8, ACTIVE = TreatmentStateID, PausedStateID = 9, PAUSED = PausedStateID, SESSIONPAUSED = 10,
            SESSIONACTIVE = 11
        }
        enum eError
        {
            NoSynchronizationSignal = 1, PreInflateTimeExceeded = 2, MaxPressureExceeded = 3,
            OutOfBoundsHeartbeatFrequency = 4, Med_Comm_lost = 5, Valves_Com_lost = 6, Sensor_Com_lost = 7
        }
        enum eComNotificationDevice { Spo2Sensor = 0 }
        enum eComNotificationState { NoSignal = 0, Ok = 1 }

        // What the console runs: its application, its bootloader (custom flash protocol) or the Nordic DFU target.
        public enum eMode
        {
            Application,
            Bootloader,
            DfuTarget
        }

        const string UUID_TX_CHARACTERISTIC = "af601751-22c5-4f9b-8bf7-21db967b7c5f";
        const string UUID_RX_CHARACTERISTIC = "af601752-22c5-4f9b-8bf7-21db967b7c5f";
        const string UUID_DFU_CHARACTERISTIC = "af601753-22c5-4f9b-8bf7-21db967b7c5f";
        const string UUID_APPLE_CHARACTERISTIC = "af601754-22c5-4f9b-8bf7-21db967b7c5f";
        static readonly byte[] DfuGetVersion = { 0xEF, 0xF1, 0x67, 0x65, 0x74 };
        static readonly byte[] DfuEnter = { 0xEF, 0xF1, 0x64, 0x66, 0x75 };
        static readonly byte[] ForgetBond = { 0xEF, 0xF1, 0x15, 0x0D, 0xF1, 0xFE };
        static readonly byte[] TestCompanyId = { 0xFF, 0xFF };
        static readonly TimeSpan RebootTime = TimeSpan.FromMilliseconds(500);
        const int InflationStepSeconds = 2;
        const int AmbientTemperature = 25;
        const int MaximumMotorTemperature = 60;
        const int ImageChunk = 64;

        internal static readonly object Gate = new object();

        static IScheduler clock = Scheduler.Default;
        static IDisposable ticks;
        static eMode mode = eMode.Application;
        static bool advertising = true;
        static eConsoleBelvivexState state = eConsoleBelvivexState.IdleStateID;
        static bool subscribed;
        static bool? signalSent;
        static int inflationSeconds;
        static int expectedPoints;
        static readonly List<byte[]> points = new List<byte[]>();
        static int motorTemperature = AmbientTemperature;
        static readonly bool[] valves = new bool[6];
        static readonly double[] pid = { 0.5, 3 };
        static byte[] image;
        static int imageLength;
        static uint imageCrc;
        static int nextPacket;
        static bool dfuConnected;

        static BeldarioConsole()
        {
            ticks = clock.SchedulePeriodic(TimeSpan.FromSeconds(1), () => Link.Guard(Tick));
        }

        // ---- Settings of the simulated phone ----

        // Bluetooth on or off (off: BLEService's errorbleperm path).
        public static bool AdapterOn
        {
            get => Adapter.Instance.Status == AdapterStatus.PoweredOn;
            set => Adapter.Instance.Power(value);
        }

        // What the app may do about a radio that is off: switch it on itself, open the phone's settings, or neither.
        public static AdapterFeatures AdapterFeatures { get; set; } = AdapterFeatures.EnableAdapter | AdapterFeatures.OpenSettings;

        // How many times the app opened the phone's Bluetooth settings.
        public static int SettingsOpened { get; internal set; }

        // IDevice.NativeDevice: the Android stand-in sets this to give its BluetoothDevice (Address: MacAddress,
        // bond state: Bonded); without it, NativeDevice is the IDevice itself.
        public static Func<IDevice, object> NativeDeviceFactory { get; set; }

        // ---- Settings of the simulated console ----

        // Whether the console is on and in range (not advertising: BLEService's devicenotfound path). Switched off, it
        // drops its link.
        public static bool Advertising
        {
            get => advertising;
            set
            {
                lock (Gate)
                {
                    advertising = value;
                    if (!value)
                    {
                        ConsoleDevice.Instance.Drop();
                    }
                }
            }
        }

        public static string MacAddress { get; set; } = "C0:FF:EE:00:00:01";

        // The answer to GetVersions: "<firmware>:<hardware>".
        public static string Versions { get; set; } = "1.5:1";

        // The nRF (BLE chip) version, answered on the DFU characteristic.
        public static string NrfVersion { get; set; } = "1.0";

        // The audio setting of the console (GetAudio, SetAudio).
        public static bool Audio { get; set; }

        // The pulse the finger sensor reads (0: no finger, no signal) and the SpO2 in %.
        public static int HeartRate { get; set; } = 70;
        public static int Oxymetry { get; set; } = 98;

        // The clock of sessions, inflation and real-time data (one tick a second). A test may set a HistoricalScheduler
        // and advance it.
        public static IScheduler Clock
        {
            get => clock;
            set
            {
                lock (Gate)
                {
                    ticks.Dispose();
                    clock = value;
                    ticks = clock.SchedulePeriodic(TimeSpan.FromSeconds(1), () => Link.Guard(Tick));
                }
            }
        }

        // Setting it reboots the console into that mode (the link drops); the upgrade also switches it.
        public static eMode Mode
        {
            get => mode;
            set
            {
                lock (Gate)
                {
                    Reboot(value);
                }
            }
        }

        // Radio noise: the next frames the bootloader receives arrive damaged (their CRC-16 no longer matches).
        public static int DamagedFlashFrames { get; set; }

        // ---- What the console holds ----

        // Whether phone and console are bonded (PairingRequest bonds; the "forget bond" frame unbonds).
        public static bool Bonded { get; internal set; }

        // eConsoleBelvivexState value.
        public static int State => (int)state;
        public static int SessionMinutes { get; private set; }
        public static int RefPressure { get; private set; }
        public static IReadOnlyList<byte[]> SessionPoints
        {
            get
            {
                lock (Gate)
                {
                    return points.ToArray();
                }
            }
        }
        public static int ElapsedSeconds { get; private set; }
        public static int Led { get; private set; } = 100;
        public static int Pressure { get; private set; }
        public static bool[] Valves => (bool[])valves.Clone();
        public static double PidP => pid[0];
        public static double PidI => pid[1];
        public static byte[] FlashedImage { get; private set; }

        // The console detects a fault: it sends Error with this eError code; a fault other than a lost sync signal
        // ends the session.
        public static void ReportError(int code)
        {
            lock (Gate)
            {
                Send(eNotificationOpCode.Error, (byte)code);
                if (code != (int)eError.NoSynchronizationSignal && state != eConsoleBelvivexState.IdleStateID)
                {
                    EndSession();
                }
            }
        }

        // ---- The link (called by the library's classes, under Gate) ----

        internal static string AdvertisedName =>
            mode == eMode.Application ? "Beldario" : mode == eMode.Bootloader ? "BTLHolos" : "DfuTarg";

        internal static bool InRange => Advertising && Adapter.Instance.Status == AdapterStatus.PoweredOn;

        // ---- The Nordic DFU target (for the Xamarin.Nordic.DFU.Android stand-in, which connects on its own) ----

        // The DFU library connects to the console at that address: it must be in DFU mode and in range. While it is
        // connected, the console does not advertise.
        internal static bool ConnectDfu(string address)
        {
            lock (Gate)
            {
                if (mode != eMode.DfuTarget || !InRange || dfuConnected || !string.Equals(address, MacAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                dfuConnected = true;
                return true;
            }
        }

        internal static bool DfuLinkUp
        {
            get
            {
                lock (Gate)
                {
                    return dfuConnected && InRange;
                }
            }
        }

        // The new nRF firmware is in: the console reboots into its application (and advertises again).
        internal static void CompleteDfu(string nrfVersion)
        {
            lock (Gate)
            {
                if (nrfVersion != null)
                {
                    NrfVersion = nrfVersion;
                }
                Reboot(eMode.Application);
            }
        }

        // The transfer failed: the console stays in DFU mode and advertises again.
        internal static void DisconnectDfu()
        {
            lock (Gate)
            {
                dfuConnected = false;
            }
        }

        // Advertising: the name of the mode, manufacturer data = company id then the 6 bytes of the MAC address.
        internal static IScanResult Advertisement()
        {
            lock (Gate)
            {
                if (!InRange || dfuConnected || ConsoleDevice.Instance.Status != ConnectionStatus.Disconnected)
                {
                    return null;
                }
                var mac = MacAddress.Split(':').Select(part => Convert.ToByte(part, 16));
                return new ScanResult(ConsoleDevice.Instance, TestCompanyId.Concat(mac).ToArray());
            }
        }

        // The GATT table of a new connection: the application's TX/RX/DFU/Apple, the bootloader's TX/RX.
        internal static GattCharacteristic[] Services()
        {
            switch (mode)
            {
                case eMode.Application:
                    return new[]
                    {
                        new GattCharacteristic(UUID_TX_CHARACTERISTIC, OnCommand, false),
                        new GattCharacteristic(UUID_RX_CHARACTERISTIC, null, true),
                        new GattCharacteristic(UUID_DFU_CHARACTERISTIC, OnDfuCharacteristic, true),
                        new GattCharacteristic(UUID_APPLE_CHARACTERISTIC, OnAppleCharacteristic, false)
                    };
                case eMode.Bootloader:
                    return new[]
                    {
                        new GattCharacteristic(UUID_TX_CHARACTERISTIC, OnFlashCommand, false),
                        new GattCharacteristic(UUID_RX_CHARACTERISTIC, null, true)
                    };
                default:
                    return new GattCharacteristic[0];
            }
        }

        // Without its phone, the console stops its motor and closes its valves.
        internal static void OnDisconnected()
        {
            Pressure = 0;
            Array.Clear(valves, 0, valves.Length);
            subscribed = false;
            signalSent = null;
        }

        // ---- The application ----

        static void OnCommand(byte[] frame)
        {
            switch ((eCommandOpCode)(frame[0] - (byte)eDataType.SMARTDEVICE_TO_HOST_START))
            {
                case eCommandOpCode.GetVersions:
                    Send((byte)eCommandOpCode.GetVersions, Encoding.ASCII.GetBytes(Versions));
                    break;
                case eCommandOpCode.GetAudio:
                    Send((byte)eCommandOpCode.GetAudio, (byte)(Audio ? 1 : 0));
                    break;
                case eCommandOpCode.SetAudio when frame.Length >= 2:
                    Audio = frame[1] != 0;
                    break;
                case eCommandOpCode.SetLed when frame.Length >= 2:
                    Led = frame[1];
                    break;
                case eCommandOpCode.ParamType when frame.Length >= 10 && frame[1] < pid.Length:
                    pid[frame[1]] = BitConverter.ToDouble(frame, 2);
                    break;
                case eCommandOpCode.GetPID when frame.Length >= 2 && frame[1] < pid.Length:
                    Send((byte)eCommandOpCode.ParamType, new[] { frame[1] }.Concat(BitConverter.GetBytes(pid[frame[1]])).ToArray());
                    break;
                case eCommandOpCode.SetPressure when frame.Length >= 3:
                    Pressure = frame[2];
                    break;
                case eCommandOpCode.SetPressureValve when frame.Length >= 3 && frame[1] < valves.Length:
                    valves[frame[1]] = frame[2] != 0;
                    break;
                case eCommandOpCode.GetTemp:
                    Send(eNotificationOpCode.ParamType, (byte)motorTemperature, (byte)motorTemperature);
                    break;
                case eCommandOpCode.SubscribeToRealTimeData:
                    subscribed = true;
                    SendSignal();
                    break;
                case eCommandOpCode.AcceptContraindications:
                    if (state == eConsoleBelvivexState.IdleStateID)
                    {
                        SetState(eConsoleBelvivexState.InitStateID);
                    }
                    break;
                case eCommandOpCode.SetSessionData when frame.Length >= 4 && state == eConsoleBelvivexState.InitStateID:
                    SessionMinutes = frame[1];
                    RefPressure = frame[2];
                    expectedPoints = frame[3];
                    ElapsedSeconds = 0;
                    points.Clear();
                    break;
                case eCommandOpCode.SetSessionDataPoint when state == eConsoleBelvivexState.InitStateID && points.Count < expectedPoints:
                    points.Add(frame.Skip(1).ToArray());
                    if (points.Count == expectedPoints)
                    {
                        SetState(eConsoleBelvivexState.MonitoringDeviceCheckStateID);
                    }
                    break;
                case eCommandOpCode.Start:
                    if (state == eConsoleBelvivexState.WaitForPlayCommandStateID)
                    {
                        inflationSeconds = InflationStepSeconds;
                        SetState(eConsoleBelvivexState.FirstCheckStateID);
                    }
                    else if (state == eConsoleBelvivexState.PausedStateID)
                    {
                        SetState(eConsoleBelvivexState.WaitForPlayCommandStateID);
                    }
                    break;
                case eCommandOpCode.Pause:
                    if (state >= eConsoleBelvivexState.FirstCheckStateID && state <= eConsoleBelvivexState.TreatmentStateID)
                    {
                        SetState(eConsoleBelvivexState.PausedStateID);
                    }
                    break;
                case eCommandOpCode.Stop:
                    EndSession();
                    break;
                case eCommandOpCode.Stop_all:
                    Pressure = 0;
                    Array.Clear(valves, 0, valves.Length);
                    EndSession();
                    break;
                case eCommandOpCode.GetState:
                    Send(eNotificationOpCode.StateChanged, (byte)state);
                    break;
                case eCommandOpCode.ToFlash:
                    Send(eNotificationOpCode.SwichtToBLE);
                    Link.Run(() =>
                    {
                        lock (Gate)
                        {
                            Reboot(eMode.Bootloader);
                        }
                    }, RebootTime);
                    break;
            }
        }

        static void OnDfuCharacteristic(byte[] frame)
        {
            if (frame.SequenceEqual(DfuGetVersion))
            {
                Characteristic(UUID_DFU_CHARACTERISTIC)?.Notify(Encoding.ASCII.GetBytes(NrfVersion + "\0"));
            }
            else if (frame.SequenceEqual(DfuEnter))
            {
                Link.Run(() =>
                {
                    lock (Gate)
                    {
                        Reboot(eMode.DfuTarget);
                    }
                }, RebootTime);
            }
        }

        static void OnAppleCharacteristic(byte[] frame)
        {
            if (frame.SequenceEqual(ForgetBond))
            {
                Bonded = false;
            }
        }

        // One second of the console: motor heat, real-time data, inflation steps, treatment time.
        static void Tick()
        {
            lock (Gate)
            {
                motorTemperature = Pressure > 0 ? Math.Min(motorTemperature + 1, MaximumMotorTemperature) : Math.Max(motorTemperature - 1, AmbientTemperature);
                if (mode != eMode.Application)
                {
                    return;
                }
                bool signal = HeartRate > 0;
                if (subscribed)
                {
                    if (signalSent != signal)
                    {
                        SendSignal();
                    }
                    if (signal)
                    {
                        Send(eNotificationOpCode.HeartBeat, (byte)HeartRate, 0, 0);
                        Send(eNotificationOpCode.Oxymetry, (byte)Oxymetry, 0, 0);
                    }
                }
                switch (state)
                {
                    case eConsoleBelvivexState.MonitoringDeviceCheckStateID:
                        if (signal)
                        {
                            SetState(eConsoleBelvivexState.WaitForPlayCommandStateID);
                        }
                        break;
                    case eConsoleBelvivexState.FirstCheckStateID:
                    case eConsoleBelvivexState.SecondCheckStateID:
                    case eConsoleBelvivexState.PreInflateStateID:
                        if (--inflationSeconds == 0)
                        {
                            inflationSeconds = InflationStepSeconds;
                            SetState(state == eConsoleBelvivexState.FirstCheckStateID ? eConsoleBelvivexState.SecondCheckStateID
                                : state == eConsoleBelvivexState.SecondCheckStateID ? eConsoleBelvivexState.PreInflateStateID
                                : eConsoleBelvivexState.TreatmentStateID);
                        }
                        break;
                    case eConsoleBelvivexState.TreatmentStateID:
                        if (!signal)
                        {
                            SetState(eConsoleBelvivexState.PausedStateID);
                            break;
                        }
                        ElapsedSeconds++;
                        Send(eNotificationOpCode.ElapsedSecond);
                        if (ElapsedSeconds >= SessionMinutes * 60)
                        {
                            Send(eNotificationOpCode.EndOfSession);
                            EndSession();
                        }
                        break;
                }
            }
        }

        static void SendSignal()
        {
            signalSent = HeartRate > 0;
            Send(eNotificationOpCode.Communication, (byte)eComNotificationDevice.Spo2Sensor,
                (byte)(signalSent == true ? eComNotificationState.Ok : eComNotificationState.NoSignal));
        }

        static void EndSession()
        {
            SessionMinutes = 0;
            expectedPoints = 0;
            points.Clear();
            SetState(eConsoleBelvivexState.IdleStateID);
        }

        static void SetState(eConsoleBelvivexState newState)
        {
            state = newState;
            Send(eNotificationOpCode.StateChanged, (byte)newState);
        }

        // ---- The bootloader: [0xD0 + op, count, count bytes covered by the CRC-16, CRC-16 big-endian] ----

        static void OnFlashCommand(byte[] frame)
        {
            if (frame.Length < 2 || (frame[0] & 0xF0) != (byte)eDataType.SMARTDEVICE_TO_BLE_START)
            {
                return;
            }
            var opCode = (eFlashCommandOpCode)(frame[0] - (byte)eDataType.SMARTDEVICE_TO_BLE_START);
            int count = frame[1];
            var response = eFlashResponse.OK;
            bool damaged = DamagedFlashFrames > 0;
            if (damaged)
            {
                DamagedFlashFrames--;
            }
            if (damaged || frame.Length < count + 4 || Crc16(frame, 2, count) != ReadBigEndian(frame, 2 + count, 2))
            {
                response = eFlashResponse.CRC_Failed;
            }
            else if (opCode == eFlashCommandOpCode.SetInfos && count == 9)
            {
                imageLength = (int)ReadBigEndian(frame, 2, 4);
                imageCrc = ReadBigEndian(frame, 7, 4);
                image = new byte[(imageLength + ImageChunk - 1) / ImageChunk * ImageChunk];
                nextPacket = 1;
            }
            else if (opCode == eFlashCommandOpCode.SendData && count == ImageChunk + 2)
            {
                int packet = (int)ReadBigEndian(frame, 2 + ImageChunk, 2);
                if (image == null || packet * ImageChunk > image.Length)
                {
                    response = eFlashResponse.Failed;
                }
                else if (packet != nextPacket)
                {
                    response = eFlashResponse.PacketNb_Failed;
                }
                else
                {
                    Array.Copy(frame, 2, image, (packet - 1) * ImageChunk, ImageChunk);
                    nextPacket++;
                    Send((byte)(eDataType.SMARTDEVICE_TO_BLE_START + (byte)opCode), (byte)response, (byte)packet);
                    return;
                }
            }
            else if (opCode == eFlashCommandOpCode.SendExe)
            {
                if (image == null || (nextPacket - 1) * ImageChunk < imageLength || Crc32Jam(image, imageLength) != imageCrc)
                {
                    response = eFlashResponse.Failed;
                }
                else
                {
                    FlashedImage = image.Take(imageLength).ToArray();
                    Versions = StampedVersion(FlashedImage, Versions.Split(':')[0]) + Versions.Substring(Versions.IndexOf(':'));
                    Link.Run(() =>
                    {
                        lock (Gate)
                        {
                            Reboot(eMode.Application);
                        }
                    }, RebootTime);
                }
            }
            else
            {
                response = eFlashResponse.Failed;
            }
            Send((byte)(eDataType.SMARTDEVICE_TO_BLE_START + (byte)opCode), (byte)response);
        }

        // The firmware version an image carries: its stamp "BeldarioFW_<version>_<build>" at the start (as the server's images
        // and the files named so carry it); without one, the version it had.
        static string StampedVersion(byte[] flashed, string previous)
        {
            string[] stamp = Encoding.ASCII.GetString(flashed, 0, Math.Min(flashed.Length, 32)).Split('\0')[0].Split('_');
            return stamp.Length == 3 && stamp[0] == "BeldarioFW" && Version.TryParse(stamp[1], out _) ? stamp[1] : previous;
        }

        // CRC-16/CCITT-FALSE: polynomial 0x1021, initial 0xFFFF, no reflection, no final xor.
        static uint Crc16(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (uint)data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
                }
            }
            return crc;
        }

        // CRC-32/JAMCRC: reflected polynomial 0xEDB88320, initial 0xFFFFFFFF, no final xor.
        static uint Crc32Jam(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }

        static uint ReadBigEndian(byte[] data, int offset, int length)
        {
            uint value = 0;
            for (int i = offset; i < offset + length; i++)
            {
                value = (value << 8) | data[i];
            }
            return value;
        }

        // ---- Common ----

        // Reboots into a mode: the link drops, the session and the flash transfer are forgotten.
        static void Reboot(eMode newMode)
        {
            mode = newMode;
            dfuConnected = false;
            ConsoleDevice.Instance.Drop();
            state = eConsoleBelvivexState.IdleStateID;
            SessionMinutes = 0;
            expectedPoints = 0;
            points.Clear();
            image = null;
        }

        static void Send(eNotificationOpCode opCode, params byte[] payload)
        {
            Send((byte)opCode, payload);
        }

        static void Send(byte header, params byte[] payload)
        {
            var frame = new byte[1 + payload.Length];
            frame[0] = header;
            payload.CopyTo(frame, 1);
            Characteristic(UUID_RX_CHARACTERISTIC)?.Notify(frame);
        }

        static GattCharacteristic Characteristic(string uuid)
        {
            var guid = new Guid(uuid);
            return ConsoleDevice.Instance.Characteristics.FirstOrDefault(characteristic => characteristic.Uuid == guid);
        }
    }
}
