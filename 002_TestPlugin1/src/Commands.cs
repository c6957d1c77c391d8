using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using ExportSolidPlugin.Palette.Alerts;
using ExportSolidPlugin.Services.Main;
using ADW = Autodesk.AutoCAD.Windows;
using WpfWindow = System.Windows.Window;

[assembly: ExtensionApplication(typeof(ExportSolidPlugin.Commands))]
namespace ExportSolidPlugin
{
    public class Commands : IExtensionApplication
    {
        private static PaletteHostService _host;
        private static DateTime _lastLicenseCheckUtc = DateTime.MinValue;
        private static LicenseStatus _lastLicenseStatus = LicenseStatus.Unknown;
        private const int LICENSE_CHECK_CACHE_SECONDS = 900;
        private static bool _restartInProgress = false;
        private static bool _updateChecked = false;
        private static bool _loginShownThisSession = false;
        private static UpdateCheckResult _lastUpdateResult;

        public static UpdateCheckResult LastUpdateResult => _lastUpdateResult;

        public void Initialize()
        {
            try
            {
#if NETCOREAPP
                System.Windows.Forms.Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
            }
            catch
            {
            }

            try
            {
                RibbonLoader.Initialize();
            }
            catch
            {
            }
        }

        public void Terminate()
        {
            try
            {
                _host?.Dispose();
            }
            catch
            {
            }

            _host = null;
        }

        [CommandMethod("BIMSOLID")]
        public static async void EXPORTSOLIDUI()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("No active drawing.");
                    return;
                }

                if (!_loginShownThisSession)
                {
                    bool hasLocal = !string.IsNullOrWhiteSpace(LicenseManager.GetCachedEmail()) &&
                                    !string.IsNullOrWhiteSpace(LicenseManager.GetCachedToken());

                    if (!hasLocal)
                    {
                        bool loggedIn = ShowLoginDialog(skipAutoCheck: true);
                        if (!loggedIn) return;
                    }

                    _loginShownThisSession = true;
                }

                bool acceptedLicense = await EnsureLicenseValidAsync(owner: null, forceServerCheck: true, showRuntimeDialog: true);
                if (!acceptedLicense)
                {
                    return;
                }

                if (_host == null || _host.IsDisposed)
                    _host = new PaletteHostService();

                _host.EnsureCreated();

                bool keepOpen = await CheckForUpdateOnceAsync(_host.GetDialogOwner());
                if (!keepOpen)
                {
                    try
                    {
                        var oldHost = _host;
                        _host = null;
                        oldHost?.Dispose();
                    }
                    catch { }

                    return;
                }

