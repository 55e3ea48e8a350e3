/*
 * Two mutable records hold gateway settings: a server base URL and master key, a list of
 * per-device entries, and top-level single-device fields named like those in each entry, plus
 * startup, tray and interval options, each with an initializer default.
 */
namespace MitaRix.PdksGateway.Models;

public record DeviceItem
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless one is assigned, so record equality, which
    /// compares every property, tells such items apart.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string DeviceCode { get; set; } = "MP-GIRIS-01";
    public string DeviceName { get; set; } = "Ana Giriş Turnikesi";
    public string DeviceIp { get; set; } = "192.168.1.201";
    public int DevicePort { get; set; } = 4370;
    public int CommPassword { get; set; }
    public string DeviceApiKey { get; set; } = "";
    public string Direction { get; set; } = "Giriş";
    public bool IsEnabled { get; set; } = true;
    public bool IsConnected { get; set; }
    public string StatusText { get; set; } = "Bağlanılmadı";
}

public record GatewayConfig
{
    public string ServerBaseUrl { get; set; } = "http://demo.example";
    public string MasterApiKey { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<DeviceItem> Devices { get; set; } = new List<DeviceItem>();
    public string DeviceApiKey { get; set; } = "";
    public string DeviceCode { get; set; } = "MP-GIRIS-01";
    public string DeviceName { get; set; } = "Magic Pass MP 20.656 ID";
    public string DeviceIp { get; set; } = "192.168.1.201";
    public int DevicePort { get; set; } = 4370;
    public int CommPassword { get; set; }
    public bool AutoConnectOnStartup { get; set; } = true;
    public int SyncIntervalSeconds { get; set; } = 15;
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
}
