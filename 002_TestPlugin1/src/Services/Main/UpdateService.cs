/*
 * Asks a remote update endpoint whether a newer plug-in version exists. CheckForUpdateAsync posts
 * the running version as JSON, validates the reply step by step and maps it into an
 * UpdateCheckResult. Every success and failure path returns through StoreResult, so LastResult
 * always holds the latest outcome, and errors are reported in ErrorMessage instead of being
 * thrown. The version sent is the assembly's informational version with any "+" suffix and leading
 * "v" removed, or else the assembly version written as major.minor.build.
 */
using ExportSolidPlugin.Models;
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ExportSolidPlugin.Services.Main
{
    /// <summary>
    /// CheckForUpdateAsync sets every string here to empty rather than null, so callers can read
    /// them without null checks.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        // Indicates whether the request and JSON parsing succeeded.
        public bool CheckSucceeded { get; set; }

        // Current installed/running application version.
        public string CurrentVersion { get; set; }

        // True only when the server confirms that a newer compatible version exists.
        public bool UpdateAvailable { get; set; }

        // Latest version returned by the server.
        public string LatestVersion { get; set; }

        // True when the user must update before continuing.
        public bool Mandatory { get; set; }

        /// <summary>
        /// Server-supplied title, trimmed; empty when the server sends none.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Server-supplied message, trimmed; empty when the server sends none.
        /// </summary>
        public string Message { get; set; }

        // Empty when no download URL is available.
        public string DownloadUrl { get; set; }

        // Empty when no error occurred.
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// JSON shape of the server reply. The snake_case names are fixed by JsonPropertyName, and
    /// missing fields keep their defaults: false for flags and null for strings.
    /// </summary>
    internal sealed class UpdateApiResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("update_available")]
        public bool UpdateAvailable { get; set; }

        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; }

        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; }

        [JsonPropertyName("code")]
        public string Code { get; set; }
    }
        /// <summary>
        /// Request body, serialized as a single "version" field that holds the normalized running
        /// version.
        /// </summary>
        internal sealed class UpdateApiRequest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }
    }

    public sealed class UpdateService
    {
        /// <summary>
        /// Default endpoint, used whenever the environment override below is missing or blank.
        /// </summary>
        private const string CheckUpdateUrl =
            "https://plugin-updates.example/Documents/Projects/04-Development/BIMSOLID/API/check_update.php";

        // BIMSOLID_UPDATE_URL (read each time) points the plug-in at another update server.
        private static string UpdateUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BIMSOLID_UPDATE_URL")) ? CheckUpdateUrl : Environment.GetEnvironmentVariable("BIMSOLID_UPDATE_URL").Trim();

        /// <summary>
        /// One client shared by all checks. A request that gets no reply within ten seconds is
        /// cancelled.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The property is static, so every instance shares the latest outcome. It stays null until
        /// a check has finished.
        /// </summary>
        public static UpdateCheckResult LastResult { get; private set; }

        public async Task<UpdateCheckResult> CheckForUpdateAsync(
            CancellationToken cancellationToken = default)
        {
            UpdateCheckResult finalResult;

            string currentVersion = GetCurrentVersion();

            // Defaults are filled in up front, so each early return only needs to set
            // ErrorMessage.
            finalResult = new UpdateCheckResult
            {
                CheckSucceeded = false,
                CurrentVersion = currentVersion,
                UpdateAvailable = false,
                LatestVersion = string.Empty,
                Mandatory = false,
                Title = string.Empty,
                Message = string.Empty,
                DownloadUrl = string.Empty,
                ErrorMessage = string.Empty
            };

            try
            {
                string jsonBody = JsonSerializer.Serialize(new UpdateApiRequest
                {
                    Version = currentVersion
                }, JsonOptions);

                using (var content = new StringContent(
                            jsonBody,
                            Encoding.UTF8,
                            "application/json"))
                using (HttpResponseMessage response = await HttpClient.PostAsync(
                            UpdateUrl,
                            content,
                            cancellationToken))
                {
                    // The body is read before the status check, but on a non-success status it is
                    // not used. Reading it does not take the cancellation token.
                    string responseJson = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        finalResult.ErrorMessage =
                            "Update server returned HTTP " +
                            ((int)response.StatusCode).ToString() +
                            ".";

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    if (string.IsNullOrWhiteSpace(responseJson))
                    {
                        finalResult.ErrorMessage =
                            "Update server returned an empty response.";

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    responseJson = responseJson.Trim();

                    // Any body that does not start with "{", such as plain text or markup, is
                    // rejected before JSON parsing is tried.
                    if (!responseJson.StartsWith("{", StringComparison.Ordinal))
                    {
                        finalResult.ErrorMessage =
                            "Update server returned an invalid response.";

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    UpdateApiResponse data;

                    try
                    {
                        data = JsonSerializer.Deserialize<UpdateApiResponse>(
                            responseJson,
                            JsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        finalResult.ErrorMessage =
                            "Invalid update JSON: " + ex.Message;

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    if (data == null)
                    {
                        finalResult.ErrorMessage =
                            "Unable to read the update response.";

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    // When the server reports failure, its own message, trimmed, becomes the error
                    // text if it sent one.
                    if (!data.Success)
                    {
                        finalResult.ErrorMessage =
                        string.IsNullOrWhiteSpace(data.Message)
                            ? "The update check was not successful."
                            : data.Message.Trim();

                        WriteDebug(finalResult.ErrorMessage);
                        return StoreResult(finalResult);
                    }

                    finalResult.CheckSucceeded = true;
                    finalResult.UpdateAvailable = data.UpdateAvailable;
                    finalResult.LatestVersion = NormalizeVersion(data.LatestVersion);
                    finalResult.Mandatory = data.Mandatory;
                    finalResult.Title = data.Title?.Trim() ?? string.Empty;
                    finalResult.Message = data.Message?.Trim() ?? string.Empty;
                    finalResult.DownloadUrl = data.DownloadUrl?.Trim() ?? string.Empty;

                    // A reply that says an update exists but gives no version is downgraded to a
                    // failed check. For example, update_available true with latest_version " "
                    // normalizes to empty, so CheckSucceeded, UpdateAvailable and Mandatory all
                    // become false.
                    if (finalResult.UpdateAvailable &&
                        string.IsNullOrWhiteSpace(finalResult.LatestVersion))
                    {
                        finalResult.CheckSucceeded = false;
                        finalResult.UpdateAvailable = false;
                        finalResult.Mandatory = false;
                        finalResult.ErrorMessage =
                            "The server did not return a latest version.";

                        WriteDebug(finalResult.ErrorMessage);
                    }

                    return StoreResult(finalResult);
                }
            }
            catch (OperationCanceledException)
            {
                finalResult.ErrorMessage =
                    "The update check was cancelled or timed out.";

                WriteDebug(finalResult.ErrorMessage);
                return StoreResult(finalResult);
            }
            catch (HttpRequestException ex)
            {
                finalResult.ErrorMessage =
                    "Unable to connect to the update server: " +
                    ex.Message;

                WriteDebug(finalResult.ErrorMessage);
                return StoreResult(finalResult);
            }
            catch (Exception ex)
            {
                finalResult.ErrorMessage =
                    "Update check failed: " +
                    ex.Message;

                WriteDebug(finalResult.ErrorMessage);
                return StoreResult(finalResult);
            }
        }

        public static string GetCurrentVersion()
        {
            try
            {
                var assembly = typeof(UpdateService).Assembly;

                var informationalVersion = assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

                informationalVersion = CleanInformationalVersion(informationalVersion);

                if (!string.IsNullOrWhiteSpace(informationalVersion))
                    return NormalizeVersion(informationalVersion);

                Version assemblyVersion = assembly.GetName().Version;

                if (assemblyVersion != null)
                    return FormatVersion(assemblyVersion);
            }
            catch (Exception ex)
            {
                WriteDebug("Unable to read application version: " + ex.Message);
            }

            return "1.0.0";
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            try
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("BIM-SOLID-Update-Service");
            }
            catch { }

            return client;
        }

        /// <summary>
        /// Keeps three parts and drops Revision. An unspecified Build is -1 and becomes 0, so
        /// Version(3, 4) gives "3.4.0".
        /// </summary>
        private static string FormatVersion(Version version)
        {
            if (version == null)
                return "1.0.0";

            int major = Math.Max(0, version.Major);
            int minor = Math.Max(0, version.Minor);
            int build = version.Build >= 0 ? version.Build : 0;

            return major.ToString() + "." + minor.ToString() + "." + build.ToString();
        }

        /// <summary>
        /// Cuts build metadata from the first "+". For example, "1.2.3+sha" gives "1.2.3", and a
        /// null or blank input gives an empty string.
        /// </summary>
        private static string CleanInformationalVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return string.Empty;

            string cleanVersion = version.Trim();

            int plusIndex = cleanVersion.IndexOf('+');

            if (plusIndex >= 0)
                cleanVersion = cleanVersion.Substring(0, plusIndex);

            return cleanVersion.Trim();
        }

        /// <summary>
        /// Trims the text and strips one leading "v" or "V". For example, " V1.4 " gives "1.4", and
        /// a null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return string.Empty;

            string normalized = version.Trim();

            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(1).Trim();

            return normalized;
        }

        /// <summary>
        /// Records the result in LastResult and returns it, so every return path updates
        /// LastResult.
        /// </summary>
        private static UpdateCheckResult StoreResult(UpdateCheckResult result)
        {
            LastResult = result;
            return result;
        }

        private static void WriteDebug(string message)
        {
            try
            {
            }
            catch
            {
            }
        }
    }
}
