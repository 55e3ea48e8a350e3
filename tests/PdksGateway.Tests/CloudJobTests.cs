/*
 * Runs CloudApiService, LocalDbService and GatewayUpdateService against the CloudServer app.
 * CloudFixture starts that app once on a loopback port and shares it with every test in
 * CloudJobTests. The server's CloudStore is never cleared, so its lists and heartbeat map gather
 * records from all these tests, and each assertion picks out its own card UIDs or device code. The
 * tests rely on cloud-data.json listing devices TRN-01-IN and TRN-02-OUT with the keys below, card
 * 04A1B2C3 as active, no card DEADBEEF, and latest version 1.1.0.
 */
using CloudServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MitaRix.PdksGateway.Models;
using MitaRix.PdksGateway.Services;

namespace PdksGateway.Tests;

/// <summary>The cloud stand-in, started in-process on a free loopback port.</summary>
public sealed class CloudFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port. BaseUrl reads the bound address from
    /// App.Urls, and the tests use it only after InitializeAsync has started the app.
    /// </summary>
    public WebApplication App { get; } = CloudApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
    public string BaseUrl => App.Urls.First();
    /// <summary>
    /// This is the same singleton the endpoints write into, so tests can read what the server
    /// received.
    /// </summary>
    public CloudStore Store => App.Services.GetRequiredService<CloudStore>();

    public Task InitializeAsync() => App.StartAsync();
    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class CloudJobTests : IClassFixture<CloudFixture>
{
    /// <summary>
    /// These must equal the keys that cloud-data.json gives TRN-01-IN and TRN-02-OUT, or the server
    /// answers 401.
    /// </summary>
    private const string EntryKey = "trn-01-in-anahtar";
    private const string ExitKey = "trn-02-out-anahtar";
    private readonly CloudFixture _cloud;

    public CloudJobTests(CloudFixture cloud) => _cloud = cloud;

    /// <summary>
    /// Defaults to the entry device and its key. A test overrides one by name, e.g. key: "yanlis"
    /// for a rejected key.
    /// </summary>
    private GatewayConfig Config(string deviceCode = "TRN-01-IN", string key = EntryKey) =>
        new GatewayConfig { ServerBaseUrl = _cloud.BaseUrl, DeviceCode = deviceCode, DeviceApiKey = key };

    /// <summary>
    /// A GUID in "N" form makes each folder name unique, so no test sees another's files.
    /// </summary>
    private static string FreshFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pdks-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task VerifyGrantsAKnownCardDeniesAnUnknownOneAndRejectsAWrongKey()
    {
        // The config here holds no device code or key, because VerifyAccessAsync gets both as
        // arguments.
        var cloud = new CloudApiService(new GatewayConfig { ServerBaseUrl = _cloud.BaseUrl });

        var granted = await cloud.VerifyAccessAsync("04A1B2C3", 104, "Giriş", "TRN-01-IN", EntryKey);
        var denied = await cloud.VerifyAccessAsync("DEADBEEF", 0, "Giriş", "TRN-01-IN", EntryKey);
        var wrongKey = await cloud.VerifyAccessAsync("04A1B2C3", 104, "Giriş", "TRN-01-IN", "yanlis");

        Assert.True(granted!.AccessGranted);
        Assert.Equal(("Ayşe Yılmaz", "Öğrenci", "9-A"), (granted.SubjectName, granted.SubjectRole, granted.ClassOrTitle));
        Assert.False(denied!.AccessGranted);
        // The reason comes from the server, which gives "Tanımsız kart" for a card it does not
        // list.
        Assert.Equal("Tanımsız kart", denied.DeniedReason);
        // A 401 from the server is expected to come back from VerifyAccessAsync as null, not as a
        // denied result.
        Assert.Null(wrongKey);
    }

    [Fact]
    public async Task VerifySendsTheDeviceDirection()
    {
        var cloud = new CloudApiService(new GatewayConfig { ServerBaseUrl = _cloud.BaseUrl });

        await cloud.VerifyAccessAsync("0A1B2C3D", 0, "Çıkış", "TRN-02-OUT", ExitKey);
        await cloud.VerifyAccessAsync("0A1B2C3D", 0, "Giriş", "TRN-01-IN", EntryKey);

        // Filtering on the card UID skips passes stored by other tests. The two calls are awaited
        // in turn, so the list keeps their order: "Çıkış" must arrive as direction 2 and "Giriş"
        // as 1.
        var passes = _cloud.Store.Verifications.Where(v => v.CardUid == "0A1B2C3D").ToList();
        Assert.Equal(new[] { ("TRN-02-OUT", 2), ("TRN-01-IN", 1) }, passes.Select(p => (p.DeviceCode, p.Direction)));
    }

    [Fact]
    public async Task HeartbeatIsAcceptedOnlyWithTheDeviceKey()
    {
        var info = new DeviceInfo { FirmwareVersion = "Ver 1", LogCount = 7 };

        Assert.True(await new CloudApiService(Config()).SendHeartbeatAsync(info));
        Assert.False(await new CloudApiService(Config(key: "yanlis")).SendHeartbeatAsync(info));
        // The server checks the key before storing, so the rejected heartbeat is dropped and the
        // TRN-01-IN entry still holds LogCount 7 from the accepted one.
        Assert.Equal(7, _cloud.Store.Heartbeats["TRN-01-IN"].LogCount);
    }

    [Fact]
    public async Task OfflinePassesAreKeptSyncedAndMarked()
    {
        // XDG_DATA_HOME points at an empty folder before LocalDbService is built, and the
        // exact-content checks below rely on its database starting empty. The variable is
        // process-wide and stays set after this test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", FreshFolder());
        var db = new LocalDbService();
        var time = DateTime.Now;
        await db.InsertPassLogAsync(new PassLogItem { DeviceCode = "TRN-01-IN", CardUid = "1F2E3D4C", EventTime = time, Direction = "Giriş" });
        await db.InsertPassLogAsync(new PassLogItem { DeviceCode = "TRN-01-IN", CardUid = "0A1B2C3D", EventTime = time, Direction = "Çıkış" });

        var recent = await db.GetRecentLogsAsync();
        // Both passes share one event time, and the later insert is expected first.
        Assert.Equal(new[] { "0A1B2C3D", "1F2E3D4C" }, recent.Select(l => l.CardUid));
        Assert.All(recent, l => Assert.False(l.IsSynced));

        var unsynced = await db.GetUnsyncedLogsAsync();
        // SyncOfflineLogsAsync is expected to return how many passes the server took and to set
        // IsSynced on each of them. The marking below depends on that flag.
        Assert.Equal(2, await new CloudApiService(Config()).SyncOfflineLogsAsync(unsynced));
        Assert.Contains(_cloud.Store.SyncedLogs, l => l.CardUid == "0A1B2C3D" && l.Direction == 2);

        // Only the Ids of passes flagged as synced are marked, after which nothing should be left
        // to sync.
        await db.MarkLogsAsSyncedAsync(unsynced.FindAll(u => u.IsSynced).ConvertAll(u => u.Id));
        Assert.Empty(await db.GetUnsyncedLogsAsync());
    }

    [Fact]
    public async Task SyncSendsEachPassUnderItsOwnDeviceAndFlagsOnlyTheAcceptedOnes()
    {
        var exit = new PassLogItem { DeviceCode = "TRN-02-OUT", CardUid = "55AA55AA", EventTime = DateTime.Now, Direction = "Çıkış" };
        var entry = new PassLogItem { DeviceCode = "TRN-01-IN", CardUid = "55AA55AA", EventTime = DateTime.Now, Direction = "Giriş" };

        // Only the entry device's key is configured: the exit device's pass is refused and stays queued
        Assert.Equal(1, await new CloudApiService(Config()).SyncOfflineLogsAsync(new List<PassLogItem> { exit, entry }));
        Assert.Equal((false, true), (exit.IsSynced, entry.IsSynced));
        // The refused exit pass, direction 2, must not be among the logs the server stored.
        Assert.DoesNotContain(_cloud.Store.SyncedLogs, l => l.CardUid == "55AA55AA" && l.Direction == 2);
    }

    [Fact]
    public async Task UpdateIsFoundForAnOlderVersionAndDownloadedAndUnpacked()
    {
        var config = Config();
        var updates = new GatewayUpdateService(new CloudApiService(config), config);

        // The server offers 1.1.0, so current version 1.0.0 gets an update and 1.1.0 itself gets
        // null.
        var update = await updates.CheckForUpdatesAsync("1.0.0");
        Assert.Equal("1.1.0", update!.LatestVersion);
        Assert.Null(await updates.CheckForUpdatesAsync("1.1.0"));
        // Nothing listens on loopback port 1, so the request fails, and the check is expected to
        // give null rather than throw.
        var offline = new GatewayConfig { ServerBaseUrl = "http://127.0.0.1:1" };
        Assert.Null(await new GatewayUpdateService(new CloudApiService(offline), offline).CheckForUpdatesAsync("1.0.0"));

        var tempFolder = FreshFolder();
        // Path.GetTempPath follows TMPDIR on Unix, so the update is expected to be downloaded and
        // unpacked inside tempFolder. FreshFolder ran before this line, so tempFolder itself sits
        // under the old temp path.
        Environment.SetEnvironmentVariable("TMPDIR", tempFolder);
        await updates.DownloadAndApplyUpdateAsync(update.DownloadUrl);

        // Exactly one version.txt may appear anywhere below the folder, holding the version
        // carried in the server's zip.
        var unpacked = Directory.GetFiles(tempFolder, "version.txt", SearchOption.AllDirectories);
        Assert.Equal("1.1.0", File.ReadAllText(Assert.Single(unpacked)));
    }
}
