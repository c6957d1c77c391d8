/*
 * Paints a custom WinForms button in one of three looks chosen by Style: a gold gradient fill with
 * dark text, a gold outline with gold text, or text alone. Mouse enter, leave, down and up events
 * set the hover and press flags and call Invalidate, so OnPaint redraws with a color picked from
 * those flags.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExportSolidPlugin;


public class GoldButton : Control {
    private static readonly Color Gold     = Color.FromArgb(201, 168, 76);
    private static readonly Color GoldHov  = Color.FromArgb(230, 196, 100);
    private static readonly Color GoldDark = Color.FromArgb(160, 128,  50);
    private static readonly Color Bg       = Color.FromArgb(  8,   8,  10);
    private static readonly Color LinkDim  = Color.FromArgb( 90,  90, 100);

    /// <summary>
    /// These flags are read only by OnPaint, which checks _press before _hov, so a press while
    /// hovered shows the pressed shade.
    /// </summary>
    private bool _hov, _press;

    [System.ComponentModel.DefaultValue(GoldButtonStyle.Filled)]
    public GoldButtonStyle Style { get; set; } = GoldButtonStyle.Filled;

    public GoldButton() {
        // Double buffering, with all painting done in WM_PAINT, keeps the hover and press repaints
        // from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        Cursor = Cursors.Hand;
        Font   = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    }

    protected override void OnMouseEnter(EventArgs e) { _hov = true;  Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hov = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _press = true;  Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e)   { _press = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // One pixel is taken off each size so the outline's right and bottom edges fall inside the
        // control.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        var col  = _press ? GoldDark : _hov ? GoldHov : Gold;

        using var sf = new StringFormat {
            Alignment     = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        switch (Style) {
            case GoldButtonStyle.Filled:
                // The gradient runs from the state color at the top to GoldDark at the bottom, so
                // while pressed both ends match and the fill is flat.
                using (var p = new System.Drawing.Drawing2D.LinearGradientBrush(new Point(0,0), new Point(0,Height), col, GoldDark))
                    g.FillRectangle(p, rect);
                using (var sb = new SolidBrush(Bg))
                    g.DrawString(Text, Font, sb, rect, sf);
                break;
            case GoldButtonStyle.Outline:
                using (var pen = new Pen(col, 1.5f))
                    g.DrawRectangle(pen, rect);
                using (var sb = new SolidBrush(col))
                    g.DrawString(Text, Font, sb, rect, sf);
                break;
            case GoldButtonStyle.Link:
                using (var sb = new SolidBrush(_hov ? GoldHov : LinkDim))
                    g.DrawString(Text, Font, sb, rect, sf);
                break;
        }
    }
}
