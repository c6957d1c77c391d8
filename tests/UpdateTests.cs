/*
 * Tests the update check: UpdateService is pointed at a local server through BIMSOLID_UPDATE_URL
 * and its result is compared for newer, equal and unreachable servers. The update dialog is driven
 * by a DialogWatcher that clicks its buttons. Commands' private once-per-session check is invoked
 * through reflection, with its static flag reset before and after.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExportSolidPlugin;
using ExportSolidPlugin.Palette.Alerts;
using ExportSolidPlugin.Services.Main;
using Xunit;

namespace BIMSolid.Tests
{
    // The update check.
    public sealed class UpdateTests : LicenseTestKit.Isolated
    {
        [Fact]
        public async Task UpdateService_ReportsUpdateOnlyWhenTheServerHasANewerVersion()
        {
            string current = UpdateService.GetCurrentVersion();

            // The server reports version 99.1.0 along with the title and message the result must
            // carry.
            using (var newer = LicenseTestKit.StandIn.Start("UpdateServer", "99.1.0", "--title", "BIM SOLID 99.1", "--message", "Faster exports."))
            {
                Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", newer.BaseUrl + "check_update.php");
                var r = await new UpdateService().CheckForUpdateAsync();

                Assert.True(r.CheckSucceeded, r.ErrorMessage);
                Assert.True(r.UpdateAvailable);
                Assert.Equal(current, r.CurrentVersion);
                Assert.Equal("99.1.0", r.LatestVersion);
                Assert.False(r.Mandatory);
                Assert.Equal("BIM SOLID 99.1", r.Title);
                Assert.Equal("Faster exports.", r.Message);
                // The download link is built from the server's base URL.
                Assert.Equal(newer.BaseUrl + "download/BIMSolidSetup.exe", r.DownloadUrl);
            }

            // A server reporting the current version means no update.
            using (var same = LicenseTestKit.StandIn.Start("UpdateServer", current))
            {
                Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", same.BaseUrl + "check_update.php");
                var r = await new UpdateService().CheckForUpdateAsync();

                Assert.True(r.CheckSucceeded, r.ErrorMessage);
                Assert.False(r.UpdateAvailable);
            }
        }

        [Fact]
        public async Task UpdateService_UnreachableServer_IsAFailedCheck()
        {
            // Nothing is started on the free port, so the request cannot connect and the check
            // fails with a message.
            Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", "http://127.0.0.1:" + LicenseTestKit.FreePort() + "/check_update.php");

            var r = await new UpdateService().CheckForUpdateAsync();

            Assert.False(r.CheckSucceeded);
            Assert.False(r.UpdateAvailable);
            Assert.NotEmpty(r.ErrorMessage);
        }

        [Theory]
        [InlineData("btnDownload", UpdateDialogChoice.Download)]
        [InlineData("btnLater", UpdateDialogChoice.Later)]
        [InlineData(null, UpdateDialogChoice.None)]
        public void UpdateAvailableDialog_ReturnsTheChoice(string button, UpdateDialogChoice expected)
        {
            var result = new UpdateCheckResult { CheckSucceeded = true, UpdateAvailable = true, CurrentVersion = "1.0.0", LatestVersion = "1.1.0" };
            bool clicked = false;
            using var watcher = new LicenseTestKit.DialogWatcher(form =>
            {
                // With no button, the callback returns true at once and the expected choice is
                // None; otherwise it clicks once, and the flag makes later calls return true.
                if (button == null || clicked) return true;
                clicked = true;
                LicenseTestKit.Click(LicenseTestKit.Find<Control>(form, button));
                return false;
            });

            var choice = LicenseTestKit.RunUi(() => Task.FromResult(UpdateAvailableDialog.Show(null, result)));

            Assert.Equal(expected, choice);
        }

        // Commands.CheckForUpdateOnceAsync: "Later" on a mandatory update keeps the palette closed, and the next run asks
        // again; on an optional one it opens, and the next run does not ask.
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void UpdateCheck_Later_KeepsPaletteClosedOnlyForAMandatoryUpdate(bool mandatory, bool expectedKeepOpen)
        {
            // The --mandatory flag decides whether "Later" keeps the palette closed.
            using var server = mandatory
                ? LicenseTestKit.StandIn.Start("UpdateServer", "99.1.0", "--mandatory")
                : LicenseTestKit.StandIn.Start("UpdateServer", "99.1.0");
            Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", server.BaseUrl + "check_update.php");
            // Private static state: the flag set after a check and the method that reads it.
            var updateChecked = typeof(Commands).GetField("_updateChecked", BindingFlags.Static | BindingFlags.NonPublic);
            var checkOnce = typeof(Commands).GetMethod("CheckForUpdateOnceAsync", BindingFlags.Static | BindingFlags.NonPublic);
            // Clearing the flag makes the first invocation run the check.
            updateChecked.SetValue(null, false);

            var shown = new System.Collections.Generic.List<string>();
            using var watcher = new LicenseTestKit.DialogWatcher(form =>
            {
                shown.Add(form.GetType().Name);
                // Other forms are only recorded; "Later" is clicked only on the update dialog.
                if (!(form is UpdateAvailableDialog)) return true;
                LicenseTestKit.Click(LicenseTestKit.Find<Control>(form, "btnLater"));
                return false;
            });

            try
            {
                bool keepOpen = LicenseTestKit.RunUi(() => (Task<bool>)checkOnce.Invoke(null, new object[] { null }));

                Assert.Equal(expectedKeepOpen, keepOpen);
                Assert.Equal(new[] { "UpdateAvailableDialog" }, shown);
                Assert.True(Commands.LastUpdateResult.UpdateAvailable);
                Assert.Equal(mandatory, Commands.LastUpdateResult.Mandatory);

                // The flag is not reset here, so this run shows whether the second call asks
                // again.
                keepOpen = LicenseTestKit.RunUi(() => (Task<bool>)checkOnce.Invoke(null, new object[] { null }));   // BIMSOLID run again

                Assert.Equal(expectedKeepOpen, keepOpen);
                Assert.Equal(mandatory ? 2 : 1, shown.Count);
            }
            finally
            {
                // Reset in finally so later tests start with no check recorded.
                updateChecked.SetValue(null, false);
            }
        }
    }
}