                _host.ShowOrFocus();
                _host.RefreshNowSafe();
            }
            catch (Exception ex)
            {
                WriteLog("BIMSOLID", ex);
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                        "BIM SOLID Error:\n" + ex.Message);
                }
                catch
                {
                }
            }
        }

        private static async Task<bool> CheckForUpdateOnceAsync(System.Windows.Forms.IWin32Window owner)
        {
            if (_updateChecked && _lastUpdateResult?.Mandatory != true) return true;
            _updateChecked = true;

            try
            {
                var updateService = new UpdateService();
                var result = await updateService.CheckForUpdateAsync();
                _lastUpdateResult = result;
                if (result == null || !result.CheckSucceeded || !result.UpdateAvailable)
                {
                    return true;
                }

                var choice = UpdateAvailableDialog.Show(owner ?? GetAutoCadWindowOwner(), result);
                if (choice == UpdateDialogChoice.Download)
                {
                    OpenUpdateDownloadPage(result.DownloadUrl);
                    return !result.Mandatory;
                }

                return !result.Mandatory;
            }
            catch (Exception ex)
            {
                WriteLog("CheckForUpdateOnceAsync", ex);
                return true;
            }
        }

        private static void OpenUpdateDownloadPage(string downloadUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    System.Windows.Forms.MessageBox.Show(GetAutoCadWindowOwner(), "The update download link is not available.", "BIM SOLID",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var url = downloadUrl.Trim();
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
                {
                    System.Windows.Forms.MessageBox.Show(GetAutoCadWindowOwner(), "The update download link is invalid.", "BIM SOLID",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                WriteLog("OpenUpdateDownloadPage", ex);
                try
                {
                    System.Windows.Forms.MessageBox.Show(GetAutoCadWindowOwner(), "Unable to open the update download page.", "BIM SOLID",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch
                {
                }
            }
        }

        private static System.Windows.Forms.IWin32Window GetAutoCadWindowOwner()
        {
            try
            {
                var h = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
                if (h != IntPtr.Zero)
                {
                    return new Win32Window(h);
                }
            }
            catch
            {
            }

            return null;
        }

        public static async Task<bool> EnsureLicenseValidAsync(System.Windows.Forms.IWin32Window owner, bool forceServerCheck = false,
            bool showRuntimeDialog = false)
        {
            try
            {
                string email = LicenseManager.GetCachedEmail();
                if (string.IsNullOrWhiteSpace(email))
                {
                    bool loggedIn = ShowLoginDialog(skipAutoCheck: true);
                    if (loggedIn) _loginShownThisSession = true;
                    return loggedIn;
                }

                if (!forceServerCheck && _lastLicenseStatus == LicenseStatus.Valid &&
                    (DateTime.UtcNow - _lastLicenseCheckUtc).TotalSeconds < LICENSE_CHECK_CACHE_SECONDS)
                {
                    return true;
                }

                var info = await LicenseManager.CheckLicenseAsync(email);
                var status = info?.Status ?? LicenseStatus.Unknown;

                _lastLicenseCheckUtc = DateTime.UtcNow;
                _lastLicenseStatus = status;

                if (status == LicenseStatus.Valid) return true;

                if (status == LicenseStatus.NoInternet)
                {
                    if (showRuntimeDialog)
                    {
                        try
                        {
                            NoInternetDialog.Show(owner);
                        }
                        catch
                        {
                            ShowNoInternetDialog();
                        }
                    }
                    return false;
                }

                if (showRuntimeDialog)
                {
                    ShowRuntimeLicenseDialog(owner, info);
                }
                ForceLogoutAndRestart(info);
                return false;
            }
            catch
            {
                if (showRuntimeDialog)
                {
                    try
                    {
                        NoInternetDialog.Show(owner);
                    }
                    catch
                    {
                        ShowNoInternetDialog();
                    }
                }
                return false;
            }
        }

        private static void ShowRuntimeLicenseDialog(IWin32Window owner, LicenseInfo info)
        {
            var status = info?.Status ?? LicenseStatus.Unknown;

            if (status == LicenseStatus.Expired)
            {
                try
                {
                    LicenseExpiredDialog.Show(owner);
                }
                catch { }
                return;
            }

            if (status == LicenseStatus.WrongDevice)
            {
                try
                {
                    WrongDeviceDialog.Show(owner);
                }
                catch
                {
                }
                return;
            }

            if (status == LicenseStatus.NoInternet)
            {
                try
                {
                    NoInternetDialog.Show(owner);
                }
                catch
                {
                    ShowNoInternetDialog();
                }
                return;
            }

            if (status == LicenseStatus.NoLicense)
            {
                MessageBox.Show(owner, "No active plan found.\nPlease log in and choose a plan.",
                    "No Active Plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (status == LicenseStatus.NotRegistered)
            {
                MessageBox.Show(owner, "Email is not registered.\nPlease sign up first.",
                    "Not Registered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (status == LicenseStatus.NotVerified)
            {
                MessageBox.Show(owner, "Email is not verified.\nPlease verify your email first.",
                    "Not Verified", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(owner, "License validation failed.\nPlease sign in again.",
                "License Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static bool ShowLoginDialog(bool skipAutoCheck = false, LicenseInfo initialInfo = null)
        {
            try
            {
                var h = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
                using var dlg = new LoginDialog();
                dlg.SkipAutoCheck = skipAutoCheck;
                dlg.InitialLicenseInfo = initialInfo;
                dlg.PrefilledEmail = LicenseManager.GetCachedEmail();
                dlg.PrefilledPassword = LicenseManager.GetCachedPassword();

                IWin32Window owner = h != IntPtr.Zero ? (IWin32Window)new Win32Window(h) : null;
                var dr = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();

                return dlg.LicenseAccepted && dr == DialogResult.OK;
            }
            catch
            {
                try
                {
                    using var dlg = new LoginDialog();
                    dlg.SkipAutoCheck = skipAutoCheck;
                    dlg.InitialLicenseInfo = initialInfo;
                    dlg.PrefilledEmail = LicenseManager.GetCachedEmail();
                    dlg.PrefilledPassword = LicenseManager.GetCachedPassword();
                    var dr = dlg.ShowDialog();
                    return dlg.LicenseAccepted && dr == DialogResult.OK;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static bool IsInternetAvailable()
        {
            return ExportSolidPlugin.License.LicenseGateService.IsInternetAvailable();
        }

        private static void ShowNoInternetDialog()
        {
            MessageBox.Show(
                "BIM SOLID - No Internet Connection\n\n" +
                "An active internet connection is required to use BIM SOLID.\n" +
                "Please check your connection and try again.",
                "No Internet",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        public static bool CanExport()
        {
            try
            {
                var valid = Task.Run(async () => await EnsureLicenseValidAsync(owner: null, forceServerCheck: false, showRuntimeDialog: true)).GetAwaiter().GetResult();
                if(!valid) return false;

                _ = Task.Run(async () =>
                {
                    try { await LicenseManager.RecordExportAsync(); } catch { }
                });

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task SilentRefreshLicenseAsync()
        {
            try
            {
                if (!IsInternetAvailable()) return;

                string email = LicenseManager.GetCachedEmail();
                if (string.IsNullOrWhiteSpace(email)) return;

                var info = await LicenseManager.CheckLicenseAsync(email);
                _lastLicenseCheckUtc = DateTime.UtcNow;
                _lastLicenseStatus = info?.Status ?? LicenseStatus.Unknown;
            }
            catch
            {
                // silent refresh should never crash export
            }
        }

        public static bool IsCurrentLicenseValid()
        {
            try
            {
                if (LicenseManager.Current == null) return false;
                return LicenseManager.Current.Status == LicenseStatus.Valid;
            }
            catch
            {
                return false;
            }
        }

        private static void ForceLogoutAndRestart(LicenseInfo initialInfo = null)
        {
            if (_restartInProgress) return;
            _restartInProgress = true;

            try
            {
                try { LicenseManager.ClearCache(deleteSessionFile: true); } catch { }

                _lastLicenseStatus = LicenseStatus.Unknown;
                _lastLicenseCheckUtc = DateTime.MinValue;
                _loginShownThisSession = false;

                try
                {
                    var oldHost = _host;
                    _host = null;
                    oldHost?.Dispose();
                }
                catch
                {
                }

                try
                {
                    var loggedIn = ShowLoginDialog(skipAutoCheck: true, initialInfo: initialInfo);
                    if (loggedIn && LicenseManager.Current?.Status == LicenseStatus.Valid)
                    {
                        _loginShownThisSession = true;
                        try { EXPORTSOLIDUI(); } catch { }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                _restartInProgress = false;
            }
        }

        public static async Task<bool> CanSelectAllWithLicenseCheckAsync(System.Windows.Forms.IWin32Window owner)
        {
            return await EnsureLicenseValidAsync(owner, forceServerCheck: false, showRuntimeDialog: true);
        }

        internal static void WriteLog(string where, Exception ex)
        {
            try
            {
                var folder = @"C:\Temp\BIMSolidPlugin";
                Directory.CreateDirectory(folder);

                var sb = new StringBuilder();
                sb.AppendLine("====================" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("WHERE: " + where);
                if (ex != null)
                {
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);
                }
                File.AppendAllText(Path.Combine(folder, "plugin_log.txt"), sb.ToString());
            }
            catch
            {
            }
        }

        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            private readonly System.IntPtr _h;
            public Win32Window(System.IntPtr h) { _h = h; }
            public System.IntPtr Handle => _h;
        }
    }

    public class LicenseInfo
    {
        public string Email { get; set; }
        public string Username { get; set; }
        public string Plan { get; set; }
        public DateTime EndDate { get; set; }
        public int DaysLeft { get; set; }
        public LicenseStatus Status { get; set; }
        public string ErrorCode { get; set; }
        public string ServerMessage { get; set; }
        public bool CanReset { get; set; }
        public int MaxResets { get; set; }
        public int UsedResets { get; set; }
        public int RemainingResets { get; set; }
        public string ResetReason { get; set; }
        public string PlanLabel
        {
            get
            {
                switch (Plan?.ToLowerInvariant())
                {
                    case "trial": return "Trial";
                    case "free": return "Free";
                    case "monthly": return "Monthly";
                    case "annual": return "Annual";
                    default: return "Unknown";
                }
            }
        }
    }

    internal class StoredSession
    {
        public string Email { get; set; }
        public string Token { get; set; }
    }
}
