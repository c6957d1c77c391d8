/*
 * Shows a borderless modal dialog that reports an available update and returns the button the user
 * pressed. `Show` builds the dialog from an `UpdateCheckResult`, runs it modally, then reads
 * `_choice`; the click handlers of the two buttons set that field before closing. The constructor
 * first measures the message text to size the form, then adds a painted header, an info card with
 * the title, both versions and the message, and the Later and Download buttons. A mandatory result
 * turns the accent colour red, changes the header wording and appends a required-update notice to
 * the message.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExportSolidPlugin.Services.Main;

namespace ExportSolidPlugin.Palette.Alerts
{
    public sealed class UpdateAvailableDialog : Form
    {
        /// <summary>
        /// Stays `None` unless a button handler sets it, so closing with Escape returns `None` to
        /// the caller.
        /// </summary>
        private UpdateDialogChoice _choice = UpdateDialogChoice.None;

        public static UpdateDialogChoice Show(IWin32Window owner, UpdateCheckResult result)
        {
            // A null result is replaced by a default instance so the constructor can read its
            // properties without null checks; the form is disposed when `Show` returns.
            using var dlg = new UpdateAvailableDialog(result ?? new UpdateCheckResult());
            if (owner != null)
                dlg.ShowDialog(owner);
            else
                dlg.ShowDialog();
            // Read after the modal loop ends; the field is plain data, so it can still be read
            // while the form is being disposed.
            return dlg._choice;
        }

        private UpdateAvailableDialog(UpdateCheckResult result)
        {
            string title = string.IsNullOrWhiteSpace(result.Title) ? "A new version of BIM SOLID is available" : result.Title;
            string message = result.Message ?? string.Empty;
            // The notice is separated by a blank line only when there is already message text;
            // otherwise it becomes the whole message.
            if (result.Mandatory)
                message = (message.Length > 0 ? message + "\n\n" : string.Empty) +
                          "This update is required. The BIM SOLID palette will not open until the update is installed.";

            int w = AlertTheme.Sc(420);
            // Message width is the card width less the card's side margins and the text's inner
            // padding, and it must match the rectangle used when the message is drawn.
            int textW = w - AlertTheme.Sc(28) - AlertTheme.Sc(24);
            int msgH;
            // Measuring with word wrap at `textW` gives the wrapped height; the cap at `Sc(200)`
            // keeps a long message from growing the form, and the excess is clipped when drawn.
            using (var f = new Font("Segoe UI", 9f))
                msgH = System.Math.Min(AlertTheme.Sc(200), TextRenderer.MeasureText(message, f, new Size(textW, int.MaxValue), TextFormatFlags.WordBreak).Height);
            // A fixed block for the title and version lines plus the measured message height; for
            // example, a message measured at 40 gives `Sc(96) + 40`.
            int infoH = AlertTheme.Sc(96) + msgH;
            int infoY = AlertTheme.Sc(14);
            // Positions are relative to the body panel, which starts below the header, so they do
            // not include the header height.
            int btnY = infoY + infoH + AlertTheme.Sc(14);
            int btnH = AlertTheme.Sc(44);
            // The header's `Sc(80)` is added on top of the body content, plus a bottom margin
            // below the buttons.
            int h = AlertTheme.Sc(80) + btnY + btnH + AlertTheme.Sc(16);

            Size = new Size(w, h);
            // Equal minimum and maximum sizes stop the form from being resized.
            MaximumSize = MinimumSize = new Size(w, h);
            StartPosition = FormStartPosition.CenterParent;
            // With no border, the form's `Paint` handler draws its own rounded gold outline.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = AlertTheme.Bg;
            ShowInTaskbar = false;
            ControlBox = false;
            // `KeyPreview` lets the form see Escape even when a child panel has focus.
            KeyPreview = true;
            DoubleBuffered = true;
            Text = "Update Available";
            // Escape closes without touching `_choice`, so the result is `None`;
            // `SuppressKeyPress` stops the key from going further.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var pen = new Pen(AlertTheme.Gold, 1.5f);
                // Using `Width - 1` and `Height - 1` keeps the outline inside the client area.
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
                // The accent bar on the left edge is red for a mandatory update and gold
                // otherwise; the info card repeats this rule.
                using (var accent = new SolidBrush(result.Mandatory ? Color.FromArgb(180, 60, 50) : AlertTheme.Gold))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
                using (var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1))
                    g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
                using (var t = new Font("Segoe UI", 13f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString(result.Mandatory ? "Required Update" : "Update Available", t, b, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
                using (var sub = new Font("Segoe UI", 9f))
                using (var b = new SolidBrush(Color.FromArgb(90, 90, 100)))
                    g.DrawString("BIM SOLID", sub, b, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
            };

            var body = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };

            // The card starts `Sc(14)` from the left and spans the width minus both side margins.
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
                using (var accent = new SolidBrush(result.Mandatory ? Color.FromArgb(180, 60, 50) : AlertTheme.Gold))
                    g.FillRectangle(accent, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), infoBox.Height - AlertTheme.Sc(20));
                using (var f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (var b = new SolidBrush(AlertTheme.TextMain))
                    g.DrawString(title, f, b, new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(10), infoBox.Width - AlertTheme.Sc(24), AlertTheme.Sc(22)));
                using (var f = new Font("Segoe UI", 9f))
                using (var dim = new SolidBrush(AlertTheme.TextDim))
                using (var gold = new SolidBrush(AlertTheme.Gold))
                {
                    g.DrawString("Current version", f, dim, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(38)));
                    g.DrawString(result.CurrentVersion ?? string.Empty, f, dim, new PointF(AlertTheme.Sc(130), AlertTheme.Sc(38)));
                    g.DrawString("Latest version", f, dim, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(56)));
                    g.DrawString(result.LatestVersion ?? string.Empty, f, gold, new PointF(AlertTheme.Sc(130), AlertTheme.Sc(56)));
                }
                // Drawn with the same flags, width and capped height that were measured in the
                // constructor, so the wrapping matches the space reserved for it.
                using (var f = new Font("Segoe UI", 9f))
                    TextRenderer.DrawText(g, message, f, new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(80), textW, msgH), AlertTheme.TextMain, TextFormatFlags.WordBreak);
            };

            int gap = AlertTheme.Sc(8);
            // Two equal buttons and one gap fill the width between the side margins; if the scaled
            // values were 420, 28 and 8, each button would be 192 wide.
            int btnHalf = (w - AlertTheme.Sc(28) - gap) / 2;

            var btnLater = new Panel { Name = "btnLater", Bounds = new Rectangle(AlertTheme.Sc(14), btnY, btnHalf, btnH), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            // A hover flag captured by the closures below; `MouseEnter` and `MouseLeave` flip it
            // and `Invalidate` repaints the brighter or dimmer look.
            bool laterH = false;
            btnLater.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = AlertTheme.RoundRect(new Rectangle(0, 0, btnLater.Width - 1, btnLater.Height - 1), AlertTheme.Sc(8)))
                using (var fill = new SolidBrush(laterH ? Color.FromArgb(34, 30, 18) : AlertTheme.CardBg))
                using (var pen = new Pen(Color.FromArgb(laterH ? 160 : 85, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), laterH ? 1.5f : 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                using (var f = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var b = new SolidBrush(Color.FromArgb(laterH ? 230 : 165, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B)))
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Later", f, b, new RectangleF(0, 0, btnLater.Width, btnLater.Height), sf);
                }
            };
            btnLater.MouseEnter += (s, e) => { laterH = true; btnLater.Invalidate(); };
            btnLater.MouseLeave += (s, e) => { laterH = false; btnLater.Invalidate(); };
            // Later records its choice and a Cancel result; Download below records its choice with
            // OK.
            btnLater.Click += (s, e) => { _choice = UpdateDialogChoice.Later; DialogResult = DialogResult.Cancel; Close(); };

            var btnDownload = AlertTheme.PrimaryButton("btnDownload", "Download", new Rectangle(AlertTheme.Sc(14) + btnHalf + gap, btnY, btnHalf, btnH),
                (s, e) => { _choice = UpdateDialogChoice.Download; DialogResult = DialogResult.OK; Close(); });

            // The body is added before the header; docking works in reverse z-order, so the header
            // takes the top strip first and the body fills the space below it.
            body.Controls.AddRange(new Control[] { infoBox, btnLater, btnDownload });
            Controls.Add(body);
            Controls.Add(header);
        }
    }
}
