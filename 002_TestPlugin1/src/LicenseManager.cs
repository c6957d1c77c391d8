using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ExportSolidPlugin
{
    /// <summary>
    /// Signs the user in, checks the licence and reports exports to the licence API
    /// (LicenseGateService's URL), and keeps the session in
    /// %APPDATA%\BIMSolid\session.json.
    /// </summary>
    public static class LicenseManager
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static SessionFile _session;

        public static LicenseInfo Current { get; private set; }

        internal static string SessionFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BIMSolid", "session.json");

        public static string GetCachedEmail() => LoadSession()?.Email ?? string.Empty;

        public static string GetCachedToken() => LoadSession()?.Token ?? string.Empty;

        public static string GetCachedPassword() => LoadSession()?.Password ?? string.Empty;

        /// <summary>Signs in; a valid licence caches the session.</summary>
        public static async Task<LicenseInfo> LoginAsync(string email, string password)
        {
            var answer = await SendAsync(new LicenseRequest
            {
                Action = "login",
                Email = email,
                Password = password,
                DeviceId = GetDeviceId()
            });

            var info = ToInfo(answer, email);
            Current = info;

            if (info.Status == LicenseStatus.Valid)
            {
                SaveSession(new SessionFile
                {
                    Email = email,
                    Token = answer?.Token ?? string.Empty,
                    Password = password
                });
            }

            return info;
        }

        public static async Task<LicenseInfo> CheckLicenseAsync(string email)
        {
            var answer = await SendAsync(new LicenseRequest
            {
                Action = "check",
                Email = email,
                Token = GetCachedToken(),
                DeviceId = GetDeviceId()
            });

            var info = ToInfo(answer, email);
            Current = info;

            var session = LoadSession();
            if (info.Status == LicenseStatus.Valid && session != null && !string.IsNullOrWhiteSpace(answer?.Token) &&
                answer.Token != session.Token)
            {
                session.Token = answer.Token;
                SaveSession(session);
            }

            return info;
        }

        public static async Task RecordExportAsync()
        {
            var answer = await SendAsync(new LicenseRequest
            {
                Action = "record_export",
                Email = GetCachedEmail(),
                Token = GetCachedToken(),
                DeviceId = GetDeviceId()
            });

            if (answer?.Status != null)
                Current = ToInfo(answer, GetCachedEmail());
        }

        public static void ClearCache(bool deleteSessionFile)
        {
            _session = null;
            Current = null;

            if (!deleteSessionFile) return;

            try
            {
                if (File.Exists(SessionFilePath))
                    File.Delete(SessionFilePath);
            }
            catch
            {
            }
        }

        // null answer = the server could not be reached.
        private static async Task<LicenseResponse> SendAsync(LicenseRequest request)
        {
            string json = JsonSerializer.Serialize(request, JsonOptions);
            string body;
            int code;

            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(ExportSolidPlugin.License.LicenseGateService.ApiUrl, content).ConfigureAwait(false))
                {
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    code = (int)response.StatusCode;
                }
            }
            catch
            {
                return null;
            }

            try
            {
                var answer = JsonSerializer.Deserialize<LicenseResponse>(body ?? string.Empty, JsonOptions);
                if (answer != null) return answer;
            }
            catch
            {
            }

            return new LicenseResponse
            {
                Status = "error",
                ErrorCode = "bad_response",
                Message = "The license server returned an invalid response (HTTP " + code.ToString(CultureInfo.InvariantCulture) + ")."
            };
        }

        private static LicenseInfo ToInfo(LicenseResponse answer, string email)
        {
            if (answer == null)
            {
                return new LicenseInfo
                {
                    Email = email,
                    Status = LicenseStatus.NoInternet,
                    ErrorCode = "no_internet",
                    ServerMessage = "The license server could not be reached."
                };
            }

            DateTime endDate = DateTime.MinValue;
            if (!string.IsNullOrWhiteSpace(answer.EndDate))
                DateTime.TryParse(answer.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out endDate);

            return new LicenseInfo
            {
                Email = string.IsNullOrWhiteSpace(answer.Email) ? email : answer.Email,
                Username = answer.Username,
                Plan = answer.Plan,
                EndDate = endDate,
                DaysLeft = answer.DaysLeft,
                Status = ToStatus(answer.Status),
                ErrorCode = answer.ErrorCode,
                ServerMessage = answer.Message,
                CanReset = answer.CanReset,
                MaxResets = answer.MaxResets,
                UsedResets = answer.UsedResets,
                RemainingResets = answer.RemainingResets,
                ResetReason = answer.ResetReason
            };
        }

        private static LicenseStatus ToStatus(string status)
        {
            switch ((status ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "valid": return LicenseStatus.Valid;
                case "expired": return LicenseStatus.Expired;
                case "not_registered": return LicenseStatus.NotRegistered;
                case "not_verified": return LicenseStatus.NotVerified;
                case "wrong_device": return LicenseStatus.WrongDevice;
                case "no_license": return LicenseStatus.NoLicense;
                default: return LicenseStatus.Unknown;
            }
        }

        private static SessionFile LoadSession()
        {
            if (_session != null) return _session;

            try
            {
                if (File.Exists(SessionFilePath))
                    _session = JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(SessionFilePath), JsonOptions);
            }
            catch
            {
                _session = null;
            }

            return _session;
        }

        private static void SaveSession(SessionFile session)
        {
            _session = session;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath));
                File.WriteAllText(SessionFilePath, JsonSerializer.Serialize(session, JsonOptions));
            }
            catch
            {
            }
        }

        private static string GetDeviceId()
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                    return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
                }
            }
            catch
            {
                return Environment.MachineName;
            }
        }

        // The session file: StoredSession plus the password that the sign-in dialog prefills.
        internal sealed class SessionFile : StoredSession
        {
            public string Password { get; set; }
        }

        internal sealed class LicenseRequest
        {
            [JsonPropertyName("action")] public string Action { get; set; }
            [JsonPropertyName("email")] public string Email { get; set; }
            [JsonPropertyName("password")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Password { get; set; }
            [JsonPropertyName("token")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Token { get; set; }
            [JsonPropertyName("device_id")] public string DeviceId { get; set; }
        }

        internal sealed class LicenseResponse
        {
            [JsonPropertyName("status")] public string Status { get; set; }
            [JsonPropertyName("email")] public string Email { get; set; }
            [JsonPropertyName("username")] public string Username { get; set; }
            [JsonPropertyName("plan")] public string Plan { get; set; }
            [JsonPropertyName("end_date")] public string EndDate { get; set; }
            [JsonPropertyName("days_left")] public int DaysLeft { get; set; }
            [JsonPropertyName("error_code")] public string ErrorCode { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; }
            [JsonPropertyName("token")] public string Token { get; set; }
            [JsonPropertyName("can_reset")] public bool CanReset { get; set; }
            [JsonPropertyName("max_resets")] public int MaxResets { get; set; }
            [JsonPropertyName("used_resets")] public int UsedResets { get; set; }
            [JsonPropertyName("remaining_resets")] public int RemainingResets { get; set; }
            [JsonPropertyName("reset_reason")] public string ResetReason { get; set; }
        }
    }
}
