// Stand-in for the turnstile maker's Windows SDK (the zkemkeeper COM library) and the one device
// behind it. Neither the SDK nor the hardware can be had here, so this plays a single card-reader
// turnstile in memory, with only the members MagicPassDeviceService calls. It makes no network call.
using System;
using System.Collections.Generic;
using System.Net;

namespace zkemkeeper
{
    public class CZKEM
    {
        /// <summary>The device's comm password; any other fails Connect_Net.</summary>
        public const int DevicePassword = 0;
        /// <summary>Error codes GetLastError gives after a failed Connect_Net.</summary>
        public const int ErrorUnreachable = -1;
        public const int ErrorWrongPassword = -5;
        public static readonly DateTime FactoryDate = new DateTime(2000, 1, 1, 0, 0, 0);

        private static readonly object Sync = new object();
        private static readonly List<CZKEM> Listeners = new List<CZKEM>();
        private static TimeSpan _clockOffset = FactoryDate - DateTime.Now;
        private static int _recordCount;

        /// <summary>Until when the door relay stays open.</summary>
        public static DateTime DoorOpenUntil { get; private set; } = DateTime.MinValue;
        public static bool IsDoorOpen => DateTime.Now < DoorOpenUntil;
        /// <summary>The device's clock: the factory date running on, until SetDeviceTime.</summary>
        public static DateTime DeviceTime => DateTime.Now + _clockOffset;

        private int _commPassword;
        private bool _connected;
        private int _lastError;

        public event Action<int>? OnHIDNum;

        /// <summary>
        /// A card held to the device's reader: adds a record and raises OnHIDNum on every connected
        /// CZKEM that registered for events.
        /// </summary>
        public static void PresentCard(int cardNumber)
        {
            List<CZKEM> listeners;
            lock (Sync)
            {
                _recordCount++;
                listeners = new List<CZKEM>(Listeners);
            }
            foreach (var zk in listeners) zk.OnHIDNum?.Invoke(cardNumber);
        }

        public bool SetCommPassword(int commKey)
        {
            _commPassword = commKey;
            return true;
        }

        public bool Connect_Net(string IPAdd, int Port)
        {
            if (!IPAddress.TryParse(IPAdd, out _) || Port < 1 || Port > 65535) _lastError = ErrorUnreachable;
            else if (_commPassword != DevicePassword) _lastError = ErrorWrongPassword;
            else _lastError = 0;
            _connected = _lastError == 0;
            return _connected;
        }

        public void GetLastError(ref int dwErrorCode) => dwErrorCode = _lastError;

        public bool RegEvent(int dwMachineNumber, int EventMask)
        {
            if (!_connected) return false;
            lock (Sync) { if (!Listeners.Contains(this)) Listeners.Add(this); }
            return true;
        }

        public void Disconnect()
        {
            _connected = false;
            lock (Sync) Listeners.Remove(this);
        }

        /// <summary>Opens the door relay; the delay is in tenths of a second.</summary>
        public bool ACUnlock(int dwMachineNumber, int Delay)
        {
            if (!_connected) return false;
            DoorOpenUntil = DateTime.Now.AddMilliseconds(Delay * 100);
            return true;
        }

        public bool SetDeviceTime(int dwMachineNumber)
        {
            if (!_connected) return false;
            _clockOffset = TimeSpan.Zero;
            return true;
        }

        public bool GetDeviceTime(int dwMachineNumber, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            if (!_connected) return false;
            var time = DeviceTime;
            (dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) = (time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
            return true;
        }

        public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion)
        {
            if (!_connected) return false;
            strVersion = "Stand-in 1.0";
            return true;
        }

        public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber)
        {
            dwSerialNumber = _connected ? "STANDIN0000001" : "";
            return _connected;
        }

        public bool GetDeviceMAC(int dwMachineNumber, ref string sMAC)
        {
            if (!_connected) return false;
            sMAC = "02:00:00:00:00:01";
            return true;
        }

        /// <summary>dwStatus 2: users, 3: fingerprints, 6: records. No users are enrolled on it.</summary>
        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
            if (!_connected) return false;
            switch (dwStatus)
            {
                case 2:
                case 3:
                    dwValue = 0;
                    return true;
                case 6:
                    lock (Sync) dwValue = _recordCount;
                    return true;
                default:
                    return false;
            }
        }
    }
}
