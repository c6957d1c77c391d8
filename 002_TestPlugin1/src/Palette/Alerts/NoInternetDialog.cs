/*
 * Shows a fixed-size, borderless modal alert saying an internet connection is needed to verify the
 * license before exporting. Show builds the form, displays it modally and disposes it when it
 * closes. The constructor builds a header strip docked at the top and a fill panel holding an
 * icon, an info box and an OK panel. Each part is drawn by its own Paint handler rather than by
 * standard controls. The OK panel acts as the button: clicking it sets DialogResult.OK and closes
 * the form, so Show returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette.Alerts;

public sealed class NoInternetDialog : Form
{
    // owner が無くてもモーダル表示できる
    public static DialogResult Show(IWin32Window owner)
    {
        // ShowDialog does not dispose the form when it closes, so the using declaration releases
        // it once Show returns.
        using var f = new NoInternetDialog();
        return owner is null ? f.ShowDialog() : f.ShowDialog(owner);
    }

    private NoInternetDialog()
    {
        int W = AlertTheme.Sc(400), H = AlertTheme.Sc(340);
        // Making the maximum and minimum sizes equal to Size stops the form from being resized.
        Size = new Size(W, H); MaximumSize = new Size(W, H); MinimumSize = new Size(W, H);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = AlertTheme.Bg; ShowInTaskbar = false; DoubleBuffered = true;

        Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle ends at Width - 1 and Height - 1 so that the outline's right and
            // bottom edges fall inside the form and are not cut off.
            using var path = AlertTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), AlertTheme.Sc(12));
            using var pen = new Pen(AlertTheme.Gold, 1.5f);
            g.DrawPath(pen, path);
        };

        // ── Header ──
        int headerH = AlertTheme.Sc(80);
        var header = new Panel { Dock = DockStyle.Top, Height = headerH, BackColor = AlertTheme.HeaderBg };
        header.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var hp = AlertTheme.RoundRectTop(new Rectangle(0, 0, header.Width, header.Height), AlertTheme.Sc(12));
            using var hb = new SolidBrush(AlertTheme.HeaderBg);
            g.FillPath(hb, hp);
            using var redAccent = new SolidBrush(Color.FromArgb(180, 60, 50));
            // The red accent bar starts Sc(14) from the top and is Sc(28) shorter than the header,
            // which leaves an equal gap above and below it.
            g.FillRectangle(redAccent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
            // A gold pen with alpha 55 draws a faint separator along the header's last pixel row.
            using var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B));
            g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
            using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
            using var titleBrush = new SolidBrush(AlertTheme.TextMain);
            g.DrawString("No Internet Connection", titleFont, titleBrush, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
            using var subFont = new Font("Segoe UI", 9f);
            using var subBrush = new SolidBrush(Color.FromArgb(90, 90, 100));
            g.DrawString("BIM SOLID", subFont, subBrush, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
        };

        // ── Content ──
        var content = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };

        // Warning icon
        var iconPanel = new Panel { Bounds = new Rectangle((W - AlertTheme.Sc(80)) / 2, AlertTheme.Sc(10), AlertTheme.Sc(80), AlertTheme.Sc(80)), BackColor = Color.Transparent };
        iconPanel.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The centre is moved down by Sc(6) so the upward wifi arcs have room above it.
            int cx = iconPanel.Width / 2; int cy = iconPanel.Height / 2 + AlertTheme.Sc(6);
            // This draws a red glow near the top-left red X. The ring with i = 12 is the largest
            // and has alpha 2. Each later ring is smaller and more opaque, up to alpha 13 at i =
            // 1, so the glow fades outward.
            for (int i = 12; i >= 1; i--) { using var ob = new SolidBrush(Color.FromArgb(Math.Max(0,14-i),220,70,55)); g.FillEllipse(ob, cx-AlertTheme.Sc(34)-i, -i, AlertTheme.Sc(22)+i*2, AlertTheme.Sc(22)+i*2); }
            var outerArcColor = Color.FromArgb(95,95,110); var middleArcColor = Color.FromArgb(70,70,82); var innerArcColor = Color.FromArgb(50,50,60);
            var wifiR = new[] { AlertTheme.Sc(30), AlertTheme.Sc(20), AlertTheme.Sc(11) };
            var wifiC = new[] { outerArcColor, middleArcColor, innerArcColor };
            // An arc that starts at 210° and sweeps 120° ends at 330°. With y pointing down, this
            // gives an arc centred straight up. The outer, middle and inner arcs (radii 30, 20 and
            // 11) get darker toward the centre.
            for (int i = 0; i < 3; i++) { using var pen = new Pen(wifiC[i], AlertTheme.Sc(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round }; g.DrawArc(pen, cx-wifiR[i], cy-wifiR[i], wifiR[i]*2, wifiR[i]*2, 210, 120); }
            using var dot = new SolidBrush(Color.FromArgb(90,90,105)); g.FillEllipse(dot, cx-AlertTheme.Sc(4), cy+AlertTheme.Sc(5), AlertTheme.Sc(8), AlertTheme.Sc(8));
            using var redX = new Pen(Color.FromArgb(230,70,55), 3.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The red X is two diagonals across a Sc(20) square whose top-left corner is at (cx -
            // Sc(34), 0).
            int xx = cx - AlertTheme.Sc(34), xy = 0; g.DrawLine(redX, xx, xy, xx+AlertTheme.Sc(20), xy+AlertTheme.Sc(20)); g.DrawLine(redX, xx+AlertTheme.Sc(20), xy, xx, xy+AlertTheme.Sc(20));
        };

        // Info box
        var infoBox = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(98), W - AlertTheme.Sc(28), AlertTheme.Sc(96)), BackColor = Color.Transparent };
        infoBox.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var ibp = AlertTheme.RoundRect(new Rectangle(0, 0, infoBox.Width - 1, infoBox.Height - 1), AlertTheme.Sc(8));
            using var ibb = new SolidBrush(AlertTheme.CardBg);
            g.FillPath(ibb, ibp);
            using var ibd = new Pen(Color.FromArgb(35, 35, 42)); g.DrawPath(ibd, ibp);
            using var redBar = new SolidBrush(Color.FromArgb(180, 60, 50)); g.FillRectangle(redBar, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), infoBox.Height - AlertTheme.Sc(20));
            using var headingFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var headingBrush = new SolidBrush(AlertTheme.TextMain);
            g.DrawString("Internet Required", headingFont, headingBrush, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(10)));
            using var textFont = new Font("Segoe UI", 9f);
            using var textBrush = new SolidBrush(AlertTheme.TextDim);
            // Drawing into a RectangleF keeps the text inside the box; the \n characters set the
            // line breaks.
            g.DrawString("An active internet connection is required\nto verify your license before exporting.\n\nPlease check your connection and try again.", textFont, textBrush, new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(32), infoBox.Width - AlertTheme.Sc(24), AlertTheme.Sc(64)));
        };

        // OK button
        var btnOk = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(208), W - AlertTheme.Sc(28), AlertTheme.Sc(44)), Cursor = Cursors.Hand, BackColor = Color.Transparent };
        // The paint and mouse handlers share this captured flag. MouseEnter and MouseLeave change
        // it and call Invalidate so the panel repaints in its hover or normal look.
        bool okH = false;
        btnOk.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0,0,btnOk.Width-1,btnOk.Height-1);
            // When the mouse is over the button, six rounded rings are drawn behind it. The
            // outermost ring (i = 6) has alpha 7 and the innermost (i = 1) has alpha 22. The
            // corner radius grows with i so the rings stay even around the button.
            if (okH) { for (int i = 6; i >= 1; i--) { using var glow = AlertTheme.RoundRect(new Rectangle(r.X-i,r.Y-i,r.Width+i*2,r.Height+i*2), AlertTheme.Sc(8)+i); using var gb = new SolidBrush(Color.FromArgb(Math.Max(0,25-i*3),AlertTheme.Gold.R,AlertTheme.Gold.G,AlertTheme.Gold.B)); g.FillPath(gb, glow); } }
            using var pl = AlertTheme.RoundRect(r, AlertTheme.Sc(8));
            using var pb = new SolidBrush(okH ? Color.FromArgb(68,52,14) : Color.FromArgb(48,37,10));
            g.FillPath(pb, pl);
            using var pp = new Pen(Color.FromArgb(okH?220:140,AlertTheme.Gold.R,AlertTheme.Gold.G,AlertTheme.Gold.B), okH ? 2f : 1.5f);
            g.DrawPath(pp, pl);
            using var f = new Font("Segoe UI", 11f, FontStyle.Bold);
            using var tb = new SolidBrush(Color.FromArgb(okH?255:220,AlertTheme.Gold.R,AlertTheme.Gold.G,AlertTheme.Gold.B));
            using var sf = new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
            g.DrawString("OK", f, tb, r, sf);
        };
        btnOk.MouseEnter += (_, _) => { okH = true; btnOk.Invalidate(); };
        btnOk.MouseLeave += (_, _) => { okH = false; btnOk.Invalidate(); };
        // DialogResult is set before Close, so the modal dialog ends with OK rather than Cancel.
        btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        content.Controls.Add(iconPanel); content.Controls.Add(infoBox); content.Controls.Add(btnOk);
        // WinForms lays out docked controls in reverse order of how they were added. Adding the
        // Fill panel first lets the Top header claim its strip first, and the content fills only
        // the space that remains.
        Controls.Add(content); Controls.Add(header);
    }
}
