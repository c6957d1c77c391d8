/*
 * Shows a fixed-size, borderless modal alert saying the subscription has ended, with a
 * custom-drawn header, hourglass icon, message card and two hand-painted buttons. Every visual
 * piece is a plain Panel whose Paint handler draws it, and hover state lives in local booleans
 * captured by the mouse and paint lambdas. The static Show method is the only way to create and
 * display the dialog. OnFormClosing blocks closing unless DialogResult is OK or Cancel, and in
 * this file only the OK button sets it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette.Alerts
{
    public sealed class LicenseExpiredDialog : Form
    {
        /// <summary>
        /// Creates the dialog, shows it modally and disposes it when ShowDialog returns. With a
        /// null owner it falls back to the parameterless ShowDialog instead of passing null.
        /// </summary>
        public static void Show(IWin32Window owner)
        {
            using var dlg = new LicenseExpiredDialog();
            if (owner != null)
                dlg.ShowDialog(owner);
            else
                dlg.ShowDialog();
        }

        /// <summary>
        /// Private, so instances come only from Show. All layout uses absolute bounds computed from
        /// w and the AlertTheme.Sc results, so changing one size usually means adjusting its
        /// neighbours too.
        /// </summary>
        private LicenseExpiredDialog()
        {
            int w = AlertTheme.Sc(400), h = AlertTheme.Sc(350);
            Size = new Size(w, h);
            // Setting both limits to the same size keeps the form at exactly w by h.
            MaximumSize = MinimumSize = new Size(w, h);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = AlertTheme.Bg;
            ShowInTaskbar = false;
            ControlBox = false;
            // KeyPreview lets the form's KeyDown see keys before the focused child, so the Escape
            // press below is marked suppressed at form level.
            KeyPreview = true;
            DoubleBuffered = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) e.SuppressKeyPress = true; };
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var pen = new Pen(AlertTheme.Gold, 1.5f);
                // The rectangle is inset by one pixel on the right and bottom so the 1.5-pixel
                // gold outline stays inside the client area instead of being clipped at the edge.
                using var path = AlertTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), AlertTheme.Sc(12));
                e.Graphics.DrawPath(pen, path);
            };

            int headerH = AlertTheme.Sc(80);
            var header = new Panel { Dock = DockStyle.Top, Height = headerH, BackColor = AlertTheme.HeaderBg };
            header.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = AlertTheme.RoundRectTop(new Rectangle(0, 0, header.Width, header.Height), AlertTheme.Sc(12)))
                using (var fill = new SolidBrush(AlertTheme.HeaderBg))
                    g.FillPath(fill, path);
                // Red accent bar starts Sc(14) down and is Sc(28) shorter than the header, which
                // leaves equal Sc(14) gaps above and below.
                using (var accent = new SolidBrush(Color.FromArgb(180, 60, 50)))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
                // Alpha 55 on the gold colour gives a faint divider on the header's last pixel
                // row.
                using (var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1))
                    g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
                using (var t = new Font("Segoe UI", 13f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString("License Expired", t, b, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
                using (var sub = new Font("Segoe UI", 9f))
                using (var b = new SolidBrush(Color.FromArgb(90, 90, 100)))
                    g.DrawString("BIM SOLID", sub, b, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
            };

            var body = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };
            int iconSize = AlertTheme.Sc(90);
            // The x position (w - iconSize) / 2 centres the icon panel horizontally in the form.
            var iconPanel = new Panel { Bounds = new Rectangle((w - iconSize) / 2, AlertTheme.Sc(8), iconSize, AlertTheme.Sc(82)), BackColor = Color.Transparent };
            iconPanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // All icon geometry is relative to the panel centre (cx, cy), so resizing
                // iconPanel keeps the hourglass centred.
                int cx = iconPanel.Width / 2, cy = iconPanel.Height / 2;
                int bodyW = AlertTheme.Sc(46), bodyH = AlertTheme.Sc(58);
                int top = cy - bodyH / 2, bottom = cy + bodyH / 2;
                // Six-point outline: the top and bottom edges are bodyW wide, and both sides pinch
                // to a waist Sc(7) either side of cx at height cy.
                var hourglass = new[]
                {
                    new PointF(cx - bodyW / 2, top),
                    new PointF(cx + bodyW / 2, top),
                    new PointF(cx + AlertTheme.Sc(7), cy),
                    new PointF(cx + bodyW / 2, bottom),
                    new PointF(cx - bodyW / 2, bottom),
                    new PointF(cx - AlertTheme.Sc(7), cy)
                };
                // A translucent gold fill of the same polygon is drawn first, so the dark gradient
                // body painted next lies over it.
                using (var halo = new GraphicsPath())
                {
                    halo.AddPolygon(hourglass);
                    using (var b = new SolidBrush(Color.FromArgb(22, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                        g.FillPath(b, halo);
                }
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(hourglass);
                    using (var fill = new LinearGradientBrush(new Rectangle(cx - bodyW / 2, top, bodyW, bodyH), Color.FromArgb(34, 34, 42), Color.FromArgb(8, 8, 12), LinearGradientMode.Vertical))
                    using (var pen = new Pen(AlertTheme.Gold, AlertTheme.Sc(2)) { LineJoin = LineJoin.Round })
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(pen, path);
                    }
                }
                // The top cap starts Sc(5) above top and is Sc(8) tall, so it overlaps the glass
                // by Sc(3). It is also Sc(6) wider on each side than the body.
                using (var cap = new LinearGradientBrush(new Rectangle(cx - bodyW / 2 - AlertTheme.Sc(6), top - AlertTheme.Sc(5), bodyW + AlertTheme.Sc(12), AlertTheme.Sc(8)), Color.FromArgb(92, 70, 18), Color.FromArgb(42, 32, 10), LinearGradientMode.Vertical))
                using (var path = AlertTheme.RoundRect(new Rectangle(cx - bodyW / 2 - AlertTheme.Sc(6), top - AlertTheme.Sc(5), bodyW + AlertTheme.Sc(12), AlertTheme.Sc(8)), AlertTheme.Sc(4)))
                    g.FillPath(cap, path);
                // The bottom cap mirrors the top one: it starts Sc(3) above bottom and extends
                // Sc(5) below it.
                using (var cap = new LinearGradientBrush(new Rectangle(cx - bodyW / 2 - AlertTheme.Sc(6), bottom - AlertTheme.Sc(3), bodyW + AlertTheme.Sc(12), AlertTheme.Sc(8)), Color.FromArgb(92, 70, 18), Color.FromArgb(42, 32, 10), LinearGradientMode.Vertical))
                using (var path = AlertTheme.RoundRect(new Rectangle(cx - bodyW / 2 - AlertTheme.Sc(6), bottom - AlertTheme.Sc(3), bodyW + AlertTheme.Sc(12), AlertTheme.Sc(8)), AlertTheme.Sc(4)))
                    g.FillPath(cap, path);
                using (var topSand = new GraphicsPath())
                {
                    // Upper sand is a trapezoid that narrows from ±Sc(16) at top + Sc(12) to
                    // ±Sc(5) just above the waist at cy - Sc(4).
                    topSand.AddPolygon(new[] { new PointF(cx - AlertTheme.Sc(16), top + AlertTheme.Sc(12)), new PointF(cx + AlertTheme.Sc(16), top + AlertTheme.Sc(12)), new PointF(cx + AlertTheme.Sc(5), cy - AlertTheme.Sc(4)), new PointF(cx - AlertTheme.Sc(5), cy - AlertTheme.Sc(4)) });
                    using (var hb = new LinearGradientBrush(new Rectangle(cx - AlertTheme.Sc(18), top + AlertTheme.Sc(10), AlertTheme.Sc(36), AlertTheme.Sc(24)), Color.FromArgb(230, 201, 168, 76), Color.FromArgb(120, 90, 25), LinearGradientMode.Vertical))
                        g.FillPath(hb, topSand);
                }
                using (var stem = new Pen(Color.FromArgb(230, 201, 168, 76), AlertTheme.Sc(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(stem, cx, cy - AlertTheme.Sc(3), cx, cy + AlertTheme.Sc(16));
                using (var bottomSand = new GraphicsPath())
                {
                    // The lower pile is a triangle with its apex under the stem and its base
                    // Sc(10) above the bottom of the glass.
                    bottomSand.AddPolygon(new[] { new PointF(cx, cy + AlertTheme.Sc(15)), new PointF(cx + AlertTheme.Sc(17), bottom - AlertTheme.Sc(10)), new PointF(cx - AlertTheme.Sc(17), bottom - AlertTheme.Sc(10)) });
                    using (var tb = new LinearGradientBrush(new Rectangle(cx - AlertTheme.Sc(18), cy + AlertTheme.Sc(12), AlertTheme.Sc(36), AlertTheme.Sc(28)), Color.FromArgb(245, 205, 95), Color.FromArgb(145, 95, 25), LinearGradientMode.Vertical))
                        g.FillPath(tb, bottomSand);
                }
                using (var shine = new Pen(Color.FromArgb(70, 255, 245, 190), AlertTheme.Sc(1)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(shine, cx - AlertTheme.Sc(15), top + AlertTheme.Sc(8), cx - AlertTheme.Sc(5), cy - AlertTheme.Sc(3));
            };
            int infoY = AlertTheme.Sc(98);
            int infoH = AlertTheme.Sc(96);
            // Starting at x = Sc(14) with width w - Sc(28) gives equal side margins. infoY places
            // the card just below the icon panel, which ends at Sc(8) + Sc(82).
            var infoBox = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14), infoY, w - AlertTheme.Sc(28), infoH), BackColor = Color.Transparent };
            infoBox.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = AlertTheme.RoundRect(new Rectangle(0, 0, infoBox.Width - 1, infoBox.Height - 1), AlertTheme.Sc(8)))
                using (var fill = new SolidBrush(AlertTheme.CardBg))
                using (var pen = new Pen(Color.FromArgb(35, 35, 42), 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                // Same red accent bar as the header, inset Sc(10) from the card's top and bottom.
                using (var accent = new SolidBrush(Color.FromArgb(180, 60, 50)))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), infoBox.Height - AlertTheme.Sc(20));
                using (var f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString("Your subscription has ended", f, b, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(10)));
                // Drawing into a RectangleF makes GDI+ wrap or clip the message inside the card,
                // and the explicit newlines force the line breaks.
                using (var f = new Font("Segoe UI", 9f))
                using (var b = new SolidBrush(AlertTheme.TextDim))
                    g.DrawString("Your BIM SOLID license has expired.\nPlease renew your subscription from your account\nto continue using export tools.", f, b,
                        new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(32), infoBox.Width - AlertTheme.Sc(24), AlertTheme.Sc(64)));
            };

            // Buttons
            int btnH = AlertTheme.Sc(44);
            int btnY = AlertTheme.Sc(208);
            int gap = AlertTheme.Sc(8);
            // The two buttons plus the gap span the same width as the info card. If the Sc calls
            // gave 400, 28 and 8, btnHalf would be (400 - 28 - 8) / 2 = 182: Renew at x 14 to 196,
            // OK at x 204 to 386, leaving a 14-pixel margin. On an odd remainder, integer division
            // drops a pixel on the right.
            int btnHalf = (w - AlertTheme.Sc(28) - gap) / 2;

            var btnRenew = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14), btnY, btnHalf, btnH), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            // Hover flag captured by the lambdas below: MouseEnter and MouseLeave flip it and call
            // Invalidate, and Paint reads it to choose colours.
            bool renewH = false;
            btnRenew.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = AlertTheme.RoundRect(new Rectangle(0, 0, btnRenew.Width - 1, btnRenew.Height - 1), AlertTheme.Sc(8)))
                using (var fill = new SolidBrush(renewH ? Color.FromArgb(34, 30, 18) : AlertTheme.CardBg))
                using (var pen = new Pen(Color.FromArgb(renewH ? 160 : 85, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), renewH ? 1.5f : 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                using (var f = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var b = new SolidBrush(Color.FromArgb(renewH ? 230 : 165, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Renew Plan", f, b, new RectangleF(0, 0, btnRenew.Width, btnRenew.Height), sf);
                }
            };
            btnRenew.MouseEnter += (s, e) => { renewH = true; btnRenew.Invalidate(); };
            btnRenew.MouseLeave += (s, e) => { renewH = false; btnRenew.Invalidate(); };
            // Opens the renewal page through the shell, which .NET needs with UseShellExecute =
            // true to launch a URL in the default browser. Any exception is swallowed, so a failed
            // launch leaves the dialog open without an error.
            btnRenew.Click += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/BIMSolid") { UseShellExecute = true }); } catch { } };

            var btnOk = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14) + btnHalf + gap, btnY, btnHalf, btnH), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            bool okH = false;
            btnOk.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, btnOk.Width - 1, btnOk.Height - 1);
                if (okH)
                {
                    // Hover glow is built from six nested rounded rectangles, drawn from the
                    // outermost ring inward. Alpha is 28 - ring * 4: ring 6 gives 4 and ring 1
                    // gives 24, so the overlapping translucent fills get denser toward the button.
                    // Max(0, …) keeps alpha valid if the ring count grows. The radius grows with
                    // each ring so the corners stay concentric.
                    for (int ring = 6; ring >= 1; ring--)
                    {
                        using (var halo = AlertTheme.RoundRect(new Rectangle(rect.X - ring, rect.Y - ring, rect.Width + ring * 2, rect.Height + ring * 2), AlertTheme.Sc(8) + ring))
                        using (var b = new SolidBrush(Color.FromArgb(System.Math.Max(0, 28 - ring * 4), AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                            g.FillPath(b, halo);
                    }
                }
                using (var path = AlertTheme.RoundRect(rect, AlertTheme.Sc(8)))
                using (var fill = new SolidBrush(okH ? Color.FromArgb(68, 52, 14) : Color.FromArgb(48, 37, 10)))
                using (var pen = new Pen(Color.FromArgb(okH ? 220 : 140, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), okH ? 2f : 1.5f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                using (var f = new Font("Segoe UI", 11f, FontStyle.Bold))
                using (var b = new SolidBrush(Color.FromArgb(okH ? 255 : 220, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("OK", f, b, new RectangleF(0, 0, btnOk.Width, btnOk.Height), sf);
                }
            };
            btnOk.MouseEnter += (s, e) => { okH = true; btnOk.Invalidate(); };
            btnOk.MouseLeave += (s, e) => { okH = false; btnOk.Invalidate(); };
            // Setting DialogResult to OK before Close is what lets OnFormClosing allow the close.
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            // The four body controls have fixed bounds inside body, which fills the space the
            // header leaves.
            body.Controls.AddRange(new Control[] { iconPanel, infoBox, btnRenew, btnOk });
            Controls.Add(body);
            // The header is added after the Fill body, so docking gives it the top strip first and
            // body fills the rest. Reversing the order would let body lie under the header.
            Controls.Add(header);
        }

        /// <summary>
        /// Cancels any close attempt unless DialogResult is OK or Cancel. With ControlBox off and
        /// Escape suppressed, the OK button is the only path in this file that reaches
        /// base.OnFormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK && DialogResult != DialogResult.Cancel)
                e.Cancel = true;
            else
                base.OnFormClosing(e);
        }
    }
}
