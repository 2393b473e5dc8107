/*
 * Asks a public release API for the latest release and compares its tag with the executing
 * assembly's version; if the release is newer, it returns the first asset's URL and digest.
 * DownloadAndInstallUpdateAsync streams that asset to a temp file while reporting progress, checks
 * its SHA-256, starts it, and shuts the application down. The check returns null on any failure,
 * while download errors reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace TorriBex.Services
{
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Url { get; set; } = "";
        public string Digest { get; set; } = "";
    }

    public class UpdateService
    {
        private const string GitHubApiUrl = "https://api.github.com/repos/example-owner/example-updates/releases/latest";

        public static string CurrentVersion
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            try
            {
                using var client = new HttpClient();
                // The GitHub API rejects requests that carry no User-Agent header.
                client.DefaultRequestHeaders.Add("User-Agent", "LastCeph-Updater");
                // The ticks query value makes each request URL unique, so no cached response is
                // reused.
                var response = await client.GetStringAsync($"{GitHubApiUrl}?t={DateTime.UtcNow.Ticks}");
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var release = JsonSerializer.Deserialize<GitHubRelease>(response, options);
                if (release != null && !string.IsNullOrEmpty(release.tag_name))
                {
                    // Strips a tag prefix such as "v2.4.0" to "2.4.0" so that Version.TryParse
                    // accepts it.
                    var remoteVersion = release.tag_name.TrimStart('v', 'V');
                    if (IsNewerVersion(remoteVersion, CurrentVersion))
                    {
                        // Only the first asset is considered; a release with no assets yields no
                        // update.
                        string downloadUrl = (release.assets.Length > 0) ? release.assets[0].browser_download_url : string.Empty;
                        if (!string.IsNullOrEmpty(downloadUrl))
                        {
                            return new UpdateInfo
                            {
                                Version = remoteVersion,
                                Notes = string.IsNullOrWhiteSpace(release.body) ? "تحديث جديد متاح." : release.body,
                                Url = downloadUrl,
                                Digest = release.assets[0].digest ?? ""
                            };
                        }
                    }
                }
            }
            catch (Exception) { }
            // Null covers no newer release, no assets, and any network or parsing failure alike.
            return null;
        }

        private class GitHubRelease
        {
            public string tag_name { get; set; } = string.Empty;
            public string body { get; set; } = string.Empty;
            public GitHubAsset[] assets { get; set; } = Array.Empty<GitHubAsset>();
        }

        private class GitHubAsset
        {
            public string browser_download_url { get; set; } = string.Empty;
            public string digest { get; set; } = string.Empty;
        }

        public async Task DownloadAndInstallUpdateAsync(UpdateInfo updateInfo, Action<double> onProgress)
        {
            try
            {
                string extension = ".exe";
                try
                {
                    // The extension comes from the URL path, for example ".msi" for
                    // ".../Setup.msi"; a path without one falls back to ".exe".
                    extension = Path.GetExtension(new Uri(updateInfo.Url).AbsolutePath);
                }
                catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                if (string.IsNullOrEmpty(extension)) extension = ".exe";

                // The name includes the version, and FileMode.Create overwrites any earlier
                // download of the same version.
                string tempFile = Helpers.SecurityHelper.SecurePathCombine(
                    Path.GetTempPath(), $"ElvavoCeph_Setup_v{updateInfo.Version}{extension}");

                using (var client = new HttpClient())
                using (var response = await client.GetAsync(updateInfo.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here and propagates to the caller.
                    response.EnsureSuccessStatusCode();

                    // When the server sends no Content-Length, the download still completes but
                    // onProgress is never called.
                    var totalBytes = response.Content.Headers.ContentLength;
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        var isMoreToRead = true;
                        long totalRead = 0;

                        do
                        {
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;

                                if (totalBytes.HasValue)
                                {
                                    // Percent from 0 to 100: 4 MB read of 16 MB gives 25.
                                    double progress = (double)totalRead / totalBytes.Value * 100;
                                    onProgress(progress);
                                }
                            }
                        }
                        while (isMoreToRead);

                        // Closing first flushes all bytes and releases the FileShare.None lock,
                        // which would otherwise block the reopen for hashing.
                        fileStream.Close();

                        // The installer runs only if its SHA-256 matches the asset's "sha256:..."
                        // digest in the release data; an asset without a digest is refused too.
                        string fileDigest;
                        using (var check = File.OpenRead(tempFile))
                            fileDigest = "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(check));
                        if (!string.Equals(fileDigest, updateInfo.Digest, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(tempFile);
                            throw new InvalidOperationException("الملف الذي تم تنزيله لا يطابق بصمة الإصدار، ولن يتم تشغيله.");
                        }

                        // Launch installer
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = tempFile,
                            UseShellExecute = true
                        });

                        // Close application
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Shutdown is marshalled to the UI thread, since after the awaits this
                            // code may be running on a pool thread.
                            Application.Current.Shutdown();
                        });
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool IsNewerVersion(string newVersion, string currentVersion)
        {
            // If either string does not parse, the result is false. Version compares missing parts
            // as lower, so "2.4" beats "2.3.1", but "2.3" is not newer than "2.3.0".
            if (Version.TryParse(newVersion, out var nv) && Version.TryParse(currentVersion, out var cv))
            {
                return nv > cv;
            }
            return false;
        }
    }
}
