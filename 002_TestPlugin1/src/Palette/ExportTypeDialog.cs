/*
 * Shows a borderless, rounded modal that asks whether to export as 3D Solids or as a subdivided
 * surface, and reports the choice through ExportAsSolid after an OK result. The constructor builds
 * a three-row layout of header, two clickable option cards and a button strip. Clicking a card
 * only updates _solidSelected and repaints both cards, whose Paint handlers read that flag to draw
 * the highlighted state. The Next button copies the flag into ExportAsSolid and closes with OK.
 * The close glyph and Cancel close with Cancel and leave ExportAsSolid as it was. Every pixel size
 * passes through Sc so the layout scales with screen DPI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExportSolidPlugin.Palette
{
    internal class ExportTypeDialog : Form
    {
        private Panel _cardSolid;
        private Panel _cardSurf;
        /// <summary>
        /// Scales a 96-DPI pixel value to the screen's DPI, rounding to the nearest pixel. For
        /// example, 440 at 144 DPI becomes 660, and at 96 DPI it stays 440. If creating the screen
        /// Graphics throws, the unscaled value is returned.
        /// </summary>
        private static int Sc(int px) { try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96f); } catch { return px; } }
        /// <summary>
        /// Starts true and is written only by the Next button, so a cancelled dialog still reports
        /// Solid.
        /// </summary>
        public bool ExportAsSolid { get; private set; } = true;
        /// <summary>
        /// Live selection that drives card painting. It reaches ExportAsSolid only on OK.
        /// </summary>
        private bool _solidSelected = true;

        public ExportTypeDialog()
        {
            Text = "Export As";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(5, 5, 7);
            ClientSize = new Size(Sc(440), Sc(380));

            // The rounded Region is built in Load rather than here so it uses the form's final
            // Width and Height. With no border, these equal the scaled ClientSize.
            Load += (s, e) =>
            {
                using var path = new GraphicsPath();
                int r = Sc(12);
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(Width - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(Width - r * 2, Height - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, Height - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            };

            var formLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0),
                Margin = new Padding(0),
                BackColor = Color.FromArgb(5, 5, 7)
            };
            // The header and button rows are fixed in height, and the middle row takes the rest.
            // At 96 DPI that is 380 - 58 - 64 = 258 px for the cards.
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(58)));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Sc(64)));
            Controls.Add(formLayout);

            // ── Header ───────────────────────────────
            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
            // Draws a faint gold tint that fades to transparent across the left half, plus a
            // one-pixel separator at Height - 1 so it stays inside the panel.
            header.Paint += (s, e) =>
            {
                using var b = new LinearGradientBrush(new Point(0, 0), new Point(header.Width / 2, 0),
                    Color.FromArgb(22, 201, 168, 76), Color.Transparent);
                e.Graphics.FillRectangle(b, header.ClientRectangle);
                using var pen = new Pen(Color.FromArgb(28, 28, 36));
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            var lblTitle = new Label { Text = "  How do you want to export?", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 220, 232), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent };
            var lblClose = new Label { Text = "✕", Dock = DockStyle.Right, Width = Sc(40),
                Font = new Font("Segoe UI", 11F), ForeColor = Color.FromArgb(80, 80, 95),
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent,
                Cursor = Cursors.Hand };
            // The close glyph behaves exactly like Cancel.
            lblClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            header.Controls.Add(lblClose); header.Controls.Add(lblTitle);
            formLayout.Controls.Add(header, 0, 0);

            // ── Option cards ─────────────────────────
            var optHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(5, 5, 7),
                                      Padding = new Padding(Sc(18), Sc(14), Sc(18), Sc(10)) };

            _cardSolid = BuildCard(
                title: "Solid  (3D)",
                subtitle: "400×400 tile subdivision → exports as 3D Solids",
                accent: Theme.Gold);

            _cardSurf = BuildCard(
                title: "Surface",
                subtitle: "Subdivide surface into tiles → no Solid conversion",
                accent: Color.FromArgb(80, 140, 220));

            // Must run after BuildCard, because AttachClick wires only the child labels that exist
            // when it is called. Otherwise clicks on the text would not select the card.
            AttachClick(_cardSolid, () => Select(true));
            AttachClick(_cardSurf, () => Select(false));
            // Cards are positioned by hand, both on resize and once the handle exists, so the
            // first layout uses real client sizes.
            optHost.Resize += (s, e) => LayoutCards(optHost);
            optHost.HandleCreated += (s, e) => LayoutCards(optHost);
            optHost.Controls.Add(_cardSolid);
            optHost.Controls.Add(_cardSurf);
            formLayout.Controls.Add(optHost, 0, 1);

            // Triggers the first paint with Solid selected, matching the initial value of
            // _solidSelected.
            RefreshCards();

            // ── Buttons ──────────────────────────────
            var btnHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 12, 16) };
            btnHost.Paint += (s, e) =>
            {
                using var linePen = new Pen(Color.FromArgb(28, 28, 36));
                e.Graphics.DrawLine(linePen, 0, 0, btnHost.Width, 0);
            };

            var btnCancel = new Button { Text = "Cancel", Width = Sc(100), Height = Sc(36),
                Font = new Font("Segoe UI", 9.5F),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 20, 26),
                ForeColor = Color.FromArgb(90, 90, 108), Cursor = Cursors.Hand };
            var btnOk = new Button { Text = "Next  ▶", Width = Sc(120), Height = Sc(36),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 22, 28),
                ForeColor = Theme.Gold, Cursor = Cursors.Hand };

            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(35, 35, 48);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnOk.FlatAppearance.BorderColor = Color.FromArgb(60, 201, 168, 76);
            btnOk.FlatAppearance.BorderSize = 1;
            // Only this path transfers the selection to ExportAsSolid.
            btnOk.Click += (s, e) => { ExportAsSolid = _solidSelected; DialogResult = DialogResult.OK; Close(); };

            // Same dual hook as the cards, so the buttons are placed once the panel has its real
            // size.
            btnHost.Resize += (s, e) => LayoutButtons(btnHost, btnOk, btnCancel);
            btnHost.HandleCreated += (s, e) => LayoutButtons(btnHost, btnOk, btnCancel);
            btnHost.Controls.Add(btnCancel);
            btnHost.Controls.Add(btnOk);

            formLayout.Controls.Add(btnHost, 0, 2);
        }

        /// <summary>
        /// Changes no layout. The visual change comes entirely from the repaint, where each card
        /// recomputes its selected state.
        /// </summary>
        private void Select(bool solid)
        {
            _solidSelected = solid;
            RefreshCards();
        }

        private void RefreshCards()
        {
            // Null-conditional because the cards are only assigned partway through the
            // constructor.
            _cardSolid?.Invalidate();
            _cardSurf?.Invalidate();
        }

        /// <summary>
        /// Each child gets its own handler because a Label click does not bubble to its parent
        /// Panel.
        /// </summary>
        private static void AttachClick(Panel card, Action onClick)
        {
            card.Click += (s, e) => onClick();
            foreach (Control c in card.Controls)
                c.Click += (s, e) => onClick();
        }

        private Panel BuildCard(string title, string subtitle, Color accent)
        {
            var card = new Panel
            {
                BackColor = Color.FromArgb(16, 16, 21),
                Cursor = Cursors.Hand
            };

            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                // The sender identifies the card. The Solid card is selected when the flag is
                // true, and the other card when it is false, so exactly one card is highlighted.
                bool selected = s == _cardSolid ? _solidSelected : !_solidSelected;

                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rc = new Rectangle(0, 0, card.Width, card.Height);

                // The selected card gets an accent wash at alpha 22, a stronger border at alpha
                // 120 and a thicker 1.5 px pen.
                if (selected)
                {
                    using var bg = new SolidBrush(Color.FromArgb(22, accent.R, accent.G, accent.B));
                    g.FillRectangle(bg, rc);
                }

                using var border = new Pen(selected ? Color.FromArgb(120, accent.R, accent.G, accent.B)
                                                    : Color.FromArgb(32, 32, 42), selected ? 1.5f : 1f);
                // Inset by one pixel so the border pen is not clipped at the panel edges.
                using var path = RoundedPanel.GetRoundRectPath(new Rectangle(1, 1, rc.Width - 2, rc.Height - 2), 8);
                g.DrawPath(border, path);

                // The radio marker has its centre Sc(22) from the left at mid-height with radius
                // Sc(8). It therefore ends at x = 30 at 96 DPI, left of the labels at Sc(44).
                int cx = Sc(22);
                int cy = card.Height / 2;
                int r = Sc(8);
                using var outer = new Pen(selected ? accent : Color.FromArgb(45, 45, 58), selected ? 1.5f : 1f);
                g.DrawEllipse(outer,
                    cx - r, cy - r, r * 2, r * 2);
                if (selected)
                {
                    // The inner dot has diameter Sc(8), half the ring's diameter, and is drawn
                    // only when selected.
                    using var inner = new SolidBrush(accent);
                    g.FillEllipse(inner,
                        cx - Sc(4), cy - Sc(4), Sc(8), Sc(8));
                }
            };

            var lblTitle = new Label
            {
                Text = title, AutoSize = false,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(accent.R, accent.G, accent.B),
                TextAlign = ContentAlignment.BottomLeft,
                BackColor = Color.Transparent
            };

            var lblSub = new Label
            {
                Text = subtitle, AutoSize = false,
                Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(80, 80, 95),
                TextAlign = ContentAlignment.TopLeft, BackColor = Color.Transparent
            };

            // Places the title just above the card's middle and the subtitle just below it, with
            // an 8 px right margin at 96 DPI. For a 112 px card, h = 56, so the title spans y 34
            // to 56 and the subtitle y 58 to 78.
            void Relayout()
            {
                int h = card.Height / 2;
                lblTitle.SetBounds(Sc(44), h - Sc(22), card.Width - Sc(52), Sc(22));
                lblSub.SetBounds(Sc(44), h + Sc(2), card.Width - Sc(52), Sc(20));
            }

            card.Resize += (s, e) => Relayout();
            card.HandleCreated += (s, e) => Relayout();

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblSub);
            return card;
        }

        /// <summary>
        /// Splits the padded height into two equal cards separated by a gap. At 96 DPI: width = 440
        /// - 36 = 404 and cardH = (258 - 24 - 10) / 2 = 112. Integer division can leave one spare
        /// pixel at the bottom.
        /// </summary>
        private void LayoutCards(Panel host)
        {
            int width = host.ClientSize.Width - host.Padding.Horizontal;
            int gap = Sc(10);
            int cardH = (host.ClientSize.Height - host.Padding.Vertical - gap) / 2;
            _cardSolid.SetBounds(host.Padding.Left, host.Padding.Top, width, cardH);
            // Uses _cardSolid.Bottom, so the Solid card must be placed first.
            _cardSurf.SetBounds(host.Padding.Left, _cardSolid.Bottom + gap, width, cardH);
        }

        /// <summary>
        /// Right-aligns Next with a 16 px inset and puts Cancel 10 px to its left, both vertically
        /// centred. At 96 DPI with a 440 × 64 host: y = 14, OK x = 304 and Cancel x = 194.
        /// </summary>
        private static void LayoutButtons(Panel host, Button btnOk, Button btnCancel)
        {
            int y = (host.ClientSize.Height - btnOk.Height) / 2;
            btnOk.Location = new Point(host.ClientSize.Width - btnOk.Width - Sc(16), y);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - Sc(10), y);
        }
    }
}
