/*
 * A WinForms setup window that installs, repairs, updates or removes a plug-in bundle stored as an
 * embedded zip resource. Once the form is shown, RefreshState reads the installed version from a
 * 64-bit uninstall registry key, or from a PackageContents.xml fallback, and uses that with the
 * /uninstall and /repair switches to pick an InstallerMode. SetMode then rewrites the title,
 * message, progress bar and footer buttons for that mode. Button handlers refuse while an acad
 * process runs, may hand off to a relaunched copy, then run InstallPayload or RemoveProduct on a
 * worker thread and report Completed or Error through SetMode. InstallPayload stages files in a
 * per-run temp folder and swaps directories with a backup, so a failure rolls back.
 */
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BIMSolidInstaller;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Layout size in unscaled units. S converts both to pixels, so at 96 DPI the client area is
    /// 532 by 427 (760 and 610 times 0.7).
    /// </summary>
    private const int LogicalClientWidth = 760;
    private const int LogicalClientHeight = 610;
    private const string AppProductName = "BIM SOLID";
    private const string AppProductVersion = "1.0.0";
    /// <summary>
    /// Uninstall key in the 64-bit HKLM view, shared by ReadInstalledVersion,
    /// WriteUninstallRegistration and RemoveProduct. Its DisplayVersion value drives the mode
    /// choice.
    /// </summary>
    private const string RegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BIMSolidCivil3D2027";
    /// <summary>
    /// File name used to build the DisplayIcon and UninstallString paths under Contents\Installer.
    /// </summary>
    private const string InstalledSetupName = "BIMSolid_Setup_1.0.0_Civil3D2027.exe";

    private static readonly Color Background = Color.FromArgb(8, 8, 12);
    private static readonly Color HeaderBackground = Color.FromArgb(18, 18, 26);
    private static readonly Color PanelBackground = Color.FromArgb(27, 27, 36);
    private static readonly Color Gold = Color.FromArgb(226, 164, 28);
    private static readonly Color GoldHover = Color.FromArgb(246, 181, 35);
    private static readonly Color Muted = Color.FromArgb(174, 177, 190);
    private static readonly Color Border = Color.FromArgb(70, 70, 84);

    /// <summary>
    /// Scale is max(1, DpiX/96) times 0.7, so 96 DPI gives 0.7 and 144 DPI gives 1.05. Every size
    /// and font passes through it because AutoScaleMode is None.
    /// </summary>
    private readonly float _uiScale = GetSystemScale() * 0.7f;
    private readonly Label _titleLabel = new();
    private readonly Label _messageLabel = new();
    private readonly ProgressBar _progress = new();
    private readonly FlowLayoutPanel _buttons = new();
    /// <summary>
    /// Raw command-line switches, checked again on every RefreshState so /uninstall and /repair
    /// take precedence over the registry state.
    /// </summary>
    private readonly string[] _arguments;
    /// <summary>
    /// Set by a case-insensitive /temporary switch and read only by ScheduleTemporaryCleanup when
    /// the form closes.
    /// </summary>
    private readonly bool _temporaryRun;
    /// <summary>
    /// Last mode passed to SetMode. InstallAsync reads it before switching to Working, to choose
    /// between the Updating and Installing text.
    /// </summary>
    private InstallerMode _mode;
    /// <summary>
    /// Version string from ReadInstalledVersion, or null when nothing is found. The Upgrade and
    /// NewerInstalled messages quote it.
    /// </summary>
    private string? _installedVersion;

    public InstallerForm(string[] args)
    {
        _arguments = args;
        _temporaryRun = args.Any(a => a.Equals("/temporary", StringComparison.OrdinalIgnoreCase));

        InitializeWindow();
        BuildInterface();

        // State is chosen on Shown rather than in the constructor. The Error mode's Back button
        // calls the same method to evaluate it again.
        Shown += (_, _) => RefreshState();
        // Cleanup is tied to FormClosed, so it runs however the window closes, including after a
        // hand-off to a relaunched copy.
        FormClosed += (_, _) => ScheduleTemporaryCleanup();
    }

    /// <summary>
    /// Only the delay-until-reboot bit is declared. Combined with a null destination in MoveFileEx,
    /// it queues deletion of the path at the next restart.
    /// </summary>
    [Flags]
    private enum MoveFileFlags : uint
    {
        DelayUntilReboot = 0x00000004
    }

    /// <summary>
    /// ScheduleTemporaryCleanup ignores the Boolean result, so a refused request has no visible
    /// effect.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(
        string existingFileName,
        string? newFileName,
        MoveFileFlags flags);

    private void InitializeWindow()
    {
        Text = "BIM SOLID Setup — Civil 3D 2027";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        // Automatic scaling is off. Sizes come only from S and UiFont, so nothing is scaled twice.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(LogicalClientWidth), S(LogicalClientHeight));
        BackColor = Background;
        ForeColor = Color.White;
        Font = UiFont(10f);
        // LoadApplicationIcon returns null if the icon cannot be extracted.
        Icon = LoadApplicationIcon();
    }

    /// <summary>
    /// Reads the horizontal DPI of the screen device context (window handle zero). Ratios below 1
    /// are clamped to 1, and any failure also gives 1.
    /// </summary>
    private static float GetSystemScale()
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return Math.Max(1f, graphics.DpiX / 96f);
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// Converts logical units to pixels, rounded to the nearest integer. For example, S(132) is 92
    /// at scale 0.7.
    /// </summary>
    private int S(int value) => (int)Math.Round(value * _uiScale);

    /// <summary>
    /// Converts points to pixels (times 96/72, which is 1.3333) and then applies the UI scale.
    /// Using GraphicsUnit.Pixel means Windows does not scale the font again. For example, 10 pt at
    /// 96 DPI becomes about 9.33 px.
    /// </summary>
    private Font UiFont(float points, FontStyle style = FontStyle.Regular)
        => new("Segoe UI", points * 1.3333334f * _uiScale, style, GraphicsUnit.Pixel);

    /// <summary>
    /// Three stacked rows sized as percentages of the client height: header 24, body 63 and footer
    /// 13, which add up to 100.
    /// </summary>
    private void BuildInterface()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Background,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 24f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 63f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 13f));

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildBody(), 0, 1);
        root.Controls.Add(BuildFooter(), 0, 2);
        Controls.Add(root);
    }

    private Control BuildHeader()
    {
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(S(34), S(22), S(34), S(18)),
            Margin = Padding.Empty
        };
        // The logo gets 16 percent of the header width and the product text the rest.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 84f));

        // LoadImageResource throws if no resource name ends with logo.png, so building the header,
        // and with it the form, would fail.
        var logo = new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = LoadImageResource("logo.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, S(18), 0)
        };

        var textPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        textPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
        textPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
        textPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = AppProductName,
            ForeColor = Gold,
            Font = UiFont(30f, FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft,
            AutoEllipsis = true,
            Margin = Padding.Empty
        }, 0, 0);
        textPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Civil 3D 2027 Plug-in Installer  |  Version " + AppProductVersion,
            ForeColor = Muted,
            Font = UiFont(12.5f),
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true,
            Margin = Padding.Empty
        }, 0, 1);

        header.Controls.Add(logo, 0, 0);
        header.Controls.Add(textPanel, 1, 0);
        return header;
    }

    private Control BuildBody()
    {
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Background,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(S(42), S(30), S(42), S(16)),
            Margin = Padding.Empty
        };
        // Body rows: title 18 percent, message card 70, progress bar 6 and caption 6.
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 18f));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 70f));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 6f));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 6f));

        // The title, message and progress controls are fields so that SetMode can rewrite them for
        // each mode.
        _titleLabel.Dock = DockStyle.Fill;
        _titleLabel.ForeColor = Color.White;
        _titleLabel.Font = UiFont(23f, FontStyle.Bold);
        _titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _titleLabel.AutoEllipsis = true;
        _titleLabel.Margin = Padding.Empty;

        var card = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = PanelBackground,
            BorderColor = Border,
            CornerRadius = S(12),
            Padding = new Padding(S(26)),
            Margin = new Padding(0, S(2), 0, S(16))
        };
        _messageLabel.Dock = DockStyle.Fill;
        _messageLabel.ForeColor = Color.FromArgb(224, 225, 231);
        _messageLabel.Font = UiFont(13f);
        _messageLabel.TextAlign = ContentAlignment.MiddleLeft;
        _messageLabel.AutoEllipsis = true;
        card.Controls.Add(_messageLabel);

        // These are only initial values; SetMode resets the style and value and decides visibility
        // on every mode change.
        _progress.Dock = DockStyle.Fill;
        _progress.Style = ProgressBarStyle.Blocks;
        _progress.Minimum = 0;
        _progress.Maximum = 100;
        _progress.Value = 0;
        _progress.Margin = new Padding(0, S(8), 0, 0);

        body.Controls.Add(_titleLabel, 0, 0);
        body.Controls.Add(card, 0, 1);
        body.Controls.Add(_progress, 0, 2);
        body.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "BIM SOLID  •  Civil 3D 2027",
            ForeColor = Color.FromArgb(105, 106, 118),
            TextAlign = ContentAlignment.BottomLeft,
            Font = UiFont(8.5f),
            Margin = Padding.Empty
        }, 0, 3);
        return body;
    }

    private Control BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            Padding = new Padding(S(24), S(17), S(24), S(17)),
            Margin = Padding.Empty
        };

        // Right-to-left flow puts the first added button at the right edge, so SetMode adds the
        // primary action first and secondary buttons further left. Turning off wrapping keeps all
        // buttons on one row.
        _buttons.Dock = DockStyle.Fill;
        _buttons.FlowDirection = FlowDirection.RightToLeft;
        _buttons.WrapContents = false;
        _buttons.Margin = Padding.Empty;
        _buttons.Padding = Padding.Empty;
        footer.Controls.Add(_buttons);
        return footer;
    }

    private void RefreshState()
    {
        // Read even for switch-driven modes, so the Upgrade and NewerInstalled text can quote it.
        _installedVersion = ReadInstalledVersion();
        if (_arguments.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            SetMode(InstallerMode.RemoveReady);
            return;
        }

        if (_arguments.Any(a => a.Equals("/repair", StringComparison.OrdinalIgnoreCase)))
        {
            SetMode(InstallerMode.SameVersion);
            return;
        }

        if (string.IsNullOrWhiteSpace(_installedVersion))
        {
            SetMode(InstallerMode.Fresh);
            return;
        }

        // Version comparison covers all four components, and an undefined build counts as -1. An
        // installed "1.0" is therefore not equal to 1.0.0, sorts below it, and leads to Upgrade.
        var setupVersion = Version.Parse(AppProductVersion);
        var existing = ParseVersion(_installedVersion);
        if (existing == setupVersion)
            SetMode(InstallerMode.SameVersion);
        else if (existing < setupVersion)
            SetMode(InstallerMode.Upgrade);
        else
            SetMode(InstallerMode.NewerInstalled);
    }

    /// <summary>
    /// Records the mode, removes all footer buttons, resets the progress bar, then sets texts and
    /// buttons per case. An overrideMessage replaces only the body text, never the title.
    /// </summary>
    private void SetMode(InstallerMode mode, string? overrideMessage = null)
    {
        _mode = mode;
        _buttons.Controls.Clear();
        _progress.Style = ProgressBarStyle.Blocks;
        _progress.Value = 0;
        _progress.Enabled = true;
        // The bar is visible only while Working (marquee) or Completed (full); every other mode
        // hides it.
        _progress.Visible = mode is InstallerMode.Working or InstallerMode.Completed;

        switch (mode)
        {
            case InstallerMode.Fresh:
                _titleLabel.Text = "Ready to install";
                _messageLabel.Text = overrideMessage ?? "Ready to install.";
                // The async handlers run on the UI thread up to their first await, so
                // EnsureCivil3DClosed and SetMode(Working) take effect before control returns to
                // the message loop.
                AddButton("Install", true, async (_, _) => await InstallAsync());
                AddButton("Cancel", false, (_, _) => Close());
                break;

            case InstallerMode.SameVersion:
                _titleLabel.Text = "BIM SOLID is already installed";
                _messageLabel.Text = overrideMessage ?? "Version 1.0.0 is ready to use.";
                AddButton("Repair", true, async (_, _) => await RepairAsync());
                AddButton("Uninstall", false, async (_, _) => await UninstallAsync());
                AddButton("Cancel", false, (_, _) => Close());
                break;

            case InstallerMode.Upgrade:
                _titleLabel.Text = "Update available";
                _messageLabel.Text = overrideMessage ?? $"Update BIM SOLID from version {_installedVersion} to version {AppProductVersion}.";
                AddButton("Update", true, async (_, _) => await InstallAsync());
                AddButton("Cancel", false, (_, _) => Close());
                break;

            case InstallerMode.NewerInstalled:
                _titleLabel.Text = "A newer version is installed";
                _messageLabel.Text = overrideMessage ?? "Version " + _installedVersion + " is already installed. This installer will not replace it.";
                AddButton("Close", true, (_, _) => Close());
                break;

            case InstallerMode.RemoveReady:
                _titleLabel.Text = "Remove BIM SOLID";
                _messageLabel.Text = overrideMessage ?? "BIM SOLID is ready to be removed.";
                AddButton("Uninstall", true, async (_, _) => await UninstallAsync());
                AddButton("Cancel", false, (_, _) => Close());
                break;

            // No buttons are added here, so the footer offers no way to start another operation or
            // close while work runs.
            case InstallerMode.Working:
                _titleLabel.Text = "Please wait";
                _messageLabel.Text = overrideMessage ?? "Applying the requested changes…";
                _progress.Style = ProgressBarStyle.Marquee;
                _progress.MarqueeAnimationSpeed = 22;
                break;

            case InstallerMode.Completed:
                _titleLabel.Text = "Completed";
                _messageLabel.Text = overrideMessage ?? "The operation completed successfully.";
                _progress.Style = ProgressBarStyle.Blocks;
                _progress.Value = 100;
                AddButton("Finish", true, (_, _) => Close());
                break;

            case InstallerMode.Error:
                _titleLabel.Text = "Unable to continue";
                _messageLabel.Text = overrideMessage ?? "The operation could not be completed.";
                AddButton("Close", true, (_, _) => Close());
                // Back re-runs RefreshState, which re-reads the registry, so the mode reflects
                // whatever state the failed step left behind.
                AddButton("Back", false, (_, _) => RefreshState());
                break;
        }
    }

    /// <summary>
    /// Each mode except Working adds exactly one primary button. It gets the gold style and becomes
    /// AcceptButton, so Enter triggers it.
    /// </summary>
    private void AddButton(string text, bool primary, EventHandler handler)
    {
        var button = new Button
        {
            Text = text,
            Width = S(132),
            Height = S(46),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Gold : PanelBackground,
            ForeColor = primary ? Color.FromArgb(18, 14, 5) : Color.White,
            Font = UiFont(11f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(S(10), 0, 0, 0),
            TabStop = true
        };
        button.FlatAppearance.BorderColor = primary ? Gold : Border;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = primary ? GoldHover : Color.FromArgb(39, 39, 50);
        button.Click += handler;
        _buttons.Controls.Add(button);
        if (primary)
            AcceptButton = button;
    }

    /// <summary>
    /// Order: refuse while acad runs, possibly hand off to a relaunched copy, then show Working and
    /// run the file work off the UI thread. Exceptions are logged and shown as the Error mode.
    /// </summary>
    private async Task InstallAsync()
    {
        if (!EnsureCivil3DClosed()) return;
        // InstallPayload moves the install directory. When Program reports that this instance runs
        // from there and a relaunch succeeds, this window closes. The relaunch gets /repair, so
        // the new window opens in SameVersion mode.
        if (Program.IsRunningFromInstallDirectory() && Program.RelaunchFromTemporaryCopy("/repair"))
        {
            Close();
            return;
        }

        // The message is chosen while _mode still holds the previous mode, before SetMode
        // overwrites it with Working, so an Upgrade still reads as Upgrade here.
        SetMode(InstallerMode.Working, _mode == InstallerMode.Upgrade ? "Updating BIM SOLID…" : "Installing BIM SOLID…");
        try
        {
            // Task.Run keeps the window responsive. The await resumes on the UI thread, so the
            // following SetMode calls update controls from the thread that owns them.
            await Task.Run(InstallPayload);
            SetMode(InstallerMode.Completed, _mode == InstallerMode.Upgrade ? "Installation completed successfully." : "Installation completed successfully.");
        }
        catch (Exception exception)
        {
            Log(exception);
            SetMode(InstallerMode.Error, "BIM SOLID could not be installed. No existing installation was changed.");
        }
    }

    private async Task RepairAsync()
    {
        if (!EnsureCivil3DClosed()) return;
        if (Program.IsRunningFromInstallDirectory() && Program.RelaunchFromTemporaryCopy("/repair"))
        {
            Close();
            return;
        }

        SetMode(InstallerMode.Working, "Repairing BIM SOLID…");
        try
        {
            await Task.Run(InstallPayload);
            SetMode(InstallerMode.Completed, "BIM SOLID was repaired successfully.");
        }
        catch (Exception exception)
        {
            Log(exception);
            SetMode(InstallerMode.Error, "BIM SOLID could not be repaired. Try running the installer again.");
        }
    }

    private async Task UninstallAsync()
    {
        if (!EnsureCivil3DClosed()) return;
        // Same hand-off as for install, but /uninstall makes the relaunched copy open in
        // RemoveReady mode.
        if (Program.IsRunningFromInstallDirectory() && Program.RelaunchFromTemporaryCopy("/uninstall"))
        {
            Close();
            return;
        }

        SetMode(InstallerMode.Working, "Removing BIM SOLID…");
        try
        {
            // RemoveProduct deletes the directory before the registry key. If deletion throws, the
            // key stays and the product still shows as installed.
            await Task.Run(RemoveProduct);
            SetMode(InstallerMode.Completed, "BIM SOLID was removed successfully.");
        }
        catch (Exception exception)
        {
            Log(exception);
            SetMode(InstallerMode.Error, "BIM SOLID could not be removed. Close Civil 3D and try again.");
        }
    }

    /// <summary>
    /// Looks only for processes named acad. Any running instance switches to Error with an
    /// explanation, and that mode's Back button returns to the current state.
    /// </summary>
    private bool EnsureCivil3DClosed()
    {
        if (Process.GetProcessesByName("acad").Length == 0)
            return true;

        SetMode(InstallerMode.Error, "Close Autodesk Civil 3D, then return and try again.");
        return false;
    }

    /// <summary>
    /// Extracts the zip to a unique temp stage, validates it, moves any existing install aside,
    /// moves the stage into place, copies the installer, registers it and drops the backup. The two
    /// flags record how far the swap got, so the catch undoes only the steps that happened.
    /// </summary>
    private void InstallPayload()
    {
        // A fresh GUID folder per run (N format, 32 hex digits) keeps separate runs apart, and the
        // finally block deletes it.
        var temp = Path.Combine(Path.GetTempPath(), "BIMSolidSetup", Guid.NewGuid().ToString("N"));
        var stage = Path.Combine(temp, "stage");
        var staged = Path.Combine(stage, "BIMSolid.bundle");
        var backup = Path.Combine(temp, "backup.bundle");
        var backupMoved = false;
        var stagedMoved = false;

        try
        {
            Directory.CreateDirectory(stage);
            // The archive must hold a top-level BIMSolid.bundle folder. Extraction targets a
            // brand-new folder, so no existing files are in the way.
            using (var payload = GetResourceStream("payload.zip"))
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                archive.ExtractToDirectory(stage);
            }

            // Validation runs before the existing install is touched, so a bad payload throws with
            // nothing moved.
            ValidatePayload(staged);
            // Creates the parent folder so the following Directory.Move calls have somewhere to
            // land.
            Directory.CreateDirectory(Path.GetDirectoryName(Program.InstallDirectory)!);
            if (Directory.Exists(Program.InstallDirectory))
            {
                Directory.Move(Program.InstallDirectory, backup);
                backupMoved = true;
            }
            Directory.Move(staged, Program.InstallDirectory);
            stagedMoved = true;
            var installedSetup = Path.Combine(Program.InstallDirectory, "Contents", "Installer", InstalledSetupName);
            var installerDirectory = Path.Combine(Program.InstallDirectory, "Contents", "Installer");
            Directory.CreateDirectory(installerDirectory);
            // Path of the entry assembly. It can be empty, for example in a single-file publish,
            // and the next check turns that into an exception and a rollback.
            var currentInstaller = Assembly.GetEntryAssembly()!.Location;
            if (string.IsNullOrWhiteSpace(currentInstaller))
                throw new InvalidOperationException("Installer path is unavailable.");
            var sourceDirectory = Path.GetDirectoryName(currentInstaller)!;
            var sourceName = Path.GetFileNameWithoutExtension(currentInstaller)!;
            // Copies every sibling file sharing the running installer's base name, for example
            // Setup.exe, Setup.dll and Setup.runtimeconfig.json, overwriting any earlier copies.
            foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, sourceName + ".*"))
            {
                var targetFile = Path.Combine(installerDirectory, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, targetFile, true);
            }
            WriteUninstallRegistration(installedSetup);
            // The backup is deleted only after registration succeeds; until then the catch can
            // still put it back.
            if (backupMoved && Directory.Exists(backup)) Directory.Delete(backup, true);
        }
        catch
        {
            // Rollback removes the half-placed new bundle, then moves the backup back. A rollback
            // failure is only logged, and the original exception is rethrown to the caller.
            try
            {
                if (stagedMoved && Directory.Exists(Program.InstallDirectory))
                    Directory.Delete(Program.InstallDirectory, true);
                if (backupMoved && Directory.Exists(backup))
                    Directory.Move(backup, Program.InstallDirectory);
            }
            catch (Exception rollbackException)
            {
                Log(rollbackException);
            }
            throw;
        }
        finally
        {
            TryDeleteDirectory(temp);
        }
    }

    /// <summary>
    /// Requires PackageContents.xml at the bundle root and the plug-in DLL under Contents\Windows.
    /// If either is missing it throws InvalidDataException, which InstallPayload turns into a
    /// rollback.
    /// </summary>
    private static void ValidatePayload(string bundlePath)
    {
        var package = Path.Combine(bundlePath, "PackageContents.xml");
        var assembly = Path.Combine(bundlePath, "Contents", "Windows", "ExportSolidPlugin.dll");
        if (!File.Exists(package) || !File.Exists(assembly))
            throw new InvalidDataException("The installation package is incomplete.");
    }

    /// <summary>
    /// Writes to the 64-bit HKLM view whatever the process bitness, which needs administrative
    /// rights. CreateSubKey opens the key if it already exists, so a repair overwrites the same
    /// values.
    /// </summary>
    private static void WriteUninstallRegistration(string installedSetup)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.CreateSubKey(RegistrySubKey, true);
        key!.SetValue("DisplayName", AppProductName);
        key.SetValue("Comments", "Civil 3D 2027 Plug-in");
        key.SetValue("DisplayVersion", AppProductVersion);
        key.SetValue("Publisher", "Jordan Sample");
        key.SetValue("InstallLocation", Program.InstallDirectory);
        key.SetValue("DisplayIcon", $"\"{installedSetup}\"");
        // Both uninstall commands pass /uninstall, which RefreshState maps to RemoveReady.
        key.SetValue("UninstallString", $"\"{installedSetup}\" /uninstall");
        key.SetValue("QuietUninstallString", $"\"{installedSetup}\" /uninstall");
        // NoModify and NoRepair hide those actions in the Windows programs list; repair goes
        // through this form instead.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", EstimateInstalledSizeKb(), RegistryValueKind.DWord);
    }

    /// <summary>
    /// Sums every file under the install directory and divides by 1024, with a minimum of 1. For
    /// example, 2,500,000 bytes gives 2441 KB. Any error while enumerating or measuring gives 1.
    /// </summary>
    private static int EstimateInstalledSizeKb()
    {
        try
        {
            var size = Directory.EnumerateFiles(Program.InstallDirectory, "*", SearchOption.AllDirectories)
                .Sum(path => new FileInfo(path).Length);
            return (int)Math.Max(1L, size / 1024L);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// A missing directory and a missing key are both tolerated, so a second run does not fail.
    /// </summary>
    private static void RemoveProduct()
    {
        if (Directory.Exists(Program.InstallDirectory))
            Directory.Delete(Program.InstallDirectory, true);

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        hklm.DeleteSubKeyTree(RegistrySubKey, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Tries the registry first. If the value is empty or the read throws, it falls back to the
    /// AppVersion attribute in the installed PackageContents.xml. It returns null only when there
    /// is no registry value and that file is absent.
    /// </summary>
    private static string? ReadInstalledVersion()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(RegistrySubKey);
            var value = key?.GetValue("DisplayVersion")?.ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        catch (Exception exception)
        {
            Log(exception);
        }

        var path = Path.Combine(Program.InstallDirectory, "PackageContents.xml");
        if (!File.Exists(path)) return null;
        try
        {
            var content = File.ReadAllText(path);
            const string marker = "AppVersion=\"";
            var start = content.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            // A file without the marker, or one that cannot be read, counts as the current
            // version, so RefreshState shows SameVersion rather than Fresh.
            if (start < 0) return AppProductVersion;
            start += marker.Length;
            // Takes the text up to the next double quote. For AppVersion="0.9.5", start lands on 0
            // and end on the closing quote, giving 0.9.5. An empty value (end equal to start) or
            // no closing quote also maps to the current version.
            var end = content.IndexOf('"', start);
            return end > start ? content.Substring(start, end - start) : AppProductVersion;
        }
        catch
        {
            return AppProductVersion;
        }
    }

    private static Version ParseVersion(string value)
        => Version.TryParse(value, out var version) ? version : new Version(0, 0, 0, 0);

    private static Icon? LoadApplicationIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly()!.Location);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a Bitmap copy because Image.FromStream needs its stream to stay open. Copying lets
    /// both the stream and the temporary image be disposed here.
    /// </summary>
    private static Image LoadImageResource(string suffix)
    {
        using var stream = GetResourceStream(suffix);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>
    /// Matches by suffix because manifest resource names carry a namespace and folder prefix, and
    /// the first match wins. A missing or unopenable resource throws InvalidOperationException.
    /// </summary>
    private static Stream GetResourceStream(string suffix)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException($"Resource {suffix} was not found.");
        return assembly.GetManifestResourceStream(name) ??
            throw new InvalidOperationException($"Resource {suffix} could not be opened.");
    }

    /// <summary>
    /// Runs only for /temporary runs. It queues the running file and then its folder for deletion
    /// at reboot. Errors are swallowed so closing never fails.
    /// </summary>
    private void ScheduleTemporaryCleanup()
    {
        if (!_temporaryRun) return;
        try
        {
            var current = Assembly.GetEntryAssembly()!.Location;
            if (!string.IsNullOrWhiteSpace(current))
                MoveFileEx(current, null, MoveFileFlags.DelayUntilReboot);
            var directory = Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(directory))
                MoveFileEx(directory, null, MoveFileFlags.DelayUntilReboot);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best-effort delete; on failure the folder is left behind without an error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends one line to BIMSolid_Setup.log in the temp folder, holding an ISO 8601 round-trip
    /// timestamp and the full exception text. Errors while logging are ignored.
    /// </summary>
    private static void Log(Exception exception)
    {
        try
        {
            var line = $"[{DateTimeOffset.Now:O}] {exception}\r\n";
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "BIMSolid_Setup.log"), line);
        }
        catch { }
    }

    /// <summary>
    /// RefreshState chooses Fresh through RemoveReady. Working and Completed come only from the
    /// action handlers; Error comes from those handlers and from EnsureCivil3DClosed.
    /// </summary>
    private enum InstallerMode
    {
        Fresh,
        SameVersion,
        Upgrade,
        NewerInstalled,
        RemoveReady,
        Working,
        Completed,
        Error
    }
}
