/*
 * Drives the gateway window: it turns card reads from the device service into cloud verification,
 * door relay pulses, local database rows and on-screen log entries, and it runs the update check,
 * heartbeat and offline-sync loops. The constructor builds the services around one shared
 * GatewayConfig, selects the first sample device, subscribes to device events, creates the
 * commands and starts background tasks that nothing awaits. Every property set raises
 * PropertyChanged so WPF bindings refresh. UpdateCounts recomputes the dashboard counters from the
 * in-memory recent log list, not from the database.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MitaRix.PdksGateway.Models;
using MitaRix.PdksGateway.Services;

namespace MitaRix.PdksGateway.ViewModels
{
    public class MainViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly MagicPassDeviceService _deviceService;
        private readonly CloudApiService _cloudService;
        private readonly LocalDbService _dbService;

        /// <summary>
        /// The constructor hands this instance to CloudApiService and GatewayUpdateService, and
        /// ConnectToDeviceAsync passes the current Config again through UpdateConfig before each
        /// connect.
        /// </summary>
        private GatewayConfig _config = new GatewayConfig();
        private bool _isConnecting;
        private bool _isDeviceConnected;
        private string _connectionStatusText = "Cihaza bağlanılmadı";
        private string _serverStatusText = "Bulut Sunucu Hazır";

        private int _todayTotalPass;
        private int _todayStudentsPass;
        private int _todayStaffPass;
        private int _unsyncedLogCount;
        private bool _hasUpdate;
        private bool _isCheckingUpdate;
        private bool _isDownloadingUpdate;
        private int _updateDownloadProgress;
        private AppVersionInfo? _availableUpdate;
        private DeviceItem? _selectedDevice;
        private readonly GatewayUpdateService _updateService;

        // Current application version for UI display
        public string CurrentVersion { get; } = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        public GatewayConfig Config
        {
            get => _config;
            set { _config = value; OnPropertyChanged(nameof(Config)); }
        }

        public bool IsDeviceConnected
        {
            get => _isDeviceConnected;
            set { _isDeviceConnected = value; OnPropertyChanged(nameof(IsDeviceConnected)); }
        }

        public bool IsConnecting
        {
            get => _isConnecting;
            set { _isConnecting = value; OnPropertyChanged(nameof(IsConnecting)); }
        }

        public string ConnectionStatusText
        {
            get => _connectionStatusText;
            set { _connectionStatusText = value; OnPropertyChanged(nameof(ConnectionStatusText)); }
        }

        public string ServerStatusText
        {
            get => _serverStatusText;
            set { _serverStatusText = value; OnPropertyChanged(nameof(ServerStatusText)); }
        }

        public int TodayTotalPass
        {
            get => _todayTotalPass;
            set { _todayTotalPass = value; OnPropertyChanged(nameof(TodayTotalPass)); }
        }

        public int TodayStudentsPass
        {
            get => _todayStudentsPass;
            set { _todayStudentsPass = value; OnPropertyChanged(nameof(TodayStudentsPass)); }
        }

        public int TodayStaffPass
        {
            get => _todayStaffPass;
            set { _todayStaffPass = value; OnPropertyChanged(nameof(TodayStaffPass)); }
        }

        public int UnsyncedLogCount
        {
            get => _unsyncedLogCount;
            set { _unsyncedLogCount = value; OnPropertyChanged(nameof(UnsyncedLogCount)); }
        }

        public bool HasUpdate
        {
            get => _hasUpdate;
            set { _hasUpdate = value; OnPropertyChanged(nameof(HasUpdate)); }
        }

        public bool IsCheckingUpdate
        {
            get => _isCheckingUpdate;
            set { _isCheckingUpdate = value; OnPropertyChanged(nameof(IsCheckingUpdate)); }
        }

        public bool IsDownloadingUpdate
        {
            get => _isDownloadingUpdate;
            set { _isDownloadingUpdate = value; OnPropertyChanged(nameof(IsDownloadingUpdate)); }
        }

        public int UpdateDownloadProgress
        {
            get => _updateDownloadProgress;
            set { _updateDownloadProgress = value; OnPropertyChanged(nameof(UpdateDownloadProgress)); }
        }

        public AppVersionInfo? AvailableUpdate
        {
            get => _availableUpdate;
            set { _availableUpdate = value; OnPropertyChanged(nameof(AvailableUpdate)); }
        }

        /// <summary>
        /// Selecting a device copies its address, port, code, name, API key and communication
        /// password into Config and raises a Config change so bound fields refresh. Setting null
        /// leaves Config as it was.
        /// </summary>
        public DeviceItem? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                _selectedDevice = value;
                if (value != null)
                {
                    Config.DeviceIp = value.DeviceIp;
                    Config.DevicePort = value.DevicePort;
                    Config.DeviceCode = value.DeviceCode;
                    Config.DeviceName = value.DeviceName;
                    Config.DeviceApiKey = value.DeviceApiKey;
                    Config.CommPassword = value.CommPassword;
                    OnPropertyChanged(nameof(Config));
                }
                OnPropertyChanged(nameof(SelectedDevice));
            }
        }

        public ObservableCollection<PassLogItem> RecentPassLogs { get; } = new ObservableCollection<PassLogItem>();
        public ObservableCollection<DeviceItem> Devices { get; } = new ObservableCollection<DeviceItem>();

        // Commands
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand OpenDoorCommand { get; }
        public ICommand SyncTimeCommand { get; }
        public ICommand SyncPendingLogsCommand { get; }
        public ICommand TestCardCommand { get; }
        public ICommand AddDeviceCommand { get; }
        public ICommand RemoveDeviceCommand { get; }
        public ICommand CheckUpdateCommand { get; }
        public ICommand ApplyUpdateCommand { get; }

        public MainViewModel()
        {
            _deviceService = new MagicPassDeviceService();
            _cloudService = new CloudApiService(_config);
            _dbService = new LocalDbService();
            _updateService = new GatewayUpdateService(_cloudService, _config);

            // Load sample devices for testing/themed display
            Devices.Add(new DeviceItem { DeviceCode = "TRN-01-IN", DeviceName = "Ana Giriş Turnike 1", DeviceIp = "192.168.1.101", DevicePort = 4370, Direction = "Giriş" });
            Devices.Add(new DeviceItem { DeviceCode = "TRN-02-OUT", DeviceName = "Ana Çıkış Turnike 2", DeviceIp = "192.168.1.102", DevicePort = 4370, Direction = "Çıkış" });
            // Selecting the first sample here fills Config with its address before the
            // auto-connect further down reads it.
            SelectedDevice = Devices[0];

            // SDK Event Subscriptions
            _deviceService.OnConnectionStatusChanged += (connected, msg) =>
            {
                // Connection state is mirrored onto whichever device is selected when the event
                // fires.
                IsDeviceConnected = connected;
                ConnectionStatusText = msg;
                if (SelectedDevice != null)
                {
                    SelectedDevice.IsConnected = connected;
                    SelectedDevice.StatusText = connected ? "Bağlı" : "Bağlantı Kesildi";
                }
            };

            _deviceService.OnCardSwiped += async (card, enroll, time) =>
            {
                // Device code, name and key come from the current selection, falling back to
                // Config, and the direction falls back to Giriş when nothing is selected.
                await ProcessCardSwipeAsync(card, enroll, time, SelectedDevice?.DeviceCode ?? Config.DeviceCode, SelectedDevice?.DeviceName ?? Config.DeviceName, SelectedDevice?.DeviceApiKey ?? Config.DeviceApiKey, SelectedDevice?.Direction ?? "Giriş");
            };

            // Initialize Commands
            ConnectCommand = new RelayCommand(async _ => await ConnectToDeviceAsync());
            DisconnectCommand = new RelayCommand(_ => _deviceService.Disconnect());
            // 3 is the same relay value ProcessCardSwipeAsync falls back to when the cloud gives
            // no duration.
            OpenDoorCommand = new RelayCommand(_ => _deviceService.TriggerDoorRelay(3));
            SyncTimeCommand = new RelayCommand(_ => _deviceService.SyncDeviceTime());
            SyncPendingLogsCommand = new RelayCommand(async _ => await SyncOfflineQueueAsync());
            TestCardCommand = new RelayCommand(_ => _deviceService.SimulateCardRead("04A1B2C3", 104));
            
            AddDeviceCommand = new RelayCommand(_ =>
            {
                // Numbering follows the current count: with two devices this creates TRN-03,
                // Turnike 3 at 192.168.1.103.
                var newDev = new DeviceItem { DeviceCode = $"TRN-0{Devices.Count + 1}", DeviceName = $"Turnike {Devices.Count + 1}", DeviceIp = $"192.168.1.{100 + Devices.Count + 1}" };
                Devices.Add(newDev);
                SelectedDevice = newDev;
            });

            RemoveDeviceCommand = new RelayCommand(p =>
            {
                // At least one device always remains. When the removed device was selected, the
                // selection moves to the first one, which rewrites Config.
                if (p is DeviceItem dev && Devices.Count > 1)
                {
                    Devices.Remove(dev);
                    if (SelectedDevice == dev) SelectedDevice = Devices[0];
                }
            });

            CheckUpdateCommand = new RelayCommand(async _ => await CheckForUpdatesAsync(true));
            ApplyUpdateCommand = new RelayCommand(async _ => await ApplyUpdateAsync());

            // Load local database logs
            _ = LoadInitialLogsAsync();

            // Initial background check for updates
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000); // Short delay after application load
                // The startup check runs with showFeedback false, so the status text only changes
                // if an update is found.
                await CheckForUpdatesAsync(showFeedback: false);
            });

            // Connect at start, then the periodic heartbeat and offline queue sync
            if (Config.AutoConnectOnStartup) _ = ConnectToDeviceAsync();
            // The interval is read through a lambda, so each round uses the current Config value.
            // The heartbeat is skipped while no device is connected.
            _ = RepeatAsync(() => Config.HeartbeatIntervalSeconds, async () =>
            {
                if (IsDeviceConnected) await _cloudService.SendHeartbeatAsync(_deviceService.GetDeviceInfo());
            });
            _ = RepeatAsync(() => Config.SyncIntervalSeconds, SyncOfflineQueueAsync);
        }

        /// <summary>
        /// Each round waits first and then runs the job, forever. The interval function is called
        /// before every delay, so a changed setting applies on the next round. Awaiting the job
        /// before the next delay means runs of one loop never overlap.
        /// </summary>
        private static async Task RepeatAsync(Func<int> intervalSeconds, Func<Task> job)
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds()));
                await job();
            }
        }

        /// <summary>
        /// The guard stops overlapping checks and any check while a download is in progress. The
        /// finally block always clears IsCheckingUpdate, even after an error.
        /// </summary>
        public async Task CheckForUpdatesAsync(bool showFeedback)
        {
            if (IsCheckingUpdate || IsDownloadingUpdate)
                return;

            IsCheckingUpdate = true;
            if (showFeedback)
            {
                ServerStatusText = "Güncellemeler denetleniyor...";
            }

            try
            {
                var info = await _updateService.CheckForUpdatesAsync(CurrentVersion);
                // A null result means no newer version, and HasUpdate is cleared.
                if (info != null)
                {
                    AvailableUpdate = info;
                    HasUpdate = true;
                    ServerStatusText = "🚀 Yeni Sürüm Mevcut: v" + info.LatestVersion;
                }
                else
                {
                    HasUpdate = false;
                    // Background checks keep the current status text when the version is already
                    // current.
                    if (showFeedback)
                    {
                        ServerStatusText = "✅ Sistem Güncel (v" + CurrentVersion + ")";
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown only for user-started checks; background failures leave the UI
                // unchanged.
                if (showFeedback)
                {
                    ServerStatusText = "Güncelleme denetleme hatası: " + ex.Message;
                }
            }
            finally
            {
                IsCheckingUpdate = false;
            }
        }

        /// <summary>
        /// Returns without doing anything when no update with a download URL is known, or when a
        /// download is already running.
        /// </summary>
        public async Task ApplyUpdateAsync()
        {
            if (AvailableUpdate == null || string.IsNullOrWhiteSpace(AvailableUpdate.DownloadUrl))
                return;

            if (IsDownloadingUpdate)
                return;

            IsDownloadingUpdate = true;
            UpdateDownloadProgress = 0;
            ServerStatusText = "Güncelleme paketi indiriliyor...";

            // Progress<T> runs this callback on the synchronization context captured at
            // construction, which is the UI thread when the command starts the update.
            var progress = new Progress<int>(percent =>
            {
                UpdateDownloadProgress = percent;
                ServerStatusText = $"Güncelleme indiriliyor: %{percent}";
            });

            var success = await _updateService.DownloadAndApplyUpdateAsync(AvailableUpdate.DownloadUrl, progress);
            // Only a failed result clears IsDownloadingUpdate. After success the flag stays set,
            // which also blocks further checks.
            if (!success)
            {
                IsDownloadingUpdate = false;
                ServerStatusText = "Güncelleme uygulanamadı. Lütfen internet bağlantınızı kontrol ediniz.";
            }
        }

        /// <summary>
        /// Asks the database for 20 recent logs, fills the list and then the counters. Because the
        /// call is not awaited, a database error is shown as status text instead of being thrown.
        /// </summary>
        private async Task LoadInitialLogsAsync()
        {
            try
            {
                var logs = await _dbService.GetRecentLogsAsync(20);
                foreach (var log in logs)
                {
                    RecentPassLogs.Add(log);
                }
                UpdateCounts();
            }
            catch (Exception ex)
            {
                ServerStatusText = "Veritabanı uyarısı: " + ex.Message;
            }
        }

        /// <summary>
        /// The config is pushed to the cloud service before connecting, so later cloud calls use
        /// the selected device settings. IsConnecting is cleared after the attempt whether it
        /// succeeds or not.
        /// </summary>
        public async Task ConnectToDeviceAsync()
        {
            IsConnecting = true;
            ConnectionStatusText = $"{Config.DeviceIp}:{Config.DevicePort} ({Config.DeviceName}) adresine bağlanılıyor...";
            _cloudService.UpdateConfig(Config);

            bool success = await _deviceService.ConnectAsync(Config.DeviceIp, Config.DevicePort, Config.CommPassword);
            IsConnecting = false;

            if (success)
            {
                // Send initial status heartbeat to cloud
                var info = _deviceService.GetDeviceInfo();
                // The first heartbeat is sent without awaiting it, so a slow cloud call does not
                // hold up the connect command.
                _ = _cloudService.SendHeartbeatAsync(info);
            }
        }

        /// <summary>
        /// Verifies the card with the cloud, builds the log, pulses the relay, stores the row, and
        /// only then updates the UI. With no cloud answer (null result), the pass is granted, the
        /// person name becomes Kart: plus the UID (or Bilinmeyen if the UID is empty), and IsSynced
        /// stays false so the offline sync picks it up later.
        /// </summary>
        private async Task ProcessCardSwipeAsync(string cardUid, int enrollNumber, DateTime time, string deviceCode, string deviceName, string apiKey, string direction)
        {
            // 1. Call cloud API for verification
            var verifyResult = await _cloudService.VerifyAccessAsync(cardUid, enrollNumber, direction, deviceCode, apiKey);

            // 2. Build log item
            var log = new PassLogItem
            {
                DeviceCode = deviceCode,
                DeviceName = deviceName,
                CardUid = cardUid,
                EnrollNumber = enrollNumber,
                PersonName = verifyResult?.SubjectName ?? (string.IsNullOrEmpty(cardUid) ? "Bilinmeyen" : "Kart: " + cardUid),
                PersonRole = verifyResult?.SubjectRole ?? "Öğrenci",
                ClassOrDepartment = verifyResult?.ClassOrTitle ?? "-",
                Direction = direction,
                EventTime = time,
                IsAccessGranted = verifyResult?.AccessGranted ?? true,
                StatusMessage = verifyResult != null ? (verifyResult.AccessGranted ? "Geçiş Onaylandı" : verifyResult.DeniedReason) : "Çevrimdışı Kaydedildi",
                IsSynced = verifyResult != null
            };

            // 3. Trigger Access Device output relay if access granted
            if (log.IsAccessGranted)
            {
                // The millisecond duration is integer-divided: 2500 ms gives 2 and 800 ms gives 0.
                // A null result or null duration falls back to 3.
                _deviceService.TriggerDoorRelay(verifyResult?.RelayDurationMs / 1000 ?? 3);
            }

            // 4. Save to local common offline SQLite database
            await _dbService.InsertPassLogAsync(log);

            // 5. Update UI on main dispatcher thread
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Newest entries go first. Once the list passes 50 items, the last and oldest
                // entry is dropped, which bounds what UpdateCounts can see.
                RecentPassLogs.Insert(0, log);
                if (RecentPassLogs.Count > 50) RecentPassLogs.RemoveAt(RecentPassLogs.Count - 1);
                UpdateCounts();
            });
        }

        /// <summary>
        /// Handles at most 50 unsynced rows per call; larger backlogs drain over successive sync
        /// rounds.
        /// </summary>
        public async Task SyncOfflineQueueAsync()
        {
            var unsynced = await _dbService.GetUnsyncedLogsAsync(50);
            if (unsynced.Count == 0) return;

            ServerStatusText = $"{unsynced.Count} adet kayıt senkronize ediliyor...";
            int synced = await _cloudService.SyncOfflineLogsAsync(unsynced);

            if (synced > 0)
            {
                // Only rows whose IsSynced flag is set after the cloud call are marked in the
                // database; the others stay queued for the next round.
                var syncedIds = unsynced.FindAll(u => u.IsSynced).ConvertAll(u => u.Id);
                await _dbService.MarkLogsAsSyncedAsync(syncedIds);
                ServerStatusText = $"{synced} kayıt buluta aktarıldı.";
            }

            // The counters are recomputed from RecentPassLogs, whose own IsSynced flags are not
            // changed here.
            UpdateCounts();
        }

        /// <summary>
        /// Counts today's passes by role, and counts unsynced entries regardless of date. For
        /// example, today's Öğrenci, Öğretmen and Misafir entries give total 3, students 1 and
        /// staff 1, because unknown roles only add to the total.
        /// </summary>
        private void UpdateCounts()
        {
            int total = 0;
            int students = 0;
            int staff = 0;
            int unsynced = 0;

            foreach (var log in RecentPassLogs)
            {
                if (log.EventTime.Date == DateTime.Today)
                {
                    total++;
                    if (log.PersonRole == "Öğrenci") students++;
                    else if (log.PersonRole == "Personel" || log.PersonRole == "Öğretmen") staff++;
                }
                if (!log.IsSynced) unsynced++;
            }

            TodayTotalPass = total;
            TodayStudentsPass = students;
            TodayStaffPass = staff;
            UnsyncedLogCount = unsynced;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Wraps a delegate as an ICommand. The async lambdas passed in by the view model run as
    /// fire-and-forget calls, so Execute returns before they finish.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Without a predicate, the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);
        public event EventHandler? CanExecuteChanged
        {
            // Routing the event through CommandManager.RequerySuggested lets WPF re-query
            // CanExecute after input and focus changes.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
