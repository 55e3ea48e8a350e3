/*
 * Drives one turnstile through a single zkemkeeper CZKEM object: ConnectAsync sets the comm
 * password, connects over the network and registers for device events, and the device calls after
 * that all pass machine number 1. Card numbers the reader reports come out of OnCardSwiped as
 * eight hex digits, with enroll number 0 and the PC's current time. SimulateCardRead raises the
 * same event without any device. Connection outcomes reach subscribers through
 * OnConnectionStatusChanged as a flag and a Turkish message.
 */
using MitaRix.PdksGateway.Models;
using System;
using System.Threading.Tasks;

namespace MitaRix.PdksGateway.Services
{
    /// <summary>
    /// Turnike cihazına üreticinin SDK'sı (zkemkeeper) üzerinden bağlanır.
    /// </summary>
    public class MagicPassDeviceService
    {
        private const int MachineNumber = 1;
        private const int AllEvents = 65535;
        /// <summary>
        /// This is the one SDK object behind every method, and the constructor hooks its card
        /// event, so that hook lasts as long as the service.
        /// </summary>
        private readonly zkemkeeper.CZKEM _zk = new zkemkeeper.CZKEM();

        public event Action<bool, string>? OnConnectionStatusChanged;
        public event Action<string, int, DateTime>? OnCardSwiped;

        /// <summary>
        /// Example: the reader reports 0x04A1B2C3 and the event gets "04A1B2C3", while 0x1F would
        /// give "0000001F". Cards from the device always carry enroll number 0.
        /// </summary>
        public MagicPassDeviceService()
        {
            // Okuyucuya tutulan kartın numarası 8 haneli hex olarak iletilir
            _zk.OnHIDNum += cardNumber => OnCardSwiped?.Invoke(cardNumber.ToString("X8"), 0, DateTime.Now);
        }

        /// <summary>
        /// The blocking SDK calls run on a thread-pool thread, so the status event is raised there
        /// and not on the caller's thread. The password is set first so that it applies to this
        /// connect attempt.
        /// </summary>
        public Task<bool> ConnectAsync(string ip, int port, int commPassword)
        {
            return Task.Run(() =>
            {
                _zk.SetCommPassword(commPassword);
                if (!_zk.Connect_Net(ip, port))
                {
                    // The SDK's error code is fetched right after the failure and written into the
                    // message.
                    int errorCode = 0;
                    _zk.GetLastError(ref errorCode);
                    OnConnectionStatusChanged?.Invoke(false, $"{ip}:{port} bağlantısı başarısız (hata kodu: {errorCode})");
                    return false;
                }

                // Registration for events is attempted only after a successful connect.
                _zk.RegEvent(MachineNumber, AllEvents);
                OnConnectionStatusChanged?.Invoke(true, $"{ip}:{port} cihazına bağlanıldı");
                return true;
            });
        }

        /// <summary>
        /// Reports a disconnect with a fixed message, whether or not a connection was open.
        /// </summary>
        public void Disconnect()
        {
            _zk.Disconnect();
            OnConnectionStatusChanged?.Invoke(false, "Cihaz bağlantısı kesildi");
        }

        /// <summary>
        /// Example: 3 seconds becomes a delay of 30.
        /// </summary>
        public void TriggerDoorRelay(int seconds)
        {
            // SDK gecikmeyi saniyenin onda biri cinsinden alır
            _zk.ACUnlock(MachineNumber, seconds * 10);
        }

        public void SyncDeviceTime()
        {
            _zk.SetDeviceTime(MachineNumber);
        }

        /// <summary>
        /// Each field is set only when its SDK call returns true, so anything the device fails to
        /// report keeps DeviceInfo's default. Status codes 2, 3 and 6 fill the user, fingerprint
        /// and log counts, and all three share one count variable.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            var info = new DeviceInfo();
            string firmware = "", mac = "";
            if (_zk.GetFirmwareVersion(MachineNumber, ref firmware)) info.FirmwareVersion = firmware;
            if (_zk.GetSerialNumber(MachineNumber, out string serial)) info.SerialNumber = serial;
            if (_zk.GetDeviceMAC(MachineNumber, ref mac)) info.MacAddress = mac;

            int count = 0;
            if (_zk.GetDeviceStatus(MachineNumber, 2, ref count)) info.UserCount = count;
            if (_zk.GetDeviceStatus(MachineNumber, 3, ref count)) info.FingerprintCount = count;
            if (_zk.GetDeviceStatus(MachineNumber, 6, ref count)) info.LogCount = count;

            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
            if (_zk.GetDeviceTime(MachineNumber, ref year, ref month, ref day, ref hour, ref minute, ref second))
            {
                // new DateTime throws if the device reports an impossible part, such as month 0.
                info.DeviceTime = new DateTime(year, month, day, hour, minute, second);
            }
            return info;
        }

        /// <summary>
        /// The card UID and enroll number pass through unchanged, with no hex formatting, and no
        /// connection is needed.
        /// </summary>
        public void SimulateCardRead(string cardUid, int enrollNumber)
        {
            OnCardSwiped?.Invoke(cardUid, enrollNumber, DateTime.Now);
        }
    }
}
