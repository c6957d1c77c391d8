/*
 * Shows a fixed-size, borderless modal alert saying the license is registered to another computer.
 * All of its visuals are drawn in Paint handlers: a gold rounded outline, a header with a red
 * accent bar, a monitor icon crossed by a red X and an info card. One OK button sits below them.
 * Show builds a new dialog on each call and disposes it on return. Escape is swallowed, and
 * OnFormClosing cancels any close whose DialogResult is neither OK nor Cancel, so the dialog
 * closes through the OK button, whose handler sets OK before closing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette.Alerts
{
    public sealed class WrongDeviceDialog : Form
    {
        /// <summary>
        /// With a null owner the dialog is shown without one, so CenterParent has no parent window
        /// to center on; the using declaration disposes the form once ShowDialog returns.
        /// </summary>
        public static void Show(IWin32Window owner)
        {
            using var dlg = new WrongDeviceDialog();
            if (owner != null)
                dlg.ShowDialog(owner);
            else
                dlg.ShowDialog();
        }

        private WrongDeviceDialog()
        {
            // w and h stay as locals because the child panels are laid out from them: the icon is
            // centered on w, and the info card and button span w minus Sc(28).
            int w = AlertTheme.Sc(400), h = AlertTheme.Sc(350);
            Size = new Size(w, h);
            MaximumSize = MinimumSize = new Size(w, h);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = AlertTheme.Bg;
            ShowInTaskbar = false;
            ControlBox = false;
            KeyPreview = true;
            DoubleBuffered = true;
            // KeyPreview lets the form see Escape before any child control does, and suppressing
            // the key keeps Escape from doing anything.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) e.SuppressKeyPress = true; };
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var pen = new Pen(AlertTheme.Gold, 1.5f);
                // The outline is traced one pixel inside the right and bottom edges so the
                // 1.5-wide pen is not cut off; its radius Sc(12) matches the header's rounded top.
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
                // Red strip Sc(3) wide on the left edge, inset Sc(14) from top and bottom because
                // its height is the header height minus Sc(28).
                using (var accent = new SolidBrush(Color.FromArgb(180, 60, 50)))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
                using (var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1))
                    g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
                using (var t = new Font("Segoe UI", 13f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString("Wrong Device", t, b, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
                using (var sub = new Font("Segoe UI", 9f))
                using (var b = new SolidBrush(Color.FromArgb(90, 90, 100)))
                    g.DrawString("BIM SOLID", sub, b, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
            };

            var body = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };
            int iconSize = AlertTheme.Sc(90);
            // Child coordinates are relative to the body panel, which starts below the header; x =
            // (w - iconSize) / 2 centers the Sc(90)-wide icon area on the form width.
            var iconPanel = new Panel { Bounds = new Rectangle((w - iconSize) / 2, AlertTheme.Sc(8), iconSize, AlertTheme.Sc(82)), BackColor = Color.Transparent };
            iconPanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // In Sc units the screen starts Sc(26) above the center and is Sc(40) tall, so it
                // ends Sc(14) below it, and the stand reaches Sc(10) further. With a panel height
                // of 82 that gives cy 41, a screen from 15 to 55 and a stand base at 65, inside
                // the panel.
                int cx = iconPanel.Width / 2, cy = iconPanel.Height / 2;
                var screen = new Rectangle(cx - AlertTheme.Sc(30), cy - AlertTheme.Sc(26), AlertTheme.Sc(60), AlertTheme.Sc(40));
                using (var halo = AlertTheme.RoundRect(new Rectangle(screen.X - AlertTheme.Sc(4), screen.Y - AlertTheme.Sc(4), screen.Width + AlertTheme.Sc(8), screen.Height + AlertTheme.Sc(8)), AlertTheme.Sc(8)))
                using (var b = new SolidBrush(Color.FromArgb(22, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                    g.FillPath(b, halo);
                using (var path = AlertTheme.RoundRect(screen, AlertTheme.Sc(5)))
                using (var fill = new LinearGradientBrush(screen, Color.FromArgb(34, 34, 42), Color.FromArgb(8, 8, 12), LinearGradientMode.Vertical))
                using (var pen = new Pen(AlertTheme.Gold, AlertTheme.Sc(2)) { LineJoin = LineJoin.Round })
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                using (var stand = new Pen(AlertTheme.Gold, AlertTheme.Sc(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(stand, cx, screen.Bottom, cx, screen.Bottom + AlertTheme.Sc(10));
                    g.DrawLine(stand, cx - AlertTheme.Sc(14), screen.Bottom + AlertTheme.Sc(10), cx + AlertTheme.Sc(14), screen.Bottom + AlertTheme.Sc(10));
                }
                using (var redX = new Pen(Color.FromArgb(230, 70, 55), 3.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    int d = AlertTheme.Sc(9);
                    int my = screen.Y + screen.Height / 2;
                    g.DrawLine(redX, cx - d, my - d, cx + d, my + d);
                    g.DrawLine(redX, cx + d, my - d, cx - d, my + d);
                }
            };
            int infoY = AlertTheme.Sc(98);
            int infoH = AlertTheme.Sc(96);
            // The info card starts at Sc(98), below the icon area, which ends at Sc(8) + Sc(82) =
            // Sc(90), and is inset Sc(14) on each side.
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
                using (var accent = new SolidBrush(Color.FromArgb(180, 60, 50)))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), infoBox.Height - AlertTheme.Sc(20));
                using (var f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString("License in use on another device", f, b, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(10)));
                // Explicit newlines set the line breaks; the RectangleF keeps the text within the
                // card width minus Sc(24) and Sc(64) of height.
                using (var f = new Font("Segoe UI", 9f))
                using (var b = new SolidBrush(AlertTheme.TextDim))
                    g.DrawString("Your BIM SOLID license is registered to a different\ncomputer. Sign in on that device, or reset the\ndevice from your account.", f, b,
                        new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(32), infoBox.Width - AlertTheme.Sc(24), AlertTheme.Sc(64)));
            };

            // Buttons
            int btnH = AlertTheme.Sc(44);
            // Button row at Sc(208) leaves a gap below the info card, which ends at Sc(98) +
            // Sc(96) = Sc(194).
            int btnY = AlertTheme.Sc(208);

            // The handler sets DialogResult to OK before Close, and that is what OnFormClosing
            // needs to let the close go through.
            var btnOk = AlertTheme.PrimaryButton("btnOk", "OK", new Rectangle(AlertTheme.Sc(14), btnY, w - AlertTheme.Sc(28), btnH),
                (s, e) => { DialogResult = DialogResult.OK; Close(); });

            body.Controls.AddRange(new Control[] { iconPanel, infoBox, btnOk });
            // Body is added before header, so it sits ahead in z-order. WinForms docks in reverse
            // z-order, so the header takes its Sc(80) strip at the top first and the body fills
            // what remains.
            Controls.Add(body);
            Controls.Add(header);
        }

        /// <summary>
        /// Any close without OK or Cancel as DialogResult, such as Alt+F4, is cancelled, and the
        /// base method, which raises the FormClosing event, is then skipped.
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
