/*
 * Plain data records for a card-access gateway: pass log entries, device status, verification
 * outcomes and app update info, each filled with defaults until set. Only AppVersionInfo holds
 * logic.
 */
using System;

namespace MitaRix.PdksGateway.Models;

/// <summary>
/// As a record, two items with equal property values compare equal. IsSynced starts false, so a new
/// item counts as unsynced until the flag is set.
/// </summary>
public record PassLogItem
{
    public long Id { get; set; }
    public string DeviceCode { get; set; } = "MP-GIRIS-01";
    public string DeviceName { get; set; } = "Ana Giriş";
    public string CardUid { get; set; } = "";
    public int EnrollNumber { get; set; }
    public DateTime EventTime { get; set; }
    public string PersonName { get; set; } = "Bilinmeyen Kart";
    public string PersonRole { get; set; } = "Öğrenci";
    public string ClassOrDepartment { get; set; } = "-";
    public string Direction { get; set; } = "Giriş";
    public bool IsAccessGranted { get; set; } = true;
    public string StatusMessage { get; set; } = "Başarılı";
    public bool IsSynced { get; set; } = false;
    /// <summary>
    /// Derived on each read from EventTime in 24-hour form, so 14:05:09 shows as "14:05:09".
    /// </summary>
    public string TimeFormatted => EventTime.ToString("HH:mm:ss");
}

public record DeviceInfo
{
    public string ModelName { get; set; } = "Magic Pass MP 20.656 ID";
    public string FirmwareVersion { get; set; } = "-";
    public string SerialNumber { get; set; } = "-";
    public string MacAddress { get; set; } = "-";
    public int UserCount { get; set; } = 0;
    public int FingerprintCount { get; set; } = 0;
    public int LogCount { get; set; } = 0;
    /// <summary>
    /// DateTime.Now is taken when the record is constructed, in local time.
    /// </summary>
    public DateTime DeviceTime { get; set; } = DateTime.Now;
}

public record VerifyResult
{
    public bool AccessGranted { get; set; } = false;
    public string SubjectName { get; set; } = "";
    public string SubjectRole { get; set; } = "";
    public string ClassOrTitle { get; set; } = "";
    public string DeniedReason { get; set; } = "";
    /// <summary>
    /// Default of 3000 ms is three seconds.
    /// </summary>
    public int RelayDurationMs { get; set; } = 3000;
}

public record AppVersionInfo
{
    /// <summary>
    /// Compared numerically through Version, so "1.2.10" counts as newer than "1.2.9".
    /// </summary>
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// True when LatestVersion is a higher version number than current; a version that does not
    /// parse means no update.
    /// </summary>
    public bool IsUpdateAvailable(string current) =>
        Version.TryParse(LatestVersion, out var latest) && Version.TryParse(current, out var running) && latest > running;
}
