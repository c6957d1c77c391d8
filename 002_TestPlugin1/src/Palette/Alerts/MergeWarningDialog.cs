using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette.Alerts;

/// <summary>
/// Borderless alert with a fixed size, shown when a solid union fails. The border, header and
/// buttons are all painted by hand; returns Yes or No.
/// </summary>
public sealed class MergeWarningDialog : Form
{
    // Yes = keep merging and list each failed union; No = cancel the merge (export goes on unmerged)
    public static DialogResult ShowDialogCentered(IWin32Window owner)
    {
        using var f = new MergeWarningDialog();
        // Without an owner there is no parent to centre on, so the dialog centres on the screen
        // instead.
        f.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        return owner is null ? f.ShowDialog() : f.ShowDialog(owner);
    }

    private MergeWarningDialog()
    {
        // Equal minimum and maximum sizes pin the dialog at 420×300 at 96 DPI, scaled by
        // AlertTheme.Sc (e.g. 525×375 at 120 DPI).
        int W = AlertTheme.Sc(420), H = AlertTheme.Sc(300);
        Size = new Size(W, H); MaximumSize = new Size(W, H); MinimumSize = new Size(W, H);
        FormBorderStyle = FormBorderStyle.None;
        BackColor = AlertTheme.Bg; ShowInTaskbar = false; DoubleBuffered = true;
        Text = "Merge Failed";

        Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width-1 and Height-1 keep the right and bottom edges of the 1.5-px outline inside
            // the client area.
            using var path = AlertTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), AlertTheme.Sc(12));
            using var pen = new Pen(AlertTheme.Gold, 1.5f);
            g.DrawPath(pen, path);
        };

        // ── Header ──
        var header = new Panel { Dock = DockStyle.Top, Height = AlertTheme.Sc(80), BackColor = AlertTheme.HeaderBg };
        header.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var hp = AlertTheme.RoundRectTop(new Rectangle(0, 0, header.Width, header.Height), AlertTheme.Sc(12));
            using var hb = new SolidBrush(AlertTheme.HeaderBg);
            g.FillPath(hb, hp);
            using var accent = new SolidBrush(Color.FromArgb(220, 160, 60));
            // Accent bar is 3 px wide and inset 14 px at top and bottom, so its height is the
            // header height minus 28.
            g.FillRectangle(accent, 0, AlertTheme.Sc(14), AlertTheme.Sc(3), header.Height - AlertTheme.Sc(28));
            using var sep = new Pen(Color.FromArgb(55, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B));
            g.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
            using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
            using var titleBrush = new SolidBrush(AlertTheme.TextMain);
            g.DrawString("Merge Failed", titleFont, titleBrush, new PointF(AlertTheme.Sc(20), AlertTheme.Sc(13)));
            using var subFont = new Font("Segoe UI", 9f);
            using var subBrush = new SolidBrush(Color.FromArgb(90, 90, 100));
            g.DrawString("BIM SOLID", subFont, subBrush, new PointF(AlertTheme.Sc(21), AlertTheme.Sc(35)));
        };

        // ── Content ──
        var content = new Panel { Dock = DockStyle.Fill, BackColor = AlertTheme.Bg };

        var infoBox = new Panel { Bounds = new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(16), W - AlertTheme.Sc(28), AlertTheme.Sc(130)), BackColor = Color.Transparent };
        infoBox.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var ibp = AlertTheme.RoundRect(new Rectangle(0, 0, infoBox.Width - 1, infoBox.Height - 1), AlertTheme.Sc(8));
            using var ibb = new SolidBrush(AlertTheme.CardBg);
            g.FillPath(ibb, ibp);
            using var ibd = new Pen(Color.FromArgb(35, 35, 42)); g.DrawPath(ibd, ibp);
            using var bar = new SolidBrush(Color.FromArgb(220, 160, 60)); g.FillRectangle(bar, 0, AlertTheme.Sc(10), AlertTheme.Sc(3), infoBox.Height - AlertTheme.Sc(20));
            using var headingFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var headingBrush = new SolidBrush(AlertTheme.TextMain);
            g.DrawString("A solid union failed", headingFont, headingBrush, new PointF(AlertTheme.Sc(14), AlertTheme.Sc(10)));
            using var textFont = new Font("Segoe UI", 9f);
            using var textBrush = new SolidBrush(AlertTheme.TextDim);
            g.DrawString("Some solids could not be merged together.\n\nContinue: keep merging and list each failed\nunion in the progress window.\nCancel merge: export the solids unmerged.", textFont, textBrush, new RectangleF(AlertTheme.Sc(14), AlertTheme.Sc(32), infoBox.Width - AlertTheme.Sc(24), AlertTheme.Sc(96)));
        };

        // Two equal buttons share the width minus a 14-px margin on each side and a 10-px gap:
        // (420-38)/2 = 191 at 96 DPI. The second button starts at 24+bw, which is 14+bw+10.
        int bw = (W - AlertTheme.Sc(38)) / 2;
        var btnYes = MakeButton("Continue", true, new Rectangle(AlertTheme.Sc(14), AlertTheme.Sc(160), bw, AlertTheme.Sc(44)), DialogResult.Yes);
        var btnNo = MakeButton("Cancel merge", false, new Rectangle(AlertTheme.Sc(24) + bw, AlertTheme.Sc(160), bw, AlertTheme.Sc(44)), DialogResult.No);

        content.Controls.Add(infoBox); content.Controls.Add(btnYes); content.Controls.Add(btnNo);
        // Docking lays out the last-added control first, so the header takes its 80 px at the top
        // before the content fills the rest. Adding them the other way round would put the content
        // under the header.
        Controls.Add(content); Controls.Add(header);
    }

    /// <summary>
    /// A Panel painted to look like a button. Its Name follows the result: "btnYes" for Yes,
    /// anything else "btnNo".
    /// </summary>
    private Panel MakeButton(string text, bool filled, Rectangle bounds, DialogResult result)
    {
        var btn = new Panel { Bounds = bounds, Cursor = Cursors.Hand, BackColor = Color.Transparent, Name = result == DialogResult.Yes ? "btnYes" : "btnNo" };
        // Each button's closure captures its own hover flag, so the two buttons track hover
        // independently.
        bool hover = false;
        btn.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
            using var pl = AlertTheme.RoundRect(r, AlertTheme.Sc(8));
            using var pb = new SolidBrush(filled ? (hover ? Color.FromArgb(68, 52, 14) : Color.FromArgb(48, 37, 10)) : (hover ? Color.FromArgb(30, 30, 38) : AlertTheme.CardBg));
            g.FillPath(pb, pl);
            using var pp = new Pen(filled ? Color.FromArgb(hover ? 220 : 140, AlertTheme.Gold.R, AlertTheme.Gold.G, AlertTheme.Gold.B) : Color.FromArgb(hover ? 90 : 55, 90, 90, 100), hover ? 2f : 1.5f);
            g.DrawPath(pp, pl);
            using var f = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var tb = new SolidBrush(filled ? AlertTheme.Gold : AlertTheme.TextDim);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, f, tb, r, sf);
        };
        btn.MouseEnter += (_, _) => { hover = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { hover = false; btn.Invalidate(); };
        // A Panel is not an IButtonControl, so the result has to be set by hand before closing.
        // ShowDialogCentered then returns it.
        btn.Click += (_, _) => { DialogResult = result; Close(); };
        return btn;
    }
}
