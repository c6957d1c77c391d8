/*
 * Checks connectivity by trying to reach the licence endpoint, and shows a warning dialog when
 * that fails. ApiUrl is resolved again on every attempt, so a change to the environment variable
 * takes effect without restarting. IsInternetAvailable blocks the calling thread, retrying
 * transient failures on one shared HttpClient. ShowNoInternetDialog is the matching user-facing
 * step and never throws.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ExportSolidPlugin.Palette.Alerts;

namespace ExportSolidPlugin.License
{
    internal static class LicenseGateService
    {
        // License / init API — single source of truth. Update here if URL ever changes.
        private const string LicenseApiUrl = "https://license-server.example/Documents/Projects/04-Development/BIMSOLID/API/check.php";

        // BIMSOLID_LICENSE_URL (read each time) points the plug-in at another licence server.
        internal static string ApiUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BIMSOLID_LICENSE_URL")) ? LicenseApiUrl : Environment.GetEnvironmentVariable("BIMSOLID_LICENSE_URL").Trim();

        /// <summary>
        /// Bounds the retry loop and the exception filters, so the worst case is about 3 × 3 s plus
        /// 350 + 700 ms of back-off, roughly 10 s.
        /// </summary>
        private const int MaxAttempts = 3;
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);

        // Single shared HttpClient for all checks.
        private static readonly HttpClient HttpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            var http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                        | System.Net.DecompressionMethods.Deflate
            });
            // The timeout covers the whole request, and exceeding it surfaces as
            // TaskCanceledException, which the retry loop catches.
            http.Timeout = RequestTimeout;
            return http;
        }

        public static bool IsInternetAvailable()
        {
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, ApiUrl))
                    using (var response = HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        // Any response counts as reachable, including 404 or 500, because only the
                        // headers are awaited and the status is never checked.
                        return true;
                    }
                }
                catch (HttpRequestException) when (attempt < MaxAttempts)
                {
                    // Transient failure — back off 350×attempt ms and retry
                    Thread.Sleep(TimeSpan.FromMilliseconds(350 * attempt));
                }
                catch (TaskCanceledException) when (attempt < MaxAttempts)
                {
                    // Timeouts back off the same way: 350 ms after attempt 1 and 700 ms after
                    // attempt 2.
                    Thread.Sleep(TimeSpan.FromMilliseconds(350 * attempt));
                }
                catch
                {
                    // On the last attempt the filtered catches no longer match, so a final network
                    // error or timeout lands here and returns false, as does any other exception.
                    return false;
                }
            }
            return false;
        }

        public static void ShowNoInternetDialog(System.Windows.Forms.IWin32Window owner = null)
        {
            try
            {
                // The themed dialog is tried first, and a null owner is passed through as given.
                ExportSolidPlugin.Palette.Alerts.NoInternetDialog.Show(owner);
            }
            catch
            {
                // Fallback if the themed dialog can't be shown — keeps the
                // validation code path UI-safe by never throwing to the caller.
                System.Windows.Forms.MessageBox.Show(
                    "BIM SOLID - No Internet Connection\n\nAn active internet connection is required to use BIM SOLID.\nPlease check your connection and try again.",
                    "No Internet",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}
