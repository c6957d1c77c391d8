/*
 * Builds a borderless, rounded-corner modal dialog that lists failed surfaces with their reasons
 * and lets the user choose which ones to resolve. The constructor stacks four rows in a
 * TableLayoutPanel: header, hint, list and buttons. It fills a ListView whose rows carry their
 * FailedSurfaceInfo in Tag, then wires the two buttons. Resolve copies the tagged objects of the
 * selected rows into SelectedItems and closes with OK. Skip closes with Cancel and leaves
 * SelectedItems empty, and Sc scales the pixel sizes to the screen DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ExportSolidPlugin.Models;

namespace ExportSolidPlugin.Palette
{
    /// <summary>
    /// Final dialog that lists all surfaces that could not be exported as solid.
    /// </summary>
    internal class FailedSurfacesDialog : Form
    {
        /// <summary>
        /// Scales a 96-DPI pixel size by the screen's horizontal DPI, for example Sc(12) at 144 DPI
        /// is round(12 * 1.5) = 18. If getting the screen Graphics throws, the unscaled value is
        /// returned.
        /// </summary>
        static int Sc(int px)
        {
            try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); }
            catch { return px; }
        }

        /// <summary>
        /// Starts as an empty list, and only the Resolve handler replaces it, so callers should
        /// read it after the dialog closes with OK.
        /// </summary>
        public List<FailedSurfaceInfo> SelectedItems { get; private set; } = new List<FailedSurfaceInfo>();

        /// <summary>
        /// failed may be null; the title then shows a count of 0 and the list stays empty.
        /// </summary>
        public FailedSurfacesDialog(List<FailedSurfaceInfo> failed)
        {
            Text            = "Failed Surfaces";
            // With no border there is no title bar, so Skip and Resolve are the visible ways to
            // close the dialog.
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            ShowInTaskbar   = false;
            BackColor       = Color.FromArgb(5, 5, 7);
            ClientSize      = new Size(Sc(400), Sc(320));
            // The rounded clip is built in Load so that Width and Height are final. It is set only
            // once, so a later resize keeps the old shape.
            Load           += (s, e) =>
            {
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                int dR   = Sc(12);
                int dW = Width, dH = Height;
                // Each arc is a quarter circle in a 2r square at one corner, traced clockwise from
                // top-left (180°) to bottom-left (90°). CloseFigure joins the arcs with straight
                // edges.
                path.AddArc(0,       0,       dR*2, dR*2, 180, 90);
                path.AddArc(dW-dR*2, 0,       dR*2, dR*2, 270, 90);
                path.AddArc(dW-dR*2, dH-dR*2, dR*2, dR*2,   0, 90);
                path.AddArc(0,       dH-dR*2, dR*2, dR*2,  90, 90);
                path.CloseFigure();
                Region = new System.Drawing.Region(path);
            };

            // ── Main panel ────────────────────────────────────────────────────
            var main = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 1,
                RowCount    = 4,
                Padding     = new Padding(0),
                Margin      = new Padding(0),
                BackColor   = Color.FromArgb(5, 5, 7)
            };
            // Three rows are fixed and the list row takes what is left; at 96 DPI that is 320 - 64
            // - 28 - 64 = 164 pixels.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(64)));   // header
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(28)));   // column hint
            main.RowStyles.Add(new RowStyle(SizeType.Percent,  100));      // list
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(64)));   // buttons
            Controls.Add(main);

            // ── Header ────────────────────────────────────────────────────────
            var banner = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(35, 14, 14)
            };

            banner.Paint += (s, e) =>
            {
                // Fades a half-transparent red from the left edge to transparent at the right over
                // the banner's dark red, then draws a separator on the bottom pixel row.
                using var brush = new LinearGradientBrush(
                    new Point(0, 0), new Point(banner.Width, 0),
                    Color.FromArgb(50, 200, 50, 50), Color.Transparent);
                e.Graphics.FillRectangle(brush, banner.ClientRectangle);
                using var sep = new Pen(Color.FromArgb(60, 200, 60, 60));
                e.Graphics.DrawLine(sep, 0, banner.Height - 1, banner.Width, banner.Height - 1);
            };

            var warnIcon = new Label
            {
                Text      = "⚠",
                Font      = new Font("Segoe UI", 20f),
                ForeColor = Color.FromArgb(220, 80, 80),
                AutoSize  = false,
                Width     = Sc(56),
                Dock      = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };

            var lblTitle = new Label
            {
                Text      = $"{failed?.Count ?? 0} Surface(s) Could Not Be Exported as Solid",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(225, 180, 180),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(Sc(12), 0, 0, 0),
                BackColor = Color.Transparent
            };
            // Docking is applied from the last-added control backwards, so warnIcon claims the
            // left strip first and lblTitle fills the rest. Reversing these two Adds would let the
            // Fill label cover the icon.
            banner.Controls.Add(lblTitle);
            banner.Controls.Add(warnIcon);
            main.Controls.Add(banner, 0, 0);

            // ── Sub-heading ───────────────────────────────────────────────────
            var lblHint = new Label
            {
                Text      = "   Select surfaces to resolve, then click Resolve.",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(80, 80, 95),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.FromArgb(14, 14, 18)
            };
            main.Controls.Add(lblHint, 0, 1);

            // ── List ──────────────────────────────────────────────────────────
            var listPad = new Panel
            {
                Dock      = DockStyle.Fill,
                Padding   = new Padding(Sc(12), Sc(6), Sc(12), Sc(4)),
                BackColor = Color.FromArgb(5, 5, 7)
            };

            var lv = new ListView
            {
                Dock          = DockStyle.Fill,
                View          = View.Details,
                FullRowSelect = true,
                GridLines     = false,
                MultiSelect   = true,
                Font          = new Font("Segoe UI", 10f),
                BackColor     = Color.FromArgb(14, 14, 18),
                ForeColor     = Color.FromArgb(200, 200, 215),
                BorderStyle   = BorderStyle.None,
                HeaderStyle   = ColumnHeaderStyle.Nonclickable
            };
            lv.Columns.Add("  Surface Name", 300);
            lv.Columns.Add("  Reason", 180);

            // Splits the client width 60/40 and keeps 4 pixels spare, for example 352 gives 211
            // and 352 - 211 - 4 = 137. It returns early while the list has no width yet.
            void fillWidths()
            {
                if (lv.ClientSize.Width <= 0) return;
                lv.Columns[0].Width = (int)(lv.ClientSize.Width * 0.60);
                lv.Columns[1].Width = lv.ClientSize.Width - lv.Columns[0].Width - 4;
            }
            // Replaces the initial 300/180 widths once the handle exists and again on every
            // resize.
            lv.HandleCreated += (s, e) => fillWidths();
            lv.Resize        += (s, e) => fillWidths();

            // Toggled after each row so that backgrounds alternate between two dark shades.
            bool alt = false;
            foreach (var f in failed ?? new System.Collections.Generic.List<FailedSurfaceInfo>())
            {
                // A blank name shows as "(unknown)" and a blank reason as "Too Many Triangles".
                // The two leading spaces line the text up with the padded column headers.
                string name = string.IsNullOrWhiteSpace(f.DisplayName) ? "(unknown)" : f.DisplayName;
                // Tag keeps the source object so Resolve can map selected rows back to it. Turning
                // off UseItemStyleForSubItems lets the reason cell keep its own red colour and
                // smaller font.
                var item = new ListViewItem("  " + name)
                {
                    BackColor = alt ? Color.FromArgb(18, 14, 14) : Color.FromArgb(14, 14, 18),
                    Font      = new Font("Segoe UI", 10f),
                    Tag       = f,
                    ForeColor = Color.FromArgb(200, 200, 215),
                    UseItemStyleForSubItems = false
                };
                item.SubItems.Add(new ListViewItem.ListViewSubItem
                {
                    Text      = "  " + (string.IsNullOrWhiteSpace(f.Reason) ? "Too Many Triangles" : f.Reason),
                    ForeColor = Color.FromArgb(200, 80, 80),
                    Font      = new Font("Segoe UI", 9.5f)
                });
                lv.Items.Add(item);
                alt = !alt;
            }
            listPad.Controls.Add(lv);
            main.Controls.Add(listPad, 0, 2);

            // ── Button bar ────────────────────────────────────────────────────
            var btnHost = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(12, 12, 16)
            };

            var btnSkip = new Button
            {
                Text      = "Skip",
                Width     = Sc(110),
                Height    = Sc(36),
                Font      = new Font("Segoe UI", 9.5f),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(20, 20, 26),
                ForeColor = Color.FromArgb(90, 90, 108),
                Cursor    = Cursors.Hand
            };
            btnSkip.FlatAppearance.BorderColor = Color.FromArgb(35, 35, 48);
            // Cancel leaves SelectedItems as the empty list it started as.
            btnSkip.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            var btnResolve = new Button
            {
                Text      = "Resolve  ▶",
                Width     = Sc(140),
                Height    = Sc(36),
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(35, 14, 14),
                ForeColor = Color.FromArgb(220, 80, 80),
                Cursor    = Cursors.Hand
            };
            btnResolve.FlatAppearance.BorderColor = Color.FromArgb(60, 200, 60, 60);
            btnResolve.Click += (s, e) =>
            {
                // A new list is built on each click, so a repeated click never doubles entries. If
                // no row is selected, the whole input list is copied instead, so Resolve with no
                // selection means resolve everything; null input gives an empty list.
                SelectedItems = new List<FailedSurfaceInfo>();
                foreach (ListViewItem item in lv.SelectedItems)
                    if (item.Tag is FailedSurfaceInfo fi) SelectedItems.Add(fi);
                if (SelectedItems.Count == 0)
                    SelectedItems = failed?.ToList() ?? new List<FailedSurfaceInfo>();
                DialogResult = DialogResult.OK;
                Close();
            };

            // Places Resolve 16 pixels from the right edge and Skip 10 pixels to its left, both
            // centred vertically; with host height 64 and button height 36, by = 14.
            void repositionButtons()
            {
                int by = (btnHost.ClientSize.Height - btnResolve.Height) / 2;
                btnResolve.Location = new Point(
                    btnHost.ClientSize.Width - btnResolve.Width - Sc(16), by);
                btnSkip.Location = new Point(
                    btnResolve.Left - btnSkip.Width - Sc(10), by);
            }

            // Both events are needed because btnHost gets its real size only after the table lays
            // it out, and resizes must keep the buttons right-aligned.
            btnHost.Resize += (s, e) => repositionButtons();
            btnHost.HandleCreated += (s, e) => repositionButtons();
            btnHost.Controls.Add(btnSkip);
            btnHost.Controls.Add(btnResolve);
            // Draws a one-pixel line along the top of the button bar to separate it from the list.
            btnHost.Paint += (s, e) =>
            {
                using var pen = new Pen(Color.FromArgb(28, 28, 36));
                e.Graphics.DrawLine(pen, 0, 0, btnHost.Width, 0);
            };
            main.Controls.Add(btnHost, 0, 3);
        }
    }
}
