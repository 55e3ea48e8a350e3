/*
 * Checks the server's version info and, when an update is offered, downloads the package into a
 * fresh temp folder and then ends the current process. A batch script run through cmd.exe does the
 * install. A URL ending in .exe is treated as a setup program, which the script launches after
 * killing this process. Any other URL is treated as a zip, whose contents the script copies over
 * the running folder before restarting the application. The version lookup goes through
 * CloudApiService, but the download uses its own HttpClient without the device key header.
 */
using MitaRix.PdksGateway.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace MitaRix.PdksGateway.Services
{
    public class GatewayUpdateService
    {
        private readonly CloudApiService _apiService;
        private readonly GatewayConfig _config;

        public GatewayUpdateService(CloudApiService apiService, GatewayConfig config)
        {
            _apiService = apiService;
            _config = config;
        }

        /// <summary>
        /// Sunucudaki en güncel sürüm numarasını kontrol eder.
        /// </summary>
        public async Task<AppVersionInfo?> CheckForUpdatesAsync(string currentVersion)
        {
            // A failed lookup and "no newer version" both return null.
            var versionInfo = await _apiService.CheckVersionAsync();
            if (versionInfo != null && versionInfo.IsUpdateAvailable(currentVersion))
            {
                return versionInfo;
            }
            return null;
        }

        /// <summary>
        /// Güncel kurulum paketini bulut sunucudan kendi kendine indirir, arşivden çıkarır 
        /// ve ana uygulamayı kapatarak yerine yazan yeni ortamda başlatır.
        /// </summary>
        public async Task<bool> DownloadAndApplyUpdateAsync(string downloadUrl, IProgress<int>? progress = null)
        {
            try
            {
                var fullUrl = downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? downloadUrl
                    : _config.ServerBaseUrl.TrimEnd('/') + "/" + downloadUrl.TrimStart('/');

                var tempPath = Path.GetTempPath();
                // The first 8 characters of a new GUID give each attempt its own folder, so an
                // earlier download is not overwritten.
                var tempDir = Path.Combine(tempPath, "MitaRixPdksUpdate_" + Guid.NewGuid().ToString()[..8]);
                Directory.CreateDirectory(tempDir);

                // A URL ending in ".exe", compared without case, selects setup mode; every other
                // ending goes down the zip path.
                var isExeSetup = fullUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                var downloadedFile = Path.Combine(tempDir, isExeSetup ? "setup.exe" : "update.zip");

                // 1. Dosyayı sunucudan indir
                using (var client = new System.Net.Http.HttpClient())
                using (var response = await client.GetAsync(fullUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    // A failed download throws here and ends in the catch, returning false.
                    response.EnsureSuccessStatusCode();

                    // This is -1 when the server sends no Content-Length, and then no progress is
                    // reported.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = new FileStream(downloadedFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                    var buffer = new byte[8192];
                    var totalRead = 0L;
                    int read;
                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        if (totalBytes > 0 && progress != null)
                        {
                            // Multiplying before dividing keeps integer precision: 4,096,000 of
                            // 8,192,000 bytes reports 50.
                            var percent = (int)((totalRead * 100) / totalBytes);
                            progress.Report(percent);
                        }
                    }
                }

                // 2. Gerçek çalışan path'i tespit et
                var processPath = Process.GetCurrentProcess().MainModule?.FileName ?? AppDomain.CurrentDomain.BaseDirectory;
                var runningDir = Path.GetDirectoryName(processPath) ?? AppDomain.CurrentDomain.BaseDirectory;

                if (isExeSetup)
                {
                    // 3a. Klasik Windows Kurulum (Setup.exe) güncellemesi
                    var updaterScript = Path.Combine(tempDir, "apply_update.bat");
                    // This process's id is written into the script, which waits 2 s, force-kills
                    // that process, waits 1 s and then starts the setup.
                    var scriptContent = $"@echo off\nchcp 65001 > nul\necho MitaRix PDKS Gateway Guncelleniyor, lutfen bekleyin...\ntimeout /t 2 /nobreak > nul\ntaskkill /PID {Process.GetCurrentProcess().Id} /F > nul 2>&1\ntimeout /t 1 /nobreak > nul\n\nstart \"\" \"{downloadedFile}\"\nexit\n";
                    await File.WriteAllTextAsync(updaterScript, scriptContent);

                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/C \"{updaterScript}\"",
                        CreateNoWindow = true,
                        UseShellExecute = true
                    };
                    // The script runs in its own process, so it keeps going after Environment.Exit
                    // ends this one.
                    Process.Start(psi);

                    System.Environment.Exit(0);
                    return true;
                }
                else
                {
                    // 3b. ZIP arşivi güncellemesi - arşivi diske açıyoruz
                    var extractPath = Path.Combine(tempDir, "extracted");
                    Directory.CreateDirectory(extractPath);
                    // Overwrite is set to true, so entries replace files already in the extraction
                    // folder.
                    ZipFile.ExtractToDirectory(downloadedFile, extractPath, true);

                    // Eğer zip içinden direkt bir klasör geliyorsa onu baz al (örn: Uygulama/...)
                    var sourceDir = extractPath;
                    var subDirs = Directory.GetDirectories(extractPath);
                    // An archive with a single top-level folder and no loose files is unwrapped,
                    // so "App/x.dll" lands in the running folder as x.dll.
                    if (!Directory.GetFiles(extractPath).Any() && subDirs.Length == 1)
                    {
                        sourceDir = subDirs[0];
                    }

                    // 4. Kopyalama komut dosyasını (Batch) oluştur
                    var updaterScript = Path.Combine(tempDir, "apply_update.bat");
                    // xcopy copies subfolders (/E), overwrites without prompting (/Y) and
                    // overwrites read-only files (/R). A failed copy is retried a bounded number
                    // of times with 1 s pauses, and the application is restarted from processPath
                    // either way.
                    var scriptContent = $"@echo off\nchcp 65001 > nul\necho MitaRix PDKS Gateway Guncelleniyor, lutfen bekleyin...\ntimeout /t 2 /nobreak > nul\ntaskkill /PID {Process.GetCurrentProcess().Id} /F > nul 2>&1\ntimeout /t 1 /nobreak > nul\n\nset RETRY_COUNT=0\n:RETRY\nxcopy \"{sourceDir}\\*.*\" \"{runningDir}\\\" /E /Y /I /R /K > nul 2>&1\nif %ERRORLEVEL% NEQ 0 (\n    set /a RETRY_COUNT+=1\n    if %RETRY_COUNT% LEQ 5 (\n        timeout /t 1 /nobreak > nul\n        goto RETRY\n    )\n)\n\nstart \"\" \"{processPath}\"\nexit\n";
                    await File.WriteAllTextAsync(updaterScript, scriptContent);

                    // 5. Yükleyiciyi detached (habersiz) çalıştır ve ana uygulamayı kapat
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/C \"{updaterScript}\"",
                        CreateNoWindow = true,
                        UseShellExecute = true
                    };
                    Process.Start(psi);

                    // Ana uygulamayı anında sonlandır ki batch dosyası kopyalamaya başlayabilsin
                    System.Environment.Exit(0);
                    // The process exits before this line, so callers only ever see false from a
                    // failure.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure before the script starts returns false and leaves the running
                // application untouched.
                System.Diagnostics.Debug.WriteLine("Update error: " + ex.Message);
                return false;
            }
        }
    }
}
