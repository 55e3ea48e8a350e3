/*
 * Talks to the cloud server over HTTP for the gateway. It verifies a card or enroll number and
 * maps the JSON reply into a VerifyResult, posts heartbeats, uploads offline pass logs in one
 * batch per device code, and fetches version info. All calls share one HttpClient, and the server
 * URL and device code are read from the current GatewayConfig at each call. UpdateConfig must run
 * when settings change so later requests use the new key. The request methods catch exceptions in
 * their try blocks and return null, false or 0, so callers cannot tell a network failure from a
 * rejection.
 */
using MitaRix.PdksGateway.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace MitaRix.PdksGateway.Services
{
    public class CloudApiService
    {
        /// <summary>
        /// One client is reused for every request, with an 8-second timeout; per-device keys are
        /// put on individual request messages instead.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// UpdateConfig replaces this whole object, and endpoints and the device code are read from
        /// it at each call, so a new config applies from the next request.
        /// </summary>
        private GatewayConfig _config;

        public CloudApiService(GatewayConfig config)
        {
            _config = config;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Goes through UpdateConfig so the default X-Device-Key header is built the same way
            // as on later config changes.
            UpdateConfig(config);
        }

        public void UpdateConfig(GatewayConfig config)
        {
            _config = config;
            // Clearing first drops the previous key, so a config with a blank DeviceApiKey leaves
            // no default key header at all.
            _http.DefaultRequestHeaders.Clear();
            if (!string.IsNullOrWhiteSpace(_config.DeviceApiKey))
            {
                _http.DefaultRequestHeaders.Add("X-Device-Key", _config.DeviceApiKey);
            }
        }

        /// <summary>
        /// Bulutta kart doğrulaması yapar ve geçiş iznini/kişi bilgisini sorgular.
        /// </summary>
        public async Task<VerifyResult?> VerifyAccessAsync(
            string cardUid, int enrollNumber, string direction = "Entry",
            string? deviceCode = null, string? deviceApiKey = null)
        {
            try
            {
                var endpoint = _config.ServerBaseUrl.TrimEnd('/') + "/api/pdks/verify";
                // An enrollNumber of 0 or less is sent as null. Direction "Çıkış" maps to 2, and
                // any other string, including the default "Entry", maps to 1.
                var payload = new
                {
                    deviceCode = !string.IsNullOrWhiteSpace(deviceCode) ? deviceCode : _config.DeviceCode,
                    cardUid = cardUid,
                    enrollNumber = enrollNumber > 0 ? enrollNumber.ToString() : null,
                    direction = direction == "Çıkış" ? 2 : 1,
                    eventTime = DateTime.UtcNow
                };

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = JsonContent.Create(payload)
                };

                // Her cihaz kendi API Anahtarını kullanır
                var activeApiKey = !string.IsNullOrWhiteSpace(deviceApiKey) ? deviceApiKey : _config.DeviceApiKey;
                // An explicit deviceApiKey argument wins; when it is blank, the key from the
                // config is used.
                if (!string.IsNullOrWhiteSpace(activeApiKey))
                {
                    request.Headers.Add("X-Device-Key", activeApiKey);
                }

                var response = await _http.SendAsync(request);
                // A non-success status returns null, the same value as an exception, so callers
                // get "no answer" rather than a denial.
                if (!response.IsSuccessStatusCode) return null;

                using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
                var root = json.RootElement;

                // Missing fields fall back to false, empty strings and a 3000 ms relay time. A
                // field of the wrong JSON type makes GetBoolean, GetString or GetInt32 throw, and
                // the catch below turns that into null.
                bool accessGranted = root.TryGetProperty("accessGranted", out var ag) && ag.GetBoolean();
                string subjectName = root.TryGetProperty("subjectName", out var sn) ? sn.GetString() ?? "" : "";
                string subjectRole = root.TryGetProperty("subjectRole", out var sr) ? sr.GetString() ?? "" : "";
                string classOrTitle = root.TryGetProperty("classOrTitle", out var cot) ? cot.GetString() ?? "" : "";
                string deniedReason = root.TryGetProperty("deniedReason", out var dr) ? dr.GetString() ?? "" : "";
                int relayDurationMs = root.TryGetProperty("relayDurationMs", out var rd) ? rd.GetInt32() : 3000;

                return new VerifyResult
                {
                    AccessGranted = accessGranted,
                    SubjectName = subjectName,
                    SubjectRole = subjectRole,
                    ClassOrTitle = classOrTitle,
                    DeniedReason = deniedReason,
                    RelayDurationMs = relayDurationMs
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Verify API Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Bulut sunucuya periyodik heartbeat (bağlantı ve firmware bilgisi) gönderir.
        /// </summary>
        public async Task<bool> SendHeartbeatAsync(DeviceInfo info)
        {
            try
            {
                var endpoint = _config.ServerBaseUrl.TrimEnd('/') + "/api/pdks/heartbeat";
                var payload = new
                {
                    deviceCode = _config.DeviceCode,
                    firmwareVersion = info.FirmwareVersion,
                    ipAddress = _config.DeviceIp,
                    macAddress = info.MacAddress,
                    logCount = info.LogCount
                };

                // Only reachability is reported, and the response body is ignored; the IP address
                // comes from the config, not from info.
                var response = await _http.PostAsJsonAsync(endpoint, payload);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bilgisayar kapalıyken/internet gittiğinde cihaza kaydedilen Offline PASS loglarını sunucuya yollar.
        /// Sunucunun kabul ettiği kayıtlar IsSynced ile işaretlenir.
        /// </summary>
        public async Task<int> SyncOfflineLogsAsync(List<PassLogItem> items)
        {
            // An empty list returns 0 without sending a request, which also ends the recursion
            // below.
            if (items.Count == 0) return 0;

            // Her cihazın kayıtları kendi cihaz koduyla ayrı gönderilir
            var otherDevices = items.FindAll(i => i.DeviceCode != items[0].DeviceCode);
            // Splits recursively by the first item's device code. For codes A,B,A,C this call
            // sends [A,A] and recurses on [B,C], which splits again into [B] and [C]; the counts
            // are summed.
            if (otherDevices.Count > 0)
                return await SyncOfflineLogsAsync(items.FindAll(i => i.DeviceCode == items[0].DeviceCode)) + await SyncOfflineLogsAsync(otherDevices);

            try
            {
                var endpoint = _config.ServerBaseUrl.TrimEnd('/') + "/api/pdks/sync";
                var logs = new List<object>();
                foreach (var item in items)
                {
                    logs.Add(new
                    {
                        cardUid = item.CardUid,
                        enrollNumber = item.EnrollNumber > 0 ? item.EnrollNumber.ToString() : null,
                        eventTime = item.EventTime.ToUniversalTime(),
                        direction = item.Direction == "Çıkış" ? 2 : 1,
                        accessGranted = item.IsAccessGranted
                    });
                }

                var payload = new { deviceCode = items[0].DeviceCode, logs = logs };
                var response = await _http.PostAsJsonAsync(endpoint, payload);

                if (response.IsSuccessStatusCode)
                {
                    using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
                    // If syncedCount is missing, the whole batch counts as synced. Take marks the
                    // first synced items in list order: 5 items with syncedCount 3 mark items 0 to
                    // 2.
                    int synced = json.RootElement.TryGetProperty("syncedCount", out var sc) ? sc.GetInt32() : items.Count;
                    foreach (var item in items.Take(synced)) item.IsSynced = true;
                    return synced;
                }
                // A rejected batch leaves every IsSynced flag as it was.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Bulut sunucudaki güncel sürüm ve bildirim duyurusunu çeker.
        /// </summary>
        public async Task<AppVersionInfo?> CheckVersionAsync()
        {
            try
            {
                var endpoint = _config.ServerBaseUrl.TrimEnd('/') + "/api/pdks/version";
                // GetFromJsonAsync throws on a non-success status, and the catch turns that into
                // null, like network and JSON errors.
                return await _http.GetFromJsonAsync<AppVersionInfo>(endpoint);
            }
            catch
            {
                return null;
            }
        }
    }
}
