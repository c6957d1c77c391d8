/*
 * Drives the installer end to end through its own window and checks the files and the uninstall
 * registration it leaves behind. Each test calls Run, which loads InstallerUser into a fresh
 * application domain. There a Windows Forms timer reads each new installer screen, records it as
 * text and clicks the next named button while the installer's Main runs. The constructor clears
 * the registration key before a test, and Dispose deletes the temporary folder and puts back the
 * key's saved values, so tests share no registry or file state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BIMSolidInstaller;
using Microsoft.Win32;
using Xunit;

namespace BIMSolid.Tests
{
    /// <summary>
    /// The installer's jobs, run as a user runs them: its Main starts the window and the buttons are clicked in turn.
    /// The bundle goes to a temporary folder (Program.InstallDirectory); the machine-wide registry key is saved first
    /// and put back after.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Uninstall registration the tests read and write. The constructor deletes it so each test
        /// starts with no registered version.
        /// </summary>
        private const string RegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BIMSolidCivil3D2027";
        /// <summary>
        /// Screen texts as InstallerUser.Run renders them: title, message, then the buttons in
        /// brackets. Several tests share them as the first and last screens of a plain install.
        /// </summary>
        private const string Ready = "Ready to install: Ready to install. [Install Cancel]";
        private const string Done = "Completed: Installation completed successfully. [Finish]";

        /// <summary>
        /// Unique per test instance, so runs never share a folder. Everything the installer writes
        /// lands under it, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "BIMSolidInstallerTests", Guid.NewGuid().ToString("N"));
        private readonly string _bundle;
        /// <summary>
        /// Value name mapped to value and kind, as found before the test. It is null when no key
        /// existed, and Dispose then leaves no key behind.
        /// </summary>
        private readonly Dictionary<string, Tuple<object, RegistryValueKind>>? _savedKey;

        public InstallerTests()
        {
            _bundle = Path.Combine(_root, "ApplicationPlugins", "BIMSolid.bundle");
            // The 64-bit view is named explicitly, so the same key is read and deleted whatever
            // the test process's bitness.
            using var hklm = Hklm();
            using (var key = hklm.OpenSubKey(RegistrySubKey))
                _savedKey = key?.GetValueNames().ToDictionary(n => n, n => Tuple.Create(key.GetValue(n), key.GetValueKind(n)));
            // Deleted after the snapshot, so the test starts as on a machine with nothing
            // registered; false makes a missing key no error.
            hklm.DeleteSubKeyTree(RegistrySubKey, false);
        }

        public void Dispose()
        {
            // Folder deletion errors, such as a locked file, are ignored so that the registry
            // restore below still runs.
            try { Directory.Delete(_root, true); } catch { }
            using var hklm = Hklm();
            // Clears whatever the test registered before the saved values are written back, so
            // values the test added do not survive beside the restored ones.
            hklm.DeleteSubKeyTree(RegistrySubKey, false);
            if (_savedKey == null) return;
            using var key = hklm.CreateSubKey(RegistrySubKey);
            // Each value is written back with its saved kind, so a DWORD stays a DWORD rather than
            // becoming a string.
            foreach (var value in _savedKey) key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
        }

        [Fact]
        public void FreshInstall_PutsTheBundleInPlaceAndRegistersIt()
        {
            // No arguments makes a plain start. Two clicks answer the two expected screens:
            // Install, then Finish.
            Assert.Equal(new[] { Ready, Done }, Run(new string[0], "Install", "Finish"));

            var windows = Path.Combine(_bundle, "Contents", "Windows");
            Assert.Contains("AppVersion=\"1.0.0\"", File.ReadAllText(Path.Combine(_bundle, "PackageContents.xml")));
            Assert.True(File.Exists(Path.Combine(windows, "ExportSolidPlugin.dll")));
            Assert.True(File.Exists(Path.Combine(windows, "System.Text.Json.dll")));
            // Checks the bundle layout file by file: the plugin and its JSON library are present,
            // one named executable must not be copied, and a copy of the setup program is kept
            // under Contents\Installer.
            Assert.False(File.Exists(Path.Combine(windows, "Civil3DHost.exe")));
            Assert.True(File.Exists(Path.Combine(_bundle, "Contents", "Installer", "BIMSolid_Setup_1.0.0_Civil3D2027.exe")));
            Assert.Equal("1.0.0", RegisteredValue("DisplayVersion"));
            // InstallLocation must equal the test's bundle path, showing the installer used
            // Program.InstallDirectory.
            Assert.Equal(_bundle, RegisteredValue("InstallLocation"));
        }

        [Fact]
        public void NextStart_OffersRepairAndUninstall_AndRepairRestoresTheBundle()
        {
            // The first run installs. Deleting the plugin file then leaves the bundle incomplete,
            // so Repair has something to restore.
            Run(new string[0], "Install", "Finish");
            var plugin = Path.Combine(_bundle, "Contents", "Windows", "ExportSolidPlugin.dll");
            File.Delete(plugin);

            Assert.Equal(new[]
            {
                "BIM SOLID is already installed: Version 1.0.0 is ready to use. [Repair Uninstall Cancel]",
                "Completed: BIM SOLID was repaired successfully. [Finish]"
            }, Run(new string[0], "Repair", "Finish"));

            Assert.True(File.Exists(plugin));
            Assert.Equal("1.0.0", RegisteredValue("DisplayVersion"));
        }

        [Fact]
        public void OlderRegisteredVersion_IsUpgraded()
        {
            // An older install is set up by hand, with no installer run: a bundle folder holding a
            // stray file, plus a registration at 0.9.0.
            Directory.CreateDirectory(_bundle);
            File.WriteAllText(Path.Combine(_bundle, "old.txt"), "0.9");
            Register("0.9.0");

            Assert.Equal(new[] { "Update available: Update BIM SOLID from version 0.9.0 to version 1.0.0. [Update Cancel]", Done },
                Run(new string[0], "Update", "Finish"));

            // The stray file is gone, so an update replaces the whole bundle folder rather than
            // copying over it.
            Assert.False(File.Exists(Path.Combine(_bundle, "old.txt")));
            Assert.True(File.Exists(Path.Combine(_bundle, "Contents", "Windows", "ExportSolidPlugin.dll")));
            Assert.Equal("1.0.0", RegisteredValue("DisplayVersion"));
        }

        [Fact]
        public void NewerRegisteredVersion_IsNotReplaced()
        {
            // Only a registration at 2.0.0 exists and no folder, so the single expected screen
            // offers just Close.
            Register("2.0.0");

            Assert.Equal(new[] { "A newer version is installed: Version 2.0.0 is already installed. This installer will not replace it. [Close]" },
                Run(new string[0], "Close"));

            // Nothing was written, and the newer registration is left as it was.
            Assert.False(Directory.Exists(_bundle));
            Assert.Equal("2.0.0", RegisteredValue("DisplayVersion"));
        }

        [Fact]
        public void UninstallSwitch_RemovesBundleAndRegistration()
        {
            Run(new string[0], "Install", "Finish");

            // The /uninstall switch opens the removal screen directly, not the Repair and
            // Uninstall choice that a normal start shows.
            Assert.Equal(new[]
            {
                "Remove BIM SOLID: BIM SOLID is ready to be removed. [Uninstall Cancel]",
                "Completed: BIM SOLID was removed successfully. [Finish]"
            }, Run(new[] { "/uninstall" }, "Uninstall", "Finish"));

            Assert.False(Directory.Exists(_bundle));
            Assert.Null(RegisteredValue("DisplayVersion"));
        }

        [Fact]
        public void RunningCivil3D_RefusesToInstall()
        {
            Directory.CreateDirectory(_root);
            // A copy of /bin/sleep named acad runs for 60 seconds, so a process by that name is
            // alive throughout the installer run.
            var acad = Path.Combine(_root, "acad");
            File.Copy("/bin/sleep", acad);
            string[] screens;
            using (var civil3D = Process.Start(new ProcessStartInfo(acad, "60") { UseShellExecute = false })!)
            {
                // The kill sits in finally, so the sleeping process never outlives a failing Run.
                try { screens = Run(new string[0], "Install", "Close"); }
                finally { civil3D.Kill(); civil3D.WaitForExit(); }
            }

            // Two screens: Ready, then the refusal after the Install click. Close ends the run, so
            // nothing gets installed or registered.
            Assert.Equal(new[] { Ready, "Unable to continue: Close Autodesk Civil 3D, then return and try again. [Close Back]" }, screens);
            Assert.False(Directory.Exists(_bundle));
            Assert.Null(RegisteredValue("DisplayVersion"));
        }

        /// <summary>
        /// Starts the installer's Main in an application domain of its own (where it is the entry assembly, as when a
        /// user starts it), clicks the named buttons in turn and returns each screen shown: "title: message [buttons]".
        /// </summary>
        private string[] Run(string[] args, params string[] clicks)
        {
            // A new domain per call keeps statics such as Program.InstallDirectory, and the
            // Windows Forms state of one run, out of the next. It copies the current setup so
            // assemblies resolve the same way.
            var domain = AppDomain.CreateDomain("BIMSolidInstaller", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // InstallerUser derives from MarshalByRefObject, so this returns a proxy and
                // user.Run executes inside the new domain. The arguments and the returned array
                // are copied across the boundary.
                var user = (InstallerUser)domain.CreateInstanceAndUnwrap(typeof(InstallerUser).Assembly.FullName, typeof(InstallerUser).FullName);
                return user.Run(_bundle, args, clicks);
            }
            finally
            {
                // Unloading in finally frees the domain and the installer loaded into it even when
                // Run throws.
                AppDomain.Unload(domain);
            }
        }

        public sealed class InstallerUser : MarshalByRefObject
        {
            public string[] Run(string installDirectory, string[] args, string[] clicks)
            {
                // Set before Main starts, so the installer writes into the test's bundle path.
                Program.InstallDirectory = installDirectory;
                var screens = new List<string>();
                var watch = Stopwatch.StartNew();
                // A Windows Forms timer ticks on this thread only while Main's message loop pumps,
                // so the callback runs between the installer's own UI events.
                using var timer = new Timer { Interval = 50 };
                timer.Tick += (_, _) =>
                {
                    var form = Application.OpenForms.OfType<InstallerForm>().FirstOrDefault();
                    if (form == null) return;
                    var buttons = All<Button>(form).ToList();
                    var labels = All<Label>(form).Select(l => l.Text).ToList();
                    // Labels come in depth-first control order, and the third and fourth serve as
                    // title and message. This gives, for example, "Ready to install: Ready to
                    // install. [Install Cancel]".
                    var screen = $"{labels[2]}: {labels[3]} [{string.Join(" ", buttons.Select(b => b.Text))}]";
                    // After 30 seconds the form is closed, so a run that never reaches an expected
                    // screen ends instead of hanging.
                    if (watch.Elapsed > TimeSpan.FromSeconds(30)) form.Close();
                    // A screen stays unchanged over many 50 ms ticks and must be recorded and
                    // clicked once. So a screen with no buttons, or one equal to the last
                    // recorded, is skipped.
                    if (buttons.Count == 0 || screen == screens.LastOrDefault()) return;
                    screens.Add(screen);
                    // The n-th recorded screen gets the n-th click: with Install, Finish the
                    // second screen presses Finish. When clicks run out or no button has that
                    // text, the form is closed, which ends Main.
                    var button = buttons.FirstOrDefault(b => b.Text == clicks.ElementAtOrDefault(screens.Count - 1));
                    if (button != null) button.PerformClick();
                    else form.Close();
                };
                timer.Start();
                // Blocks until the installer's Main returns, while the timer does all the
                // clicking. Run by name in this domain, it becomes the entry assembly.
                AppDomain.CurrentDomain.ExecuteAssemblyByName(typeof(Program).Assembly.FullName, args);
                return screens.ToArray();
            }

            /// <summary>
            /// Yields every descendant of type T, each before its own children, following the
            /// form's control tree.
            /// </summary>
            private static IEnumerable<T> All<T>(Control parent) where T : Control
                => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));
        }

        /// <summary>
        /// Opens HKLM in the 64-bit view. Each caller disposes it.
        /// </summary>
        private static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        /// <summary>
        /// Writes only DisplayVersion, which is all the tests need to set up an existing install at
        /// a given version.
        /// </summary>
        private static void Register(string version)
        {
            using var hklm = Hklm();
            using var key = hklm.CreateSubKey(RegistrySubKey);
            key.SetValue("DisplayVersion", version);
        }

        /// <summary>
        /// Returns null when either the key or the value is absent, which the uninstall and refusal
        /// tests assert.
        /// </summary>
        private static string? RegisteredValue(string name)
        {
            using var hklm = Hklm();
            using var key = hklm.OpenSubKey(RegistrySubKey);
            return key?.GetValue(name)?.ToString();
        }
    }
}
