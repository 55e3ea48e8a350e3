// Stand-in for the school's cloud PDKS API, the server the gateway reaches at
// GatewayConfig.ServerBaseUrl. The real one cannot be had here: this one answers the gateway's calls
// from cloud-data.json beside it and keeps what it receives in memory.
// Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
using System.IO.Compression;
using System.Text.Json;

CloudServer.CloudApp.Build(args).Run();

namespace CloudServer
{
    public record CloudDevice(string DeviceCode, string DeviceKey);
    public record CloudCard(string CardUid, string Name, string Role, string ClassOrTitle, bool IsActive);
    public record CloudData(List<CloudDevice> Devices, List<CloudCard> Cards, string LatestVersion, string DownloadUrl);

    public record VerifyRequest(string DeviceCode, string CardUid, string? EnrollNumber, int Direction, DateTime EventTime);
    public record HeartbeatRequest(string DeviceCode, string? FirmwareVersion, string? IpAddress, string? MacAddress, int LogCount);
    public record SyncedLog(string CardUid, string? EnrollNumber, DateTime EventTime, int Direction, bool AccessGranted);
    public record SyncRequest(string DeviceCode, List<SyncedLog> Logs);

    /// <summary>What the server has received, for a try or a test to read.</summary>
    public class CloudStore
    {
        public List<VerifyRequest> Verifications { get; } = new();
        public Dictionary<string, HeartbeatRequest> Heartbeats { get; } = new();
        public List<SyncedLog> SyncedLogs { get; } = new();
    }

    public static class CloudApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<CloudStore>();
            var app = builder.Build();

            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud-data.json"));
            var data = JsonSerializer.Deserialize<CloudData>(json, JsonSerializerOptions.Web)!;
            var store = app.Services.GetRequiredService<CloudStore>();

            bool IsDeviceKey(HttpRequest request, string deviceCode) =>
                data.Devices.Any(d => d.DeviceCode == deviceCode && d.DeviceKey == request.Headers["X-Device-Key"].ToString());

            app.MapPost("/api/pdks/verify", (HttpRequest request, VerifyRequest pass) =>
            {
                if (!IsDeviceKey(request, pass.DeviceCode)) return Results.Unauthorized();
                lock (store) store.Verifications.Add(pass);

                var card = data.Cards.FirstOrDefault(c => string.Equals(c.CardUid, pass.CardUid, StringComparison.OrdinalIgnoreCase));
                string deniedReason = card == null ? "Tanımsız kart" : card.IsActive ? "" : "Kart pasif durumda";
                return Results.Ok(new
                {
                    accessGranted = deniedReason == "",
                    subjectName = card?.Name ?? "Bilinmeyen Kart",
                    subjectRole = card?.Role ?? "",
                    classOrTitle = card?.ClassOrTitle ?? "-",
                    deniedReason,
                    relayDurationMs = 3000
                });
            });

            app.MapPost("/api/pdks/heartbeat", (HttpRequest request, HeartbeatRequest heartbeat) =>
            {
                if (!IsDeviceKey(request, heartbeat.DeviceCode)) return Results.Unauthorized();
                lock (store) store.Heartbeats[heartbeat.DeviceCode] = heartbeat;
                return Results.Ok();
            });

            app.MapPost("/api/pdks/sync", (HttpRequest request, SyncRequest sync) =>
            {
                if (!IsDeviceKey(request, sync.DeviceCode)) return Results.Unauthorized();
                lock (store) store.SyncedLogs.AddRange(sync.Logs);
                return Results.Ok(new { syncedCount = sync.Logs.Count });
            });

            app.MapGet("/api/pdks/version", () => Results.Ok(new { latestVersion = data.LatestVersion, downloadUrl = data.DownloadUrl }));

            // The update package: a zip archive made on request, holding the version it brings
            app.MapGet(data.DownloadUrl, () =>
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("version.txt").Open()))
                {
                    writer.Write(data.LatestVersion);
                }
                return Results.File(zip.ToArray(), "application/zip", Path.GetFileName(data.DownloadUrl));
            });

            return app;
        }
    }
}
