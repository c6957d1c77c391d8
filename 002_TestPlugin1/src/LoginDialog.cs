using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExportSolidPlugin.Palette.Alerts;

namespace ExportSolidPlugin;

public sealed class LoginDialog : Form {
    private static readonly Color ErrorColor = Color.FromArgb(230, 110, 95);

    private readonly TextBox _email;
    private readonly TextBox _password;
    private readonly Label _message;
    private readonly GoldButton _signIn;
    private bool _busy;

    public bool SkipAutoCheck { get; set; }
    public LicenseInfo InitialLicenseInfo { get; set; }
    public string PrefilledEmail { get; set; }
    public string PrefilledPassword { get; set; }
    public bool LicenseAccepted { get; private set; }

    public LoginDialog() {
        int w = AlertTheme.Sc(400), h = AlertTheme.Sc(400);
        Size = new Size(w, h);
        MaximumSize = MinimumSize = new Size(w, h);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = AlertTheme.Bg;
        ShowInTaskbar = false;
        KeyPreview = true;
        DoubleBuffered = true;
        Text = "BIM SOLID - Sign in";
        KeyDown += (s, e) => {
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = SignInAsync(); }
        };
        Paint += (s, e) => {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(AlertTheme.Gold, 1.5f);
            using var path = AlertTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), AlertTheme.Sc(12));
            e.Graphics.DrawPath(pen, path);
        };

        // Header (drag to move)
        var header = new Panel { Dock = DockStyle.Top, Height = AlertTheme.Sc(80), BackColor = AlertTheme.HeaderBg };
        header.Paint += (s, e) => {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = AlertTheme.RoundRectTop(new Rectangle(0, 0, header.Width, header.Height), AlertTheme.Sc(12)))
            using (var fill = new SolidBrush(AlertTheme.HeaderBg))
                g.FillPath(fill, path);
            using (var accent = new SolidBrush(AlertTheme.Gold))
                g.FillRectangle(accent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
            using (var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1))
                g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
            using (var t = new Font("Segoe UI", 13f, FontStyle.Bold))
            using (var b = new SolidBrush(AlertTheme.TextMain))
                g.DrawString("Sign in", t, b, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
            using (var sub = new Font("Segoe UI", 9f))
            using (var b = new SolidBrush(Color.FromArgb(90, 90, 100)))
                g.DrawString("BIM SOLID", sub, b, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
        };
        header.MouseDown += (s, e) => {
            if (e.Button != MouseButtons.Left) return;
            try {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(Handle, 0xA1, 0x2, 0);
            } catch { }
        };

        var close = new GoldButton { Style = GoldButtonStyle.Link, Text = "\u2715", Bounds = new Rectangle(w - AlertTheme.Sc(44), AlertTheme.Sc(12), AlertTheme.Sc(30), AlertTheme.Sc(30)), BackColor = AlertTheme.HeaderBg };
        close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        header.Controls.Add(close);

        // Body
        var body = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };
        int x = AlertTheme.Sc(24), fieldW = w - AlertTheme.Sc(48);

        body.Controls.Add(MakeLabel("Email", new Rectangle(x, AlertTheme.Sc(18), fieldW, AlertTheme.Sc(20))));
        _email = MakeTextBox("txtEmail", new Rectangle(x, AlertTheme.Sc(40), fieldW, AlertTheme.Sc(28)));
        body.Controls.Add(_email);

        body.Controls.Add(MakeLabel("Password", new Rectangle(x, AlertTheme.Sc(82), fieldW, AlertTheme.Sc(20))));
        _password = MakeTextBox("txtPassword", new Rectangle(x, AlertTheme.Sc(104), fieldW, AlertTheme.Sc(28)));
        _password.UseSystemPasswordChar = true;
        body.Controls.Add(_password);

        _message = new Label {
            Name = "lblMessage",
            Bounds = new Rectangle(x, AlertTheme.Sc(144), fieldW, AlertTheme.Sc(58)),
            ForeColor = ErrorColor,
            BackColor = AlertTheme.Bg,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        body.Controls.Add(_message);

        _signIn = new GoldButton { Name = "btnSignIn", Style = GoldButtonStyle.Filled, Text = "Sign in", Bounds = new Rectangle(x, AlertTheme.Sc(212), fieldW, AlertTheme.Sc(42)) };
        _signIn.Click += async (s, e) => await SignInAsync();
        body.Controls.Add(_signIn);

        var cancel = new GoldButton { Name = "btnCancel", Style = GoldButtonStyle.Outline, Text = "Cancel", Bounds = new Rectangle(x, AlertTheme.Sc(264), fieldW, AlertTheme.Sc(38)) };
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        body.Controls.Add(cancel);

        Controls.Add(body);
        Controls.Add(header);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try { NativeMethods.SetRoundedCorners(Handle); } catch { }
    }

    protected override async void OnShown(EventArgs e) {
        base.OnShown(e);

        _email.Text = PrefilledEmail ?? string.Empty;
        _password.Text = PrefilledPassword ?? string.Empty;
        if (InitialLicenseInfo != null) ShowMessage(DescribeStatus(InitialLicenseInfo));
        (_email.Text.Length == 0 ? _email : _password).Focus();

        if (SkipAutoCheck) return;

        string email = LicenseManager.GetCachedEmail();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(LicenseManager.GetCachedToken())) return;

        await RunAsync("Checking your license...", () => LicenseManager.CheckLicenseAsync(email));
    }

    private async Task SignInAsync() {
        if (_busy) return;

        string email = _email.Text.Trim();
        string password = _password.Text;
        if (email.Length == 0 || password.Length == 0) {
            ShowMessage(email.Length == 0 ? "Please enter your email." : "Please enter your password.");
            (email.Length == 0 ? _email : _password).Focus();
            return;
        }

        await RunAsync("Signing in...", () => LicenseManager.LoginAsync(email, password));
    }

    private async Task RunAsync(string progress, Func<Task<LicenseInfo>> call) {
        _busy = true;
        _signIn.Enabled = false;
        ShowMessage(progress, AlertTheme.TextDim);

        LicenseInfo info;
        try {
            info = await call();
        } catch (Exception ex) {
            Commands.WriteLog("LoginDialog", ex);
            info = new LicenseInfo { Status = LicenseStatus.Unknown, ServerMessage = ex.Message };
        } finally {
            _busy = false;
            _signIn.Enabled = true;
        }

        if (IsDisposed) return;

        if (info?.Status == LicenseStatus.Valid) {
            LicenseAccepted = true;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        ShowMessage(DescribeStatus(info));
        if (info?.Status == LicenseStatus.NoInternet)
            ExportSolidPlugin.License.LicenseGateService.ShowNoInternetDialog(this);
    }

    private void ShowMessage(string text, Color? color = null) {
        _message.ForeColor = color ?? ErrorColor;
        _message.Text = text ?? string.Empty;
    }

    // The server's message, or the status's text.
    private static string DescribeStatus(LicenseInfo info) {
        if (!string.IsNullOrWhiteSpace(info?.ServerMessage)) return info.ServerMessage.Trim();

        switch (info?.Status ?? LicenseStatus.Unknown) {
            case LicenseStatus.Expired: return "Your BIM SOLID license has expired.";
            case LicenseStatus.WrongDevice: return "Your license is registered to another device.";
            case LicenseStatus.NoInternet: return "No internet connection. Please check your connection and try again.";
            case LicenseStatus.NoLicense: return "No active plan found. Please choose a plan.";
            case LicenseStatus.NotRegistered: return "Email is not registered. Please sign up first.";
            case LicenseStatus.NotVerified: return "Email is not verified. Please verify your email first.";
            default: return "Sign-in failed. Please check your email and password.";
        }
    }

    private static Label MakeLabel(string text, Rectangle bounds) => new Label {
        Text = text,
        Bounds = bounds,
        ForeColor = AlertTheme.TextDim,
        BackColor = AlertTheme.Bg,
        Font = new Font("Segoe UI", 9f)
    };

    private static TextBox MakeTextBox(string name, Rectangle bounds) => new TextBox {
        Name = name,
        Bounds = bounds,
        BackColor = AlertTheme.CardBg,
        ForeColor = AlertTheme.TextMain,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10.5f)
    };
}
