/*
 * Shows a borderless, rounded, dark modal form that asks for a square tile side length in metres
 * and exposes the accepted value through GridSize. The constructor builds a three-row layout: a
 * header with a title and close glyph, a content area with a hint, input box and live validation
 * label, and a footer with Cancel and OK. Typing only updates the feedback label. The value is
 * committed only when OK, or Enter, passes the range check, which sets GridSize and
 * DialogResult.OK. The close glyph, Cancel and Escape return DialogResult.Cancel and leave
 * GridSize untouched.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette;

internal class TileSizeDialog : Form
{
    /// <summary>
    /// Inclusive bounds shared by the live feedback, the OK handler and the hint text, so changing
    /// them updates all three.
    /// </summary>
    private const double MinSize = 10;
    private const double MaxSize = 1000;

    /// <summary>
    /// Scales a 96-DPI pixel value to the screen DPI, so at 144 DPI Sc(380) gives 570. If the
    /// screen Graphics cannot be created, the value is returned unscaled.
    /// </summary>
    private static int Sc(int px)
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); }
        catch { return px; }
    }

    /// <summary>
    /// Only a successful OK overwrites this, so after a cancel the caller still reads the initial
    /// value.
    /// </summary>
    public double GridSize { get; private set; } = ExportSolidPlugin.Services.Surface.TileGridBuilder.DefaultGridSize;

    public TileSizeDialog()
    {
        Text            = "Tile Size";
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        ShowInTaskbar   = false;
        BackColor       = Color.FromArgb(5, 5, 7);
        ClientSize      = new Size(Sc(380), Sc(270));

        // The clip is built in Load, after ClientSize has fixed Width and Height. With no border,
        // the rounded Region is the window's only outline, with a corner radius of 12 scaled
        // pixels.
        Load += (s, e) =>
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath(); int r = Sc(12);
            int w = Width, h = Height;
            path.AddArc(0,     0,     r*2, r*2, 180, 90);
            path.AddArc(w-r*2, 0,     r*2, r*2, 270, 90);
            path.AddArc(w-r*2, h-r*2, r*2, r*2,   0, 90);
            path.AddArc(0,     h-r*2, r*2, r*2,  90, 90);
            path.CloseFigure(); Region = new Region(path);
        };

        // ── Main layout ──
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            Padding = new Padding(0), Margin = new Padding(0),
            BackColor = Color.FromArgb(5, 5, 7)
        };
        // The header and footer rows are fixed at 56 and 64 scaled pixels, and the content row
        // takes the rest: 270 − 56 − 64 = 150 at 96 DPI.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(56)));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(64)));
        Controls.Add(mainLayout);

        // ── Header ──
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
        header.Paint += (s, e) =>
        {
            // Fades a faint gold tint from the left edge towards half the header width. The line
            // drawn after it separates the header from the content.
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Point(0, 0), new Point(header.Width / 2, 0),
                Color.FromArgb(20, 201, 168, 76), Color.Transparent);
            e.Graphics.FillRectangle(brush, header.ClientRectangle);
            using var p = new Pen(Color.FromArgb(28, 28, 36));
            e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        var lblTitle = new Label
        {
            Text = "  Set Tile Side Length", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(220, 220, 232),
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent
        };
        var lblClose = new Label
        {
            Text = "✕", Dock = DockStyle.Right, Width = Sc(40),
            Font = new Font("Segoe UI", 11f), ForeColor = Color.FromArgb(80, 80, 95),
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, Cursor = Cursors.Hand
        };
        // Behaves the same as the Cancel button.
        lblClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        lblClose.MouseEnter += (s, e) => lblClose.ForeColor = Theme.Gold;
        lblClose.MouseLeave += (s, e) => lblClose.ForeColor = Color.FromArgb(80, 80, 95);
        header.Controls.Add(lblClose);
        header.Controls.Add(lblTitle);
        mainLayout.Controls.Add(header, 0, 0);

        // ── Content ──
        var content = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(5, 5, 7),
            Padding = new Padding(Sc(24), Sc(16), Sc(24), Sc(8))
        };

        var lblHint = new Label
        {
            Text = $"Valid range:  {MinSize:0} – {MaxSize:0} m    (default: 400 m)",
            AutoSize = false, Height = Sc(22), Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(70, 70, 88),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var inputRow = new Panel
        {
            Height = Sc(44), Dock = DockStyle.Top, BackColor = Color.Transparent,
            Padding = new Padding(0, Sc(6), 0, 0)
        };
        var lblUnit = new Label
        {
            Text = "Side Length (m):", AutoSize = false, Width = Sc(130), Dock = DockStyle.Left,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(160, 160, 175),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var txtSize = new TextBox
        {
            Text = "400", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center,
            BackColor = Color.FromArgb(18, 18, 24), ForeColor = Theme.Gold,
            BorderStyle = BorderStyle.FixedSingle
        };
        inputRow.Controls.Add(txtSize);
        inputRow.Controls.Add(lblUnit);

        var lblResult = new Label
        {
            Text = "→   Grid:   400 × 400 m",
            AutoSize = false, Height = Sc(28), Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(34, 197, 94), TextAlign = ContentAlignment.MiddleLeft
        };
        // Live validation only; GridSize is not touched here. Commas become dots, so "12,5" parses
        // as 12.5 under the invariant culture, while "1,000" becomes "1.000" and reads as 1, which
        // is too small. Zero, negative and unparseable text all fall to the generic message.
        txtSize.TextChanged += (s, e) =>
        {
            bool ok = double.TryParse(txtSize.Text.Trim().Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double v);
            if (ok && v >= MinSize && v <= MaxSize)
            {
                // Shows at most two decimals, so 12.345 displays as "12.35".
                lblResult.Text = $"→   Grid:   {v:0.##} × {v:0.##} m";
                lblResult.ForeColor = Color.FromArgb(34, 197, 94);
                txtSize.BackColor = Color.FromArgb(18, 18, 24);
            }
            else if (ok && v > 0)
            {
                // Out-of-range values still parsed, so the message names the bound that was
                // crossed.
                lblResult.Text = v < MinSize ? $"✗   Too small!   Min = {MinSize:0} m" : $"✗   Too large!   Max = {MaxSize:0} m";
                lblResult.ForeColor = Color.FromArgb(220, 80, 80);
                txtSize.BackColor = Color.FromArgb(25, 14, 14);
            }
            else
            {
                lblResult.Text = "✗   Enter a valid number";
                lblResult.ForeColor = Color.FromArgb(220, 80, 80);
                txtSize.BackColor = Color.FromArgb(25, 14, 14);
            }
        };

        // Top-docked controls stack in reverse order of adding. Adding the result label first and
        // the hint last gives this order from top to bottom: hint, input row, 6-pixel spacer,
        // result.
        content.Controls.Add(lblResult);
        content.Controls.Add(new Panel { Height = Sc(6), Dock = DockStyle.Top, BackColor = Color.Transparent });
        content.Controls.Add(inputRow);
        content.Controls.Add(lblHint);
        mainLayout.Controls.Add(content, 0, 1);

        // ── Footer ──
        var btnHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
        btnHost.Paint += (s, e) =>
        {
            using var p = new Pen(Color.FromArgb(28, 28, 36));
            e.Graphics.DrawLine(p, 0, 0, btnHost.Width, 0);
        };

        var btnCancel = new Button
        {
            Text = "Cancel",
            Width = Sc(100), Height = Sc(36), Font = new Font("Segoe UI", 9.5f),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 20, 26),
            ForeColor = Color.FromArgb(90, 90, 108),
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(35, 35, 48);
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

        var btnOk = new Button
        {
            Text = "OK",
            Width = Sc(100), Height = Sc(36), Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(22, 22, 28),
            ForeColor = Theme.Gold,
            Cursor = Cursors.Hand
        };
        btnOk.FlatAppearance.BorderColor = Color.FromArgb(60, 201, 168, 76);
        // Repeats the parse on its own rather than trusting the live label. Each failure shows a
        // specific warning and returns with the dialog still open; for example, "5" gives "Too
        // Small". This is the only place GridSize is set.
        btnOk.Click += (s, e) =>
        {
            bool ok = double.TryParse(txtSize.Text.Trim().Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double val);
            if (!ok || val <= 0) { MessageBox.Show(this, "Enter a valid positive number.", "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (val < MinSize) { MessageBox.Show(this, $"Minimum tile size is {MinSize:0} m.", "Too Small", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (val > MaxSize) { MessageBox.Show(this, $"Maximum tile size is {MaxSize:0} m.", "Too Large", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            GridSize = val; DialogResult = DialogResult.OK; Close();
        };

        txtSize.KeyDown += (s, e) =>
        {
            // SuppressKeyPress stops the Enter key from reaching the single-line box. PerformClick
            // routes Enter through the same validation as OK, while Escape cancels directly.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btnOk.PerformClick(); }
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        };

        // Places OK 16 scaled pixels from the right edge with Cancel 10 pixels to its left, both
        // centred vertically. It runs on HandleCreated and on Resize because the footer's size is
        // only known after table layout.
        void PositionBtns()
        {
            int y = (btnHost.ClientSize.Height - btnOk.Height) / 2;
            btnOk.Location     = new Point(btnHost.ClientSize.Width - btnOk.Width - Sc(16), y);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - Sc(10), y);
        }
        btnHost.Resize += (s, e) => PositionBtns();
        btnHost.HandleCreated += (s, e) => PositionBtns();

        btnHost.Controls.Add(btnCancel);
        btnHost.Controls.Add(btnOk);
        mainLayout.Controls.Add(btnHost, 0, 2);
        // Focusing and selecting on Shown lets the first keystroke replace the default "400".
        Shown += (s, e) => { txtSize.Focus(); txtSize.SelectAll(); };
    }
}
