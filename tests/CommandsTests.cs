/*
 * Checks that loading the plug-in and running BIMSOLID from the ribbon shows a sign-in dialog, and
 * that the command with no drawing open only raises an alert.
 */
using System.Threading.Tasks;
using ExportSolidPlugin;
using Xunit;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BIMSolid.Tests
{
    // Load and BIMSOLID without a drawing.
    public sealed class CommandsTests : LicenseTestKit.Isolated
    {
        [Fact]
        public void Initialize_ThenRibbonButton_RunsBimsolid_WhichOpensSignIn()
        {
            var app = new Commands();
            app.Initialize();
            using var doc = LicenseTestKit.OpenSampleDrawing();
            using var watcher = new LicenseTestKit.DialogWatcher();

            // The ribbon handler runs through RunUi; the watcher must then hold exactly one
            // dialog, a LoginDialog, since Assert.Single fails on none or several.
            LicenseTestKit.RunUi(() => { new RibbonCommandHandler("BIMSOLID").Execute(null); return Task.FromResult(0); });
            app.Terminate();

            Assert.StartsWith("LoginDialog|", Assert.Single(watcher.Seen));
        }

        [Fact]
        public void Bimsolid_WithNoDrawing_AlertsNoActiveDrawing()
        {
            // Closes drawings one by one until none is active.
            while (AcCore.DocumentManager.MdiActiveDocument != null)
                AcCore.DocumentManager.MdiActiveDocument.CloseAndDiscard();
            using var watcher = new LicenseTestKit.DialogWatcher();

            Commands.EXPORTSOLIDUI();

            Assert.Equal("No active drawing.", AcCore.LastAlertMessage);
            Assert.Empty(watcher.Seen);
        }
    }
}
