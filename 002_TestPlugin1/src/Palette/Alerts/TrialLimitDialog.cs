/*
 * Shows a fixed-size, borderless modal dialog saying the trial's item-selection limit has been
 * reached, and draws almost all of it with GDI+ Paint handlers. Show is the only way in: it builds
 * the dialog through the private constructor, shows it modally and disposes it afterwards.
 * InitDialog puts a header panel and a body panel on the form. The body holds an icon panel, an
 * info card and two button panels from CreateGoldButton, all positioned from dlgW and drawn with
 * AlertTheme colours and rounded paths. The Upgrade button opens a web page through the shell, and
 * OK closes the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette.Alerts
{
    public sealed class TrialLimitDialog : Form
    {
        private readonly Image _logo;

        public static void Show(IWin32Window? owner, Image logo)
        {
            // The using statement disposes the form once ShowDialog returns. Without an owner, the
            // dialog is shown without a parent window.
            using var dlg = new TrialLimitDialog(logo);
            if (owner != null)
                dlg.ShowDialog(owner);
            else
                dlg.ShowDialog();
        }

        /// <summary>
        /// The constructor is private, so callers must go through Show. The dialog stores the logo
        /// and draws it but never disposes it, so the caller keeps ownership of the image.
        /// </summary>
        private TrialLimitDialog(Image logo)
        {
            _logo = logo;
            InitDialog();
        }

        private void InitDialog()
        {
            int dlgW = AlertTheme.Sc(410);
            int dlgH = AlertTheme.Sc(360);

            // Setting MinimumSize and MaximumSize to the same value locks the dialog's size, which
            // the hard-coded child coordinates below depend on.
            Size = new Size(dlgW, dlgH); MaximumSize = MinimumSize = new Size(dlgW, dlgH);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = AlertTheme.Bg;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyPreview = true;

            // KeyPreview lets the form see key presses before its child panels do. This handler
            // marks Escape as handled and does nothing else with it.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; } };
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is inset by one pixel (Width - 1, Height - 1) so the gold outline's
                // right and bottom edges stay inside the client area. A borderless form has no
                // other frame.
                using var outer = AlertTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), AlertTheme.Sc(12));
                using var pen = new Pen(AlertTheme.Gold, 1.5f);
                e.Graphics.DrawPath(pen, outer);
            };

            var header = new Panel { Dock = DockStyle.Top, Height = AlertTheme.Sc(80), BackColor = AlertTheme.HeaderBg };
            header.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var shape = AlertTheme.RoundRectTop(new Rectangle(0, 0, header.Width, header.Height), AlertTheme.Sc(12));
                using var bg = new SolidBrush(AlertTheme.HeaderBg);
                g.FillPath(bg, shape);
                using var left = new SolidBrush(Color.FromArgb(220, 160, 60));
                // This draws an accent bar 3 wide at the header's left edge, inset by 14 from both
                // the top and the bottom, which is why Sc(28) is subtracted from the height.
                g.FillRectangle(left, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
                using var bottom = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1);
                // The bottom rule is drawn at Height - 1 because a line at Height would fall just
                // outside the panel.
                g.DrawLine(bottom, 0, header.Height - 1, header.Width, header.Height - 1);

                int textX;
                // The text start depends on whether there is a logo. With a logo at x = Sc(16) and
                // Sc(40) wide, the logo ends at Sc(56), and text at Sc(70) leaves a gap of Sc(14).
                // Without a logo the text starts at Sc(20).
                if (_logo != null)
                {
                    int logoSizePx = AlertTheme.Sc(40);
                    var logoBounds = new Rectangle(AlertTheme.Sc(16), AlertTheme.Sc(20), logoSizePx, logoSizePx);
                    using var logoBg = new SolidBrush(Color.FromArgb(26, 20, 8));
                    using var logoPath = AlertTheme.RoundRect(logoBounds, AlertTheme.Sc(8));
                    g.FillPath(logoBg, logoPath);
                    // The image is drawn Sc(4) inside its rounded backdrop on every side, so the
                    // backdrop shows as a frame around it.
                    g.DrawImage(_logo, new Rectangle(logoBounds.X + AlertTheme.Sc(4), logoBounds.Y + AlertTheme.Sc(4), logoBounds.Width - AlertTheme.Sc(8), logoBounds.Height - AlertTheme.Sc(8)));
                    using var logoBorder = new Pen(Color.FromArgb(90, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), 1);
                    g.DrawPath(logoBorder, logoPath);
                    textX = AlertTheme.Sc(70);
                }
                else
                {
                    textX = AlertTheme.Sc(20);
                }

                using var titleFont = new Font("Segoe UI", 13, FontStyle.Bold);
                using var titleBrush = new SolidBrush(AlertTheme.TextMain);
                g.DrawString("Trial Limit Reached", titleFont, titleBrush, new PointF(textX, AlertTheme.Sc(14)));

                using var subFont = new Font("Segoe UI", 9f);
                using var subBrush = new SolidBrush(Color.FromArgb(90, 90, 100));
                g.DrawString("BIM SOLID", subFont, subBrush, new PointF(textX + 1, AlertTheme.Sc(37)));
            };

            var body = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };

            var iconPanel = new Panel
            {
                Bounds = new Rectangle(((dlgW) - AlertTheme.Sc(90)) / 2, AlertTheme.Sc(8), AlertTheme.Sc(90), AlertTheme.Sc(82)),
                BackColor = Color.Transparent
            };
            iconPanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                int cx = iconPanel.Width / 2, cy = iconPanel.Height / 2;
                var tagRect = new Rectangle(cx - AlertTheme.Sc(30), cy - AlertTheme.Sc(22), AlertTheme.Sc(60), AlertTheme.Sc(44));
                // The glow rings go from the largest (i = 8, alpha 22 − 16 = 6) to the smallest (i
                // = 1, alpha 20). The translucent fills stack up, so the glow is brightest next to
                // the tag. Math.Max stops the alpha from going negative if the loop range grows.
                for (int i = 8; i >= 1; i--)
                {
                    using var glow = new SolidBrush(Color.FromArgb(Math.Max(0, 22 - i * 2), AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B));
                    using var gp = AlertTheme.RoundRect(new Rectangle(tagRect.X - i, tagRect.Y - i, tagRect.Width + i * 2, tagRect.Height + i * 2), AlertTheme.Sc(10) + i);
                    g.FillPath(glow, gp);
                }
                using (var tagFill = new LinearGradientBrush(tagRect, Color.FromArgb(34, 34, 42), Color.FromArgb(12, 12, 16), LinearGradientMode.Vertical))
                using (var tag = AlertTheme.RoundRect(tagRect, AlertTheme.Sc(10)))
                    g.FillPath(tagFill, tag);
                using (var border = new Pen(AlertTheme.Gold, AlertTheme.Sc(2))) using (var tag = AlertTheme.RoundRect(tagRect, AlertTheme.Sc(10))) g.DrawPath(border, tag);
                using (var trial = new Font("Segoe UI", 7.5f, FontStyle.Bold)) using (var b = new SolidBrush(Color.FromArgb(170, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B))) g.DrawString("TRIAL", trial, b, new PointF(tagRect.X + AlertTheme.Sc(8), tagRect.Y + AlertTheme.Sc(6)));
                // The count "5" is literal text, so it has to be changed by hand to stay in line
                // with the sentence in the info card below.
                using (var countFont = new Font("Segoe UI", 19, FontStyle.Bold)) using (var b = new SolidBrush(Color.FromArgb(245, 205, 95))) g.DrawString("5", countFont, b, new RectangleF(tagRect.X + AlertTheme.Sc(8), tagRect.Y + AlertTheme.Sc(14), AlertTheme.Sc(28), AlertTheme.Sc(28)));
                using (var small = new Font("Segoe UI", 7, FontStyle.Bold)) using (var b = new SolidBrush(Color.FromArgb(120, 120, 135))) g.DrawString("items", small, b, new PointF(tagRect.X + AlertTheme.Sc(32), tagRect.Y + AlertTheme.Sc(28)));
                int lockW = AlertTheme.Sc(20), lockH = AlertTheme.Sc(16);
                int lockRight = tagRect.Right - AlertTheme.Sc(8), lockTop = tagRect.Y - AlertTheme.Sc(8);
                // The lock body is centred on lockRight and starts at tagRect.Y − Sc(8) + Sc(10).
                // That places it over the tag's upper-right corner.
                var lockBody = new Rectangle(lockRight - lockW / 2, lockTop + AlertTheme.Sc(10), lockW, lockH);
                using (var shackle = new Pen(Color.FromArgb(210, 140, 40), AlertTheme.Sc(3)))
                {
                    shackle.StartCap = shackle.EndCap = LineCap.Round;
                    // The arc starts at 180° and sweeps 180°, which draws the upper half of an
                    // ellipse. That half sits above the lock body and forms the shackle.
                    g.DrawArc(shackle, lockBody.X + AlertTheme.Sc(4), lockBody.Y - AlertTheme.Sc(11), lockBody.Width - AlertTheme.Sc(8), AlertTheme.Sc(18), 180, 180);
                }
                using (var fill = new SolidBrush(Color.FromArgb(210, 140, 40))) using (var p = AlertTheme.RoundRect(lockBody, AlertTheme.Sc(4))) g.FillPath(fill, p);
                using (var keyhole = new SolidBrush(Color.FromArgb(255, 235, 180)))
                    g.FillEllipse(keyhole, lockBody.X + lockBody.Width / 2 - AlertTheme.Sc(2), lockBody.Y + AlertTheme.Sc(5), AlertTheme.Sc(4), AlertTheme.Sc(4));
            };

            var info = new Panel
            {
                Bounds = new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(98), dlgW - AlertTheme.Sc(28), AlertTheme.Sc(96)),
                BackColor = Color.Transparent
            };
            info.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var card = AlertTheme.RoundRect(new Rectangle(0, 0, info.Width - 1, info.Height - 1), AlertTheme.Sc(8));
                using var bg = new SolidBrush(AlertTheme.CardBg);
                g.FillPath(bg, card);
                using var border = new Pen(Color.FromArgb(35, 35, 42), 1);
                g.DrawPath(border, card);
                using var mark = new SolidBrush(Color.FromArgb(220, 160, 60));
                g.FillRectangle(mark, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), info.Height - AlertTheme.Sc(20));
                using var headingFont = new Font("Segoe UI", 10, FontStyle.Bold);
                using var headingBrush = new SolidBrush(AlertTheme.TextMain);
                g.DrawString("Trial plan limitations reached", headingFont, headingBrush, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(10)));
                using var textFont = new Font("Segoe UI", 9f);
                using var textBrush = new SolidBrush(AlertTheme.TextDim);
                // Drawing into a RectangleF makes the text wrap and clip to the card. The \n
                // characters force the three-line layout.
                g.DrawString("Trial version allows selecting only 5 items.\nUpgrade your subscription to unlock\nunlimited export and premium features.", textFont, textBrush, new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(34), info.Width - AlertTheme.Sc(24), AlertTheme.Sc(58)));
            };

            int buttonsY = AlertTheme.Sc(214);
            int buttonHeight = AlertTheme.Sc(44);
            int gap = AlertTheme.Sc(8);
            // Each button gets half of the width left after the two side margins and the gap. For
            // example, with dlgW = 410 that is (410 − 28 − 8) / 2 = 187.
            int halfWidth = (dlgW - AlertTheme.Sc(28) - gap) / 2;
            var upgradeButton = CreateGoldButton("Upgrade Plan", new Rectangle(AlertTheme.Sc(14), buttonsY, halfWidth, buttonHeight), false);
            upgradeButton.Click += (s, e) =>
            {
                try
                {
                    // UseShellExecute = true sends the address to the system's default handler
                    // instead of trying to run it as an executable. If the launch fails, the
                    // exception is caught and the dialog stays open.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/BIMSolid")
                    {
                        UseShellExecute = true
                    });
                }
                catch { }
            };
            var okButton = CreateGoldButton("OK", new Rectangle(AlertTheme.Sc(14) + halfWidth + gap, buttonsY, halfWidth, buttonHeight), true);
            // The OK button sets DialogResult before closing, so ShowDialog returns OK. Show
            // ignores the result.
            okButton.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            body.Controls.Add(iconPanel);
            body.Controls.Add(info);
            body.Controls.Add(upgradeButton);
            body.Controls.Add(okButton);
            // The body is added before the header so that WinForms docks the later-added header
            // first. The Fill-docked body then takes only the space below the header. Reversing
            // the two Add calls would let the body claim the whole client area.
            Controls.Add(body);
            Controls.Add(header);
        }

        /// <summary>
        /// Builds a Panel that acts as a button: it has a hand cursor, its own Paint handler, and
        /// the Panel's Click event. Filled selects the stronger style used by OK, which also gets a
        /// hover glow.
        /// </summary>
        private Panel CreateGoldButton(string text, Rectangle bounds, bool filled)
        {
            var btn = new Panel { Bounds = bounds, Cursor = Cursors.Hand, BackColor = Color.Transparent };
            // Each call has its own hov local, captured by that button's handlers. Hover state is
            // therefore never shared between the two buttons.
            bool hov = false;
            btn.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var r = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
                if (filled && hov)
                {
                    // The hover glow fades from alpha 4 on the outermost ring (i = 6) to 24 on the
                    // innermost (i = 1). It only appears on a filled button while hovered.
                    for (int i = 6; i >= 1; i--)
                    {
                        using var glow = new SolidBrush(Color.FromArgb(Math.Max(0, 28 - i * 4), AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B));
                        using var gp = AlertTheme.RoundRect(new Rectangle(r.X - i, r.Y - i, r.Width + i * 2, r.Height + i * 2), AlertTheme.Sc(8) + i);
                        g.FillPath(glow, gp);
                    }
                }
                using var path = AlertTheme.RoundRect(r, AlertTheme.Sc(8));
                // The background depends on filled and hov together: dark amber for filled,
                // brighter when hovered. An unfilled button uses the card colour, or a warm dark
                // tone when hovered.
                using var bg = new SolidBrush(filled ? (hov ? Color.FromArgb(68, 52, 14) : Color.FromArgb(48, 37, 10)) : (hov ? Color.FromArgb(34, 30, 18) : AlertTheme.CardBg));
                g.FillPath(bg, path);
                using var border = new Pen(Color.FromArgb(hov ? 220 : 140, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B), hov ? 2 : 1.5f);
                g.DrawPath(border, path);
                using var font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
                using var brush = new SolidBrush(Color.FromArgb(hov ? 255 : 220, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B));
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(text, font, brush, r, format);
            };
            // Changing hov does not redraw anything by itself. Invalidate queues a repaint so the
            // Paint handler picks up the new state.
            btn.MouseEnter += (s, e) => { hov = true; btn.Invalidate(); };
            btn.MouseLeave += (s, e) => { hov = false; btn.Invalidate(); };
            return btn;
        }
    }
}
